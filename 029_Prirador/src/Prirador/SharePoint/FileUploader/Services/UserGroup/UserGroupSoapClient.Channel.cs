namespace Prirador.SharePoint.FileUploader.Services.UserGroup {
    using System;
    
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public partial class UserGroupSoapClient : System.ServiceModel.ClientBase<UserGroupSoap>, UserGroupSoap {
        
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
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        RemoveGroupResponse Prirador.SharePoint.FileUploader.Services.UserGroup.UserGroupSoap.EndRemoveGroup(System.IAsyncResult result) {
            object[] _args = new object[0];
            RemoveGroupResponse _result = ((RemoveGroupResponse)(base.EndInvoke("RemoveGroup", _args, result)));
            return _result;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.IAsyncResult Prirador.SharePoint.FileUploader.Services.UserGroup.UserGroupSoap.BeginRemoveGroupFromRole(RemoveGroupFromRoleRequest request, System.AsyncCallback callback, object asyncState) {
            object[] _args = new object[1];
            _args[0] = request;
            System.IAsyncResult _result = base.BeginInvoke("RemoveGroupFromRole", _args, callback, asyncState);
            return _result;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        RemoveGroupFromRoleResponse Prirador.SharePoint.FileUploader.Services.UserGroup.UserGroupSoap.EndRemoveGroupFromRole(System.IAsyncResult result) {
            object[] _args = new object[0];
            RemoveGroupFromRoleResponse _result = ((RemoveGroupFromRoleResponse)(base.EndInvoke("RemoveGroupFromRole", _args, result)));
            return _result;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.IAsyncResult Prirador.SharePoint.FileUploader.Services.UserGroup.UserGroupSoap.BeginGetRoleCollectionFromWeb(GetRoleCollectionFromWebRequest request, System.AsyncCallback callback, object asyncState) {
            object[] _args = new object[1];
            _args[0] = request;
            System.IAsyncResult _result = base.BeginInvoke("GetRoleCollectionFromWeb", _args, callback, asyncState);
            return _result;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        GetRoleCollectionFromWebResponse Prirador.SharePoint.FileUploader.Services.UserGroup.UserGroupSoap.EndGetRoleCollectionFromWeb(System.IAsyncResult result) {
            object[] _args = new object[0];
            GetRoleCollectionFromWebResponse _result = ((GetRoleCollectionFromWebResponse)(base.EndInvoke("GetRoleCollectionFromWeb", _args, result)));
            return _result;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.IAsyncResult Prirador.SharePoint.FileUploader.Services.UserGroup.UserGroupSoap.BeginGetRoleCollectionFromGroup(GetRoleCollectionFromGroupRequest request, System.AsyncCallback callback, object asyncState) {
            object[] _args = new object[1];
            _args[0] = request;
            System.IAsyncResult _result = base.BeginInvoke("GetRoleCollectionFromGroup", _args, callback, asyncState);
            return _result;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        GetRoleCollectionFromGroupResponse Prirador.SharePoint.FileUploader.Services.UserGroup.UserGroupSoap.EndGetRoleCollectionFromGroup(System.IAsyncResult result) {
            object[] _args = new object[0];
            GetRoleCollectionFromGroupResponse _result = ((GetRoleCollectionFromGroupResponse)(base.EndInvoke("GetRoleCollectionFromGroup", _args, result)));
            return _result;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.IAsyncResult Prirador.SharePoint.FileUploader.Services.UserGroup.UserGroupSoap.BeginGetRoleCollectionFromUser(GetRoleCollectionFromUserRequest request, System.AsyncCallback callback, object asyncState) {
            object[] _args = new object[1];
            _args[0] = request;
            System.IAsyncResult _result = base.BeginInvoke("GetRoleCollectionFromUser", _args, callback, asyncState);
            return _result;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        GetRoleCollectionFromUserResponse Prirador.SharePoint.FileUploader.Services.UserGroup.UserGroupSoap.EndGetRoleCollectionFromUser(System.IAsyncResult result) {
            object[] _args = new object[0];
            GetRoleCollectionFromUserResponse _result = ((GetRoleCollectionFromUserResponse)(base.EndInvoke("GetRoleCollectionFromUser", _args, result)));
            return _result;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.IAsyncResult Prirador.SharePoint.FileUploader.Services.UserGroup.UserGroupSoap.BeginGetRoleCollection(GetRoleCollectionRequest request, System.AsyncCallback callback, object asyncState) {
            object[] _args = new object[1];
            _args[0] = request;
            System.IAsyncResult _result = base.BeginInvoke("GetRoleCollection", _args, callback, asyncState);
            return _result;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        GetRoleCollectionResponse Prirador.SharePoint.FileUploader.Services.UserGroup.UserGroupSoap.EndGetRoleCollection(System.IAsyncResult result) {
            object[] _args = new object[0];
            GetRoleCollectionResponse _result = ((GetRoleCollectionResponse)(base.EndInvoke("GetRoleCollection", _args, result)));
            return _result;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.IAsyncResult Prirador.SharePoint.FileUploader.Services.UserGroup.UserGroupSoap.BeginGetRoleInfo(GetRoleInfoRequest request, System.AsyncCallback callback, object asyncState) {
            object[] _args = new object[1];
            _args[0] = request;
            System.IAsyncResult _result = base.BeginInvoke("GetRoleInfo", _args, callback, asyncState);
            return _result;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        GetRoleInfoResponse Prirador.SharePoint.FileUploader.Services.UserGroup.UserGroupSoap.EndGetRoleInfo(System.IAsyncResult result) {
            object[] _args = new object[0];
            GetRoleInfoResponse _result = ((GetRoleInfoResponse)(base.EndInvoke("GetRoleInfo", _args, result)));
            return _result;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.IAsyncResult Prirador.SharePoint.FileUploader.Services.UserGroup.UserGroupSoap.BeginAddRole(AddRoleRequest request, System.AsyncCallback callback, object asyncState) {
            object[] _args = new object[1];
            _args[0] = request;
            System.IAsyncResult _result = base.BeginInvoke("AddRole", _args, callback, asyncState);
            return _result;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        AddRoleResponse Prirador.SharePoint.FileUploader.Services.UserGroup.UserGroupSoap.EndAddRole(System.IAsyncResult result) {
            object[] _args = new object[0];
            AddRoleResponse _result = ((AddRoleResponse)(base.EndInvoke("AddRole", _args, result)));
            return _result;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.IAsyncResult Prirador.SharePoint.FileUploader.Services.UserGroup.UserGroupSoap.BeginAddRoleDef(AddRoleDefRequest request, System.AsyncCallback callback, object asyncState) {
            object[] _args = new object[1];
            _args[0] = request;
            System.IAsyncResult _result = base.BeginInvoke("AddRoleDef", _args, callback, asyncState);
            return _result;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        AddRoleDefResponse Prirador.SharePoint.FileUploader.Services.UserGroup.UserGroupSoap.EndAddRoleDef(System.IAsyncResult result) {
            object[] _args = new object[0];
            AddRoleDefResponse _result = ((AddRoleDefResponse)(base.EndInvoke("AddRoleDef", _args, result)));
            return _result;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.IAsyncResult Prirador.SharePoint.FileUploader.Services.UserGroup.UserGroupSoap.BeginUpdateRoleInfo(UpdateRoleInfoRequest request, System.AsyncCallback callback, object asyncState) {
            object[] _args = new object[1];
            _args[0] = request;
            System.IAsyncResult _result = base.BeginInvoke("UpdateRoleInfo", _args, callback, asyncState);
            return _result;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        UpdateRoleInfoResponse Prirador.SharePoint.FileUploader.Services.UserGroup.UserGroupSoap.EndUpdateRoleInfo(System.IAsyncResult result) {
            object[] _args = new object[0];
            UpdateRoleInfoResponse _result = ((UpdateRoleInfoResponse)(base.EndInvoke("UpdateRoleInfo", _args, result)));
            return _result;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.IAsyncResult Prirador.SharePoint.FileUploader.Services.UserGroup.UserGroupSoap.BeginUpdateRoleDefInfo(UpdateRoleDefInfoRequest request, System.AsyncCallback callback, object asyncState) {
            object[] _args = new object[1];
            _args[0] = request;
            System.IAsyncResult _result = base.BeginInvoke("UpdateRoleDefInfo", _args, callback, asyncState);
            return _result;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        UpdateRoleDefInfoResponse Prirador.SharePoint.FileUploader.Services.UserGroup.UserGroupSoap.EndUpdateRoleDefInfo(System.IAsyncResult result) {
            object[] _args = new object[0];
            UpdateRoleDefInfoResponse _result = ((UpdateRoleDefInfoResponse)(base.EndInvoke("UpdateRoleDefInfo", _args, result)));
            return _result;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.IAsyncResult Prirador.SharePoint.FileUploader.Services.UserGroup.UserGroupSoap.BeginRemoveRole(RemoveRoleRequest request, System.AsyncCallback callback, object asyncState) {
            object[] _args = new object[1];
            _args[0] = request;
            System.IAsyncResult _result = base.BeginInvoke("RemoveRole", _args, callback, asyncState);
            return _result;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        RemoveRoleResponse Prirador.SharePoint.FileUploader.Services.UserGroup.UserGroupSoap.EndRemoveRole(System.IAsyncResult result) {
            object[] _args = new object[0];
            RemoveRoleResponse _result = ((RemoveRoleResponse)(base.EndInvoke("RemoveRole", _args, result)));
            return _result;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.IAsyncResult Prirador.SharePoint.FileUploader.Services.UserGroup.UserGroupSoap.BeginGetUserLoginFromEmail(GetUserLoginFromEmailRequest request, System.AsyncCallback callback, object asyncState) {
            object[] _args = new object[1];
            _args[0] = request;
            System.IAsyncResult _result = base.BeginInvoke("GetUserLoginFromEmail", _args, callback, asyncState);
            return _result;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        GetUserLoginFromEmailResponse Prirador.SharePoint.FileUploader.Services.UserGroup.UserGroupSoap.EndGetUserLoginFromEmail(System.IAsyncResult result) {
            object[] _args = new object[0];
            GetUserLoginFromEmailResponse _result = ((GetUserLoginFromEmailResponse)(base.EndInvoke("GetUserLoginFromEmail", _args, result)));
            return _result;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.IAsyncResult Prirador.SharePoint.FileUploader.Services.UserGroup.UserGroupSoap.BeginGetRolesAndPermissionsForCurrentUser(GetRolesAndPermissionsForCurrentUserRequest request, System.AsyncCallback callback, object asyncState) {
            object[] _args = new object[1];
            _args[0] = request;
            System.IAsyncResult _result = base.BeginInvoke("GetRolesAndPermissionsForCurrentUser", _args, callback, asyncState);
            return _result;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        GetRolesAndPermissionsForCurrentUserResponse Prirador.SharePoint.FileUploader.Services.UserGroup.UserGroupSoap.EndGetRolesAndPermissionsForCurrentUser(System.IAsyncResult result) {
            object[] _args = new object[0];
            GetRolesAndPermissionsForCurrentUserResponse _result = ((GetRolesAndPermissionsForCurrentUserResponse)(base.EndInvoke("GetRolesAndPermissionsForCurrentUser", _args, result)));
            return _result;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.IAsyncResult Prirador.SharePoint.FileUploader.Services.UserGroup.UserGroupSoap.BeginGetRolesAndPermissionsForSite(GetRolesAndPermissionsForSiteRequest request, System.AsyncCallback callback, object asyncState) {
            object[] _args = new object[1];
            _args[0] = request;
            System.IAsyncResult _result = base.BeginInvoke("GetRolesAndPermissionsForSite", _args, callback, asyncState);
            return _result;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        GetRolesAndPermissionsForSiteResponse Prirador.SharePoint.FileUploader.Services.UserGroup.UserGroupSoap.EndGetRolesAndPermissionsForSite(System.IAsyncResult result) {
            object[] _args = new object[0];
            GetRolesAndPermissionsForSiteResponse _result = ((GetRolesAndPermissionsForSiteResponse)(base.EndInvoke("GetRolesAndPermissionsForSite", _args, result)));
            return _result;
        }
        
        private partial class UserGroupSoapClientChannel : System.ServiceModel.ClientBase<UserGroupSoap>.ChannelBase<UserGroupSoap>, UserGroupSoap {
            
            public RemoveGroupResponse EndRemoveGroup(System.IAsyncResult result) {
                object[] _args = new object[0];
                RemoveGroupResponse _result = ((RemoveGroupResponse)(base.EndInvoke("RemoveGroup", _args, result)));
                return _result;
            }
            
            public System.IAsyncResult BeginRemoveGroupFromRole(RemoveGroupFromRoleRequest request, System.AsyncCallback callback, object asyncState) {
                object[] _args = new object[1];
                _args[0] = request;
                System.IAsyncResult _result = base.BeginInvoke("RemoveGroupFromRole", _args, callback, asyncState);
                return _result;
            }
            
            public RemoveGroupFromRoleResponse EndRemoveGroupFromRole(System.IAsyncResult result) {
                object[] _args = new object[0];
                RemoveGroupFromRoleResponse _result = ((RemoveGroupFromRoleResponse)(base.EndInvoke("RemoveGroupFromRole", _args, result)));
                return _result;
            }
            
            public System.IAsyncResult BeginGetRoleCollectionFromWeb(GetRoleCollectionFromWebRequest request, System.AsyncCallback callback, object asyncState) {
                object[] _args = new object[1];
                _args[0] = request;
                System.IAsyncResult _result = base.BeginInvoke("GetRoleCollectionFromWeb", _args, callback, asyncState);
                return _result;
            }
            
            public GetRoleCollectionFromWebResponse EndGetRoleCollectionFromWeb(System.IAsyncResult result) {
                object[] _args = new object[0];
                GetRoleCollectionFromWebResponse _result = ((GetRoleCollectionFromWebResponse)(base.EndInvoke("GetRoleCollectionFromWeb", _args, result)));
                return _result;
            }
            
            public System.IAsyncResult BeginGetRoleCollectionFromGroup(GetRoleCollectionFromGroupRequest request, System.AsyncCallback callback, object asyncState) {
                object[] _args = new object[1];
                _args[0] = request;
                System.IAsyncResult _result = base.BeginInvoke("GetRoleCollectionFromGroup", _args, callback, asyncState);
                return _result;
            }
            
            public GetRoleCollectionFromGroupResponse EndGetRoleCollectionFromGroup(System.IAsyncResult result) {
                object[] _args = new object[0];
                GetRoleCollectionFromGroupResponse _result = ((GetRoleCollectionFromGroupResponse)(base.EndInvoke("GetRoleCollectionFromGroup", _args, result)));
                return _result;
            }
            
            public System.IAsyncResult BeginGetRoleCollectionFromUser(GetRoleCollectionFromUserRequest request, System.AsyncCallback callback, object asyncState) {
                object[] _args = new object[1];
                _args[0] = request;
                System.IAsyncResult _result = base.BeginInvoke("GetRoleCollectionFromUser", _args, callback, asyncState);
                return _result;
            }
            
            public GetRoleCollectionFromUserResponse EndGetRoleCollectionFromUser(System.IAsyncResult result) {
                object[] _args = new object[0];
                GetRoleCollectionFromUserResponse _result = ((GetRoleCollectionFromUserResponse)(base.EndInvoke("GetRoleCollectionFromUser", _args, result)));
                return _result;
            }
            
            public System.IAsyncResult BeginGetRoleCollection(GetRoleCollectionRequest request, System.AsyncCallback callback, object asyncState) {
                object[] _args = new object[1];
                _args[0] = request;
                System.IAsyncResult _result = base.BeginInvoke("GetRoleCollection", _args, callback, asyncState);
                return _result;
            }
            
            public GetRoleCollectionResponse EndGetRoleCollection(System.IAsyncResult result) {
                object[] _args = new object[0];
                GetRoleCollectionResponse _result = ((GetRoleCollectionResponse)(base.EndInvoke("GetRoleCollection", _args, result)));
                return _result;
            }
            
            public System.IAsyncResult BeginGetRoleInfo(GetRoleInfoRequest request, System.AsyncCallback callback, object asyncState) {
                object[] _args = new object[1];
                _args[0] = request;
                System.IAsyncResult _result = base.BeginInvoke("GetRoleInfo", _args, callback, asyncState);
                return _result;
            }
            
            public GetRoleInfoResponse EndGetRoleInfo(System.IAsyncResult result) {
                object[] _args = new object[0];
                GetRoleInfoResponse _result = ((GetRoleInfoResponse)(base.EndInvoke("GetRoleInfo", _args, result)));
                return _result;
            }
            
            public System.IAsyncResult BeginAddRole(AddRoleRequest request, System.AsyncCallback callback, object asyncState) {
                object[] _args = new object[1];
                _args[0] = request;
                System.IAsyncResult _result = base.BeginInvoke("AddRole", _args, callback, asyncState);
                return _result;
            }
            
            public AddRoleResponse EndAddRole(System.IAsyncResult result) {
                object[] _args = new object[0];
                AddRoleResponse _result = ((AddRoleResponse)(base.EndInvoke("AddRole", _args, result)));
                return _result;
            }
            
            public System.IAsyncResult BeginAddRoleDef(AddRoleDefRequest request, System.AsyncCallback callback, object asyncState) {
                object[] _args = new object[1];
                _args[0] = request;
                System.IAsyncResult _result = base.BeginInvoke("AddRoleDef", _args, callback, asyncState);
                return _result;
            }
            
            public AddRoleDefResponse EndAddRoleDef(System.IAsyncResult result) {
                object[] _args = new object[0];
                AddRoleDefResponse _result = ((AddRoleDefResponse)(base.EndInvoke("AddRoleDef", _args, result)));
                return _result;
            }
            
            public System.IAsyncResult BeginUpdateRoleInfo(UpdateRoleInfoRequest request, System.AsyncCallback callback, object asyncState) {
                object[] _args = new object[1];
                _args[0] = request;
                System.IAsyncResult _result = base.BeginInvoke("UpdateRoleInfo", _args, callback, asyncState);
                return _result;
            }
            
            public UpdateRoleInfoResponse EndUpdateRoleInfo(System.IAsyncResult result) {
                object[] _args = new object[0];
                UpdateRoleInfoResponse _result = ((UpdateRoleInfoResponse)(base.EndInvoke("UpdateRoleInfo", _args, result)));
                return _result;
            }
            
            public System.IAsyncResult BeginUpdateRoleDefInfo(UpdateRoleDefInfoRequest request, System.AsyncCallback callback, object asyncState) {
                object[] _args = new object[1];
                _args[0] = request;
                System.IAsyncResult _result = base.BeginInvoke("UpdateRoleDefInfo", _args, callback, asyncState);
                return _result;
            }
            
            public UpdateRoleDefInfoResponse EndUpdateRoleDefInfo(System.IAsyncResult result) {
                object[] _args = new object[0];
                UpdateRoleDefInfoResponse _result = ((UpdateRoleDefInfoResponse)(base.EndInvoke("UpdateRoleDefInfo", _args, result)));
                return _result;
            }
            
            public System.IAsyncResult BeginRemoveRole(RemoveRoleRequest request, System.AsyncCallback callback, object asyncState) {
                object[] _args = new object[1];
                _args[0] = request;
                System.IAsyncResult _result = base.BeginInvoke("RemoveRole", _args, callback, asyncState);
                return _result;
            }
            
            public RemoveRoleResponse EndRemoveRole(System.IAsyncResult result) {
                object[] _args = new object[0];
                RemoveRoleResponse _result = ((RemoveRoleResponse)(base.EndInvoke("RemoveRole", _args, result)));
                return _result;
            }
            
            public System.IAsyncResult BeginGetUserLoginFromEmail(GetUserLoginFromEmailRequest request, System.AsyncCallback callback, object asyncState) {
                object[] _args = new object[1];
                _args[0] = request;
                System.IAsyncResult _result = base.BeginInvoke("GetUserLoginFromEmail", _args, callback, asyncState);
                return _result;
            }
            
            public GetUserLoginFromEmailResponse EndGetUserLoginFromEmail(System.IAsyncResult result) {
                object[] _args = new object[0];
                GetUserLoginFromEmailResponse _result = ((GetUserLoginFromEmailResponse)(base.EndInvoke("GetUserLoginFromEmail", _args, result)));
                return _result;
            }
            
            public System.IAsyncResult BeginGetRolesAndPermissionsForCurrentUser(GetRolesAndPermissionsForCurrentUserRequest request, System.AsyncCallback callback, object asyncState) {
                object[] _args = new object[1];
                _args[0] = request;
                System.IAsyncResult _result = base.BeginInvoke("GetRolesAndPermissionsForCurrentUser", _args, callback, asyncState);
                return _result;
            }
            
            public GetRolesAndPermissionsForCurrentUserResponse EndGetRolesAndPermissionsForCurrentUser(System.IAsyncResult result) {
                object[] _args = new object[0];
                GetRolesAndPermissionsForCurrentUserResponse _result = ((GetRolesAndPermissionsForCurrentUserResponse)(base.EndInvoke("GetRolesAndPermissionsForCurrentUser", _args, result)));
                return _result;
            }
            
            public System.IAsyncResult BeginGetRolesAndPermissionsForSite(GetRolesAndPermissionsForSiteRequest request, System.AsyncCallback callback, object asyncState) {
                object[] _args = new object[1];
                _args[0] = request;
                System.IAsyncResult _result = base.BeginInvoke("GetRolesAndPermissionsForSite", _args, callback, asyncState);
                return _result;
            }
            
            public GetRolesAndPermissionsForSiteResponse EndGetRolesAndPermissionsForSite(System.IAsyncResult result) {
                object[] _args = new object[0];
                GetRolesAndPermissionsForSiteResponse _result = ((GetRolesAndPermissionsForSiteResponse)(base.EndInvoke("GetRolesAndPermissionsForSite", _args, result)));
                return _result;
            }
        }
    }
}
