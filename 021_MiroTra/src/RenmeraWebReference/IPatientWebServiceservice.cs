#pragma warning disable 1591

namespace MiroTra.RenmeraWebReference {
    using System;
    using System.Web.Services;
    using System.Diagnostics;
    using System.Web.Services.Protocols;
    using System.Xml.Serialization;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.8.4161.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Web.Services.WebServiceBindingAttribute(Name="IPatientWebServicebinding", Namespace="http://tempuri.org/")]
    public class IPatientWebServiceservice : System.Web.Services.Protocols.SoapHttpClientProtocol {
        
        private System.Threading.SendOrPostCallback SAS_ApplyUpdatesOperationCompleted;
        
        private System.Threading.SendOrPostCallback SAS_GetRecordsOperationCompleted;
        
        private System.Threading.SendOrPostCallback SAS_DataRequestOperationCompleted;
        
        private System.Threading.SendOrPostCallback SAS_GetProviderNamesOperationCompleted;
        
        private System.Threading.SendOrPostCallback SAS_GetParamsOperationCompleted;
        
        private System.Threading.SendOrPostCallback SAS_RowRequestOperationCompleted;
        
        private System.Threading.SendOrPostCallback SAS_ExecuteOperationCompleted;
        
        private System.Threading.SendOrPostCallback PatientSearchOperationCompleted;
        
        private System.Threading.SendOrPostCallback PatientAddOrUpdateOperationCompleted;
        
        private System.Threading.SendOrPostCallback AddPatientImageOperationCompleted;
        
        private System.Threading.SendOrPostCallback AddPatientDocumentOperationCompleted;
        
        private System.Threading.SendOrPostCallback AddPatientAttachmentOperationCompleted;
        
        private System.Threading.SendOrPostCallback AddPatientMeasureOperationCompleted;
        
        private System.Threading.SendOrPostCallback AddPatientPCEHRDocumentOperationCompleted;
        
        private bool useDefaultCredentialsSetExplicitly;
        
        public IPatientWebServiceservice() {
            this.Url = global::MiroTra.Properties.Settings.Default.MiroTra_RenmeraWebReference_IPatientWebServiceservice;
            if ((this.IsLocalFileSystemWebService(this.Url) == true)) {
                this.UseDefaultCredentials = true;
                this.useDefaultCredentialsSetExplicitly = false;
            }
            else {
                this.useDefaultCredentialsSetExplicitly = true;
            }
        }
        
        public new string Url {
            get {
                return base.Url;
            }
            set {
                if ((((this.IsLocalFileSystemWebService(base.Url) == true) 
                            && (this.useDefaultCredentialsSetExplicitly == false)) 
                            && (this.IsLocalFileSystemWebService(value) == false))) {
                    base.UseDefaultCredentials = false;
                }
                base.Url = value;
            }
        }
        
        public new bool UseDefaultCredentials {
            get {
                return base.UseDefaultCredentials;
            }
            set {
                base.UseDefaultCredentials = value;
                this.useDefaultCredentialsSetExplicitly = true;
            }
        }
        
        public event SAS_ApplyUpdatesCompletedEventHandler SAS_ApplyUpdatesCompleted;
        
        public event SAS_GetRecordsCompletedEventHandler SAS_GetRecordsCompleted;
        
        public event SAS_DataRequestCompletedEventHandler SAS_DataRequestCompleted;
        
        public event SAS_GetProviderNamesCompletedEventHandler SAS_GetProviderNamesCompleted;
        
        public event SAS_GetParamsCompletedEventHandler SAS_GetParamsCompleted;
        
        public event SAS_RowRequestCompletedEventHandler SAS_RowRequestCompleted;
        
        public event SAS_ExecuteCompletedEventHandler SAS_ExecuteCompleted;
        
        public event PatientSearchCompletedEventHandler PatientSearchCompleted;
        
        public event PatientAddOrUpdateCompletedEventHandler PatientAddOrUpdateCompleted;
        
        public event AddPatientImageCompletedEventHandler AddPatientImageCompleted;
        
        public event AddPatientDocumentCompletedEventHandler AddPatientDocumentCompleted;
        
        public event AddPatientAttachmentCompletedEventHandler AddPatientAttachmentCompleted;
        
        public event AddPatientMeasureCompletedEventHandler AddPatientMeasureCompleted;
        
        public event AddPatientPCEHRDocumentCompletedEventHandler AddPatientPCEHRDocumentCompleted;
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:GlobalInterface-IPatientWebService#SAS_ApplyUpdates", RequestNamespace="urn:GlobalInterface-IPatientWebService", ResponseNamespace="urn:GlobalInterface-IPatientWebService")]
        [return: System.Xml.Serialization.SoapElementAttribute("ErrorCount")]
        public int SAS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, ref object OwnerData, out object @return) {
            object[] results = this.Invoke("SAS_ApplyUpdates", new object[] {
                        ProviderName,
                        Delta,
                        MaxErrors,
                        OwnerData});
            OwnerData = ((object)(results[1]));
            @return = ((object)(results[2]));
            return ((int)(results[0]));
        }
        
        public void SAS_ApplyUpdatesAsync(string ProviderName, object Delta, int MaxErrors, object OwnerData) {
            this.SAS_ApplyUpdatesAsync(ProviderName, Delta, MaxErrors, OwnerData, null);
        }
        
        public void SAS_ApplyUpdatesAsync(string ProviderName, object Delta, int MaxErrors, object OwnerData, object userState) {
            if ((this.SAS_ApplyUpdatesOperationCompleted == null)) {
                this.SAS_ApplyUpdatesOperationCompleted = new System.Threading.SendOrPostCallback(this.OnSAS_ApplyUpdatesOperationCompleted);
            }
            this.InvokeAsync("SAS_ApplyUpdates", new object[] {
                        ProviderName,
                        Delta,
                        MaxErrors,
                        OwnerData}, this.SAS_ApplyUpdatesOperationCompleted, userState);
        }
        
        private void OnSAS_ApplyUpdatesOperationCompleted(object arg) {
            if ((this.SAS_ApplyUpdatesCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.SAS_ApplyUpdatesCompleted(this, new SAS_ApplyUpdatesCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:GlobalInterface-IPatientWebService#SAS_GetRecords", RequestNamespace="urn:GlobalInterface-IPatientWebService", ResponseNamespace="urn:GlobalInterface-IPatientWebService")]
        [return: System.Xml.Serialization.SoapElementAttribute("RecsOut")]
        public int SAS_GetRecords(string ProviderName, int Count, int Options, string CommandText, ref object Params, ref object OwnerData, out object @return) {
            object[] results = this.Invoke("SAS_GetRecords", new object[] {
                        ProviderName,
                        Count,
                        Options,
                        CommandText,
                        Params,
                        OwnerData});
            Params = ((object)(results[1]));
            OwnerData = ((object)(results[2]));
            @return = ((object)(results[3]));
            return ((int)(results[0]));
        }
        
        public void SAS_GetRecordsAsync(string ProviderName, int Count, int Options, string CommandText, object Params, object OwnerData) {
            this.SAS_GetRecordsAsync(ProviderName, Count, Options, CommandText, Params, OwnerData, null);
        }
        
        public void SAS_GetRecordsAsync(string ProviderName, int Count, int Options, string CommandText, object Params, object OwnerData, object userState) {
            if ((this.SAS_GetRecordsOperationCompleted == null)) {
                this.SAS_GetRecordsOperationCompleted = new System.Threading.SendOrPostCallback(this.OnSAS_GetRecordsOperationCompleted);
            }
            this.InvokeAsync("SAS_GetRecords", new object[] {
                        ProviderName,
                        Count,
                        Options,
                        CommandText,
                        Params,
                        OwnerData}, this.SAS_GetRecordsOperationCompleted, userState);
        }
        
        private void OnSAS_GetRecordsOperationCompleted(object arg) {
            if ((this.SAS_GetRecordsCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.SAS_GetRecordsCompleted(this, new SAS_GetRecordsCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:GlobalInterface-IPatientWebService#SAS_DataRequest", RequestNamespace="urn:GlobalInterface-IPatientWebService", ResponseNamespace="urn:GlobalInterface-IPatientWebService")]
        [return: System.Xml.Serialization.SoapElementAttribute("return")]
        public object SAS_DataRequest(string ProviderName, object Data) {
            object[] results = this.Invoke("SAS_DataRequest", new object[] {
                        ProviderName,
                        Data});
            return ((object)(results[0]));
        }
        
        public void SAS_DataRequestAsync(string ProviderName, object Data) {
            this.SAS_DataRequestAsync(ProviderName, Data, null);
        }
        
        public void SAS_DataRequestAsync(string ProviderName, object Data, object userState) {
            if ((this.SAS_DataRequestOperationCompleted == null)) {
                this.SAS_DataRequestOperationCompleted = new System.Threading.SendOrPostCallback(this.OnSAS_DataRequestOperationCompleted);
            }
            this.InvokeAsync("SAS_DataRequest", new object[] {
                        ProviderName,
                        Data}, this.SAS_DataRequestOperationCompleted, userState);
        }
        
        private void OnSAS_DataRequestOperationCompleted(object arg) {
            if ((this.SAS_DataRequestCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.SAS_DataRequestCompleted(this, new SAS_DataRequestCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:GlobalInterface-IPatientWebService#SAS_GetProviderNames", RequestNamespace="urn:GlobalInterface-IPatientWebService", ResponseNamespace="urn:GlobalInterface-IPatientWebService")]
        [return: System.Xml.Serialization.SoapElementAttribute("return")]
        public string[] SAS_GetProviderNames() {
            object[] results = this.Invoke("SAS_GetProviderNames", new object[0]);
            return ((string[])(results[0]));
        }
        
        public void SAS_GetProviderNamesAsync() {
            this.SAS_GetProviderNamesAsync(null);
        }
        
        public void SAS_GetProviderNamesAsync(object userState) {
            if ((this.SAS_GetProviderNamesOperationCompleted == null)) {
                this.SAS_GetProviderNamesOperationCompleted = new System.Threading.SendOrPostCallback(this.OnSAS_GetProviderNamesOperationCompleted);
            }
            this.InvokeAsync("SAS_GetProviderNames", new object[0], this.SAS_GetProviderNamesOperationCompleted, userState);
        }
        
        private void OnSAS_GetProviderNamesOperationCompleted(object arg) {
            if ((this.SAS_GetProviderNamesCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.SAS_GetProviderNamesCompleted(this, new SAS_GetProviderNamesCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:GlobalInterface-IPatientWebService#SAS_GetParams", RequestNamespace="urn:GlobalInterface-IPatientWebService", ResponseNamespace="urn:GlobalInterface-IPatientWebService")]
        [return: System.Xml.Serialization.SoapElementAttribute("return")]
        public object SAS_GetParams(string ProviderName, ref object OwnerData) {
            object[] results = this.Invoke("SAS_GetParams", new object[] {
                        ProviderName,
                        OwnerData});
            OwnerData = ((object)(results[1]));
            return ((object)(results[0]));
        }
        
        public void SAS_GetParamsAsync(string ProviderName, object OwnerData) {
            this.SAS_GetParamsAsync(ProviderName, OwnerData, null);
        }
        
        public void SAS_GetParamsAsync(string ProviderName, object OwnerData, object userState) {
            if ((this.SAS_GetParamsOperationCompleted == null)) {
                this.SAS_GetParamsOperationCompleted = new System.Threading.SendOrPostCallback(this.OnSAS_GetParamsOperationCompleted);
            }
            this.InvokeAsync("SAS_GetParams", new object[] {
                        ProviderName,
                        OwnerData}, this.SAS_GetParamsOperationCompleted, userState);
        }
        
        private void OnSAS_GetParamsOperationCompleted(object arg) {
            if ((this.SAS_GetParamsCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.SAS_GetParamsCompleted(this, new SAS_GetParamsCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:GlobalInterface-IPatientWebService#SAS_RowRequest", RequestNamespace="urn:GlobalInterface-IPatientWebService", ResponseNamespace="urn:GlobalInterface-IPatientWebService")]
        [return: System.Xml.Serialization.SoapElementAttribute("return")]
        public object SAS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData) {
            object[] results = this.Invoke("SAS_RowRequest", new object[] {
                        ProviderName,
                        Row,
                        RequestType,
                        OwnerData});
            OwnerData = ((object)(results[1]));
            return ((object)(results[0]));
        }
        
        public void SAS_RowRequestAsync(string ProviderName, object Row, int RequestType, object OwnerData) {
            this.SAS_RowRequestAsync(ProviderName, Row, RequestType, OwnerData, null);
        }
        
        public void SAS_RowRequestAsync(string ProviderName, object Row, int RequestType, object OwnerData, object userState) {
            if ((this.SAS_RowRequestOperationCompleted == null)) {
                this.SAS_RowRequestOperationCompleted = new System.Threading.SendOrPostCallback(this.OnSAS_RowRequestOperationCompleted);
            }
            this.InvokeAsync("SAS_RowRequest", new object[] {
                        ProviderName,
                        Row,
                        RequestType,
                        OwnerData}, this.SAS_RowRequestOperationCompleted, userState);
        }
        
        private void OnSAS_RowRequestOperationCompleted(object arg) {
            if ((this.SAS_RowRequestCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.SAS_RowRequestCompleted(this, new SAS_RowRequestCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:GlobalInterface-IPatientWebService#SAS_Execute", RequestNamespace="urn:GlobalInterface-IPatientWebService", ResponseNamespace="urn:GlobalInterface-IPatientWebService")]
        public void SAS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData) {
            object[] results = this.Invoke("SAS_Execute", new object[] {
                        ProviderName,
                        CommandText,
                        Params,
                        OwnerData});
            Params = ((object)(results[0]));
            OwnerData = ((object)(results[1]));
        }
        
        public void SAS_ExecuteAsync(string ProviderName, string CommandText, object Params, object OwnerData) {
            this.SAS_ExecuteAsync(ProviderName, CommandText, Params, OwnerData, null);
        }
        
        public void SAS_ExecuteAsync(string ProviderName, string CommandText, object Params, object OwnerData, object userState) {
            if ((this.SAS_ExecuteOperationCompleted == null)) {
                this.SAS_ExecuteOperationCompleted = new System.Threading.SendOrPostCallback(this.OnSAS_ExecuteOperationCompleted);
            }
            this.InvokeAsync("SAS_Execute", new object[] {
                        ProviderName,
                        CommandText,
                        Params,
                        OwnerData}, this.SAS_ExecuteOperationCompleted, userState);
        }
        
        private void OnSAS_ExecuteOperationCompleted(object arg) {
            if ((this.SAS_ExecuteCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.SAS_ExecuteCompleted(this, new SAS_ExecuteCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:GlobalInterface-IPatientWebService#PatientSearch", RequestNamespace="urn:GlobalInterface-IPatientWebService", ResponseNamespace="urn:GlobalInterface-IPatientWebService")]
        [return: System.Xml.Serialization.SoapElementAttribute("resultCode")]
        public int PatientSearch(TPatientSearchContainer aPatientSearchContainer, out string SearchResultXML) {
            object[] results = this.Invoke("PatientSearch", new object[] {
                        aPatientSearchContainer});
            SearchResultXML = ((string)(results[1]));
            return ((int)(results[0]));
        }
        
        public void PatientSearchAsync(TPatientSearchContainer aPatientSearchContainer) {
            this.PatientSearchAsync(aPatientSearchContainer, null);
        }
        
        public void PatientSearchAsync(TPatientSearchContainer aPatientSearchContainer, object userState) {
            if ((this.PatientSearchOperationCompleted == null)) {
                this.PatientSearchOperationCompleted = new System.Threading.SendOrPostCallback(this.OnPatientSearchOperationCompleted);
            }
            this.InvokeAsync("PatientSearch", new object[] {
                        aPatientSearchContainer}, this.PatientSearchOperationCompleted, userState);
        }
        
        private void OnPatientSearchOperationCompleted(object arg) {
            if ((this.PatientSearchCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.PatientSearchCompleted(this, new PatientSearchCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:GlobalInterface-IPatientWebService#PatientAddOrUpdate", RequestNamespace="urn:GlobalInterface-IPatientWebService", ResponseNamespace="urn:GlobalInterface-IPatientWebService")]
        [return: System.Xml.Serialization.SoapElementAttribute("return")]
        public int PatientAddOrUpdate(TPatientDemographicInformation aPatientDemographicInformation) {
            object[] results = this.Invoke("PatientAddOrUpdate", new object[] {
                        aPatientDemographicInformation});
            return ((int)(results[0]));
        }
        
        public void PatientAddOrUpdateAsync(TPatientDemographicInformation aPatientDemographicInformation) {
            this.PatientAddOrUpdateAsync(aPatientDemographicInformation, null);
        }
        
        public void PatientAddOrUpdateAsync(TPatientDemographicInformation aPatientDemographicInformation, object userState) {
            if ((this.PatientAddOrUpdateOperationCompleted == null)) {
                this.PatientAddOrUpdateOperationCompleted = new System.Threading.SendOrPostCallback(this.OnPatientAddOrUpdateOperationCompleted);
            }
            this.InvokeAsync("PatientAddOrUpdate", new object[] {
                        aPatientDemographicInformation}, this.PatientAddOrUpdateOperationCompleted, userState);
        }
        
        private void OnPatientAddOrUpdateOperationCompleted(object arg) {
            if ((this.PatientAddOrUpdateCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.PatientAddOrUpdateCompleted(this, new PatientAddOrUpdateCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:GlobalInterface-IPatientWebService#AddPatientImage", RequestNamespace="urn:GlobalInterface-IPatientWebService", ResponseNamespace="urn:GlobalInterface-IPatientWebService")]
        [return: System.Xml.Serialization.SoapElementAttribute("return")]
        public int AddPatientImage(int aPatientId, [System.Xml.Serialization.SoapElementAttribute(DataType="base64Binary")] byte[] aImageAsByteDynArray, string aDescription, string aFileName) {
            object[] results = this.Invoke("AddPatientImage", new object[] {
                        aPatientId,
                        aImageAsByteDynArray,
                        aDescription,
                        aFileName});
            return ((int)(results[0]));
        }
        
        public void AddPatientImageAsync(int aPatientId, byte[] aImageAsByteDynArray, string aDescription, string aFileName) {
            this.AddPatientImageAsync(aPatientId, aImageAsByteDynArray, aDescription, aFileName, null);
        }
        
        public void AddPatientImageAsync(int aPatientId, byte[] aImageAsByteDynArray, string aDescription, string aFileName, object userState) {
            if ((this.AddPatientImageOperationCompleted == null)) {
                this.AddPatientImageOperationCompleted = new System.Threading.SendOrPostCallback(this.OnAddPatientImageOperationCompleted);
            }
            this.InvokeAsync("AddPatientImage", new object[] {
                        aPatientId,
                        aImageAsByteDynArray,
                        aDescription,
                        aFileName}, this.AddPatientImageOperationCompleted, userState);
        }
        
        private void OnAddPatientImageOperationCompleted(object arg) {
            if ((this.AddPatientImageCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.AddPatientImageCompleted(this, new AddPatientImageCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:GlobalInterface-IPatientWebService#AddPatientDocument", RequestNamespace="urn:GlobalInterface-IPatientWebService", ResponseNamespace="urn:GlobalInterface-IPatientWebService")]
        [return: System.Xml.Serialization.SoapElementAttribute("return")]
        public int AddPatientDocument(int aPatientId, [System.Xml.Serialization.SoapElementAttribute(DataType="base64Binary")] byte[] aImageAsByteDynArray, string aDescription, string aFileName) {
            object[] results = this.Invoke("AddPatientDocument", new object[] {
                        aPatientId,
                        aImageAsByteDynArray,
                        aDescription,
                        aFileName});
            return ((int)(results[0]));
        }
        
        public void AddPatientDocumentAsync(int aPatientId, byte[] aImageAsByteDynArray, string aDescription, string aFileName) {
            this.AddPatientDocumentAsync(aPatientId, aImageAsByteDynArray, aDescription, aFileName, null);
        }
        
        public void AddPatientDocumentAsync(int aPatientId, byte[] aImageAsByteDynArray, string aDescription, string aFileName, object userState) {
            if ((this.AddPatientDocumentOperationCompleted == null)) {
                this.AddPatientDocumentOperationCompleted = new System.Threading.SendOrPostCallback(this.OnAddPatientDocumentOperationCompleted);
            }
            this.InvokeAsync("AddPatientDocument", new object[] {
                        aPatientId,
                        aImageAsByteDynArray,
                        aDescription,
                        aFileName}, this.AddPatientDocumentOperationCompleted, userState);
        }
        
        private void OnAddPatientDocumentOperationCompleted(object arg) {
            if ((this.AddPatientDocumentCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.AddPatientDocumentCompleted(this, new AddPatientDocumentCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:GlobalInterface-IPatientWebService#AddPatientAttachment", RequestNamespace="urn:GlobalInterface-IPatientWebService", ResponseNamespace="urn:GlobalInterface-IPatientWebService")]
        [return: System.Xml.Serialization.SoapElementAttribute("return")]
        public int AddPatientAttachment(int aPatientId, [System.Xml.Serialization.SoapElementAttribute(DataType="base64Binary")] byte[] aImageAsByteDynArray, string aDescription, string aFileName) {
            object[] results = this.Invoke("AddPatientAttachment", new object[] {
                        aPatientId,
                        aImageAsByteDynArray,
                        aDescription,
                        aFileName});
            return ((int)(results[0]));
        }
        
        public void AddPatientAttachmentAsync(int aPatientId, byte[] aImageAsByteDynArray, string aDescription, string aFileName) {
            this.AddPatientAttachmentAsync(aPatientId, aImageAsByteDynArray, aDescription, aFileName, null);
        }
        
        public void AddPatientAttachmentAsync(int aPatientId, byte[] aImageAsByteDynArray, string aDescription, string aFileName, object userState) {
            if ((this.AddPatientAttachmentOperationCompleted == null)) {
                this.AddPatientAttachmentOperationCompleted = new System.Threading.SendOrPostCallback(this.OnAddPatientAttachmentOperationCompleted);
            }
            this.InvokeAsync("AddPatientAttachment", new object[] {
                        aPatientId,
                        aImageAsByteDynArray,
                        aDescription,
                        aFileName}, this.AddPatientAttachmentOperationCompleted, userState);
        }
        
        private void OnAddPatientAttachmentOperationCompleted(object arg) {
            if ((this.AddPatientAttachmentCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.AddPatientAttachmentCompleted(this, new AddPatientAttachmentCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:GlobalInterface-IPatientWebService#AddPatientMeasure", RequestNamespace="urn:GlobalInterface-IPatientWebService", ResponseNamespace="urn:GlobalInterface-IPatientWebService")]
        [return: System.Xml.Serialization.SoapElementAttribute("return")]
        public int AddPatientMeasure(int aPatientId, string AMeasureCode, string AMeasureLongDescription, System.DateTime AMeasureDateTime, string AMeasureValue) {
            object[] results = this.Invoke("AddPatientMeasure", new object[] {
                        aPatientId,
                        AMeasureCode,
                        AMeasureLongDescription,
                        AMeasureDateTime,
                        AMeasureValue});
            return ((int)(results[0]));
        }
        
        public void AddPatientMeasureAsync(int aPatientId, string AMeasureCode, string AMeasureLongDescription, System.DateTime AMeasureDateTime, string AMeasureValue) {
            this.AddPatientMeasureAsync(aPatientId, AMeasureCode, AMeasureLongDescription, AMeasureDateTime, AMeasureValue, null);
        }
        
        public void AddPatientMeasureAsync(int aPatientId, string AMeasureCode, string AMeasureLongDescription, System.DateTime AMeasureDateTime, string AMeasureValue, object userState) {
            if ((this.AddPatientMeasureOperationCompleted == null)) {
                this.AddPatientMeasureOperationCompleted = new System.Threading.SendOrPostCallback(this.OnAddPatientMeasureOperationCompleted);
            }
            this.InvokeAsync("AddPatientMeasure", new object[] {
                        aPatientId,
                        AMeasureCode,
                        AMeasureLongDescription,
                        AMeasureDateTime,
                        AMeasureValue}, this.AddPatientMeasureOperationCompleted, userState);
        }
        
        private void OnAddPatientMeasureOperationCompleted(object arg) {
            if ((this.AddPatientMeasureCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.AddPatientMeasureCompleted(this, new AddPatientMeasureCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        [System.Web.Services.Protocols.SoapRpcMethodAttribute("urn:GlobalInterface-IPatientWebService#AddPatientPCEHRDocument", RequestNamespace="urn:GlobalInterface-IPatientWebService", ResponseNamespace="urn:GlobalInterface-IPatientWebService")]
        [return: System.Xml.Serialization.SoapElementAttribute("return")]
        public int AddPatientPCEHRDocument(int aPatientId, [System.Xml.Serialization.SoapElementAttribute(DataType="base64Binary")] byte[] aImageAsByteDynArray, string aDescription, string aFileName, string PcehrDocumentId, string PcehrRepositoryId, int VersionNumber, int DocumentSetId) {
            object[] results = this.Invoke("AddPatientPCEHRDocument", new object[] {
                        aPatientId,
                        aImageAsByteDynArray,
                        aDescription,
                        aFileName,
                        PcehrDocumentId,
                        PcehrRepositoryId,
                        VersionNumber,
                        DocumentSetId});
            return ((int)(results[0]));
        }
        
        public void AddPatientPCEHRDocumentAsync(int aPatientId, byte[] aImageAsByteDynArray, string aDescription, string aFileName, string PcehrDocumentId, string PcehrRepositoryId, int VersionNumber, int DocumentSetId) {
            this.AddPatientPCEHRDocumentAsync(aPatientId, aImageAsByteDynArray, aDescription, aFileName, PcehrDocumentId, PcehrRepositoryId, VersionNumber, DocumentSetId, null);
        }
        
        public void AddPatientPCEHRDocumentAsync(int aPatientId, byte[] aImageAsByteDynArray, string aDescription, string aFileName, string PcehrDocumentId, string PcehrRepositoryId, int VersionNumber, int DocumentSetId, object userState) {
            if ((this.AddPatientPCEHRDocumentOperationCompleted == null)) {
                this.AddPatientPCEHRDocumentOperationCompleted = new System.Threading.SendOrPostCallback(this.OnAddPatientPCEHRDocumentOperationCompleted);
            }
            this.InvokeAsync("AddPatientPCEHRDocument", new object[] {
                        aPatientId,
                        aImageAsByteDynArray,
                        aDescription,
                        aFileName,
                        PcehrDocumentId,
                        PcehrRepositoryId,
                        VersionNumber,
                        DocumentSetId}, this.AddPatientPCEHRDocumentOperationCompleted, userState);
        }
        
        private void OnAddPatientPCEHRDocumentOperationCompleted(object arg) {
            if ((this.AddPatientPCEHRDocumentCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.AddPatientPCEHRDocumentCompleted(this, new AddPatientPCEHRDocumentCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        public new void CancelAsync(object userState) {
            base.CancelAsync(userState);
        }
        
        private bool IsLocalFileSystemWebService(string url) {
            if (((url == null) 
                        || (url == string.Empty))) {
                return false;
            }
            System.Uri wsUri = new System.Uri(url);
            if (((wsUri.Port >= 1024) 
                        && (string.Compare(wsUri.Host, "localHost", System.StringComparison.OrdinalIgnoreCase) == 0))) {
                return true;
            }
            return false;
        }
    }
}

#pragma warning restore 1591
