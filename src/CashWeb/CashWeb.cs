using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.Web;
using System.Xml.Serialization;

namespace AccountancyBookingLibrary.CashWeb
{
    /// <remarks/>
    [GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [SerializableAttribute()]
    [DebuggerStepThroughAttribute()]
    [DataContractAttribute(Name="Administration", Namespace="https://www.cashweb.nl/?api/3.0")]
    internal class Administration : object, System.Runtime.Serialization.IExtensibleDataObject, System.ComponentModel.INotifyPropertyChanged {
        
        [NonSerializedAttribute()]
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        private string admCodeField;
        
        private string admMapField;

        [BrowsableAttribute(false)]
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }

        /// <remarks/>
        [DataMemberAttribute(IsRequired=true, EmitDefaultValue=false)]
        internal string admCode {
            get {
                return this.admCodeField;
            }
            set {
                if ((object.ReferenceEquals(this.admCodeField, value) != true)) {
                    this.admCodeField = value;
                    this.RaisePropertyChanged("admCode");
                }
            }
        }
        
        /// <remarks/>
        [DataMemberAttribute(IsRequired=true, EmitDefaultValue=false)]
        internal string admMap {
            get {
                return this.admMapField;
            }
            set {
                if ((object.ReferenceEquals(this.admMapField, value) != true)) {
                    this.admMapField = value;
                    this.RaisePropertyChanged("admMap");
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChanged(string propertyName) {
            PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
            if ((propertyChanged != null)) {
                propertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
    
    /// <remarks/>
    [GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [SerializableAttribute()]
    [DebuggerStepThroughAttribute()]
    [DataContractAttribute(Name="Transaction", Namespace="https://www.cashweb.nl/?api/3.0")]
    internal class Transaction : object, System.Runtime.Serialization.IExtensibleDataObject, System.ComponentModel.INotifyPropertyChanged {
        
        [NonSerializedAttribute()]
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        private string idField;
        
        private long statusField;
        
        private string creationField;
        
        private string lastUpdateField;
        
        private Administration administrationField;
        
        private Relation initiatorField;

        private string errField;

        [BrowsableAttribute(false)]
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
        
        /// <remarks/>
        [DataMemberAttribute(IsRequired=true, EmitDefaultValue=false)]
        internal string id {
            get {
                return this.idField;
            }
            set {
                if ((object.ReferenceEquals(this.idField, value) != true)) {
                    this.idField = value;
                    this.RaisePropertyChanged("id");
                }
            }
        }
        
        /// <remarks/>
        [DataMemberAttribute(IsRequired=true)]
        internal long status {
            get {
                return this.statusField;
            }
            set {
                if ((this.statusField.Equals(value) != true)) {
                    this.statusField = value;
                    this.RaisePropertyChanged("status");
                }
            }
        }
        
        /// <remarks/>
        [DataMemberAttribute(IsRequired=true, EmitDefaultValue=false, Order=2)]
        internal string creation {
            get {
                return this.creationField;
            }
            set {
                if ((object.ReferenceEquals(this.creationField, value) != true)) {
                    this.creationField = value;
                    this.RaisePropertyChanged("creation");
                }
            }
        }
        
        /// <remarks/>
        [DataMemberAttribute(IsRequired=true, EmitDefaultValue=false, Order=3)]
        internal string lastUpdate {
            get {
                return this.lastUpdateField;
            }
            set {
                if ((object.ReferenceEquals(this.lastUpdateField, value) != true)) {
                    this.lastUpdateField = value;
                    this.RaisePropertyChanged("lastUpdate");
                }
            }
        }
        
        /// <remarks/>
        [DataMemberAttribute(IsRequired=true, EmitDefaultValue=false, Order=4)]
        internal Administration administration {
            get {
                return this.administrationField;
            }
            set {
                if ((object.ReferenceEquals(this.administrationField, value) != true)) {
                    this.administrationField = value;
                    this.RaisePropertyChanged("administration");
                }
            }
        }
        
        /// <remarks/>
        [DataMemberAttribute(IsRequired=true, EmitDefaultValue=false, Order=5)]
        internal Relation initiator {
            get {
                return this.initiatorField;
            }
            set {
                if ((object.ReferenceEquals(this.initiatorField, value) != true)) {
                    this.initiatorField = value;
                    this.RaisePropertyChanged("initiator");
                }
            }
        }
        
        /// <remarks/>
        [DataMemberAttribute(IsRequired=true, EmitDefaultValue=false, Order=6)]
        internal string err {
            get {
                return this.errField;
            }
            set {
                if ((object.ReferenceEquals(this.errField, value) != true)) {
                    this.errField = value;
                    this.RaisePropertyChanged("err");
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChanged(string propertyName) {
            PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
            if ((propertyChanged != null)) {
                propertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
    
    /// <remarks/>
    [GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [DebuggerStepThroughAttribute()]
    [MessageContractAttribute(WrapperName="Authenticate", WrapperNamespace="", IsWrapped=true)]
    internal class AuthenticateRequest {
        
        /// <remarks/>
        [MessageBodyMemberAttribute(Namespace="", Order=0)]
        public string relatie;

        /// <remarks/>
        [MessageBodyMemberAttribute(Namespace="", Order=1)]
        public string email;

        /// <remarks/>
        [MessageBodyMemberAttribute(Namespace="", Order=2)]
        public string pass;

        /// <remarks/>
        [MessageBodyMemberAttribute(Namespace="", Order=3)]
        public string service;

        /// <remarks/>
        public AuthenticateRequest() {
        }
        
        /// <remarks/>
        public AuthenticateRequest(string relatie, string email, string pass, string service) {
            this.relatie = relatie;
            this.email = email;
            this.pass = pass;
            this.service = service;
        }
    }
    
    /// <remarks/>
    [GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [DebuggerStepThroughAttribute()]
    [MessageContractAttribute(WrapperName="AuthenticateResponse", WrapperNamespace="http://schemas.xmlsoap.org/soap/envelope/", IsWrapped=true)]
    internal class AuthenticateResponse {
        
        /// <remarks/>
        [MessageBodyMemberAttribute(Namespace="", Order=0)]
        public ApiResponse response;

        /// <remarks/>
        [MessageBodyMemberAttribute(Namespace="", Order=1)]
        public string token;

        /// <remarks/>
        public AuthenticateResponse() {
        }
        
        /// <remarks/>
        public AuthenticateResponse(ApiResponse response, string token) {
            this.response = response;
            this.token = token;
        }
    }
    
    /// <remarks/>
    [GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [DebuggerStepThroughAttribute()]
    [MessageContractAttribute(WrapperName="Import", WrapperNamespace="", IsWrapped=true)]
    internal class ImportRequest {
        
        /// <remarks/>
        [MessageBodyMemberAttribute(Namespace="", Order=0)]
        public string token;

        /// <remarks/>
        [MessageBodyMemberAttribute(Namespace="", Order=1)]
        public string relatie;

        /// <remarks/>
        [MessageBodyMemberAttribute(Namespace="", Order=2)]
        public string email;

        /// <remarks/>
        [MessageBodyMemberAttribute(Namespace="", Order=3)]
        public string pass;

        /// <remarks/>
        [MessageBodyMemberAttribute(Namespace="", Order=4)]
        public string importData;

        /// <remarks/>
        [MessageBodyMemberAttribute(Namespace="", Order=5)]
        public Administration administration;

        /// <remarks/>
        [MessageBodyMemberAttribute(Namespace="", Order=6)]
        public int formaat;

        /// <remarks/>
        public ImportRequest() {
        }
        
        /// <remarks/>
        public ImportRequest(string token, string relatie, string email, string pass, string importData, Administration administration, int formaat) {
            this.token = token;
            this.relatie = relatie;
            this.email = email;
            this.pass = pass;
            this.importData = importData;
            this.administration = administration;
            this.formaat = formaat;
        }
    }
    
    /// <remarks/>
    [GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [DebuggerStepThroughAttribute()]
    [MessageContractAttribute(WrapperName="ImportResponse", WrapperNamespace="http://schemas.xmlsoap.org/soap/envelope/", IsWrapped=true)]
    internal class ImportResponse {
        
        /// <remarks/>
        [MessageBodyMemberAttribute(Namespace="", Order=0)]
        public ApiResponse response;

        /// <remarks/>
        [MessageBodyMemberAttribute(Namespace="", Order=1)]
        public Transaction transaction;

        /// <remarks/>
        public ImportResponse() {
        }
        
        /// <remarks/>
        public ImportResponse(ApiResponse response, Transaction transaction) {
            this.response = response;
            this.transaction = transaction;
        }
    }
    
    /// <remarks/>
    [GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [DebuggerStepThroughAttribute()]
    [MessageContractAttribute(WrapperName="Export", WrapperNamespace="", IsWrapped=true)]
    internal class ExportRequest {
        
        /// <remarks/>
        [MessageBodyMemberAttribute(Namespace="", Order=0)]
        public string token;

        /// <remarks/>
        [MessageBodyMemberAttribute(Namespace="", Order=1)]
        public string relatie;

        /// <remarks/>
        [MessageBodyMemberAttribute(Namespace="", Order=2)]
        public string email;

        /// <remarks/>
        [MessageBodyMemberAttribute(Namespace="", Order=3)]
        public string pass;

        /// <remarks/>
        [MessageBodyMemberAttribute(Namespace="", Order=4)]
        public string exportData;

        /// <remarks/>
        [MessageBodyMemberAttribute(Namespace="", Order=5)]
        public Administration administration;

        /// <remarks/>
        [MessageBodyMemberAttribute(Namespace="", Order=6)]
        public int formaat;

        /// <remarks/>
        public ExportRequest() {
        }
        
        /// <remarks/>
        public ExportRequest(string token, string relatie, string email, string pass, string exportData, Administration administration, int formaat) {
            this.token = token;
            this.relatie = relatie;
            this.email = email;
            this.pass = pass;
            this.exportData = exportData;
            this.administration = administration;
            this.formaat = formaat;
        }
    }
    
    /// <remarks/>
    [GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [DebuggerStepThroughAttribute()]
    [MessageContractAttribute(WrapperName="ExportResponse", WrapperNamespace="http://schemas.xmlsoap.org/soap/envelope/", IsWrapped=true)]
    internal class ExportResponse {
        
        /// <remarks/>
        [MessageBodyMemberAttribute(Namespace="", Order=0)]
        public ApiResponse response;

        /// <remarks/>
        [MessageBodyMemberAttribute(Namespace="", Order=1)]
        public string exportResult;

        /// <remarks/>
        public ExportResponse() {
        }
        
        /// <remarks/>
        public ExportResponse(ApiResponse response, string exportResult) {
            this.response = response;
            this.exportResult = exportResult;
        }
    }
    
    /// <remarks/>
    [GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [DebuggerStepThroughAttribute()]
    [MessageContractAttribute(WrapperName="ListAdministrations", WrapperNamespace="", IsWrapped=true)]
    internal class ListAdministrationsRequest {
        
        /// <remarks/>
        [MessageBodyMemberAttribute(Namespace="", Order=0)]
        public string token;

        /// <remarks/>
        [MessageBodyMemberAttribute(Namespace="", Order=1)]
        public string relatie;

        /// <remarks/>
        [MessageBodyMemberAttribute(Namespace="", Order=2)]
        public string email;

        /// <remarks/>
        [MessageBodyMemberAttribute(Namespace="", Order=3)]
        public string pass;

        /// <remarks/>
        public ListAdministrationsRequest() {
        }
        
        /// <remarks/>
        public ListAdministrationsRequest(string token, string relatie, string email, string pass) {
            this.token = token;
            this.relatie = relatie;
            this.email = email;
            this.pass = pass;
        }
    }
    
    /// <remarks/>
    [GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [DebuggerStepThroughAttribute()]
    [MessageContractAttribute(WrapperName="ListAdministrationsResponse", WrapperNamespace="http://schemas.xmlsoap.org/soap/envelope/", IsWrapped=true)]
    internal class ListAdministrationsResponse {
        
        /// <remarks/>
        [MessageBodyMemberAttribute(Namespace="", Order=0)]
        public ApiResponse response;

        /// <remarks/>
        [MessageBodyMemberAttribute(Namespace="", Order=1)]
        public string administrationList;

        /// <remarks/>
        public ListAdministrationsResponse() {
        }
        
        /// <remarks/>
        public ListAdministrationsResponse(ApiResponse response, string administrationList) {
            this.response = response;
            this.administrationList = administrationList;
        }
    }
    
    /// <remarks/>
    [GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [DebuggerStepThroughAttribute()]
    [MessageContractAttribute(WrapperName="GetTransaction", WrapperNamespace="", IsWrapped=true)]
    internal class GetTransactionRequest {
        
        /// <remarks/>
        [MessageBodyMemberAttribute(Namespace="", Order=0)]
        public string token;

        /// <remarks/>
        [MessageBodyMemberAttribute(Namespace="", Order=1)]
        public string relatie;

        /// <remarks/>
        [MessageBodyMemberAttribute(Namespace="", Order=2)]
        public string email;

        /// <remarks/>
        [MessageBodyMemberAttribute(Namespace="", Order=3)]
        public string pass;

        /// <remarks/>
        [MessageBodyMemberAttribute(Namespace="", Order=4)]
        public string id;

        /// <remarks/>
        public GetTransactionRequest() {
        }
        
        /// <remarks/>
        public GetTransactionRequest(string token, string relatie, string email, string pass, string id) {
            this.token = token;
            this.relatie = relatie;
            this.email = email;
            this.pass = pass;
            this.id = id;
        }
    }
}
