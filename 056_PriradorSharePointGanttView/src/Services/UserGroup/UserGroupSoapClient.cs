namespace Prirador.SharePoint.GanttView.Services.UserGroup
{
    using System.CodeDom.Compiler;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Net;
    using System.ServiceModel;
    using System.ServiceModel.Channels;

    [GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [DebuggerStepThroughAttribute()]
    public partial class UserGroupSoapClient : System.ServiceModel.ClientBase<UserGroupSoap>, UserGroupSoap
    {
        private System.ServiceModel.ClientBase<UserGroupSoap>.BeginOperationDelegate onBeginGetUserCollectionFromSiteDelegate;
        private System.ServiceModel.ClientBase<UserGroupSoap>.EndOperationDelegate onEndGetUserCollectionFromSiteDelegate;
        private System.Threading.SendOrPostCallback onGetUserCollectionFromSiteCompletedDelegate;
        private System.ServiceModel.ClientBase<UserGroupSoap>.BeginOperationDelegate onBeginGetUserCollectionFromWebDelegate;
        private System.ServiceModel.ClientBase<UserGroupSoap>.EndOperationDelegate onEndGetUserCollectionFromWebDelegate;
        private System.Threading.SendOrPostCallback onGetUserCollectionFromWebCompletedDelegate;
        private System.ServiceModel.ClientBase<UserGroupSoap>.BeginOperationDelegate onBeginGetAllUserCollectionFromWebDelegate;
        private System.ServiceModel.ClientBase<UserGroupSoap>.EndOperationDelegate onEndGetAllUserCollectionFromWebDelegate;
        private System.Threading.SendOrPostCallback onGetAllUserCollectionFromWebCompletedDelegate;
        private System.ServiceModel.ClientBase<UserGroupSoap>.BeginOperationDelegate onBeginGetUserCollectionFromGroupDelegate;
        private System.ServiceModel.ClientBase<UserGroupSoap>.EndOperationDelegate onEndGetUserCollectionFromGroupDelegate;
        private System.Threading.SendOrPostCallback onGetUserCollectionFromGroupCompletedDelegate;
        private System.ServiceModel.ClientBase<UserGroupSoap>.BeginOperationDelegate onBeginGetUserCollectionFromRoleDelegate;
        private System.ServiceModel.ClientBase<UserGroupSoap>.EndOperationDelegate onEndGetUserCollectionFromRoleDelegate;
        private System.Threading.SendOrPostCallback onGetUserCollectionFromRoleCompletedDelegate;
        private System.ServiceModel.ClientBase<UserGroupSoap>.BeginOperationDelegate onBeginGetUserCollectionDelegate;
        private System.ServiceModel.ClientBase<UserGroupSoap>.EndOperationDelegate onEndGetUserCollectionDelegate;
        private System.Threading.SendOrPostCallback onGetUserCollectionCompletedDelegate;
        private System.ServiceModel.ClientBase<UserGroupSoap>.BeginOperationDelegate onBeginGetUserInfoDelegate;
        private System.ServiceModel.ClientBase<UserGroupSoap>.EndOperationDelegate onEndGetUserInfoDelegate;
        private System.Threading.SendOrPostCallback onGetUserInfoCompletedDelegate;
        private System.ServiceModel.ClientBase<UserGroupSoap>.BeginOperationDelegate onBeginGetCurrentUserInfoDelegate;
        private System.ServiceModel.ClientBase<UserGroupSoap>.EndOperationDelegate onEndGetCurrentUserInfoDelegate;
        private System.Threading.SendOrPostCallback onGetCurrentUserInfoCompletedDelegate;
        private System.ServiceModel.ClientBase<UserGroupSoap>.BeginOperationDelegate onBeginAddUserToGroupDelegate;
        private System.ServiceModel.ClientBase<UserGroupSoap>.EndOperationDelegate onEndAddUserToGroupDelegate;
        private System.Threading.SendOrPostCallback onAddUserToGroupCompletedDelegate;
        private System.ServiceModel.ClientBase<UserGroupSoap>.BeginOperationDelegate onBeginAddUserCollectionToGroupDelegate;
        private System.ServiceModel.ClientBase<UserGroupSoap>.EndOperationDelegate onEndAddUserCollectionToGroupDelegate;
        private System.Threading.SendOrPostCallback onAddUserCollectionToGroupCompletedDelegate;
        private System.ServiceModel.ClientBase<UserGroupSoap>.BeginOperationDelegate onBeginAddUserToRoleDelegate;
        private System.ServiceModel.ClientBase<UserGroupSoap>.EndOperationDelegate onEndAddUserToRoleDelegate;
        private System.Threading.SendOrPostCallback onAddUserToRoleCompletedDelegate;
        private System.ServiceModel.ClientBase<UserGroupSoap>.BeginOperationDelegate onBeginAddUserCollectionToRoleDelegate;
        private System.ServiceModel.ClientBase<UserGroupSoap>.EndOperationDelegate onEndAddUserCollectionToRoleDelegate;
        private System.Threading.SendOrPostCallback onAddUserCollectionToRoleCompletedDelegate;
        private System.ServiceModel.ClientBase<UserGroupSoap>.BeginOperationDelegate onBeginRemoveUserFromGroupDelegate;
        private System.ServiceModel.ClientBase<UserGroupSoap>.EndOperationDelegate onEndRemoveUserFromGroupDelegate;
        private System.Threading.SendOrPostCallback onRemoveUserFromGroupCompletedDelegate;
        private System.ServiceModel.ClientBase<UserGroupSoap>.BeginOperationDelegate onBeginRemoveUserCollectionFromGroupDelegate;
        private System.ServiceModel.ClientBase<UserGroupSoap>.EndOperationDelegate onEndRemoveUserCollectionFromGroupDelegate;
        private System.Threading.SendOrPostCallback onRemoveUserCollectionFromGroupCompletedDelegate;
        private System.ServiceModel.ClientBase<UserGroupSoap>.BeginOperationDelegate onBeginRemoveUserFromRoleDelegate;
        private System.ServiceModel.ClientBase<UserGroupSoap>.EndOperationDelegate onEndRemoveUserFromRoleDelegate;
        private System.Threading.SendOrPostCallback onRemoveUserFromRoleCompletedDelegate;
        private System.ServiceModel.ClientBase<UserGroupSoap>.BeginOperationDelegate onBeginUpdateUserInfoDelegate;
        private System.ServiceModel.ClientBase<UserGroupSoap>.EndOperationDelegate onEndUpdateUserInfoDelegate;
        private System.Threading.SendOrPostCallback onUpdateUserInfoCompletedDelegate;
        private System.ServiceModel.ClientBase<UserGroupSoap>.BeginOperationDelegate onBeginAddUserToSiteDelegate;
        private System.ServiceModel.ClientBase<UserGroupSoap>.EndOperationDelegate onEndAddUserToSiteDelegate;
        private System.Threading.SendOrPostCallback onAddUserToSiteCompletedDelegate;
        private System.ServiceModel.ClientBase<UserGroupSoap>.BeginOperationDelegate onBeginRemoveUserFromSiteDelegate;
        private System.ServiceModel.ClientBase<UserGroupSoap>.EndOperationDelegate onEndRemoveUserFromSiteDelegate;
        private System.Threading.SendOrPostCallback onRemoveUserFromSiteCompletedDelegate;
        private System.ServiceModel.ClientBase<UserGroupSoap>.BeginOperationDelegate onBeginAddUserToWebDelegate;
        private System.ServiceModel.ClientBase<UserGroupSoap>.EndOperationDelegate onEndAddUserToWebDelegate;
        private System.Threading.SendOrPostCallback onAddUserToWebCompletedDelegate;
        private System.ServiceModel.ClientBase<UserGroupSoap>.BeginOperationDelegate onBeginRemoveUserFromWebDelegate;
        private System.ServiceModel.ClientBase<UserGroupSoap>.EndOperationDelegate onEndRemoveUserFromWebDelegate;
        private System.Threading.SendOrPostCallback onRemoveUserFromWebCompletedDelegate;
        private System.ServiceModel.ClientBase<UserGroupSoap>.BeginOperationDelegate onBeginGetGroupCollectionFromSiteDelegate;
        private System.ServiceModel.ClientBase<UserGroupSoap>.EndOperationDelegate onEndGetGroupCollectionFromSiteDelegate;
        private System.Threading.SendOrPostCallback onGetGroupCollectionFromSiteCompletedDelegate;
        private System.ServiceModel.ClientBase<UserGroupSoap>.BeginOperationDelegate onBeginGetGroupCollectionFromWebDelegate;
        private System.ServiceModel.ClientBase<UserGroupSoap>.EndOperationDelegate onEndGetGroupCollectionFromWebDelegate;
        private System.Threading.SendOrPostCallback onGetGroupCollectionFromWebCompletedDelegate;
        private System.ServiceModel.ClientBase<UserGroupSoap>.BeginOperationDelegate onBeginGetGroupCollectionFromRoleDelegate;
        private System.ServiceModel.ClientBase<UserGroupSoap>.EndOperationDelegate onEndGetGroupCollectionFromRoleDelegate;
        private System.Threading.SendOrPostCallback onGetGroupCollectionFromRoleCompletedDelegate;
        private System.ServiceModel.ClientBase<UserGroupSoap>.BeginOperationDelegate onBeginGetGroupCollectionFromUserDelegate;
        private System.ServiceModel.ClientBase<UserGroupSoap>.EndOperationDelegate onEndGetGroupCollectionFromUserDelegate;
        private System.Threading.SendOrPostCallback onGetGroupCollectionFromUserCompletedDelegate;
        private System.ServiceModel.ClientBase<UserGroupSoap>.BeginOperationDelegate onBeginGetGroupCollectionDelegate;
        private System.ServiceModel.ClientBase<UserGroupSoap>.EndOperationDelegate onEndGetGroupCollectionDelegate;
        private System.Threading.SendOrPostCallback onGetGroupCollectionCompletedDelegate;
        private System.ServiceModel.ClientBase<UserGroupSoap>.BeginOperationDelegate onBeginGetGroupInfoDelegate;
        private System.ServiceModel.ClientBase<UserGroupSoap>.EndOperationDelegate onEndGetGroupInfoDelegate;
        private System.Threading.SendOrPostCallback onGetGroupInfoCompletedDelegate;
        private System.ServiceModel.ClientBase<UserGroupSoap>.BeginOperationDelegate onBeginAddGroupDelegate;
        private System.ServiceModel.ClientBase<UserGroupSoap>.EndOperationDelegate onEndAddGroupDelegate;
        private System.Threading.SendOrPostCallback onAddGroupCompletedDelegate;
        private System.ServiceModel.ClientBase<UserGroupSoap>.BeginOperationDelegate onBeginAddGroupToRoleDelegate;
        private System.ServiceModel.ClientBase<UserGroupSoap>.EndOperationDelegate onEndAddGroupToRoleDelegate;
        private System.Threading.SendOrPostCallback onAddGroupToRoleCompletedDelegate;
        private System.ServiceModel.ClientBase<UserGroupSoap>.BeginOperationDelegate onBeginUpdateGroupInfoDelegate;
        private System.ServiceModel.ClientBase<UserGroupSoap>.EndOperationDelegate onEndUpdateGroupInfoDelegate;
        private System.Threading.SendOrPostCallback onUpdateGroupInfoCompletedDelegate;
        private System.ServiceModel.ClientBase<UserGroupSoap>.BeginOperationDelegate onBeginRemoveGroupDelegate;
        private System.ServiceModel.ClientBase<UserGroupSoap>.EndOperationDelegate onEndRemoveGroupDelegate;
        private System.Threading.SendOrPostCallback onRemoveGroupCompletedDelegate;
        private System.ServiceModel.ClientBase<UserGroupSoap>.BeginOperationDelegate onBeginRemoveGroupFromRoleDelegate;
        private System.ServiceModel.ClientBase<UserGroupSoap>.EndOperationDelegate onEndRemoveGroupFromRoleDelegate;
        private System.Threading.SendOrPostCallback onRemoveGroupFromRoleCompletedDelegate;
        private System.ServiceModel.ClientBase<UserGroupSoap>.BeginOperationDelegate onBeginGetRoleCollectionFromWebDelegate;
        private System.ServiceModel.ClientBase<UserGroupSoap>.EndOperationDelegate onEndGetRoleCollectionFromWebDelegate;
        private System.Threading.SendOrPostCallback onGetRoleCollectionFromWebCompletedDelegate;
        private System.ServiceModel.ClientBase<UserGroupSoap>.BeginOperationDelegate onBeginGetRoleCollectionFromGroupDelegate;
        private System.ServiceModel.ClientBase<UserGroupSoap>.EndOperationDelegate onEndGetRoleCollectionFromGroupDelegate;
        private System.Threading.SendOrPostCallback onGetRoleCollectionFromGroupCompletedDelegate;
        private System.ServiceModel.ClientBase<UserGroupSoap>.BeginOperationDelegate onBeginGetRoleCollectionFromUserDelegate;
        private System.ServiceModel.ClientBase<UserGroupSoap>.EndOperationDelegate onEndGetRoleCollectionFromUserDelegate;
        private System.Threading.SendOrPostCallback onGetRoleCollectionFromUserCompletedDelegate;
        private System.ServiceModel.ClientBase<UserGroupSoap>.BeginOperationDelegate onBeginGetRoleCollectionDelegate;
        private System.ServiceModel.ClientBase<UserGroupSoap>.EndOperationDelegate onEndGetRoleCollectionDelegate;
        private System.Threading.SendOrPostCallback onGetRoleCollectionCompletedDelegate;
        private System.ServiceModel.ClientBase<UserGroupSoap>.BeginOperationDelegate onBeginGetRoleInfoDelegate;
        private System.ServiceModel.ClientBase<UserGroupSoap>.EndOperationDelegate onEndGetRoleInfoDelegate;
        private System.Threading.SendOrPostCallback onGetRoleInfoCompletedDelegate;
        private System.ServiceModel.ClientBase<UserGroupSoap>.BeginOperationDelegate onBeginAddRoleDelegate;
        private System.ServiceModel.ClientBase<UserGroupSoap>.EndOperationDelegate onEndAddRoleDelegate;
        private System.Threading.SendOrPostCallback onAddRoleCompletedDelegate;
        private System.ServiceModel.ClientBase<UserGroupSoap>.BeginOperationDelegate onBeginAddRoleDefDelegate;
        private System.ServiceModel.ClientBase<UserGroupSoap>.EndOperationDelegate onEndAddRoleDefDelegate;
        private System.Threading.SendOrPostCallback onAddRoleDefCompletedDelegate;
        private System.ServiceModel.ClientBase<UserGroupSoap>.BeginOperationDelegate onBeginUpdateRoleInfoDelegate;
        private System.ServiceModel.ClientBase<UserGroupSoap>.EndOperationDelegate onEndUpdateRoleInfoDelegate;
        private System.Threading.SendOrPostCallback onUpdateRoleInfoCompletedDelegate;
        private System.ServiceModel.ClientBase<UserGroupSoap>.BeginOperationDelegate onBeginUpdateRoleDefInfoDelegate;
        private System.ServiceModel.ClientBase<UserGroupSoap>.EndOperationDelegate onEndUpdateRoleDefInfoDelegate;
        private System.Threading.SendOrPostCallback onUpdateRoleDefInfoCompletedDelegate;
        private System.ServiceModel.ClientBase<UserGroupSoap>.BeginOperationDelegate onBeginRemoveRoleDelegate;
        private System.ServiceModel.ClientBase<UserGroupSoap>.EndOperationDelegate onEndRemoveRoleDelegate;
        private System.Threading.SendOrPostCallback onRemoveRoleCompletedDelegate;
        private System.ServiceModel.ClientBase<UserGroupSoap>.BeginOperationDelegate onBeginGetUserLoginFromEmailDelegate;
        private System.ServiceModel.ClientBase<UserGroupSoap>.EndOperationDelegate onEndGetUserLoginFromEmailDelegate;
        private System.Threading.SendOrPostCallback onGetUserLoginFromEmailCompletedDelegate;
        private System.ServiceModel.ClientBase<UserGroupSoap>.BeginOperationDelegate onBeginGetRolesAndPermissionsForCurrentUserDelegate;
        private System.ServiceModel.ClientBase<UserGroupSoap>.EndOperationDelegate onEndGetRolesAndPermissionsForCurrentUserDelegate;
        private System.Threading.SendOrPostCallback onGetRolesAndPermissionsForCurrentUserCompletedDelegate;
        private System.ServiceModel.ClientBase<UserGroupSoap>.BeginOperationDelegate onBeginGetRolesAndPermissionsForSiteDelegate;
        private System.ServiceModel.ClientBase<UserGroupSoap>.EndOperationDelegate onEndGetRolesAndPermissionsForSiteDelegate;
        private System.Threading.SendOrPostCallback onGetRolesAndPermissionsForSiteCompletedDelegate;
        private System.ServiceModel.ClientBase<UserGroupSoap>.BeginOperationDelegate onBeginOpenDelegate;
        private System.ServiceModel.ClientBase<UserGroupSoap>.EndOperationDelegate onEndOpenDelegate;
        private System.Threading.SendOrPostCallback onOpenCompletedDelegate;
        private System.ServiceModel.ClientBase<UserGroupSoap>.BeginOperationDelegate onBeginCloseDelegate;
        private System.ServiceModel.ClientBase<UserGroupSoap>.EndOperationDelegate onEndCloseDelegate;
        private System.Threading.SendOrPostCallback onCloseCompletedDelegate;
        private System.EventHandler<GetUserCollectionFromSiteCompletedEventArgs> GetUserCollectionFromSiteCompletedField;
        private System.EventHandler<GetUserCollectionFromWebCompletedEventArgs> GetUserCollectionFromWebCompletedField;
        private System.EventHandler<GetAllUserCollectionFromWebCompletedEventArgs> GetAllUserCollectionFromWebCompletedField;
        private System.EventHandler<GetUserCollectionFromGroupCompletedEventArgs> GetUserCollectionFromGroupCompletedField;
        private System.EventHandler<GetUserCollectionFromRoleCompletedEventArgs> GetUserCollectionFromRoleCompletedField;
        private System.EventHandler<GetUserCollectionCompletedEventArgs> GetUserCollectionCompletedField;
        private System.EventHandler<GetUserInfoCompletedEventArgs> GetUserInfoCompletedField;
        private System.EventHandler<GetCurrentUserInfoCompletedEventArgs> GetCurrentUserInfoCompletedField;
        private System.EventHandler<System.ComponentModel.AsyncCompletedEventArgs> AddUserToGroupCompletedField;
        private System.EventHandler<System.ComponentModel.AsyncCompletedEventArgs> AddUserCollectionToGroupCompletedField;
        private System.EventHandler<System.ComponentModel.AsyncCompletedEventArgs> AddUserToRoleCompletedField;
        private System.EventHandler<System.ComponentModel.AsyncCompletedEventArgs> AddUserCollectionToRoleCompletedField;
        private System.EventHandler<System.ComponentModel.AsyncCompletedEventArgs> RemoveUserFromGroupCompletedField;
        private System.EventHandler<System.ComponentModel.AsyncCompletedEventArgs> RemoveUserCollectionFromGroupCompletedField;
        private System.EventHandler<System.ComponentModel.AsyncCompletedEventArgs> RemoveUserFromRoleCompletedField;
        private System.EventHandler<System.ComponentModel.AsyncCompletedEventArgs> UpdateUserInfoCompletedField;
        private System.EventHandler<System.ComponentModel.AsyncCompletedEventArgs> AddUserToSiteCompletedField;
        private System.EventHandler<System.ComponentModel.AsyncCompletedEventArgs> RemoveUserFromSiteCompletedField;
        private System.EventHandler<System.ComponentModel.AsyncCompletedEventArgs> AddUserToWebCompletedField;
        private System.EventHandler<System.ComponentModel.AsyncCompletedEventArgs> RemoveUserFromWebCompletedField;
        private System.EventHandler<GetGroupCollectionFromSiteCompletedEventArgs> GetGroupCollectionFromSiteCompletedField;
        private System.EventHandler<GetGroupCollectionFromWebCompletedEventArgs> GetGroupCollectionFromWebCompletedField;
        private System.EventHandler<GetGroupCollectionFromRoleCompletedEventArgs> GetGroupCollectionFromRoleCompletedField;
        private System.EventHandler<GetGroupCollectionFromUserCompletedEventArgs> GetGroupCollectionFromUserCompletedField;
        private System.EventHandler<GetGroupCollectionCompletedEventArgs> GetGroupCollectionCompletedField;
        private System.EventHandler<GetGroupInfoCompletedEventArgs> GetGroupInfoCompletedField;
        private System.EventHandler<System.ComponentModel.AsyncCompletedEventArgs> AddGroupCompletedField;
        private System.EventHandler<System.ComponentModel.AsyncCompletedEventArgs> AddGroupToRoleCompletedField;
        private System.EventHandler<System.ComponentModel.AsyncCompletedEventArgs> UpdateGroupInfoCompletedField;
        private System.EventHandler<System.ComponentModel.AsyncCompletedEventArgs> RemoveGroupCompletedField;
        private System.EventHandler<System.ComponentModel.AsyncCompletedEventArgs> RemoveGroupFromRoleCompletedField;
        private System.EventHandler<GetRoleCollectionFromWebCompletedEventArgs> GetRoleCollectionFromWebCompletedField;
        private System.EventHandler<GetRoleCollectionFromGroupCompletedEventArgs> GetRoleCollectionFromGroupCompletedField;
        private System.EventHandler<GetRoleCollectionFromUserCompletedEventArgs> GetRoleCollectionFromUserCompletedField;
        private System.EventHandler<GetRoleCollectionCompletedEventArgs> GetRoleCollectionCompletedField;
        private System.EventHandler<GetRoleInfoCompletedEventArgs> GetRoleInfoCompletedField;
        private System.EventHandler<System.ComponentModel.AsyncCompletedEventArgs> AddRoleCompletedField;
        private System.EventHandler<System.ComponentModel.AsyncCompletedEventArgs> AddRoleDefCompletedField;
        private System.EventHandler<System.ComponentModel.AsyncCompletedEventArgs> UpdateRoleInfoCompletedField;
        private System.EventHandler<System.ComponentModel.AsyncCompletedEventArgs> UpdateRoleDefInfoCompletedField;
        private System.EventHandler<System.ComponentModel.AsyncCompletedEventArgs> RemoveRoleCompletedField;
        private System.EventHandler<GetUserLoginFromEmailCompletedEventArgs> GetUserLoginFromEmailCompletedField;
        private System.EventHandler<GetRolesAndPermissionsForCurrentUserCompletedEventArgs> GetRolesAndPermissionsForCurrentUserCompletedField;
        private System.EventHandler<GetRolesAndPermissionsForSiteCompletedEventArgs> GetRolesAndPermissionsForSiteCompletedField;
        private System.EventHandler<System.ComponentModel.AsyncCompletedEventArgs> OpenCompletedField;
        private System.EventHandler<System.ComponentModel.AsyncCompletedEventArgs> CloseCompletedField;
        public UserGroupSoapClient()
        {
        }
        
        public UserGroupSoapClient(string endpointConfigurationName) : 
                base(endpointConfigurationName)
        {
        }
        
        public UserGroupSoapClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress)
        {
        }
        
        public UserGroupSoapClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress)
        {
        }
        
        public UserGroupSoapClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress)
        {
        }
        
        public System.Net.CookieContainer CookieContainer
        {
            get
            {
                System.ServiceModel.Channels.IHttpCookieContainerManager httpCookieContainerManager = this.InnerChannel.GetProperty<System.ServiceModel.Channels.IHttpCookieContainerManager>();
                if ((httpCookieContainerManager != null))
                {
                    return httpCookieContainerManager.CookieContainer;
                }
                else
                {
                    return null;
                }
            }
            set
            {
                System.ServiceModel.Channels.IHttpCookieContainerManager httpCookieContainerManager = this.InnerChannel.GetProperty<System.ServiceModel.Channels.IHttpCookieContainerManager>();
                if ((httpCookieContainerManager != null))
                {
                    httpCookieContainerManager.CookieContainer = value;
                }
                else
                {
                    throw new System.InvalidOperationException("Unable to set the CookieContainer. Please make sure the binding contains an HttpCookieC" +
                            "ontainerBindingElement.");
                }
            }
        }
        
        public event System.EventHandler<GetUserCollectionFromSiteCompletedEventArgs> GetUserCollectionFromSiteCompleted
        {
            add
            {
                System.EventHandler<GetUserCollectionFromSiteCompletedEventArgs> eventHandler = this.GetUserCollectionFromSiteCompletedField;
                System.EventHandler<GetUserCollectionFromSiteCompletedEventArgs> eventHandler2;
                do
                {
                    eventHandler2 = eventHandler;
                    System.EventHandler<GetUserCollectionFromSiteCompletedEventArgs> eventHandler3 = ((System.EventHandler<GetUserCollectionFromSiteCompletedEventArgs>)(System.Delegate.Combine(eventHandler2, value)));
                    eventHandler = System.Threading.Interlocked.CompareExchange(ref this.GetUserCollectionFromSiteCompletedField, eventHandler3, eventHandler2);
                }
                while ((eventHandler != eventHandler2));
            }
            remove
            {
                System.EventHandler<GetUserCollectionFromSiteCompletedEventArgs> eventHandler = this.GetUserCollectionFromSiteCompletedField;
                System.EventHandler<GetUserCollectionFromSiteCompletedEventArgs> eventHandler2;
                do
                {
                    eventHandler2 = eventHandler;
                    System.EventHandler<GetUserCollectionFromSiteCompletedEventArgs> eventHandler3 = ((System.EventHandler<GetUserCollectionFromSiteCompletedEventArgs>)(System.Delegate.Remove(eventHandler2, value)));
                    eventHandler = System.Threading.Interlocked.CompareExchange(ref this.GetUserCollectionFromSiteCompletedField, eventHandler3, eventHandler2);
                }
                while ((eventHandler != eventHandler2));
            }
        }
        
        public event System.EventHandler<GetUserCollectionFromWebCompletedEventArgs> GetUserCollectionFromWebCompleted
        {
            add
            {
                System.EventHandler<GetUserCollectionFromWebCompletedEventArgs> eventHandler = this.GetUserCollectionFromWebCompletedField;
                System.EventHandler<GetUserCollectionFromWebCompletedEventArgs> eventHandler2;
                do
                {
                    eventHandler2 = eventHandler;
                    System.EventHandler<GetUserCollectionFromWebCompletedEventArgs> eventHandler3 = ((System.EventHandler<GetUserCollectionFromWebCompletedEventArgs>)(System.Delegate.Combine(eventHandler2, value)));
                    eventHandler = System.Threading.Interlocked.CompareExchange(ref this.GetUserCollectionFromWebCompletedField, eventHandler3, eventHandler2);
                }
                while ((eventHandler != eventHandler2));
            }
            remove
            {
                System.EventHandler<GetUserCollectionFromWebCompletedEventArgs> eventHandler = this.GetUserCollectionFromWebCompletedField;
                System.EventHandler<GetUserCollectionFromWebCompletedEventArgs> eventHandler2;
                do
                {
                    eventHandler2 = eventHandler;
                    System.EventHandler<GetUserCollectionFromWebCompletedEventArgs> eventHandler3 = ((System.EventHandler<GetUserCollectionFromWebCompletedEventArgs>)(System.Delegate.Remove(eventHandler2, value)));
                    eventHandler = System.Threading.Interlocked.CompareExchange(ref this.GetUserCollectionFromWebCompletedField, eventHandler3, eventHandler2);
                }
                while ((eventHandler != eventHandler2));
            }
        }
        
        public event System.EventHandler<GetAllUserCollectionFromWebCompletedEventArgs> GetAllUserCollectionFromWebCompleted
        {
            add
            {
                System.EventHandler<GetAllUserCollectionFromWebCompletedEventArgs> eventHandler = this.GetAllUserCollectionFromWebCompletedField;
                System.EventHandler<GetAllUserCollectionFromWebCompletedEventArgs> eventHandler2;
                do
                {
                    eventHandler2 = eventHandler;
                    System.EventHandler<GetAllUserCollectionFromWebCompletedEventArgs> eventHandler3 = ((System.EventHandler<GetAllUserCollectionFromWebCompletedEventArgs>)(System.Delegate.Combine(eventHandler2, value)));
                    eventHandler = System.Threading.Interlocked.CompareExchange(ref this.GetAllUserCollectionFromWebCompletedField, eventHandler3, eventHandler2);
                }
                while ((eventHandler != eventHandler2));
            }
            remove
            {
                System.EventHandler<GetAllUserCollectionFromWebCompletedEventArgs> eventHandler = this.GetAllUserCollectionFromWebCompletedField;
                System.EventHandler<GetAllUserCollectionFromWebCompletedEventArgs> eventHandler2;
                do
                {
                    eventHandler2 = eventHandler;
                    System.EventHandler<GetAllUserCollectionFromWebCompletedEventArgs> eventHandler3 = ((System.EventHandler<GetAllUserCollectionFromWebCompletedEventArgs>)(System.Delegate.Remove(eventHandler2, value)));
                    eventHandler = System.Threading.Interlocked.CompareExchange(ref this.GetAllUserCollectionFromWebCompletedField, eventHandler3, eventHandler2);
                }
                while ((eventHandler != eventHandler2));
            }
        }
        
        public event System.EventHandler<GetUserCollectionFromGroupCompletedEventArgs> GetUserCollectionFromGroupCompleted
        {
            add
            {
                System.EventHandler<GetUserCollectionFromGroupCompletedEventArgs> eventHandler = this.GetUserCollectionFromGroupCompletedField;
                System.EventHandler<GetUserCollectionFromGroupCompletedEventArgs> eventHandler2;
                do
                {
                    eventHandler2 = eventHandler;
                    System.EventHandler<GetUserCollectionFromGroupCompletedEventArgs> eventHandler3 = ((System.EventHandler<GetUserCollectionFromGroupCompletedEventArgs>)(System.Delegate.Combine(eventHandler2, value)));
                    eventHandler = System.Threading.Interlocked.CompareExchange(ref this.GetUserCollectionFromGroupCompletedField, eventHandler3, eventHandler2);
                }
                while ((eventHandler != eventHandler2));
            }
            remove
            {
                System.EventHandler<GetUserCollectionFromGroupCompletedEventArgs> eventHandler = this.GetUserCollectionFromGroupCompletedField;
                System.EventHandler<GetUserCollectionFromGroupCompletedEventArgs> eventHandler2;
                do
                {
                    eventHandler2 = eventHandler;
                    System.EventHandler<GetUserCollectionFromGroupCompletedEventArgs> eventHandler3 = ((System.EventHandler<GetUserCollectionFromGroupCompletedEventArgs>)(System.Delegate.Remove(eventHandler2, value)));
                    eventHandler = System.Threading.Interlocked.CompareExchange(ref this.GetUserCollectionFromGroupCompletedField, eventHandler3, eventHandler2);
                }
                while ((eventHandler != eventHandler2));
            }
        }
        
        public event System.EventHandler<GetUserCollectionFromRoleCompletedEventArgs> GetUserCollectionFromRoleCompleted
        {
            add
            {
                System.EventHandler<GetUserCollectionFromRoleCompletedEventArgs> eventHandler = this.GetUserCollectionFromRoleCompletedField;
                System.EventHandler<GetUserCollectionFromRoleCompletedEventArgs> eventHandler2;
                do
                {
                    eventHandler2 = eventHandler;
                    System.EventHandler<GetUserCollectionFromRoleCompletedEventArgs> eventHandler3 = ((System.EventHandler<GetUserCollectionFromRoleCompletedEventArgs>)(System.Delegate.Combine(eventHandler2, value)));
                    eventHandler = System.Threading.Interlocked.CompareExchange(ref this.GetUserCollectionFromRoleCompletedField, eventHandler3, eventHandler2);
                }
                while ((eventHandler != eventHandler2));
            }
            remove
            {
                System.EventHandler<GetUserCollectionFromRoleCompletedEventArgs> eventHandler = this.GetUserCollectionFromRoleCompletedField;
                System.EventHandler<GetUserCollectionFromRoleCompletedEventArgs> eventHandler2;
                do
                {
                    eventHandler2 = eventHandler;
                    System.EventHandler<GetUserCollectionFromRoleCompletedEventArgs> eventHandler3 = ((System.EventHandler<GetUserCollectionFromRoleCompletedEventArgs>)(System.Delegate.Remove(eventHandler2, value)));
                    eventHandler = System.Threading.Interlocked.CompareExchange(ref this.GetUserCollectionFromRoleCompletedField, eventHandler3, eventHandler2);
                }
                while ((eventHandler != eventHandler2));
            }
        }
        
        public event System.EventHandler<GetUserCollectionCompletedEventArgs> GetUserCollectionCompleted
        {
            add
            {
                System.EventHandler<GetUserCollectionCompletedEventArgs> eventHandler = this.GetUserCollectionCompletedField;
                System.EventHandler<GetUserCollectionCompletedEventArgs> eventHandler2;
                do
                {
                    eventHandler2 = eventHandler;
                    System.EventHandler<GetUserCollectionCompletedEventArgs> eventHandler3 = ((System.EventHandler<GetUserCollectionCompletedEventArgs>)(System.Delegate.Combine(eventHandler2, value)));
                    eventHandler = System.Threading.Interlocked.CompareExchange(ref this.GetUserCollectionCompletedField, eventHandler3, eventHandler2);
                }
                while ((eventHandler != eventHandler2));
            }
            remove
            {
                System.EventHandler<GetUserCollectionCompletedEventArgs> eventHandler = this.GetUserCollectionCompletedField;
                System.EventHandler<GetUserCollectionCompletedEventArgs> eventHandler2;
                do
                {
                    eventHandler2 = eventHandler;
                    System.EventHandler<GetUserCollectionCompletedEventArgs> eventHandler3 = ((System.EventHandler<GetUserCollectionCompletedEventArgs>)(System.Delegate.Remove(eventHandler2, value)));
                    eventHandler = System.Threading.Interlocked.CompareExchange(ref this.GetUserCollectionCompletedField, eventHandler3, eventHandler2);
                }
                while ((eventHandler != eventHandler2));
            }
        }
        
        public event System.EventHandler<GetUserInfoCompletedEventArgs> GetUserInfoCompleted
        {
            add
            {
                System.EventHandler<GetUserInfoCompletedEventArgs> eventHandler = this.GetUserInfoCompletedField;
                System.EventHandler<GetUserInfoCompletedEventArgs> eventHandler2;
                do
                {
                    eventHandler2 = eventHandler;
                    System.EventHandler<GetUserInfoCompletedEventArgs> eventHandler3 = ((System.EventHandler<GetUserInfoCompletedEventArgs>)(System.Delegate.Combine(eventHandler2, value)));
                    eventHandler = System.Threading.Interlocked.CompareExchange(ref this.GetUserInfoCompletedField, eventHandler3, eventHandler2);
                }
                while ((eventHandler != eventHandler2));
            }
            remove
            {
                System.EventHandler<GetUserInfoCompletedEventArgs> eventHandler = this.GetUserInfoCompletedField;
                System.EventHandler<GetUserInfoCompletedEventArgs> eventHandler2;
                do
                {
                    eventHandler2 = eventHandler;
                    System.EventHandler<GetUserInfoCompletedEventArgs> eventHandler3 = ((System.EventHandler<GetUserInfoCompletedEventArgs>)(System.Delegate.Remove(eventHandler2, value)));
                    eventHandler = System.Threading.Interlocked.CompareExchange(ref this.GetUserInfoCompletedField, eventHandler3, eventHandler2);
                }
                while ((eventHandler != eventHandler2));
            }
        }
        
        public event System.EventHandler<GetCurrentUserInfoCompletedEventArgs> GetCurrentUserInfoCompleted
        {
            add
            {
                System.EventHandler<GetCurrentUserInfoCompletedEventArgs> eventHandler = this.GetCurrentUserInfoCompletedField;
                System.EventHandler<GetCurrentUserInfoCompletedEventArgs> eventHandler2;
                do
                {
                    eventHandler2 = eventHandler;
                    System.EventHandler<GetCurrentUserInfoCompletedEventArgs> eventHandler3 = ((System.EventHandler<GetCurrentUserInfoCompletedEventArgs>)(System.Delegate.Combine(eventHandler2, value)));
                    eventHandler = System.Threading.Interlocked.CompareExchange(ref this.GetCurrentUserInfoCompletedField, eventHandler3, eventHandler2);
                }
                while ((eventHandler != eventHandler2));
            }
            remove
            {
                System.EventHandler<GetCurrentUserInfoCompletedEventArgs> eventHandler = this.GetCurrentUserInfoCompletedField;
                System.EventHandler<GetCurrentUserInfoCompletedEventArgs> eventHandler2;
                do
                {
                    eventHandler2 = eventHandler;
                    System.EventHandler<GetCurrentUserInfoCompletedEventArgs> eventHandler3 = ((System.EventHandler<GetCurrentUserInfoCompletedEventArgs>)(System.Delegate.Remove(eventHandler2, value)));
                    eventHandler = System.Threading.Interlocked.CompareExchange(ref this.GetCurrentUserInfoCompletedField, eventHandler3, eventHandler2);
                }
                while ((eventHandler != eventHandler2));
            }
        }
        
        public event System.EventHandler<System.ComponentModel.AsyncCompletedEventArgs> AddUserToGroupCompleted
        {
            add
            {
                System.EventHandler<System.ComponentModel.AsyncCompletedEventArgs> eventHandler = this.AddUserToGroupCompletedField;
                System.EventHandler<System.ComponentModel.AsyncCompletedEventArgs> eventHandler2;
                do
                {
                    eventHandler2 = eventHandler;
                    System.EventHandler<System.ComponentModel.AsyncCompletedEventArgs> eventHandler3 = ((System.EventHandler<System.ComponentModel.AsyncCompletedEventArgs>)(System.Delegate.Combine(eventHandler2, value)));
                    eventHandler = System.Threading.Interlocked.CompareExchange(ref this.AddUserToGroupCompletedField, eventHandler3, eventHandler2);
                }
                while ((eventHandler != eventHandler2));
            }
            remove
            {
                System.EventHandler<System.ComponentModel.AsyncCompletedEventArgs> eventHandler = this.AddUserToGroupCompletedField;
                System.EventHandler<System.ComponentModel.AsyncCompletedEventArgs> eventHandler2;
                do
                {
                    eventHandler2 = eventHandler;
                    System.EventHandler<System.ComponentModel.AsyncCompletedEventArgs> eventHandler3 = ((System.EventHandler<System.ComponentModel.AsyncCompletedEventArgs>)(System.Delegate.Remove(eventHandler2, value)));
                    eventHandler = System.Threading.Interlocked.CompareExchange(ref this.AddUserToGroupCompletedField, eventHandler3, eventHandler2);
                }
                while ((eventHandler != eventHandler2));
            }
        }
        
        public event System.EventHandler<System.ComponentModel.AsyncCompletedEventArgs> AddUserCollectionToGroupCompleted
        {
            add
            {
                System.EventHandler<System.ComponentModel.AsyncCompletedEventArgs> eventHandler = this.AddUserCollectionToGroupCompletedField;
                System.EventHandler<System.ComponentModel.AsyncCompletedEventArgs> eventHandler2;
                do
                {
                    eventHandler2 = eventHandler;
                    System.EventHandler<System.ComponentModel.AsyncCompletedEventArgs> eventHandler3 = ((System.EventHandler<System.ComponentModel.AsyncCompletedEventArgs>)(System.Delegate.Combine(eventHandler2, value)));
                    eventHandler = System.Threading.Interlocked.CompareExchange(ref this.AddUserCollectionToGroupCompletedField, eventHandler3, eventHandler2);
                }
                while ((eventHandler != eventHandler2));
            }
            remove
            {
                System.EventHandler<System.ComponentModel.AsyncCompletedEventArgs> eventHandler = this.AddUserCollectionToGroupCompletedField;
                System.EventHandler<System.ComponentModel.AsyncCompletedEventArgs> eventHandler2;
                do
                {
                    eventHandler2 = eventHandler;
                    System.EventHandler<System.ComponentModel.AsyncCompletedEventArgs> eventHandler3 = ((System.EventHandler<System.ComponentModel.AsyncCompletedEventArgs>)(System.Delegate.Remove(eventHandler2, value)));
                    eventHandler = System.Threading.Interlocked.CompareExchange(ref this.AddUserCollectionToGroupCompletedField, eventHandler3, eventHandler2);
                }
                while ((eventHandler != eventHandler2));
            }
        }
    }
}
