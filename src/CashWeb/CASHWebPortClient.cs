using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading.Tasks;

namespace AccountancyBookingLibrary.CashWeb
{
    /// <remarks/>
    [GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [DebuggerStepThroughAttribute()]
    [DataContractAttribute(Name="ApiResponse", Namespace="https://www.cashweb.nl/?api/3.0")]
    internal class ApiResponse : object, IExtensibleDataObject {

        [BrowsableAttribute(false)]
        public ExtensionDataObject ExtensionData { get; set; }

        /// <remarks/>
        [DataMemberAttribute(IsRequired=true)]
        internal int code { get; set; }
    }

    /// <remarks/>
    [GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [DebuggerStepThroughAttribute()]
    [DataContractAttribute(Name="Relation", Namespace="https://www.cashweb.nl/?api/3.0")]
    internal class Relation : object, IExtensibleDataObject {

        [BrowsableAttribute(false)]
        public ExtensionDataObject ExtensionData { get; set; }
    }

    /// <remarks/>
    [GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [DebuggerStepThroughAttribute()]
    [MessageContractAttribute(WrapperName="GetTransactionResponse", WrapperNamespace="http://schemas.xmlsoap.org/soap/envelope/", IsWrapped=true)]
    internal class GetTransactionResponse {

        /// <remarks/>
        [MessageBodyMemberAttribute(Namespace="", Order=0)]
        public ApiResponse response;

        /// <remarks/>
        [MessageBodyMemberAttribute(Namespace="", Order=1)]
        public Transaction transaction;
    }

    /// <summary>
    /// Client of the Cash SOAP service. Mono's WCF cannot read the reply of a Task-returning
    /// operation, so each XxxAsync runs the synchronous operation of the contract on a task.
    /// </summary>
    [DebuggerStepThroughAttribute()]
    [GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    internal class CASHWebPortClient : ClientBase<CASHWebPort>, CASHWebPort {

        public CASHWebPortClient(Binding binding, EndpointAddress remoteAddress) :
                base(binding, remoteAddress) {
        }

        public AuthenticateResponse Authenticate(AuthenticateRequest request) => Channel.Authenticate(request);

        public Task<AuthenticateResponse> AuthenticateAsync(AuthenticateRequest request) => Task.Run(() => Channel.Authenticate(request));

        public ImportResponse Import(ImportRequest request) => Channel.Import(request);

        public Task<ImportResponse> ImportAsync(ImportRequest request) => Task.Run(() => Channel.Import(request));

        public ExportResponse Export(ExportRequest request) => Channel.Export(request);

        public Task<ExportResponse> ExportAsync(ExportRequest request) => Task.Run(() => Channel.Export(request));

        public ListAdministrationsResponse ListAdministrations(ListAdministrationsRequest request) => Channel.ListAdministrations(request);

        public Task<ListAdministrationsResponse> ListAdministrationsAsync(ListAdministrationsRequest request) => Task.Run(() => Channel.ListAdministrations(request));

        public GetTransactionResponse GetTransaction(GetTransactionRequest request) => Channel.GetTransaction(request);

        public Task<GetTransactionResponse> GetTransactionAsync(GetTransactionRequest request) => Task.Run(() => Channel.GetTransaction(request));
    }
}
