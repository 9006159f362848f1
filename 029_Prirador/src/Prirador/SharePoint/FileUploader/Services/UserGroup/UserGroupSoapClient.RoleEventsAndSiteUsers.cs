namespace Prirador.SharePoint.FileUploader.Services.UserGroup {
    using System;

    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public partial class UserGroupSoapClient : System.ServiceModel.ClientBase<UserGroupSoap>, UserGroupSoap {
        public event System.EventHandler<GetRoleCollectionFromGroupCompletedEventArgs> GetRoleCollectionFromGroupCompleted;

        public event System.EventHandler<GetRoleCollectionFromUserCompletedEventArgs> GetRoleCollectionFromUserCompleted;

        public event System.EventHandler<GetRoleCollectionCompletedEventArgs> GetRoleCollectionCompleted;

        public event System.EventHandler<GetRoleInfoCompletedEventArgs> GetRoleInfoCompleted;

        public event System.EventHandler<System.ComponentModel.AsyncCompletedEventArgs> AddRoleCompleted;

        public event System.EventHandler<System.ComponentModel.AsyncCompletedEventArgs> AddRoleDefCompleted;

        public event System.EventHandler<System.ComponentModel.AsyncCompletedEventArgs> UpdateRoleInfoCompleted;

        public event System.EventHandler<System.ComponentModel.AsyncCompletedEventArgs> UpdateRoleDefInfoCompleted;

        public event System.EventHandler<System.ComponentModel.AsyncCompletedEventArgs> RemoveRoleCompleted;

        public event System.EventHandler<GetUserLoginFromEmailCompletedEventArgs> GetUserLoginFromEmailCompleted;

        public event System.EventHandler<GetRolesAndPermissionsForCurrentUserCompletedEventArgs> GetRolesAndPermissionsForCurrentUserCompleted;

        public event System.EventHandler<GetRolesAndPermissionsForSiteCompletedEventArgs> GetRolesAndPermissionsForSiteCompleted;

        public event System.EventHandler<System.ComponentModel.AsyncCompletedEventArgs> OpenCompleted;

        public event System.EventHandler<System.ComponentModel.AsyncCompletedEventArgs> CloseCompleted;

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.IAsyncResult UserGroupSoap.BeginGetUserCollectionFromSite(GetUserCollectionFromSiteRequest request, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginGetUserCollectionFromSite(request, callback, asyncState);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        private System.IAsyncResult BeginGetUserCollectionFromSite(System.AsyncCallback callback, object asyncState) {
            Prirador.SharePoint.FileUploader.Services.UserGroup.GetUserCollectionFromSiteRequest inValue = new Prirador.SharePoint.FileUploader.Services.UserGroup.GetUserCollectionFromSiteRequest();
            inValue.Body = new Prirador.SharePoint.FileUploader.Services.UserGroup.GetUserCollectionFromSiteRequestBody();
            return ((Prirador.SharePoint.FileUploader.Services.UserGroup.UserGroupSoap)(this)).BeginGetUserCollectionFromSite(inValue, callback, asyncState);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        GetUserCollectionFromSiteResponse UserGroupSoap.EndGetUserCollectionFromSite(System.IAsyncResult result) {
            return base.Channel.EndGetUserCollectionFromSite(result);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        private System.Xml.Linq.XElement EndGetUserCollectionFromSite(System.IAsyncResult result) {
            Prirador.SharePoint.FileUploader.Services.UserGroup.GetUserCollectionFromSiteResponse retVal = ((Prirador.SharePoint.FileUploader.Services.UserGroup.UserGroupSoap)(this)).EndGetUserCollectionFromSite(result);
            return retVal.Body.GetUserCollectionFromSiteResult;
        }

        private System.IAsyncResult OnBeginGetUserCollectionFromSite(object[] inValues, System.AsyncCallback callback, object asyncState) {
            return this.BeginGetUserCollectionFromSite(callback, asyncState);
        }

        private object[] OnEndGetUserCollectionFromSite(System.IAsyncResult result) {
            System.Xml.Linq.XElement retVal = this.EndGetUserCollectionFromSite(result);
            return new object[] {
                    retVal};
        }

        private void OnGetUserCollectionFromSiteCompleted(object state) {
            if ((this.GetUserCollectionFromSiteCompleted != null)) {
                System.ServiceModel.ClientBase<UserGroupSoap>.InvokeAsyncCompletedEventArgs e = ((System.ServiceModel.ClientBase<UserGroupSoap>.InvokeAsyncCompletedEventArgs)(state));
                this.GetUserCollectionFromSiteCompleted(this, new GetUserCollectionFromSiteCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }

        public void GetUserCollectionFromSiteAsync() {
            this.GetUserCollectionFromSiteAsync(null);
        }

        public void GetUserCollectionFromSiteAsync(object userState) {
            if ((this.onBeginGetUserCollectionFromSiteDelegate == null)) {
                this.onBeginGetUserCollectionFromSiteDelegate = new System.ServiceModel.ClientBase<UserGroupSoap>.BeginOperationDelegate(this.OnBeginGetUserCollectionFromSite);
            }
            if ((this.onEndGetUserCollectionFromSiteDelegate == null)) {
                this.onEndGetUserCollectionFromSiteDelegate = new System.ServiceModel.ClientBase<UserGroupSoap>.EndOperationDelegate(this.OnEndGetUserCollectionFromSite);
            }
            if ((this.onGetUserCollectionFromSiteCompletedDelegate == null)) {
                this.onGetUserCollectionFromSiteCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnGetUserCollectionFromSiteCompleted);
            }
            base.InvokeAsync(this.onBeginGetUserCollectionFromSiteDelegate, null, this.onEndGetUserCollectionFromSiteDelegate, this.onGetUserCollectionFromSiteCompletedDelegate, userState);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.IAsyncResult UserGroupSoap.BeginGetUserCollectionFromWeb(GetUserCollectionFromWebRequest request, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginGetUserCollectionFromWeb(request, callback, asyncState);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        private System.IAsyncResult BeginGetUserCollectionFromWeb(System.AsyncCallback callback, object asyncState) {
            Prirador.SharePoint.FileUploader.Services.UserGroup.GetUserCollectionFromWebRequest inValue = new Prirador.SharePoint.FileUploader.Services.UserGroup.GetUserCollectionFromWebRequest();
            inValue.Body = new Prirador.SharePoint.FileUploader.Services.UserGroup.GetUserCollectionFromWebRequestBody();
            return ((Prirador.SharePoint.FileUploader.Services.UserGroup.UserGroupSoap)(this)).BeginGetUserCollectionFromWeb(inValue, callback, asyncState);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        GetUserCollectionFromWebResponse UserGroupSoap.EndGetUserCollectionFromWeb(System.IAsyncResult result) {
            return base.Channel.EndGetUserCollectionFromWeb(result);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        private System.Xml.Linq.XElement EndGetUserCollectionFromWeb(System.IAsyncResult result) {
            Prirador.SharePoint.FileUploader.Services.UserGroup.GetUserCollectionFromWebResponse retVal = ((Prirador.SharePoint.FileUploader.Services.UserGroup.UserGroupSoap)(this)).EndGetUserCollectionFromWeb(result);
            return retVal.Body.GetUserCollectionFromWebResult;
        }

        private System.IAsyncResult OnBeginGetUserCollectionFromWeb(object[] inValues, System.AsyncCallback callback, object asyncState) {
            return this.BeginGetUserCollectionFromWeb(callback, asyncState);
        }

        private object[] OnEndGetUserCollectionFromWeb(System.IAsyncResult result) {
            System.Xml.Linq.XElement retVal = this.EndGetUserCollectionFromWeb(result);
            return new object[] {
                    retVal};
        }

        private void OnGetUserCollectionFromWebCompleted(object state) {
            if ((this.GetUserCollectionFromWebCompleted != null)) {
                System.ServiceModel.ClientBase<UserGroupSoap>.InvokeAsyncCompletedEventArgs e = ((System.ServiceModel.ClientBase<UserGroupSoap>.InvokeAsyncCompletedEventArgs)(state));
                this.GetUserCollectionFromWebCompleted(this, new GetUserCollectionFromWebCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }

        public void GetUserCollectionFromWebAsync() {
            this.GetUserCollectionFromWebAsync(null);
        }

        public void GetUserCollectionFromWebAsync(object userState) {
            if ((this.onBeginGetUserCollectionFromWebDelegate == null)) {
                this.onBeginGetUserCollectionFromWebDelegate = new System.ServiceModel.ClientBase<UserGroupSoap>.BeginOperationDelegate(this.OnBeginGetUserCollectionFromWeb);
            }
            if ((this.onEndGetUserCollectionFromWebDelegate == null)) {
                this.onEndGetUserCollectionFromWebDelegate = new System.ServiceModel.ClientBase<UserGroupSoap>.EndOperationDelegate(this.OnEndGetUserCollectionFromWeb);
            }
            if ((this.onGetUserCollectionFromWebCompletedDelegate == null)) {
                this.onGetUserCollectionFromWebCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnGetUserCollectionFromWebCompleted);
            }
            base.InvokeAsync(this.onBeginGetUserCollectionFromWebDelegate, null, this.onEndGetUserCollectionFromWebDelegate, this.onGetUserCollectionFromWebCompletedDelegate, userState);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.IAsyncResult UserGroupSoap.BeginGetAllUserCollectionFromWeb(GetAllUserCollectionFromWebRequest request, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginGetAllUserCollectionFromWeb(request, callback, asyncState);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        private System.IAsyncResult BeginGetAllUserCollectionFromWeb(System.AsyncCallback callback, object asyncState) {
            Prirador.SharePoint.FileUploader.Services.UserGroup.GetAllUserCollectionFromWebRequest inValue = new Prirador.SharePoint.FileUploader.Services.UserGroup.GetAllUserCollectionFromWebRequest();
            inValue.Body = new Prirador.SharePoint.FileUploader.Services.UserGroup.GetAllUserCollectionFromWebRequestBody();
            return ((Prirador.SharePoint.FileUploader.Services.UserGroup.UserGroupSoap)(this)).BeginGetAllUserCollectionFromWeb(inValue, callback, asyncState);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        GetAllUserCollectionFromWebResponse UserGroupSoap.EndGetAllUserCollectionFromWeb(System.IAsyncResult result) {
            return base.Channel.EndGetAllUserCollectionFromWeb(result);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        private System.Xml.Linq.XElement EndGetAllUserCollectionFromWeb(System.IAsyncResult result) {
            Prirador.SharePoint.FileUploader.Services.UserGroup.GetAllUserCollectionFromWebResponse retVal = ((Prirador.SharePoint.FileUploader.Services.UserGroup.UserGroupSoap)(this)).EndGetAllUserCollectionFromWeb(result);
            return retVal.Body.GetAllUserCollectionFromWebResult;
        }

        private System.IAsyncResult OnBeginGetAllUserCollectionFromWeb(object[] inValues, System.AsyncCallback callback, object asyncState) {
            return this.BeginGetAllUserCollectionFromWeb(callback, asyncState);
        }

        private object[] OnEndGetAllUserCollectionFromWeb(System.IAsyncResult result) {
            System.Xml.Linq.XElement retVal = this.EndGetAllUserCollectionFromWeb(result);
            return new object[] {
                    retVal};
        }

        private void OnGetAllUserCollectionFromWebCompleted(object state) {
            if ((this.GetAllUserCollectionFromWebCompleted != null)) {
                System.ServiceModel.ClientBase<UserGroupSoap>.InvokeAsyncCompletedEventArgs e = ((System.ServiceModel.ClientBase<UserGroupSoap>.InvokeAsyncCompletedEventArgs)(state));
                this.GetAllUserCollectionFromWebCompleted(this, new GetAllUserCollectionFromWebCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }

        public void GetAllUserCollectionFromWebAsync() {
            this.GetAllUserCollectionFromWebAsync(null);
        }

        public void GetAllUserCollectionFromWebAsync(object userState) {
            if ((this.onBeginGetAllUserCollectionFromWebDelegate == null)) {
                this.onBeginGetAllUserCollectionFromWebDelegate = new System.ServiceModel.ClientBase<UserGroupSoap>.BeginOperationDelegate(this.OnBeginGetAllUserCollectionFromWeb);
            }
            if ((this.onEndGetAllUserCollectionFromWebDelegate == null)) {
                this.onEndGetAllUserCollectionFromWebDelegate = new System.ServiceModel.ClientBase<UserGroupSoap>.EndOperationDelegate(this.OnEndGetAllUserCollectionFromWeb);
            }
            if ((this.onGetAllUserCollectionFromWebCompletedDelegate == null)) {
                this.onGetAllUserCollectionFromWebCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnGetAllUserCollectionFromWebCompleted);
            }
            base.InvokeAsync(this.onBeginGetAllUserCollectionFromWebDelegate, null, this.onEndGetAllUserCollectionFromWebDelegate, this.onGetAllUserCollectionFromWebCompletedDelegate, userState);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.IAsyncResult UserGroupSoap.BeginGetUserCollectionFromGroup(GetUserCollectionFromGroupRequest request, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginGetUserCollectionFromGroup(request, callback, asyncState);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        private System.IAsyncResult BeginGetUserCollectionFromGroup(string groupName, System.AsyncCallback callback, object asyncState) {
            Prirador.SharePoint.FileUploader.Services.UserGroup.GetUserCollectionFromGroupRequest inValue = new Prirador.SharePoint.FileUploader.Services.UserGroup.GetUserCollectionFromGroupRequest();
            inValue.Body = new Prirador.SharePoint.FileUploader.Services.UserGroup.GetUserCollectionFromGroupRequestBody();
            inValue.Body.groupName = groupName;
            return ((Prirador.SharePoint.FileUploader.Services.UserGroup.UserGroupSoap)(this)).BeginGetUserCollectionFromGroup(inValue, callback, asyncState);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        GetUserCollectionFromGroupResponse UserGroupSoap.EndGetUserCollectionFromGroup(System.IAsyncResult result) {
            return base.Channel.EndGetUserCollectionFromGroup(result);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        private System.Xml.Linq.XElement EndGetUserCollectionFromGroup(System.IAsyncResult result) {
            Prirador.SharePoint.FileUploader.Services.UserGroup.GetUserCollectionFromGroupResponse retVal = ((Prirador.SharePoint.FileUploader.Services.UserGroup.UserGroupSoap)(this)).EndGetUserCollectionFromGroup(result);
            return retVal.Body.GetUserCollectionFromGroupResult;
        }

        private System.IAsyncResult OnBeginGetUserCollectionFromGroup(object[] inValues, System.AsyncCallback callback, object asyncState) {
            string groupName = ((string)(inValues[0]));
            return this.BeginGetUserCollectionFromGroup(groupName, callback, asyncState);
        }
    }
}
