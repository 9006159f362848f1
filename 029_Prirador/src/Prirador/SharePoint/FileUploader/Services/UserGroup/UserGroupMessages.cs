namespace Prirador.SharePoint.FileUploader.Services.UserGroup {
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ServiceModel.MessageContractAttribute(IsWrapped=false)]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public partial class AddUserToRoleResponse {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Name="AddUserToRoleResponse", Namespace="http://schemas.microsoft.com/sharepoint/soap/directory/", Order=0)]
        public Prirador.SharePoint.FileUploader.Services.UserGroup.AddUserToRoleResponseBody Body;
        
        public AddUserToRoleResponse() {
        }
        
        public AddUserToRoleResponse(Prirador.SharePoint.FileUploader.Services.UserGroup.AddUserToRoleResponseBody Body) {
            this.Body = Body;
        }
    }
    
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Runtime.Serialization.DataContractAttribute(Namespace="http://schemas.microsoft.com/sharepoint/soap/directory/")]
    public partial class AddUserCollectionToRoleRequestBody {
        
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false, Order=0)]
        public string roleName;
        
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false, Order=1)]
        public System.Xml.Linq.XElement usersInfoXml;
        
        public AddUserCollectionToRoleRequestBody() {
        }
        
        public AddUserCollectionToRoleRequestBody(string roleName, System.Xml.Linq.XElement usersInfoXml) {
            this.roleName = roleName;
            this.usersInfoXml = usersInfoXml;
        }
    }
    
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.MessageContractAttribute(IsWrapped=false)]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    public partial class AddUserCollectionToRoleResponse {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Name="AddUserCollectionToRoleResponse", Namespace="http://schemas.microsoft.com/sharepoint/soap/directory/", Order=0)]
        public Prirador.SharePoint.FileUploader.Services.UserGroup.AddUserCollectionToRoleResponseBody Body;
        
        public AddUserCollectionToRoleResponse() {
        }
        
        public AddUserCollectionToRoleResponse(Prirador.SharePoint.FileUploader.Services.UserGroup.AddUserCollectionToRoleResponseBody Body) {
            this.Body = Body;
        }
    }
    
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Runtime.Serialization.DataContractAttribute()]
    public partial class AddUserCollectionToRoleResponseBody {
        
        public AddUserCollectionToRoleResponseBody() {
        }
    }
    
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ServiceModel.MessageContractAttribute(IsWrapped=false)]
    public partial class UpdateUserInfoRequest {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Name="UpdateUserInfo", Namespace="http://schemas.microsoft.com/sharepoint/soap/directory/", Order=0)]
        public Prirador.SharePoint.FileUploader.Services.UserGroup.UpdateUserInfoRequestBody Body;
        
        public UpdateUserInfoRequest() {
        }
        
        public UpdateUserInfoRequest(Prirador.SharePoint.FileUploader.Services.UserGroup.UpdateUserInfoRequestBody Body) {
            this.Body = Body;
        }
    }
    
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(IsWrapped=false)]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public partial class UpdateUserInfoResponse {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Name="UpdateUserInfoResponse", Namespace="http://schemas.microsoft.com/sharepoint/soap/directory/", Order=0)]
        public Prirador.SharePoint.FileUploader.Services.UserGroup.UpdateUserInfoResponseBody Body;
        
        public UpdateUserInfoResponse() {
        }
        
        public UpdateUserInfoResponse(Prirador.SharePoint.FileUploader.Services.UserGroup.UpdateUserInfoResponseBody Body) {
            this.Body = Body;
        }
    }
    
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.MessageContractAttribute(IsWrapped=false)]
    public partial class RemoveUserFromSiteRequest {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Name="RemoveUserFromSite", Namespace="http://schemas.microsoft.com/sharepoint/soap/directory/", Order=0)]
        public Prirador.SharePoint.FileUploader.Services.UserGroup.RemoveUserFromSiteRequestBody Body;
        
        public RemoveUserFromSiteRequest() {
        }
        
        public RemoveUserFromSiteRequest(Prirador.SharePoint.FileUploader.Services.UserGroup.RemoveUserFromSiteRequestBody Body) {
            this.Body = Body;
        }
    }
    
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(IsWrapped=false)]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    public partial class RemoveUserCollectionFromSiteRequest {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Name="RemoveUserCollectionFromSite", Namespace="http://schemas.microsoft.com/sharepoint/soap/directory/", Order=0)]
        public Prirador.SharePoint.FileUploader.Services.UserGroup.RemoveUserCollectionFromSiteRequestBody Body;
        
        public RemoveUserCollectionFromSiteRequest() {
        }
        
        public RemoveUserCollectionFromSiteRequest(Prirador.SharePoint.FileUploader.Services.UserGroup.RemoveUserCollectionFromSiteRequestBody Body) {
            this.Body = Body;
        }
    }
    
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Runtime.Serialization.DataContractAttribute(Namespace="http://schemas.microsoft.com/sharepoint/soap/directory/")]
    public partial class RemoveUserCollectionFromSiteRequestBody {
        
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false, Order=0)]
        public System.Xml.Linq.XElement userLoginNamesXml;
        
        public RemoveUserCollectionFromSiteRequestBody() {
        }
        
        public RemoveUserCollectionFromSiteRequestBody(System.Xml.Linq.XElement userLoginNamesXml) {
            this.userLoginNamesXml = userLoginNamesXml;
        }
    }
    
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ServiceModel.MessageContractAttribute(IsWrapped=false)]
    public partial class RemoveUserCollectionFromSiteResponse {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Name="RemoveUserCollectionFromSiteResponse", Namespace="http://schemas.microsoft.com/sharepoint/soap/directory/", Order=0)]
        public Prirador.SharePoint.FileUploader.Services.UserGroup.RemoveUserCollectionFromSiteResponseBody Body;
        
        public RemoveUserCollectionFromSiteResponse() {
        }
        
        public RemoveUserCollectionFromSiteResponse(Prirador.SharePoint.FileUploader.Services.UserGroup.RemoveUserCollectionFromSiteResponseBody Body) {
            this.Body = Body;
        }
    }
    
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ServiceModel.MessageContractAttribute(IsWrapped=false)]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public partial class RemoveUserFromWebRequest {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Name="RemoveUserFromWeb", Namespace="http://schemas.microsoft.com/sharepoint/soap/directory/", Order=0)]
        public Prirador.SharePoint.FileUploader.Services.UserGroup.RemoveUserFromWebRequestBody Body;
        
        public RemoveUserFromWebRequest() {
        }
        
        public RemoveUserFromWebRequest(Prirador.SharePoint.FileUploader.Services.UserGroup.RemoveUserFromWebRequestBody Body) {
            this.Body = Body;
        }
    }
    
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Runtime.Serialization.DataContractAttribute(Namespace="http://schemas.microsoft.com/sharepoint/soap/directory/")]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public partial class RemoveUserFromWebRequestBody {
        
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false, Order=0)]
        public string userLoginName;
        
        public RemoveUserFromWebRequestBody() {
        }
        
        public RemoveUserFromWebRequestBody(string userLoginName) {
            this.userLoginName = userLoginName;
        }
    }
    
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ServiceModel.MessageContractAttribute(IsWrapped=false)]
    public partial class RemoveUserFromWebResponse {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Name="RemoveUserFromWebResponse", Namespace="http://schemas.microsoft.com/sharepoint/soap/directory/", Order=0)]
        public Prirador.SharePoint.FileUploader.Services.UserGroup.RemoveUserFromWebResponseBody Body;
        
        public RemoveUserFromWebResponse() {
        }
        
        public RemoveUserFromWebResponse(Prirador.SharePoint.FileUploader.Services.UserGroup.RemoveUserFromWebResponseBody Body) {
            this.Body = Body;
        }
    }
    
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Runtime.Serialization.DataContractAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public partial class RemoveUserFromWebResponseBody {
        
        public RemoveUserFromWebResponseBody() {
        }
    }
    
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Runtime.Serialization.DataContractAttribute(Namespace="http://schemas.microsoft.com/sharepoint/soap/directory/")]
    public partial class RemoveUserFromGroupRequestBody {
        
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false, Order=0)]
        public string groupName;
        
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false, Order=1)]
        public string userLoginName;
        
        public RemoveUserFromGroupRequestBody() {
        }
        
        public RemoveUserFromGroupRequestBody(string groupName, string userLoginName) {
            this.groupName = groupName;
            this.userLoginName = userLoginName;
        }
    }
    
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(IsWrapped=false)]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public partial class RemoveUserFromGroupResponse {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Name="RemoveUserFromGroupResponse", Namespace="http://schemas.microsoft.com/sharepoint/soap/directory/", Order=0)]
        public Prirador.SharePoint.FileUploader.Services.UserGroup.RemoveUserFromGroupResponseBody Body;
        
        public RemoveUserFromGroupResponse() {
        }
        
        public RemoveUserFromGroupResponse(Prirador.SharePoint.FileUploader.Services.UserGroup.RemoveUserFromGroupResponseBody Body) {
            this.Body = Body;
        }
    }
    
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(IsWrapped=false)]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    public partial class RemoveUserCollectionFromGroupRequest {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Name="RemoveUserCollectionFromGroup", Namespace="http://schemas.microsoft.com/sharepoint/soap/directory/", Order=0)]
        public Prirador.SharePoint.FileUploader.Services.UserGroup.RemoveUserCollectionFromGroupRequestBody Body;
        
        public RemoveUserCollectionFromGroupRequest() {
        }
        
        public RemoveUserCollectionFromGroupRequest(Prirador.SharePoint.FileUploader.Services.UserGroup.RemoveUserCollectionFromGroupRequestBody Body) {
            this.Body = Body;
        }
    }
    
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Namespace="http://schemas.microsoft.com/sharepoint/soap/directory/")]
    public partial class RemoveUserCollectionFromGroupRequestBody {
        
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false, Order=0)]
        public string groupName;
        
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false, Order=1)]
        public System.Xml.Linq.XElement userLoginNamesXml;
        
        public RemoveUserCollectionFromGroupRequestBody() {
        }
        
        public RemoveUserCollectionFromGroupRequestBody(string groupName, System.Xml.Linq.XElement userLoginNamesXml) {
            this.groupName = groupName;
            this.userLoginNamesXml = userLoginNamesXml;
        }
    }
    
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(IsWrapped=false)]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    public partial class RemoveUserCollectionFromGroupResponse {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Name="RemoveUserCollectionFromGroupResponse", Namespace="http://schemas.microsoft.com/sharepoint/soap/directory/", Order=0)]
        public Prirador.SharePoint.FileUploader.Services.UserGroup.RemoveUserCollectionFromGroupResponseBody Body;
        
        public RemoveUserCollectionFromGroupResponse() {
        }
        
        public RemoveUserCollectionFromGroupResponse(Prirador.SharePoint.FileUploader.Services.UserGroup.RemoveUserCollectionFromGroupResponseBody Body) {
            this.Body = Body;
        }
    }
    
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.MessageContractAttribute(IsWrapped=false)]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    public partial class RemoveUserFromRoleRequest {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Name="RemoveUserFromRole", Namespace="http://schemas.microsoft.com/sharepoint/soap/directory/", Order=0)]
        public Prirador.SharePoint.FileUploader.Services.UserGroup.RemoveUserFromRoleRequestBody Body;
        
        public RemoveUserFromRoleRequest() {
        }
        
        public RemoveUserFromRoleRequest(Prirador.SharePoint.FileUploader.Services.UserGroup.RemoveUserFromRoleRequestBody Body) {
            this.Body = Body;
        }
    }
    
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Runtime.Serialization.DataContractAttribute(Namespace="http://schemas.microsoft.com/sharepoint/soap/directory/")]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public partial class RemoveUserFromRoleRequestBody {
        
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false, Order=0)]
        public string roleName;
        
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false, Order=1)]
        public string userLoginName;
        
        public RemoveUserFromRoleRequestBody() {
        }
        
        public RemoveUserFromRoleRequestBody(string roleName, string userLoginName) {
            this.roleName = roleName;
            this.userLoginName = userLoginName;
        }
    }
    
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(IsWrapped=false)]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    public partial class RemoveUserFromRoleResponse {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Name="RemoveUserFromRoleResponse", Namespace="http://schemas.microsoft.com/sharepoint/soap/directory/", Order=0)]
        public Prirador.SharePoint.FileUploader.Services.UserGroup.RemoveUserFromRoleResponseBody Body;
        
        public RemoveUserFromRoleResponse() {
        }
        
        public RemoveUserFromRoleResponse(Prirador.SharePoint.FileUploader.Services.UserGroup.RemoveUserFromRoleResponseBody Body) {
            this.Body = Body;
        }
    }
    
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.Runtime.Serialization.DataContractAttribute(Namespace="http://schemas.microsoft.com/sharepoint/soap/directory/")]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    public partial class RemoveUserCollectionFromRoleRequestBody {
        
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false, Order=0)]
        public string roleName;
        
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue=false, Order=1)]
        public System.Xml.Linq.XElement userLoginNamesXml;
        
        public RemoveUserCollectionFromRoleRequestBody() {
        }
        
        public RemoveUserCollectionFromRoleRequestBody(string roleName, System.Xml.Linq.XElement userLoginNamesXml) {
            this.roleName = roleName;
            this.userLoginNamesXml = userLoginNamesXml;
        }
    }
    
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(IsWrapped=false)]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public partial class GetGroupCollectionFromSiteRequest {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Name="GetGroupCollectionFromSite", Namespace="http://schemas.microsoft.com/sharepoint/soap/directory/", Order=0)]
        public Prirador.SharePoint.FileUploader.Services.UserGroup.GetGroupCollectionFromSiteRequestBody Body;
        
        public GetGroupCollectionFromSiteRequest() {
        }
        
        public GetGroupCollectionFromSiteRequest(Prirador.SharePoint.FileUploader.Services.UserGroup.GetGroupCollectionFromSiteRequestBody Body) {
            this.Body = Body;
        }
    }
    
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute()]
    public partial class GetGroupCollectionFromSiteRequestBody {
        
        public GetGroupCollectionFromSiteRequestBody() {
        }
    }
}
