using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading.Tasks;

namespace AccountancyBookingLibrary.MuisWebReference {

    /// <summary>
    /// Contract of the iMUIS ws1.asmx SOAP service.
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [ServiceContractAttribute(Namespace="https://cloudswitch.imuisonline.com/", ConfigurationName="MuisWebReference.ws1Soap")]
    internal interface ws1Soap {

        [OperationContractAttribute(Action="https://cloudswitch.imuisonline.com/Login", ReplyAction="*")]
        [XmlSerializerFormatAttribute(SupportFaults=true)]
        LoginResponse Login(LoginRequest request);

        [OperationContractAttribute(Action="https://cloudswitch.imuisonline.com/GetStamtabelRecords", ReplyAction="*")]
        [XmlSerializerFormatAttribute(SupportFaults=true)]
        GetStamtabelRecordsResponse GetStamtabelRecords(GetStamtabelRecordsRequest request);

        [OperationContractAttribute(Action="https://cloudswitch.imuisonline.com/CreateStamTabelRecord", ReplyAction="*")]
        [XmlSerializerFormatAttribute(SupportFaults=true)]
        CreateStamTabelRecordResponse CreateStamTabelRecord(CreateStamTabelRecordRequest request);

        [OperationContractAttribute(Action="https://cloudswitch.imuisonline.com/CreateJournaalpost", ReplyAction="*")]
        [XmlSerializerFormatAttribute(SupportFaults=true)]
        CreateJournaalpostResponse CreateJournaalpost(CreateJournaalpostRequest request);

        [OperationContractAttribute(Action="https://cloudswitch.imuisonline.com/KeepSession", ReplyAction="*")]
        [XmlSerializerFormatAttribute(SupportFaults=true)]
        KeepSessionResponse KeepSession(KeepSessionRequest request);

        [OperationContractAttribute(Action="https://cloudswitch.imuisonline.com/Logout", ReplyAction="*")]
        [XmlSerializerFormatAttribute(SupportFaults=true)]
        LogoutResponse Logout(LogoutRequest request);
    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [MessageContractAttribute(WrapperName="Login", WrapperNamespace="https://cloudswitch.imuisonline.com/", IsWrapped=true)]
    internal class LoginRequest {

        [MessageBodyMemberAttribute(Namespace="https://cloudswitch.imuisonline.com/", Order=0)]
        public string PartnerKey;

        [MessageBodyMemberAttribute(Namespace="https://cloudswitch.imuisonline.com/", Order=1)]
        public string Omgevingscode;
    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [MessageContractAttribute(WrapperName="LoginResponse", WrapperNamespace="https://cloudswitch.imuisonline.com/", IsWrapped=true)]
    internal class LoginResponse {

        [MessageBodyMemberAttribute(Namespace="https://cloudswitch.imuisonline.com/", Order=0)]
        public bool LoginResult;

        [MessageBodyMemberAttribute(Namespace="https://cloudswitch.imuisonline.com/", Order=1)]
        public string SessionId;
    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [MessageContractAttribute(WrapperName="GetStamtabelRecords", WrapperNamespace="https://cloudswitch.imuisonline.com/", IsWrapped=true)]
    internal class GetStamtabelRecordsRequest {

        [MessageBodyMemberAttribute(Namespace="https://cloudswitch.imuisonline.com/", Order=0)]
        public string PartnerKey;

        [MessageBodyMemberAttribute(Namespace="https://cloudswitch.imuisonline.com/", Order=1)]
        public string Omgevingscode;

        [MessageBodyMemberAttribute(Namespace="https://cloudswitch.imuisonline.com/", Order=2)]
        public string SessionId;

        [MessageBodyMemberAttribute(Namespace="https://cloudswitch.imuisonline.com/", Order=3)]
        public System.Data.DataSet Selectie;

        [MessageBodyMemberAttribute(Namespace="https://cloudswitch.imuisonline.com/", Order=4)]
        public System.Data.DataSet Records;
    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [MessageContractAttribute(WrapperName="GetStamtabelRecordsResponse", WrapperNamespace="https://cloudswitch.imuisonline.com/", IsWrapped=true)]
    internal class GetStamtabelRecordsResponse {

        [MessageBodyMemberAttribute(Namespace="https://cloudswitch.imuisonline.com/", Order=0)]
        public bool GetStamtabelRecordsResult;

        [MessageBodyMemberAttribute(Namespace="https://cloudswitch.imuisonline.com/", Order=1)]
        public System.Data.DataSet Records;

        [MessageBodyMemberAttribute(Namespace="https://cloudswitch.imuisonline.com/", Order=2)]
        public string Foutmelding;
    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [MessageContractAttribute(WrapperName="CreateStamTabelRecord", WrapperNamespace="https://cloudswitch.imuisonline.com/", IsWrapped=true)]
    internal class CreateStamTabelRecordRequest {

        [MessageBodyMemberAttribute(Namespace="https://cloudswitch.imuisonline.com/", Order=0)]
        public string PartnerKey;

        [MessageBodyMemberAttribute(Namespace="https://cloudswitch.imuisonline.com/", Order=1)]
        public string Omgevingscode;

        [MessageBodyMemberAttribute(Namespace="https://cloudswitch.imuisonline.com/", Order=2)]
        public string SessionId;

        [MessageBodyMemberAttribute(Namespace="https://cloudswitch.imuisonline.com/", Order=3)]
        public System.Data.DataSet Stamtabel;
    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [MessageContractAttribute(WrapperName="CreateStamTabelRecordResponse", WrapperNamespace="https://cloudswitch.imuisonline.com/", IsWrapped=true)]
    internal class CreateStamTabelRecordResponse {

