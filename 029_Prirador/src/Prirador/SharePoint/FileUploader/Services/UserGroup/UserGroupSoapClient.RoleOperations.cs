namespace Prirador.SharePoint.FileUploader.Services.UserGroup {
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    public partial class UserGroupSoapClient : System.ServiceModel.ClientBase<UserGroupSoap>, UserGroupSoap {
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.IAsyncResult UserGroupSoap.BeginGetRoleCollectionFromGroup(GetRoleCollectionFromGroupRequest request, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginGetRoleCollectionFromGroup(request, callback, asyncState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        private System.IAsyncResult BeginGetRoleCollectionFromGroup(string groupName, System.AsyncCallback callback, object asyncState) {
            GetRoleCollectionFromGroupRequest inValue = new GetRoleCollectionFromGroupRequest();
            inValue.Body = new GetRoleCollectionFromGroupRequestBody();
            inValue.Body.groupName = groupName;
            return ((UserGroupSoap)(this)).BeginGetRoleCollectionFromGroup(inValue, callback, asyncState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        GetRoleCollectionFromGroupResponse UserGroupSoap.EndGetRoleCollectionFromGroup(System.IAsyncResult result) {
            return base.Channel.EndGetRoleCollectionFromGroup(result);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        private System.Xml.Linq.XElement EndGetRoleCollectionFromGroup(System.IAsyncResult result) {
            GetRoleCollectionFromGroupResponse retVal = ((UserGroupSoap)(this)).EndGetRoleCollectionFromGroup(result);
            return retVal.Body.GetRoleCollectionFromGroupResult;
        }
        
        private System.IAsyncResult OnBeginGetRoleCollectionFromGroup(object[] inValues, System.AsyncCallback callback, object asyncState) {
            string groupName = ((string)(inValues[0]));
            return this.BeginGetRoleCollectionFromGroup(groupName, callback, asyncState);
        }
        
        private object[] OnEndGetRoleCollectionFromGroup(System.IAsyncResult result) {
            System.Xml.Linq.XElement retVal = this.EndGetRoleCollectionFromGroup(result);
            return new object[] {
                    retVal};
        }
        
        private void OnGetRoleCollectionFromGroupCompleted(object state) {
            if ((this.GetRoleCollectionFromGroupCompleted != null)) {
                System.ServiceModel.ClientBase<UserGroupSoap>.InvokeAsyncCompletedEventArgs e = ((System.ServiceModel.ClientBase<UserGroupSoap>.InvokeAsyncCompletedEventArgs)(state));
                this.GetRoleCollectionFromGroupCompleted(this, new GetRoleCollectionFromGroupCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }
        
        public void GetRoleCollectionFromGroupAsync(string groupName) {
            this.GetRoleCollectionFromGroupAsync(groupName, null);
        }
        
        public void GetRoleCollectionFromGroupAsync(string groupName, object userState) {
            if ((this.onBeginGetRoleCollectionFromGroupDelegate == null)) {
                this.onBeginGetRoleCollectionFromGroupDelegate = new System.ServiceModel.ClientBase<UserGroupSoap>.BeginOperationDelegate(this.OnBeginGetRoleCollectionFromGroup);
            }
            if ((this.onEndGetRoleCollectionFromGroupDelegate == null)) {
                this.onEndGetRoleCollectionFromGroupDelegate = new System.ServiceModel.ClientBase<UserGroupSoap>.EndOperationDelegate(this.OnEndGetRoleCollectionFromGroup);
            }
            if ((this.onGetRoleCollectionFromGroupCompletedDelegate == null)) {
                this.onGetRoleCollectionFromGroupCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnGetRoleCollectionFromGroupCompleted);
            }
            base.InvokeAsync(this.onBeginGetRoleCollectionFromGroupDelegate, new object[] {
                        groupName}, this.onEndGetRoleCollectionFromGroupDelegate, this.onGetRoleCollectionFromGroupCompletedDelegate, userState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.IAsyncResult UserGroupSoap.BeginGetRoleCollectionFromUser(GetRoleCollectionFromUserRequest request, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginGetRoleCollectionFromUser(request, callback, asyncState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        private System.IAsyncResult BeginGetRoleCollectionFromUser(string userLoginName, System.AsyncCallback callback, object asyncState) {
            GetRoleCollectionFromUserRequest inValue = new GetRoleCollectionFromUserRequest();
            inValue.Body = new GetRoleCollectionFromUserRequestBody();
            inValue.Body.userLoginName = userLoginName;
            return ((UserGroupSoap)(this)).BeginGetRoleCollectionFromUser(inValue, callback, asyncState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        GetRoleCollectionFromUserResponse UserGroupSoap.EndGetRoleCollectionFromUser(System.IAsyncResult result) {
            return base.Channel.EndGetRoleCollectionFromUser(result);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        private System.Xml.Linq.XElement EndGetRoleCollectionFromUser(System.IAsyncResult result) {
            GetRoleCollectionFromUserResponse retVal = ((UserGroupSoap)(this)).EndGetRoleCollectionFromUser(result);
            return retVal.Body.GetRoleCollectionFromUserResult;
        }
        
        private System.IAsyncResult OnBeginGetRoleCollectionFromUser(object[] inValues, System.AsyncCallback callback, object asyncState) {
            string userLoginName = ((string)(inValues[0]));
            return this.BeginGetRoleCollectionFromUser(userLoginName, callback, asyncState);
        }
        
        private object[] OnEndGetRoleCollectionFromUser(System.IAsyncResult result) {
            System.Xml.Linq.XElement retVal = this.EndGetRoleCollectionFromUser(result);
            return new object[] {
                    retVal};
        }
        
        private void OnGetRoleCollectionFromUserCompleted(object state) {
            if ((this.GetRoleCollectionFromUserCompleted != null)) {
                System.ServiceModel.ClientBase<UserGroupSoap>.InvokeAsyncCompletedEventArgs e = ((System.ServiceModel.ClientBase<UserGroupSoap>.InvokeAsyncCompletedEventArgs)(state));
                this.GetRoleCollectionFromUserCompleted(this, new GetRoleCollectionFromUserCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }
        
        public void GetRoleCollectionFromUserAsync(string userLoginName) {
            this.GetRoleCollectionFromUserAsync(userLoginName, null);
        }
        
        public void GetRoleCollectionFromUserAsync(string userLoginName, object userState) {
            if ((this.onBeginGetRoleCollectionFromUserDelegate == null)) {
                this.onBeginGetRoleCollectionFromUserDelegate = new System.ServiceModel.ClientBase<UserGroupSoap>.BeginOperationDelegate(this.OnBeginGetRoleCollectionFromUser);
            }
            if ((this.onEndGetRoleCollectionFromUserDelegate == null)) {
                this.onEndGetRoleCollectionFromUserDelegate = new System.ServiceModel.ClientBase<UserGroupSoap>.EndOperationDelegate(this.OnEndGetRoleCollectionFromUser);
            }
            if ((this.onGetRoleCollectionFromUserCompletedDelegate == null)) {
                this.onGetRoleCollectionFromUserCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnGetRoleCollectionFromUserCompleted);
            }
            base.InvokeAsync(this.onBeginGetRoleCollectionFromUserDelegate, new object[] {
                        userLoginName}, this.onEndGetRoleCollectionFromUserDelegate, this.onGetRoleCollectionFromUserCompletedDelegate, userState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.IAsyncResult UserGroupSoap.BeginGetRoleCollection(GetRoleCollectionRequest request, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginGetRoleCollection(request, callback, asyncState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        private System.IAsyncResult BeginGetRoleCollection(System.Xml.Linq.XElement roleNamesXml, System.AsyncCallback callback, object asyncState) {
            GetRoleCollectionRequest inValue = new GetRoleCollectionRequest();
            inValue.Body = new GetRoleCollectionRequestBody();
            inValue.Body.roleNamesXml = roleNamesXml;
            return ((UserGroupSoap)(this)).BeginGetRoleCollection(inValue, callback, asyncState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        GetRoleCollectionResponse UserGroupSoap.EndGetRoleCollection(System.IAsyncResult result) {
            return base.Channel.EndGetRoleCollection(result);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        private System.Xml.Linq.XElement EndGetRoleCollection(System.IAsyncResult result) {
            GetRoleCollectionResponse retVal = ((UserGroupSoap)(this)).EndGetRoleCollection(result);
            return retVal.Body.GetRoleCollectionResult;
        }
        
        private System.IAsyncResult OnBeginGetRoleCollection(object[] inValues, System.AsyncCallback callback, object asyncState) {
            System.Xml.Linq.XElement roleNamesXml = ((System.Xml.Linq.XElement)(inValues[0]));
            return this.BeginGetRoleCollection(roleNamesXml, callback, asyncState);
        }
        
        private object[] OnEndGetRoleCollection(System.IAsyncResult result) {
            System.Xml.Linq.XElement retVal = this.EndGetRoleCollection(result);
            return new object[] {
                    retVal};
        }
        
        private void OnGetRoleCollectionCompleted(object state) {
            if ((this.GetRoleCollectionCompleted != null)) {
                System.ServiceModel.ClientBase<UserGroupSoap>.InvokeAsyncCompletedEventArgs e = ((System.ServiceModel.ClientBase<UserGroupSoap>.InvokeAsyncCompletedEventArgs)(state));
                this.GetRoleCollectionCompleted(this, new GetRoleCollectionCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }
        
        public void GetRoleCollectionAsync(System.Xml.Linq.XElement roleNamesXml) {
            this.GetRoleCollectionAsync(roleNamesXml, null);
        }
        
        public void GetRoleCollectionAsync(System.Xml.Linq.XElement roleNamesXml, object userState) {
            if ((this.onBeginGetRoleCollectionDelegate == null)) {
                this.onBeginGetRoleCollectionDelegate = new System.ServiceModel.ClientBase<UserGroupSoap>.BeginOperationDelegate(this.OnBeginGetRoleCollection);
            }
            if ((this.onEndGetRoleCollectionDelegate == null)) {
                this.onEndGetRoleCollectionDelegate = new System.ServiceModel.ClientBase<UserGroupSoap>.EndOperationDelegate(this.OnEndGetRoleCollection);
            }
            if ((this.onGetRoleCollectionCompletedDelegate == null)) {
                this.onGetRoleCollectionCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnGetRoleCollectionCompleted);
            }
            base.InvokeAsync(this.onBeginGetRoleCollectionDelegate, new object[] {
                        roleNamesXml}, this.onEndGetRoleCollectionDelegate, this.onGetRoleCollectionCompletedDelegate, userState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.IAsyncResult UserGroupSoap.BeginGetRoleInfo(GetRoleInfoRequest request, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginGetRoleInfo(request, callback, asyncState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        private System.IAsyncResult BeginGetRoleInfo(string roleName, System.AsyncCallback callback, object asyncState) {
            GetRoleInfoRequest inValue = new GetRoleInfoRequest();
            inValue.Body = new GetRoleInfoRequestBody();
            inValue.Body.roleName = roleName;
            return ((UserGroupSoap)(this)).BeginGetRoleInfo(inValue, callback, asyncState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        GetRoleInfoResponse UserGroupSoap.EndGetRoleInfo(System.IAsyncResult result) {
            return base.Channel.EndGetRoleInfo(result);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        private System.Xml.Linq.XElement EndGetRoleInfo(System.IAsyncResult result) {
            GetRoleInfoResponse retVal = ((UserGroupSoap)(this)).EndGetRoleInfo(result);
            return retVal.Body.GetRoleInfoResult;
        }
        
        private System.IAsyncResult OnBeginGetRoleInfo(object[] inValues, System.AsyncCallback callback, object asyncState) {
            string roleName = ((string)(inValues[0]));
            return this.BeginGetRoleInfo(roleName, callback, asyncState);
        }
        
        private object[] OnEndGetRoleInfo(System.IAsyncResult result) {
            System.Xml.Linq.XElement retVal = this.EndGetRoleInfo(result);
            return new object[] {
                    retVal};
        }
        
        private void OnGetRoleInfoCompleted(object state) {
            if ((this.GetRoleInfoCompleted != null)) {
                System.ServiceModel.ClientBase<UserGroupSoap>.InvokeAsyncCompletedEventArgs e = ((System.ServiceModel.ClientBase<UserGroupSoap>.InvokeAsyncCompletedEventArgs)(state));
                this.GetRoleInfoCompleted(this, new GetRoleInfoCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }
        
        public void GetRoleInfoAsync(string roleName) {
            this.GetRoleInfoAsync(roleName, null);
        }
        
        public void GetRoleInfoAsync(string roleName, object userState) {
            if ((this.onBeginGetRoleInfoDelegate == null)) {
                this.onBeginGetRoleInfoDelegate = new System.ServiceModel.ClientBase<UserGroupSoap>.BeginOperationDelegate(this.OnBeginGetRoleInfo);
            }
            if ((this.onEndGetRoleInfoDelegate == null)) {
                this.onEndGetRoleInfoDelegate = new System.ServiceModel.ClientBase<UserGroupSoap>.EndOperationDelegate(this.OnEndGetRoleInfo);
            }
            if ((this.onGetRoleInfoCompletedDelegate == null)) {
                this.onGetRoleInfoCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnGetRoleInfoCompleted);
            }
            base.InvokeAsync(this.onBeginGetRoleInfoDelegate, new object[] {
                        roleName}, this.onEndGetRoleInfoDelegate, this.onGetRoleInfoCompletedDelegate, userState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.IAsyncResult UserGroupSoap.BeginAddRole(AddRoleRequest request, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginAddRole(request, callback, asyncState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        private System.IAsyncResult BeginAddRole(string roleName, string description, int permissionMask, System.AsyncCallback callback, object asyncState) {
            AddRoleRequest inValue = new AddRoleRequest();
            inValue.Body = new AddRoleRequestBody();
            inValue.Body.roleName = roleName;
            inValue.Body.description = description;
            inValue.Body.permissionMask = permissionMask;
            return ((UserGroupSoap)(this)).BeginAddRole(inValue, callback, asyncState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        AddRoleResponse UserGroupSoap.EndAddRole(System.IAsyncResult result) {
            return base.Channel.EndAddRole(result);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        private void EndAddRole(System.IAsyncResult result) {
            ((UserGroupSoap)(this)).EndAddRole(result);
        }
        
        private System.IAsyncResult OnBeginAddRole(object[] inValues, System.AsyncCallback callback, object asyncState) {
            string roleName = ((string)(inValues[0]));
            string description = ((string)(inValues[1]));
            int permissionMask = ((int)(inValues[2]));
            return this.BeginAddRole(roleName, description, permissionMask, callback, asyncState);
        }
        
        private object[] OnEndAddRole(System.IAsyncResult result) {
            this.EndAddRole(result);
            return null;
        }
        
        private void OnAddRoleCompleted(object state) {
            if ((this.AddRoleCompleted != null)) {
                System.ServiceModel.ClientBase<UserGroupSoap>.InvokeAsyncCompletedEventArgs e = ((System.ServiceModel.ClientBase<UserGroupSoap>.InvokeAsyncCompletedEventArgs)(state));
                this.AddRoleCompleted(this, new System.ComponentModel.AsyncCompletedEventArgs(e.Error, e.Cancelled, e.UserState));
            }
        }
        
        public void AddRoleAsync(string roleName, string description, int permissionMask) {
            this.AddRoleAsync(roleName, description, permissionMask, null);
        }
        
        public void AddRoleAsync(string roleName, string description, int permissionMask, object userState) {
            if ((this.onBeginAddRoleDelegate == null)) {
                this.onBeginAddRoleDelegate = new System.ServiceModel.ClientBase<UserGroupSoap>.BeginOperationDelegate(this.OnBeginAddRole);
            }
            if ((this.onEndAddRoleDelegate == null)) {
                this.onEndAddRoleDelegate = new System.ServiceModel.ClientBase<UserGroupSoap>.EndOperationDelegate(this.OnEndAddRole);
            }
            if ((this.onAddRoleCompletedDelegate == null)) {
                this.onAddRoleCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnAddRoleCompleted);
            }
            base.InvokeAsync(this.onBeginAddRoleDelegate, new object[] {
                        roleName,
                        description,
                        permissionMask}, this.onEndAddRoleDelegate, this.onAddRoleCompletedDelegate, userState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.IAsyncResult UserGroupSoap.BeginAddRoleDef(AddRoleDefRequest request, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginAddRoleDef(request, callback, asyncState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        private System.IAsyncResult BeginAddRoleDef(string roleName, string description, ulong permissionMask, System.AsyncCallback callback, object asyncState) {
            AddRoleDefRequest inValue = new AddRoleDefRequest();
            inValue.Body = new AddRoleDefRequestBody();
            inValue.Body.roleName = roleName;
            inValue.Body.description = description;
            inValue.Body.permissionMask = permissionMask;
            return ((UserGroupSoap)(this)).BeginAddRoleDef(inValue, callback, asyncState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        AddRoleDefResponse UserGroupSoap.EndAddRoleDef(System.IAsyncResult result) {
            return base.Channel.EndAddRoleDef(result);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        private void EndAddRoleDef(System.IAsyncResult result) {
            ((UserGroupSoap)(this)).EndAddRoleDef(result);
        }
        
        private System.IAsyncResult OnBeginAddRoleDef(object[] inValues, System.AsyncCallback callback, object asyncState) {
            string roleName = ((string)(inValues[0]));
            string description = ((string)(inValues[1]));
            ulong permissionMask = ((ulong)(inValues[2]));
            return this.BeginAddRoleDef(roleName, description, permissionMask, callback, asyncState);
        }
        
        private object[] OnEndAddRoleDef(System.IAsyncResult result) {
            this.EndAddRoleDef(result);
            return null;
        }
        
        private void OnAddRoleDefCompleted(object state) {
            if ((this.AddRoleDefCompleted != null)) {
                System.ServiceModel.ClientBase<UserGroupSoap>.InvokeAsyncCompletedEventArgs e = ((System.ServiceModel.ClientBase<UserGroupSoap>.InvokeAsyncCompletedEventArgs)(state));
                this.AddRoleDefCompleted(this, new System.ComponentModel.AsyncCompletedEventArgs(e.Error, e.Cancelled, e.UserState));
            }
        }
        
        public void AddRoleDefAsync(string roleName, string description, ulong permissionMask) {
            this.AddRoleDefAsync(roleName, description, permissionMask, null);
        }
        
        public void AddRoleDefAsync(string roleName, string description, ulong permissionMask, object userState) {
            if ((this.onBeginAddRoleDefDelegate == null)) {
                this.onBeginAddRoleDefDelegate = new System.ServiceModel.ClientBase<UserGroupSoap>.BeginOperationDelegate(this.OnBeginAddRoleDef);
            }
            if ((this.onEndAddRoleDefDelegate == null)) {
                this.onEndAddRoleDefDelegate = new System.ServiceModel.ClientBase<UserGroupSoap>.EndOperationDelegate(this.OnEndAddRoleDef);
            }
            if ((this.onAddRoleDefCompletedDelegate == null)) {
                this.onAddRoleDefCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnAddRoleDefCompleted);
            }
            base.InvokeAsync(this.onBeginAddRoleDefDelegate, new object[] {
                        roleName,
                        description,
                        permissionMask}, this.onEndAddRoleDefDelegate, this.onAddRoleDefCompletedDelegate, userState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.IAsyncResult UserGroupSoap.BeginUpdateRoleInfo(UpdateRoleInfoRequest request, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginUpdateRoleInfo(request, callback, asyncState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        private System.IAsyncResult BeginUpdateRoleInfo(string oldRoleName, string roleName, string description, int permissionMask, System.AsyncCallback callback, object asyncState) {
            UpdateRoleInfoRequest inValue = new UpdateRoleInfoRequest();
            inValue.Body = new UpdateRoleInfoRequestBody();
            inValue.Body.oldRoleName = oldRoleName;
            inValue.Body.roleName = roleName;
            inValue.Body.description = description;
            inValue.Body.permissionMask = permissionMask;
            return ((UserGroupSoap)(this)).BeginUpdateRoleInfo(inValue, callback, asyncState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        UpdateRoleInfoResponse UserGroupSoap.EndUpdateRoleInfo(System.IAsyncResult result) {
            return base.Channel.EndUpdateRoleInfo(result);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        private void EndUpdateRoleInfo(System.IAsyncResult result) {
            ((UserGroupSoap)(this)).EndUpdateRoleInfo(result);
        }
        
        private System.IAsyncResult OnBeginUpdateRoleInfo(object[] inValues, System.AsyncCallback callback, object asyncState) {
            string oldRoleName = ((string)(inValues[0]));
            string roleName = ((string)(inValues[1]));
            string description = ((string)(inValues[2]));
            int permissionMask = ((int)(inValues[3]));
            return this.BeginUpdateRoleInfo(oldRoleName, roleName, description, permissionMask, callback, asyncState);
        }
        
        private object[] OnEndUpdateRoleInfo(System.IAsyncResult result) {
            this.EndUpdateRoleInfo(result);
            return null;
        }
        
        private void OnUpdateRoleInfoCompleted(object state) {
            if ((this.UpdateRoleInfoCompleted != null)) {
                System.ServiceModel.ClientBase<UserGroupSoap>.InvokeAsyncCompletedEventArgs e = ((System.ServiceModel.ClientBase<UserGroupSoap>.InvokeAsyncCompletedEventArgs)(state));
                this.UpdateRoleInfoCompleted(this, new System.ComponentModel.AsyncCompletedEventArgs(e.Error, e.Cancelled, e.UserState));
            }
        }
        
        public void UpdateRoleInfoAsync(string oldRoleName, string roleName, string description, int permissionMask) {
            this.UpdateRoleInfoAsync(oldRoleName, roleName, description, permissionMask, null);
        }
        
        public void UpdateRoleInfoAsync(string oldRoleName, string roleName, string description, int permissionMask, object userState) {
            if ((this.onBeginUpdateRoleInfoDelegate == null)) {
                this.onBeginUpdateRoleInfoDelegate = new System.ServiceModel.ClientBase<UserGroupSoap>.BeginOperationDelegate(this.OnBeginUpdateRoleInfo);
            }
            if ((this.onEndUpdateRoleInfoDelegate == null)) {
                this.onEndUpdateRoleInfoDelegate = new System.ServiceModel.ClientBase<UserGroupSoap>.EndOperationDelegate(this.OnEndUpdateRoleInfo);
            }
            if ((this.onUpdateRoleInfoCompletedDelegate == null)) {
                this.onUpdateRoleInfoCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnUpdateRoleInfoCompleted);
            }
            base.InvokeAsync(this.onBeginUpdateRoleInfoDelegate, new object[] {
                        oldRoleName,
                        roleName,
                        description,
                        permissionMask}, this.onEndUpdateRoleInfoDelegate, this.onUpdateRoleInfoCompletedDelegate, userState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.IAsyncResult UserGroupSoap.BeginUpdateRoleDefInfo(UpdateRoleDefInfoRequest request, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginUpdateRoleDefInfo(request, callback, asyncState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        private System.IAsyncResult BeginUpdateRoleDefInfo(string oldRoleName, string roleName, string description, ulong permissionMask, System.AsyncCallback callback, object asyncState) {
            UpdateRoleDefInfoRequest inValue = new UpdateRoleDefInfoRequest();
            inValue.Body = new UpdateRoleDefInfoRequestBody();
            inValue.Body.oldRoleName = oldRoleName;
            inValue.Body.roleName = roleName;
            inValue.Body.description = description;
            inValue.Body.permissionMask = permissionMask;
            return ((UserGroupSoap)(this)).BeginUpdateRoleDefInfo(inValue, callback, asyncState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        UpdateRoleDefInfoResponse UserGroupSoap.EndUpdateRoleDefInfo(System.IAsyncResult result) {
            return base.Channel.EndUpdateRoleDefInfo(result);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        private void EndUpdateRoleDefInfo(System.IAsyncResult result) {
            ((UserGroupSoap)(this)).EndUpdateRoleDefInfo(result);
        }
        
        private System.IAsyncResult OnBeginUpdateRoleDefInfo(object[] inValues, System.AsyncCallback callback, object asyncState) {
            string oldRoleName = ((string)(inValues[0]));
            string roleName = ((string)(inValues[1]));
            string description = ((string)(inValues[2]));
            ulong permissionMask = ((ulong)(inValues[3]));
            return this.BeginUpdateRoleDefInfo(oldRoleName, roleName, description, permissionMask, callback, asyncState);
        }
        
        private object[] OnEndUpdateRoleDefInfo(System.IAsyncResult result) {
            this.EndUpdateRoleDefInfo(result);
            return null;
        }
        
        private void OnUpdateRoleDefInfoCompleted(object state) {
            if ((this.UpdateRoleDefInfoCompleted != null)) {
                System.ServiceModel.ClientBase<UserGroupSoap>.InvokeAsyncCompletedEventArgs e = ((System.ServiceModel.ClientBase<UserGroupSoap>.InvokeAsyncCompletedEventArgs)(state));
                this.UpdateRoleDefInfoCompleted(this, new System.ComponentModel.AsyncCompletedEventArgs(e.Error, e.Cancelled, e.UserState));
            }
        }
        
        public void UpdateRoleDefInfoAsync(string oldRoleName, string roleName, string description, ulong permissionMask) {
            this.UpdateRoleDefInfoAsync(oldRoleName, roleName, description, permissionMask, null);
        }
        
        public void UpdateRoleDefInfoAsync(string oldRoleName, string roleName, string description, ulong permissionMask, object userState) {
            if ((this.onBeginUpdateRoleDefInfoDelegate == null)) {
                this.onBeginUpdateRoleDefInfoDelegate = new System.ServiceModel.ClientBase<UserGroupSoap>.BeginOperationDelegate(this.OnBeginUpdateRoleDefInfo);
            }
            if ((this.onEndUpdateRoleDefInfoDelegate == null)) {
                this.onEndUpdateRoleDefInfoDelegate = new System.ServiceModel.ClientBase<UserGroupSoap>.EndOperationDelegate(this.OnEndUpdateRoleDefInfo);
            }
            if ((this.onUpdateRoleDefInfoCompletedDelegate == null)) {
                this.onUpdateRoleDefInfoCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnUpdateRoleDefInfoCompleted);
            }
            base.InvokeAsync(this.onBeginUpdateRoleDefInfoDelegate, new object[] {
                        oldRoleName,
                        roleName,
                        description,
                        permissionMask}, this.onEndUpdateRoleDefInfoDelegate, this.onUpdateRoleDefInfoCompletedDelegate, userState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.IAsyncResult UserGroupSoap.BeginRemoveRole(RemoveRoleRequest request, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginRemoveRole(request, callback, asyncState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        private System.IAsyncResult BeginRemoveRole(string roleName, System.AsyncCallback callback, object asyncState) {
            RemoveRoleRequest inValue = new RemoveRoleRequest();
            inValue.Body = new RemoveRoleRequestBody();
            inValue.Body.roleName = roleName;
            return ((UserGroupSoap)(this)).BeginRemoveRole(inValue, callback, asyncState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        RemoveRoleResponse UserGroupSoap.EndRemoveRole(System.IAsyncResult result) {
            return base.Channel.EndRemoveRole(result);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        private void EndRemoveRole(System.IAsyncResult result) {
            ((UserGroupSoap)(this)).EndRemoveRole(result);
        }
        
        private System.IAsyncResult OnBeginRemoveRole(object[] inValues, System.AsyncCallback callback, object asyncState) {
            string roleName = ((string)(inValues[0]));
            return this.BeginRemoveRole(roleName, callback, asyncState);
        }
        
        private object[] OnEndRemoveRole(System.IAsyncResult result) {
            this.EndRemoveRole(result);
            return null;
        }
        
        private void OnRemoveRoleCompleted(object state) {
            if ((this.RemoveRoleCompleted != null)) {
                System.ServiceModel.ClientBase<UserGroupSoap>.InvokeAsyncCompletedEventArgs e = ((System.ServiceModel.ClientBase<UserGroupSoap>.InvokeAsyncCompletedEventArgs)(state));
                this.RemoveRoleCompleted(this, new System.ComponentModel.AsyncCompletedEventArgs(e.Error, e.Cancelled, e.UserState));
            }
        }
        
        public void RemoveRoleAsync(string roleName) {
            this.RemoveRoleAsync(roleName, null);
        }
        
        public void RemoveRoleAsync(string roleName, object userState) {
            if ((this.onBeginRemoveRoleDelegate == null)) {
                this.onBeginRemoveRoleDelegate = new System.ServiceModel.ClientBase<UserGroupSoap>.BeginOperationDelegate(this.OnBeginRemoveRole);
            }
            if ((this.onEndRemoveRoleDelegate == null)) {
                this.onEndRemoveRoleDelegate = new System.ServiceModel.ClientBase<UserGroupSoap>.EndOperationDelegate(this.OnEndRemoveRole);
            }
            if ((this.onRemoveRoleCompletedDelegate == null)) {
                this.onRemoveRoleCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnRemoveRoleCompleted);
            }
            base.InvokeAsync(this.onBeginRemoveRoleDelegate, new object[] {
                        roleName}, this.onEndRemoveRoleDelegate, this.onRemoveRoleCompletedDelegate, userState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.IAsyncResult UserGroupSoap.BeginGetUserLoginFromEmail(GetUserLoginFromEmailRequest request, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginGetUserLoginFromEmail(request, callback, asyncState);
        }
    }
}
