namespace Prirador.SharePoint.FileUploader.Services.UserGroup {

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    public partial class UserGroupSoapClient : System.ServiceModel.ClientBase<UserGroupSoap>, UserGroupSoap {
        
        private System.ServiceModel.ClientBase<UserGroupSoap>.BeginOperationDelegate OnBeginGetUserCollectionFromSiteDelegate;
        
        private System.ServiceModel.ClientBase<UserGroupSoap>.EndOperationDelegate OnEndGetUserCollectionFromSiteDelegate;
        
        private System.Threading.SendOrPostCallback OnGetUserCollectionFromSiteCompletedDelegate;
        
        private System.ServiceModel.ClientBase<UserGroupSoap>.BeginOperationDelegate OnBeginGetUserCollectionFromWebDelegate;
        
        private System.ServiceModel.ClientBase<UserGroupSoap>.EndOperationDelegate OnEndGetUserCollectionFromWebDelegate;
        
        private System.Threading.SendOrPostCallback OnGetUserCollectionFromWebCompletedDelegate;
        
        private System.ServiceModel.ClientBase<UserGroupSoap>.BeginOperationDelegate OnBeginGetAllUserCollectionFromWebDelegate;
        
        private System.ServiceModel.ClientBase<UserGroupSoap>.EndOperationDelegate OnEndGetAllUserCollectionFromWebDelegate;
        
        private System.Threading.SendOrPostCallback OnGetAllUserCollectionFromWebCompletedDelegate;
        
        private System.ServiceModel.ClientBase<UserGroupSoap>.BeginOperationDelegate OnBeginGetUserCollectionFromGroupDelegate;
        
        private System.ServiceModel.ClientBase<UserGroupSoap>.EndOperationDelegate OnEndGetUserCollectionFromGroupDelegate;
        
        private System.Threading.SendOrPostCallback OnGetUserCollectionFromGroupCompletedDelegate;
        
        private System.ServiceModel.ClientBase<UserGroupSoap>.BeginOperationDelegate OnBeginGetUserCollectionFromRoleDelegate;
        
        private System.ServiceModel.ClientBase<UserGroupSoap>.EndOperationDelegate OnEndGetUserCollectionFromRoleDelegate;
        
        private System.Threading.SendOrPostCallback OnGetUserCollectionFromRoleCompletedDelegate;
        
        private System.ServiceModel.ClientBase<UserGroupSoap>.BeginOperationDelegate OnBeginGetUserCollectionDelegate;
        
        private System.ServiceModel.ClientBase<UserGroupSoap>.EndOperationDelegate OnEndGetUserCollectionDelegate;
        
        private System.Threading.SendOrPostCallback OnGetUserCollectionCompletedDelegate;
        
        private System.ServiceModel.ClientBase<UserGroupSoap>.BeginOperationDelegate OnBeginGetUserInfoDelegate;
        
        private System.ServiceModel.ClientBase<UserGroupSoap>.EndOperationDelegate OnEndGetUserInfoDelegate;
        
        private System.Threading.SendOrPostCallback OnGetUserInfoCompletedDelegate;
        
        private System.ServiceModel.ClientBase<UserGroupSoap>.BeginOperationDelegate OnBeginAddUserToGroupDelegate;
        
        private System.ServiceModel.ClientBase<UserGroupSoap>.EndOperationDelegate OnEndAddUserToGroupDelegate;
        
        private System.Threading.SendOrPostCallback OnAddUserToGroupCompletedDelegate;
        
        private System.ServiceModel.ClientBase<UserGroupSoap>.BeginOperationDelegate OnBeginAddUserCollectionToGroupDelegate;
        
        private System.ServiceModel.ClientBase<UserGroupSoap>.EndOperationDelegate OnEndAddUserCollectionToGroupDelegate;
        
        private System.Threading.SendOrPostCallback OnAddUserCollectionToGroupCompletedDelegate;
        
        private System.ServiceModel.ClientBase<UserGroupSoap>.BeginOperationDelegate OnBeginAddUserToRoleDelegate;
        
        private System.ServiceModel.ClientBase<UserGroupSoap>.EndOperationDelegate OnEndAddUserToRoleDelegate;
        
        private System.Threading.SendOrPostCallback OnAddUserToRoleCompletedDelegate;
        
        private System.ServiceModel.ClientBase<UserGroupSoap>.BeginOperationDelegate OnBeginAddUserCollectionToRoleDelegate;
        
        private System.ServiceModel.ClientBase<UserGroupSoap>.EndOperationDelegate OnEndAddUserCollectionToRoleDelegate;
        
        private System.Threading.SendOrPostCallback OnAddUserCollectionToRoleCompletedDelegate;
        
        private System.ServiceModel.ClientBase<UserGroupSoap>.BeginOperationDelegate OnBeginUpdateUserInfoDelegate;
        
        private System.ServiceModel.ClientBase<UserGroupSoap>.EndOperationDelegate OnEndUpdateUserInfoDelegate;
        
        private System.Threading.SendOrPostCallback OnUpdateUserInfoCompletedDelegate;
        
        private System.ServiceModel.ClientBase<UserGroupSoap>.BeginOperationDelegate OnBeginRemoveUserFromSiteDelegate;
        
        private System.ServiceModel.ClientBase<UserGroupSoap>.EndOperationDelegate OnEndRemoveUserFromSiteDelegate;
        
        private System.Threading.SendOrPostCallback OnRemoveUserFromSiteCompletedDelegate;
        
        private System.ServiceModel.ClientBase<UserGroupSoap>.BeginOperationDelegate OnBeginRemoveUserCollectionFromSiteDelegate;
        
        private System.ServiceModel.ClientBase<UserGroupSoap>.EndOperationDelegate OnEndRemoveUserCollectionFromSiteDelegate;
        
        private System.Threading.SendOrPostCallback OnRemoveUserCollectionFromSiteCompletedDelegate;
        
        private System.ServiceModel.ClientBase<UserGroupSoap>.BeginOperationDelegate OnBeginRemoveUserFromWebDelegate;
        
        private System.ServiceModel.ClientBase<UserGroupSoap>.EndOperationDelegate OnEndRemoveUserFromWebDelegate;
        
        private System.Threading.SendOrPostCallback OnRemoveUserFromWebCompletedDelegate;
        
        private System.ServiceModel.ClientBase<UserGroupSoap>.BeginOperationDelegate OnBeginRemoveUserFromGroupDelegate;
        
        private System.ServiceModel.ClientBase<UserGroupSoap>.EndOperationDelegate OnEndRemoveUserFromGroupDelegate;
        
        private System.Threading.SendOrPostCallback OnRemoveUserFromGroupCompletedDelegate;
        
        private System.ServiceModel.ClientBase<UserGroupSoap>.BeginOperationDelegate OnBeginRemoveUserCollectionFromGroupDelegate;
        
        private System.ServiceModel.ClientBase<UserGroupSoap>.EndOperationDelegate OnEndRemoveUserCollectionFromGroupDelegate;
        
        private System.Threading.SendOrPostCallback OnRemoveUserCollectionFromGroupCompletedDelegate;
        
        private System.ServiceModel.ClientBase<UserGroupSoap>.BeginOperationDelegate OnBeginRemoveUserFromRoleDelegate;
        
        private System.ServiceModel.ClientBase<UserGroupSoap>.EndOperationDelegate OnEndRemoveUserFromRoleDelegate;
        
        private System.Threading.SendOrPostCallback OnRemoveUserFromRoleCompletedDelegate;
        
        private System.ServiceModel.ClientBase<UserGroupSoap>.BeginOperationDelegate OnBeginRemoveUserCollectionFromRoleDelegate;
        
        private System.ServiceModel.ClientBase<UserGroupSoap>.EndOperationDelegate OnEndRemoveUserCollectionFromRoleDelegate;
        
        private System.Threading.SendOrPostCallback OnRemoveUserCollectionFromRoleCompletedDelegate;
        
        private System.ServiceModel.ClientBase<UserGroupSoap>.BeginOperationDelegate OnBeginGetGroupCollectionFromSiteDelegate;
        
        private System.ServiceModel.ClientBase<UserGroupSoap>.EndOperationDelegate OnEndGetGroupCollectionFromSiteDelegate;
        
        private System.Threading.SendOrPostCallback OnGetGroupCollectionFromSiteCompletedDelegate;
        
        private System.ServiceModel.ClientBase<UserGroupSoap>.BeginOperationDelegate OnBeginGetGroupCollectionFromWebDelegate;
        
        private System.ServiceModel.ClientBase<UserGroupSoap>.EndOperationDelegate OnEndGetGroupCollectionFromWebDelegate;
        
        private System.Threading.SendOrPostCallback OnGetGroupCollectionFromWebCompletedDelegate;
        
        private System.ServiceModel.ClientBase<UserGroupSoap>.BeginOperationDelegate OnBeginGetGroupCollectionFromRoleDelegate;
        
        private System.ServiceModel.ClientBase<UserGroupSoap>.EndOperationDelegate OnEndGetGroupCollectionFromRoleDelegate;
        
        private System.Threading.SendOrPostCallback OnGetGroupCollectionFromRoleCompletedDelegate;
        
        private System.ServiceModel.ClientBase<UserGroupSoap>.BeginOperationDelegate OnBeginGetGroupCollectionFromUserDelegate;
        
        private System.ServiceModel.ClientBase<UserGroupSoap>.EndOperationDelegate OnEndGetGroupCollectionFromUserDelegate;
        
        private System.Threading.SendOrPostCallback OnGetGroupCollectionFromUserCompletedDelegate;
        
        private System.ServiceModel.ClientBase<UserGroupSoap>.BeginOperationDelegate OnBeginGetGroupCollectionDelegate;
        
        private System.ServiceModel.ClientBase<UserGroupSoap>.EndOperationDelegate OnEndGetGroupCollectionDelegate;
        
        private System.Threading.SendOrPostCallback OnGetGroupCollectionCompletedDelegate;
        
        private System.ServiceModel.ClientBase<UserGroupSoap>.BeginOperationDelegate OnBeginGetGroupInfoDelegate;
        
        private System.ServiceModel.ClientBase<UserGroupSoap>.EndOperationDelegate OnEndGetGroupInfoDelegate;
        
        private System.Threading.SendOrPostCallback OnGetGroupInfoCompletedDelegate;
        
        private System.ServiceModel.ClientBase<UserGroupSoap>.BeginOperationDelegate OnBeginAddGroupDelegate;
        
        private System.ServiceModel.ClientBase<UserGroupSoap>.EndOperationDelegate OnEndAddGroupDelegate;
        
        private System.Threading.SendOrPostCallback OnAddGroupCompletedDelegate;
        
        private System.ServiceModel.ClientBase<UserGroupSoap>.BeginOperationDelegate OnBeginAddGroupToRoleDelegate;
        
        private System.ServiceModel.ClientBase<UserGroupSoap>.EndOperationDelegate OnEndAddGroupToRoleDelegate;
        
        private System.Threading.SendOrPostCallback OnAddGroupToRoleCompletedDelegate;
        
        private System.ServiceModel.ClientBase<UserGroupSoap>.BeginOperationDelegate OnBeginUpdateGroupInfoDelegate;
        
        private System.ServiceModel.ClientBase<UserGroupSoap>.EndOperationDelegate OnEndUpdateGroupInfoDelegate;
        
        private System.Threading.SendOrPostCallback OnUpdateGroupInfoCompletedDelegate;
        
        private System.ServiceModel.ClientBase<UserGroupSoap>.BeginOperationDelegate OnBeginRemoveGroupDelegate;
        
        private System.ServiceModel.ClientBase<UserGroupSoap>.EndOperationDelegate OnEndRemoveGroupDelegate;
        
        private System.Threading.SendOrPostCallback OnRemoveGroupCompletedDelegate;
        
        private System.ServiceModel.ClientBase<UserGroupSoap>.BeginOperationDelegate OnBeginRemoveGroupFromRoleDelegate;
        
        private System.ServiceModel.ClientBase<UserGroupSoap>.EndOperationDelegate OnEndRemoveGroupFromRoleDelegate;
        
        private System.Threading.SendOrPostCallback OnRemoveGroupFromRoleCompletedDelegate;
        
        private System.ServiceModel.ClientBase<UserGroupSoap>.BeginOperationDelegate OnBeginGetRoleCollectionFromWebDelegate;
        
        private System.ServiceModel.ClientBase<UserGroupSoap>.EndOperationDelegate OnEndGetRoleCollectionFromWebDelegate;
        
        private System.Threading.SendOrPostCallback OnGetRoleCollectionFromWebCompletedDelegate;
        
        private System.ServiceModel.ClientBase<UserGroupSoap>.BeginOperationDelegate OnBeginGetRoleCollectionFromGroupDelegate;
        
        private System.ServiceModel.ClientBase<UserGroupSoap>.EndOperationDelegate OnEndGetRoleCollectionFromGroupDelegate;
        
        private System.Threading.SendOrPostCallback OnGetRoleCollectionFromGroupCompletedDelegate;
        
        private System.ServiceModel.ClientBase<UserGroupSoap>.BeginOperationDelegate OnBeginGetRoleCollectionFromUserDelegate;
        
        private System.ServiceModel.ClientBase<UserGroupSoap>.EndOperationDelegate OnEndGetRoleCollectionFromUserDelegate;
        
        private System.Threading.SendOrPostCallback OnGetRoleCollectionFromUserCompletedDelegate;
        
        private System.ServiceModel.ClientBase<UserGroupSoap>.BeginOperationDelegate OnBeginGetRoleCollectionDelegate;
        
        private System.ServiceModel.ClientBase<UserGroupSoap>.EndOperationDelegate OnEndGetRoleCollectionDelegate;
        
        private System.Threading.SendOrPostCallback OnGetRoleCollectionCompletedDelegate;
        
        private System.ServiceModel.ClientBase<UserGroupSoap>.BeginOperationDelegate OnBeginGetRoleInfoDelegate;
        
        private System.ServiceModel.ClientBase<UserGroupSoap>.EndOperationDelegate OnEndGetRoleInfoDelegate;
        
        private System.Threading.SendOrPostCallback OnGetRoleInfoCompletedDelegate;
        
        private System.ServiceModel.ClientBase<UserGroupSoap>.BeginOperationDelegate OnBeginAddRoleDelegate;
        
        private System.ServiceModel.ClientBase<UserGroupSoap>.EndOperationDelegate OnEndAddRoleDelegate;
        
        private System.Threading.SendOrPostCallback OnAddRoleCompletedDelegate;
        
        private System.ServiceModel.ClientBase<UserGroupSoap>.BeginOperationDelegate OnBeginAddRoleDefDelegate;
        
        private System.ServiceModel.ClientBase<UserGroupSoap>.EndOperationDelegate OnEndAddRoleDefDelegate;
        
        private System.Threading.SendOrPostCallback OnAddRoleDefCompletedDelegate;
        
        private System.ServiceModel.ClientBase<UserGroupSoap>.BeginOperationDelegate OnBeginUpdateRoleInfoDelegate;
        
        private System.ServiceModel.ClientBase<UserGroupSoap>.EndOperationDelegate OnEndUpdateRoleInfoDelegate;
        
        private System.Threading.SendOrPostCallback OnUpdateRoleInfoCompletedDelegate;
        
        private System.ServiceModel.ClientBase<UserGroupSoap>.BeginOperationDelegate OnBeginRemoveRoleDelegate;
        
        private System.ServiceModel.ClientBase<UserGroupSoap>.EndOperationDelegate OnEndRemoveRoleDelegate;
        
        private System.Threading.SendOrPostCallback OnRemoveRoleCompletedDelegate;
        
        private System.ServiceModel.ClientBase<UserGroupSoap>.BeginOperationDelegate OnBeginUpdateRoleDefInfoDelegate;
        
        private System.ServiceModel.ClientBase<UserGroupSoap>.EndOperationDelegate OnEndUpdateRoleDefInfoDelegate;
        
        private System.Threading.SendOrPostCallback OnUpdateRoleDefInfoCompletedDelegate;
        
        private System.ServiceModel.ClientBase<UserGroupSoap>.BeginOperationDelegate OnBeginGetUserLoginFromEmailDelegate;
        
        private System.ServiceModel.ClientBase<UserGroupSoap>.EndOperationDelegate OnEndGetUserLoginFromEmailDelegate;
        
        private System.Threading.SendOrPostCallback OnGetUserLoginFromEmailCompletedDelegate;
        
        private System.ServiceModel.ClientBase<UserGroupSoap>.BeginOperationDelegate OnBeginGetRolesAndPermissionsForCurrentUserDelegate;
        
        private System.ServiceModel.ClientBase<UserGroupSoap>.EndOperationDelegate OnEndGetRolesAndPermissionsForCurrentUserDelegate;
        
        private System.Threading.SendOrPostCallback OnGetRolesAndPermissionsForCurrentUserCompletedDelegate;
        
        private System.ServiceModel.ClientBase<UserGroupSoap>.BeginOperationDelegate OnBeginGetRolesAndPermissionsForSiteDelegate;
        
        private System.ServiceModel.ClientBase<UserGroupSoap>.EndOperationDelegate OnEndGetRolesAndPermissionsForSiteDelegate;
        
        private System.Threading.SendOrPostCallback OnGetRolesAndPermissionsForSiteCompletedDelegate;
        
        private System.ServiceModel.ClientBase<UserGroupSoap>.BeginOperationDelegate OnBeginOpenDelegate;
        
        private System.ServiceModel.ClientBase<UserGroupSoap>.EndOperationDelegate OnEndOpenDelegate;
        
        private System.Threading.SendOrPostCallback OnOpenCompletedDelegate;
        
        private System.ServiceModel.ClientBase<UserGroupSoap>.BeginOperationDelegate OnBeginCloseDelegate;
        
        private System.ServiceModel.ClientBase<UserGroupSoap>.EndOperationDelegate OnEndCloseDelegate;
        
        private System.Threading.SendOrPostCallback OnCloseCompletedDelegate;

        public event System.EventHandler<GetUserCollectionFromSiteCompletedEventArgs> GetUserCollectionFromSiteCompleted;
        
        public event System.EventHandler<GetUserCollectionFromWebCompletedEventArgs> GetUserCollectionFromWebCompleted;
        
        public event System.EventHandler<GetAllUserCollectionFromWebCompletedEventArgs> GetAllUserCollectionFromWebCompleted;
        
        public event System.EventHandler<GetUserCollectionFromGroupCompletedEventArgs> GetUserCollectionFromGroupCompleted;
        
        public event System.EventHandler<GetUserCollectionFromRoleCompletedEventArgs> GetUserCollectionFromRoleCompleted;
        
        public event System.EventHandler<GetUserCollectionCompletedEventArgs> GetUserCollectionCompleted;
        
        public event System.EventHandler<GetUserInfoCompletedEventArgs> GetUserInfoCompleted;
        
        public event System.EventHandler<System.ComponentModel.AsyncCompletedEventArgs> AddUserToGroupCompleted;
        
        public event System.EventHandler<System.ComponentModel.AsyncCompletedEventArgs> AddUserCollectionToGroupCompleted;
        
        public event System.EventHandler<System.ComponentModel.AsyncCompletedEventArgs> AddUserToRoleCompleted;

        public UserGroupSoapClient() {
        }

        public UserGroupSoapClient(string endpointConfigurationName) : 
                base(endpointConfigurationName) {
        }

        public UserGroupSoapClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }

        public UserGroupSoapClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }

        public UserGroupSoapClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }

        public System.Net.CookieContainer CookieContainer {
            get {
                System.ServiceModel.Channels.IHttpCookieContainerManager httpCookieContainerManager = this.InnerChannel.GetProperty<System.ServiceModel.Channels.IHttpCookieContainerManager>();
                if ((httpCookieContainerManager != null)) {
                    return httpCookieContainerManager.CookieContainer;
                }
                else {
                    return null;
                }
            }
            set {
                System.ServiceModel.Channels.IHttpCookieContainerManager httpCookieContainerManager = this.InnerChannel.GetProperty<System.ServiceModel.Channels.IHttpCookieContainerManager>();
                if ((httpCookieContainerManager != null)) {
                    httpCookieContainerManager.CookieContainer = value;
                }
                else {
                    throw new System.InvalidOperationException("Unable to set the CookieContainer. Please make sure the binding contains an HttpCo" +
                            "okieContainerBindingElement.");
                }
            }
        }
    }
}
