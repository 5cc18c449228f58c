using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading.Tasks;

namespace AccountancyBookingLibrary.ReeleezeeWebserviceReference {

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [MessageContractAttribute(WrapperName="Import", WrapperNamespace="http://reeleezee.com/webservices/", IsWrapped=true)]
    public class ImportRequest {

        [MessageBodyMemberAttribute(Namespace="http://reeleezee.com/webservices/", Order=0)]
        public string userName;

        [MessageBodyMemberAttribute(Namespace="http://reeleezee.com/webservices/", Order=1)]
        public string password;

        [MessageBodyMemberAttribute(Namespace="http://reeleezee.com/webservices/", Order=2)]
        [System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")]
        public byte[] xmlDocument;

        [MessageBodyMemberAttribute(Namespace="http://reeleezee.com/webservices/", Order=3)]
        public bool checkValidityOnly;

        public ImportRequest() {
        }

        public ImportRequest(string userName, string password, byte[] xmlDocument, bool checkValidityOnly) {
            this.userName = userName;
            this.password = password;
            this.xmlDocument = xmlDocument;
            this.checkValidityOnly = checkValidityOnly;
        }
    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [MessageContractAttribute(WrapperName="ImportResponse", WrapperNamespace="http://reeleezee.com/webservices/", IsWrapped=true)]
    public class ImportResponse {

        [MessageBodyMemberAttribute(Namespace="http://reeleezee.com/webservices/", Order=0)]
        [System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")]
        public byte[] ImportResult;
    }

    /// <summary>
    /// Client of the taxonomy SOAP service. Mono's WCF cannot read the reply of a Task-returning
    /// operation, so ImportAsync runs the synchronous Import of the contract on a task.
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public class TaxonomyWebServiceSoapClient : ClientBase<TaxonomyWebServiceSoap>, TaxonomyWebServiceSoap {

        public TaxonomyWebServiceSoapClient(Binding binding, EndpointAddress remoteAddress) :
                base(binding, remoteAddress) {
        }

        public ImportResponse Import(ImportRequest request) => Channel.Import(request);

        public Task<ImportResponse> ImportAsync(ImportRequest request) => Task.Run(() => Channel.Import(request));

        public Task<ImportResponse> ImportAsync(string userName, string password, byte[] xmlDocument, bool checkValidityOnly)
            => ImportAsync(new ImportRequest(userName, password, xmlDocument, checkValidityOnly));
    }
}