        [MessageBodyMemberAttribute(Namespace="https://cloudswitch.imuisonline.com/", Order=0)]
        public bool CreateStamTabelRecordResult;

        [MessageBodyMemberAttribute(Namespace="https://cloudswitch.imuisonline.com/", Order=1)]
        public string Foutmelding;
    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [MessageContractAttribute(WrapperName="CreateJournaalpost", WrapperNamespace="https://cloudswitch.imuisonline.com/", IsWrapped=true)]
    internal class CreateJournaalpostRequest {

        [MessageBodyMemberAttribute(Namespace="https://cloudswitch.imuisonline.com/", Order=0)]
        public string PartnerKey;

        [MessageBodyMemberAttribute(Namespace="https://cloudswitch.imuisonline.com/", Order=1)]
        public string Omgevingscode;

        [MessageBodyMemberAttribute(Namespace="https://cloudswitch.imuisonline.com/", Order=2)]
        public string SessionId;

        [MessageBodyMemberAttribute(Namespace="https://cloudswitch.imuisonline.com/", Order=3)]
        public System.Data.DataSet Journaalpost;
    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [MessageContractAttribute(WrapperName="CreateJournaalpostResponse", WrapperNamespace="https://cloudswitch.imuisonline.com/", IsWrapped=true)]
    internal class CreateJournaalpostResponse {

        [MessageBodyMemberAttribute(Namespace="https://cloudswitch.imuisonline.com/", Order=0)]
        public bool CreateJournaalpostResult;

        [MessageBodyMemberAttribute(Namespace="https://cloudswitch.imuisonline.com/", Order=1)]
        public string Foutmelding;
    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [MessageContractAttribute(WrapperName="KeepSession", WrapperNamespace="https://cloudswitch.imuisonline.com/", IsWrapped=true)]
    internal class KeepSessionRequest {

        [MessageBodyMemberAttribute(Namespace="https://cloudswitch.imuisonline.com/", Order=0)]
        public string PartnerKey;

        [MessageBodyMemberAttribute(Namespace="https://cloudswitch.imuisonline.com/", Order=1)]
        public string Omgevingscode;

        [MessageBodyMemberAttribute(Namespace="https://cloudswitch.imuisonline.com/", Order=2)]
        public string SessionId;
    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [MessageContractAttribute(WrapperName="KeepSessionResponse", WrapperNamespace="https://cloudswitch.imuisonline.com/", IsWrapped=true)]
    internal class KeepSessionResponse {

        [MessageBodyMemberAttribute(Namespace="https://cloudswitch.imuisonline.com/", Order=0)]
        public bool KeepSessionResult;
    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [MessageContractAttribute(WrapperName="Logout", WrapperNamespace="https://cloudswitch.imuisonline.com/", IsWrapped=true)]
    internal class LogoutRequest {

        [MessageBodyMemberAttribute(Namespace="https://cloudswitch.imuisonline.com/", Order=0)]
        public string PartnerKey;

        [MessageBodyMemberAttribute(Namespace="https://cloudswitch.imuisonline.com/", Order=1)]
        public string Omgevingscode;

        [MessageBodyMemberAttribute(Namespace="https://cloudswitch.imuisonline.com/", Order=2)]
        public string SessionId;
    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [MessageContractAttribute(WrapperName="LogoutResponse", WrapperNamespace="https://cloudswitch.imuisonline.com/", IsWrapped=true)]
    internal class LogoutResponse {

        [MessageBodyMemberAttribute(Namespace="https://cloudswitch.imuisonline.com/", Order=0)]
        public bool LogoutResult;
    }

    /// <summary>
    /// Client of the iMUIS SOAP service. Mono's WCF cannot read the reply of a Task-returning
    /// operation, so each XxxAsync runs the synchronous operation of the contract on a task.
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    internal class ws1SoapClient : ClientBase<ws1Soap>, ws1Soap {

        public ws1SoapClient(Binding binding, EndpointAddress remoteAddress) :
                base(binding, remoteAddress) {
        }

        public LoginResponse Login(LoginRequest request) => Channel.Login(request);

        public Task<LoginResponse> LoginAsync(LoginRequest request) => Task.Run(() => Channel.Login(request));

        public GetStamtabelRecordsResponse GetStamtabelRecords(GetStamtabelRecordsRequest request) => Channel.GetStamtabelRecords(request);

        public Task<GetStamtabelRecordsResponse> GetStamtabelRecordsAsync(GetStamtabelRecordsRequest request) => Task.Run(() => Channel.GetStamtabelRecords(request));

        public CreateStamTabelRecordResponse CreateStamTabelRecord(CreateStamTabelRecordRequest request) => Channel.CreateStamTabelRecord(request);

        public Task<CreateStamTabelRecordResponse> CreateStamTabelRecordAsync(CreateStamTabelRecordRequest request) => Task.Run(() => Channel.CreateStamTabelRecord(request));

        public CreateJournaalpostResponse CreateJournaalpost(CreateJournaalpostRequest request) => Channel.CreateJournaalpost(request);

        public Task<CreateJournaalpostResponse> CreateJournaalpostAsync(CreateJournaalpostRequest request) => Task.Run(() => Channel.CreateJournaalpost(request));

        public KeepSessionResponse KeepSession(KeepSessionRequest request) => Channel.KeepSession(request);

        public Task<KeepSessionResponse> KeepSessionAsync(KeepSessionRequest request) => Task.Run(() => Channel.KeepSession(request));

        public LogoutResponse Logout(LogoutRequest request) => Channel.Logout(request);

        public Task<LogoutResponse> LogoutAsync(LogoutRequest request) => Task.Run(() => Channel.Logout(request));
    }
}
