namespace Prirador.SharePoint.FileUploader.Services.UserGroup {
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://schemas.microsoft.com/sharepoint/soap/directory/", ConfigurationName="Services.UserGroup.UserGroupSoap")]
    public interface UserGroupSoap {
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://schemas.microsoft.com/sharepoint/soap/directory/GetUserCollectionFromSit" +
            "e", ReplyAction="*")]
        System.IAsyncResult BeginGetUserCollectionFromSite(Prirador.SharePoint.FileUploader.Services.UserGroup.GetUserCollectionFromSiteRequest request, System.AsyncCallback callback, object asyncState);
        
        Prirador.SharePoint.FileUploader.Services.UserGroup.GetUserCollectionFromSiteResponse EndGetUserCollectionFromSite(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://schemas.microsoft.com/sharepoint/soap/directory/GetUserCollectionFromWeb", ReplyAction="*")]
        System.IAsyncResult BeginGetUserCollectionFromWeb(Prirador.SharePoint.FileUploader.Services.UserGroup.GetUserCollectionFromWebRequest request, System.AsyncCallback callback, object asyncState);
        
        Prirador.SharePoint.FileUploader.Services.UserGroup.GetUserCollectionFromWebResponse EndGetUserCollectionFromWeb(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://schemas.microsoft.com/sharepoint/soap/directory/GetAllUserCollectionFromWeb", ReplyAction="*")]
        System.IAsyncResult BeginGetAllUserCollectionFromWeb(Prirador.SharePoint.FileUploader.Services.UserGroup.GetAllUserCollectionFromWebRequest request, System.AsyncCallback callback, object asyncState);
        
        Prirador.SharePoint.FileUploader.Services.UserGroup.GetAllUserCollectionFromWebResponse EndGetAllUserCollectionFromWeb(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://schemas.microsoft.com/sharepoint/soap/directory/GetUserCollectionFromG" +
            "roup", ReplyAction="*")]
        System.IAsyncResult BeginGetUserCollectionFromGroup(Prirador.SharePoint.FileUploader.Services.UserGroup.GetUserCollectionFromGroupRequest request, System.AsyncCallback callback, object asyncState);
        
        Prirador.SharePoint.FileUploader.Services.UserGroup.GetUserCollectionFromGroupResponse EndGetUserCollectionFromGroup(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://schemas.microsoft.com/sharepoint/soap/directory/GetUserCollectionFromRol" +
            "e", ReplyAction="*")]
        System.IAsyncResult BeginGetUserCollectionFromRole(Prirador.SharePoint.FileUploader.Services.UserGroup.GetUserCollectionFromRoleRequest request, System.AsyncCallback callback, object asyncState);
        
        Prirador.SharePoint.FileUploader.Services.UserGroup.GetUserCollectionFromRoleResponse EndGetUserCollectionFromRole(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://schemas.microsoft.com/sharepoint/soap/directory/GetUserCollection", ReplyAction="*")]
        System.IAsyncResult BeginGetUserCollection(Prirador.SharePoint.FileUploader.Services.UserGroup.GetUserCollectionRequest request, System.AsyncCallback callback, object asyncState);
        
        Prirador.SharePoint.FileUploader.Services.UserGroup.GetUserCollectionResponse EndGetUserCollection(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://schemas.microsoft.com/sharepoint/soap/directory/GetUserInfo", ReplyAction="*")]
        System.IAsyncResult BeginGetUserInfo(Prirador.SharePoint.FileUploader.Services.UserGroup.GetUserInfoRequest request, System.AsyncCallback callback, object asyncState);
        
        Prirador.SharePoint.FileUploader.Services.UserGroup.GetUserInfoResponse EndGetUserInfo(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://schemas.microsoft.com/sharepoint/soap/directory/AddUserToGroup", ReplyAction="*")]
        System.IAsyncResult BeginAddUserToGroup(Prirador.SharePoint.FileUploader.Services.UserGroup.AddUserToGroupRequest request, System.AsyncCallback callback, object asyncState);
        
        Prirador.SharePoint.FileUploader.Services.UserGroup.AddUserToGroupResponse EndAddUserToGroup(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://schemas.microsoft.com/sharepoint/soap/directory/AddUserCollectionToGro" +
            "up", ReplyAction="*")]
        System.IAsyncResult BeginAddUserCollectionToGroup(Prirador.SharePoint.FileUploader.Services.UserGroup.AddUserCollectionToGroupRequest request, System.AsyncCallback callback, object asyncState);
        
        Prirador.SharePoint.FileUploader.Services.UserGroup.AddUserCollectionToGroupResponse EndAddUserCollectionToGroup(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://schemas.microsoft.com/sharepoint/soap/directory/AddUserToRole", ReplyAction="*")]
        System.IAsyncResult BeginAddUserToRole(Prirador.SharePoint.FileUploader.Services.UserGroup.AddUserToRoleRequest request, System.AsyncCallback callback, object asyncState);
        
        Prirador.SharePoint.FileUploader.Services.UserGroup.AddUserToRoleResponse EndAddUserToRole(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://schemas.microsoft.com/sharepoint/soap/directory/AddUserCollectionToRol" +
            "e", ReplyAction="*")]
        System.IAsyncResult BeginAddUserCollectionToRole(Prirador.SharePoint.FileUploader.Services.UserGroup.AddUserCollectionToRoleRequest request, System.AsyncCallback callback, object asyncState);
        
        Prirador.SharePoint.FileUploader.Services.UserGroup.AddUserCollectionToRoleResponse EndAddUserCollectionToRole(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://schemas.microsoft.com/sharepoint/soap/directory/UpdateUserInfo", ReplyAction="*")]
        System.IAsyncResult BeginUpdateUserInfo(Prirador.SharePoint.FileUploader.Services.UserGroup.UpdateUserInfoRequest request, System.AsyncCallback callback, object asyncState);
        
        Prirador.SharePoint.FileUploader.Services.UserGroup.UpdateUserInfoResponse EndUpdateUserInfo(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://schemas.microsoft.com/sharepoint/soap/directory/RemoveUserFromSite", ReplyAction="*")]
        System.IAsyncResult BeginRemoveUserFromSite(Prirador.SharePoint.FileUploader.Services.UserGroup.RemoveUserFromSiteRequest request, System.AsyncCallback callback, object asyncState);
        
        Prirador.SharePoint.FileUploader.Services.UserGroup.RemoveUserFromSiteResponse EndRemoveUserFromSite(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://schemas.microsoft.com/sharepoint/soap/directory/RemoveUserCollectionFromSi" +
            "te", ReplyAction="*")]
        System.IAsyncResult BeginRemoveUserCollectionFromSite(Prirador.SharePoint.FileUploader.Services.UserGroup.RemoveUserCollectionFromSiteRequest request, System.AsyncCallback callback, object asyncState);
        
        Prirador.SharePoint.FileUploader.Services.UserGroup.RemoveUserCollectionFromSiteResponse EndRemoveUserCollectionFromSite(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://schemas.microsoft.com/sharepoint/soap/directory/RemoveUserFromWeb", ReplyAction="*")]
        System.IAsyncResult BeginRemoveUserFromWeb(Prirador.SharePoint.FileUploader.Services.UserGroup.RemoveUserFromWebRequest request, System.AsyncCallback callback, object asyncState);
        
        Prirador.SharePoint.FileUploader.Services.UserGroup.RemoveUserFromWebResponse EndRemoveUserFromWeb(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://schemas.microsoft.com/sharepoint/soap/directory/RemoveUserFromGroup", ReplyAction="*")]
        System.IAsyncResult BeginRemoveUserFromGroup(Prirador.SharePoint.FileUploader.Services.UserGroup.RemoveUserFromGroupRequest request, System.AsyncCallback callback, object asyncState);
        
        Prirador.SharePoint.FileUploader.Services.UserGroup.RemoveUserFromGroupResponse EndRemoveUserFromGroup(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://schemas.microsoft.com/sharepoint/soap/directory/RemoveUserCollectionFromG" +
            "roup", ReplyAction="*")]
        System.IAsyncResult BeginRemoveUserCollectionFromGroup(Prirador.SharePoint.FileUploader.Services.UserGroup.RemoveUserCollectionFromGroupRequest request, System.AsyncCallback callback, object asyncState);
        
        Prirador.SharePoint.FileUploader.Services.UserGroup.RemoveUserCollectionFromGroupResponse EndRemoveUserCollectionFromGroup(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://schemas.microsoft.com/sharepoint/soap/directory/RemoveUserFromRole", ReplyAction="*")]
        System.IAsyncResult BeginRemoveUserFromRole(Prirador.SharePoint.FileUploader.Services.UserGroup.RemoveUserFromRoleRequest request, System.AsyncCallback callback, object asyncState);
        
        Prirador.SharePoint.FileUploader.Services.UserGroup.RemoveUserFromRoleResponse EndRemoveUserFromRole(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://schemas.microsoft.com/sharepoint/soap/directory/RemoveUserCollectionFromR" +
            "ole", ReplyAction="*")]
        System.IAsyncResult BeginRemoveUserCollectionFromRole(Prirador.SharePoint.FileUploader.Services.UserGroup.RemoveUserCollectionFromRoleRequest request, System.AsyncCallback callback, object asyncState);
        
        Prirador.SharePoint.FileUploader.Services.UserGroup.RemoveUserCollectionFromRoleResponse EndRemoveUserCollectionFromRole(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://schemas.microsoft.com/sharepoint/soap/directory/GetGroupCollectionFromSite", ReplyAction="*")]
        System.IAsyncResult BeginGetGroupCollectionFromSite(Prirador.SharePoint.FileUploader.Services.UserGroup.GetGroupCollectionFromSiteRequest request, System.AsyncCallback callback, object asyncState);
        
        Prirador.SharePoint.FileUploader.Services.UserGroup.GetGroupCollectionFromSiteResponse EndGetGroupCollectionFromSite(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://schemas.microsoft.com/sharepoint/soap/directory/GetGroupCollectionFromWeb", ReplyAction="*")]
        System.IAsyncResult BeginGetGroupCollectionFromWeb(Prirador.SharePoint.FileUploader.Services.UserGroup.GetGroupCollectionFromWebRequest request, System.AsyncCallback callback, object asyncState);
        
        Prirador.SharePoint.FileUploader.Services.UserGroup.GetGroupCollectionFromWebResponse EndGetGroupCollectionFromWeb(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://schemas.microsoft.com/sharepoint/soap/directory/GetGroupCollectionFromRole", ReplyAction="*")]
        System.IAsyncResult BeginGetGroupCollectionFromRole(Prirador.SharePoint.FileUploader.Services.UserGroup.GetGroupCollectionFromRoleRequest request, System.AsyncCallback callback, object asyncState);
        
        Prirador.SharePoint.FileUploader.Services.UserGroup.GetGroupCollectionFromRoleResponse EndGetGroupCollectionFromRole(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://schemas.microsoft.com/sharepoint/soap/directory/GetGroupCollectionFromUse" +
            "r", ReplyAction="*")]
        System.IAsyncResult BeginGetGroupCollectionFromUser(Prirador.SharePoint.FileUploader.Services.UserGroup.GetGroupCollectionFromUserRequest request, System.AsyncCallback callback, object asyncState);
        
        Prirador.SharePoint.FileUploader.Services.UserGroup.GetGroupCollectionFromUserResponse EndGetGroupCollectionFromUser(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://schemas.microsoft.com/sharepoint/soap/directory/GetGroupCollection", ReplyAction="*")]
        System.IAsyncResult BeginGetGroupCollection(Prirador.SharePoint.FileUploader.Services.UserGroup.GetGroupCollectionRequest request, System.AsyncCallback callback, object asyncState);
        
        Prirador.SharePoint.FileUploader.Services.UserGroup.GetGroupCollectionResponse EndGetGroupCollection(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://schemas.microsoft.com/sharepoint/soap/directory/GetGroupInfo", ReplyAction="*")]
        System.IAsyncResult BeginGetGroupInfo(Prirador.SharePoint.FileUploader.Services.UserGroup.GetGroupInfoRequest request, System.AsyncCallback callback, object asyncState);
        
        Prirador.SharePoint.FileUploader.Services.UserGroup.GetGroupInfoResponse EndGetGroupInfo(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://schemas.microsoft.com/sharepoint/soap/directory/AddGroup", ReplyAction="*")]
        System.IAsyncResult BeginAddGroup(Prirador.SharePoint.FileUploader.Services.UserGroup.AddGroupRequest request, System.AsyncCallback callback, object asyncState);
        
        Prirador.SharePoint.FileUploader.Services.UserGroup.AddGroupResponse EndAddGroup(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://schemas.microsoft.com/sharepoint/soap/directory/AddGroupToRole", ReplyAction="*")]
        System.IAsyncResult BeginAddGroupToRole(Prirador.SharePoint.FileUploader.Services.UserGroup.AddGroupToRoleRequest request, System.AsyncCallback callback, object asyncState);
        
        Prirador.SharePoint.FileUploader.Services.UserGroup.AddGroupToRoleResponse EndAddGroupToRole(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://schemas.microsoft.com/sharepoint/soap/directory/UpdateGroupInfo", ReplyAction="*")]
        System.IAsyncResult BeginUpdateGroupInfo(Prirador.SharePoint.FileUploader.Services.UserGroup.UpdateGroupInfoRequest request, System.AsyncCallback callback, object asyncState);
        
        Prirador.SharePoint.FileUploader.Services.UserGroup.UpdateGroupInfoResponse EndUpdateGroupInfo(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://schemas.microsoft.com/sharepoint/soap/directory/RemoveGroup", ReplyAction="*")]
        System.IAsyncResult BeginRemoveGroup(Prirador.SharePoint.FileUploader.Services.UserGroup.RemoveGroupRequest request, System.AsyncCallback callback, object asyncState);
        
        Prirador.SharePoint.FileUploader.Services.UserGroup.RemoveGroupResponse EndRemoveGroup(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://schemas.microsoft.com/sharepoint/soap/directory/RemoveGroupFromRole", ReplyAction="*")]
        System.IAsyncResult BeginRemoveGroupFromRole(Prirador.SharePoint.FileUploader.Services.UserGroup.RemoveGroupFromRoleRequest request, System.AsyncCallback callback, object asyncState);
        
        Prirador.SharePoint.FileUploader.Services.UserGroup.RemoveGroupFromRoleResponse EndRemoveGroupFromRole(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://schemas.microsoft.com/sharepoint/soap/directory/GetRoleCollectionFromWeb", ReplyAction="*")]
        System.IAsyncResult BeginGetRoleCollectionFromWeb(Prirador.SharePoint.FileUploader.Services.UserGroup.GetRoleCollectionFromWebRequest request, System.AsyncCallback callback, object asyncState);
        
        Prirador.SharePoint.FileUploader.Services.UserGroup.GetRoleCollectionFromWebResponse EndGetRoleCollectionFromWeb(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://schemas.microsoft.com/sharepoint/soap/directory/GetRoleCollectionFromGrou" +
            "p", ReplyAction="*")]
        System.IAsyncResult BeginGetRoleCollectionFromGroup(Prirador.SharePoint.FileUploader.Services.UserGroup.GetRoleCollectionFromGroupRequest request, System.AsyncCallback callback, object asyncState);
        
        Prirador.SharePoint.FileUploader.Services.UserGroup.GetRoleCollectionFromGroupResponse EndGetRoleCollectionFromGroup(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://schemas.microsoft.com/sharepoint/soap/directory/GetRoleCollectionFromUser", ReplyAction="*")]
        System.IAsyncResult BeginGetRoleCollectionFromUser(Prirador.SharePoint.FileUploader.Services.UserGroup.GetRoleCollectionFromUserRequest request, System.AsyncCallback callback, object asyncState);
        
        Prirador.SharePoint.FileUploader.Services.UserGroup.GetRoleCollectionFromUserResponse EndGetRoleCollectionFromUser(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://schemas.microsoft.com/sharepoint/soap/directory/GetRoleCollection", ReplyAction="*")]
        System.IAsyncResult BeginGetRoleCollection(Prirador.SharePoint.FileUploader.Services.UserGroup.GetRoleCollectionRequest request, System.AsyncCallback callback, object asyncState);
        
        Prirador.SharePoint.FileUploader.Services.UserGroup.GetRoleCollectionResponse EndGetRoleCollection(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://schemas.microsoft.com/sharepoint/soap/directory/GetRoleInfo", ReplyAction="*")]
        System.IAsyncResult BeginGetRoleInfo(Prirador.SharePoint.FileUploader.Services.UserGroup.GetRoleInfoRequest request, System.AsyncCallback callback, object asyncState);
        
        Prirador.SharePoint.FileUploader.Services.UserGroup.GetRoleInfoResponse EndGetRoleInfo(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://schemas.microsoft.com/sharepoint/soap/directory/AddRole", ReplyAction="*")]
        System.IAsyncResult BeginAddRole(Prirador.SharePoint.FileUploader.Services.UserGroup.AddRoleRequest request, System.AsyncCallback callback, object asyncState);
        
        Prirador.SharePoint.FileUploader.Services.UserGroup.AddRoleResponse EndAddRole(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://schemas.microsoft.com/sharepoint/soap/directory/AddRoleDef", ReplyAction="*")]
        System.IAsyncResult BeginAddRoleDef(Prirador.SharePoint.FileUploader.Services.UserGroup.AddRoleDefRequest request, System.AsyncCallback callback, object asyncState);
        
        Prirador.SharePoint.FileUploader.Services.UserGroup.AddRoleDefResponse EndAddRoleDef(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://schemas.microsoft.com/sharepoint/soap/directory/UpdateRoleInfo", ReplyAction="*")]
        System.IAsyncResult BeginUpdateRoleInfo(Prirador.SharePoint.FileUploader.Services.UserGroup.UpdateRoleInfoRequest request, System.AsyncCallback callback, object asyncState);
        
        Prirador.SharePoint.FileUploader.Services.UserGroup.UpdateRoleInfoResponse EndUpdateRoleInfo(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://schemas.microsoft.com/sharepoint/soap/directory/UpdateRoleDefInfo", ReplyAction="*")]
        System.IAsyncResult BeginUpdateRoleDefInfo(Prirador.SharePoint.FileUploader.Services.UserGroup.UpdateRoleDefInfoRequest request, System.AsyncCallback callback, object asyncState);
        
        Prirador.SharePoint.FileUploader.Services.UserGroup.UpdateRoleDefInfoResponse EndUpdateRoleDefInfo(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://schemas.microsoft.com/sharepoint/soap/directory/RemoveRole", ReplyAction="*")]
        System.IAsyncResult BeginRemoveRole(Prirador.SharePoint.FileUploader.Services.UserGroup.RemoveRoleRequest request, System.AsyncCallback callback, object asyncState);
        
        Prirador.SharePoint.FileUploader.Services.UserGroup.RemoveRoleResponse EndRemoveRole(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://schemas.microsoft.com/sharepoint/soap/directory/GetUserLoginFromEmail" +
            "", ReplyAction="*")]
        System.IAsyncResult BeginGetUserLoginFromEmail(Prirador.SharePoint.FileUploader.Services.UserGroup.GetUserLoginFromEmailRequest request, System.AsyncCallback callback, object asyncState);
        
        Prirador.SharePoint.FileUploader.Services.UserGroup.GetUserLoginFromEmailResponse EndGetUserLoginFromEmail(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://schemas.microsoft.com/sharepoint/soap/directory/GetRolesAndPermissionsFor" +
            "CurrentUser", ReplyAction="*")]
        System.IAsyncResult BeginGetRolesAndPermissionsForCurrentUser(Prirador.SharePoint.FileUploader.Services.UserGroup.GetRolesAndPermissionsForCurrentUserRequest request, System.AsyncCallback callback, object asyncState);
        
        Prirador.SharePoint.FileUploader.Services.UserGroup.GetRolesAndPermissionsForCurrentUserResponse EndGetRolesAndPermissionsForCurrentUser(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://schemas.microsoft.com/sharepoint/soap/directory/GetRolesAndPermissionsFor" +
            "Site", ReplyAction="*")]
        System.IAsyncResult BeginGetRolesAndPermissionsForSite(Prirador.SharePoint.FileUploader.Services.UserGroup.GetRolesAndPermissionsForSiteRequest request, System.AsyncCallback callback, object asyncState);
        
        Prirador.SharePoint.FileUploader.Services.UserGroup.GetRolesAndPermissionsForSiteResponse EndGetRolesAndPermissionsForSite(System.IAsyncResult result);
    }
}
