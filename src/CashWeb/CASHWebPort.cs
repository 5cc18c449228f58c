namespace AccountancyBookingLibrary.CashWeb {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="https://www.cashweb.nl/?api/3.0", ConfigurationName="CashWeb.CASHWebPort")]
    internal interface CASHWebPort
    {
        
        [System.ServiceModel.OperationContractAttribute(Action="urn:#Authenticate", ReplyAction="*")]
        AuthenticateResponse Authenticate(AuthenticateRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="urn:#Authenticate", ReplyAction="*")]
        System.Threading.Tasks.Task<AuthenticateResponse> AuthenticateAsync(AuthenticateRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="urn:#Import", ReplyAction="*")]
        ImportResponse Import(ImportRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="urn:#Import", ReplyAction="*")]
        System.Threading.Tasks.Task<ImportResponse> ImportAsync(ImportRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="urn:#Export", ReplyAction="*")]
        ExportResponse Export(ExportRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="urn:#Export", ReplyAction="*")]
        System.Threading.Tasks.Task<ExportResponse> ExportAsync(ExportRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="urn:#ListAdministrations", ReplyAction="*")]
        ListAdministrationsResponse ListAdministrations(ListAdministrationsRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="urn:#ListAdministrations", ReplyAction="*")]
        System.Threading.Tasks.Task<ListAdministrationsResponse> ListAdministrationsAsync(ListAdministrationsRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="urn:#GetTransaction", ReplyAction="*")]
        GetTransactionResponse GetTransaction(GetTransactionRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="urn:#GetTransaction", ReplyAction="*")]
        System.Threading.Tasks.Task<GetTransactionResponse> GetTransactionAsync(GetTransactionRequest request);
    }
}
