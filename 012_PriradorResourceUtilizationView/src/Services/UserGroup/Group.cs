using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.Xml.Linq;
namespace Prirador.ResourceUtilization.View.Services.UserGroup
{
   [DebuggerStepThrough]
   [DataContract(Namespace="http://schemas.microsoft.com/sharepoint/soap/directory/")]
   [EditorBrowsable(EditorBrowsableState.Advanced)]
   [GeneratedCode("System.ServiceModel", "4.0.0.0")]
   public class AddUserCollectionToGroupRequestBody
   {
      
      [DataMember(Order=0, EmitDefaultValue=false)]
      public string groupName;
      
      [DataMember(Order=1, EmitDefaultValue=false)]
      public System.Xml.Linq.XElement usersInfoXml;
      
      public AddUserCollectionToGroupRequestBody()
      {
      }
      
      public AddUserCollectionToGroupRequestBody(string groupName, System.Xml.Linq.XElement usersInfoXml)
      {
         this.groupName = groupName;
         this.usersInfoXml = usersInfoXml;
      }
   }
   
   [DebuggerStepThrough]
   [MessageContract(IsWrapped=false)]
   [GeneratedCode("System.ServiceModel", "4.0.0.0")]
   [EditorBrowsable(EditorBrowsableState.Advanced)]
   public class AddUserCollectionToGroupRequest
   {
      
      [MessageBodyMember(Name="AddUserCollectionToGroup", Namespace="http://schemas.microsoft.com/sharepoint/soap/directory/", Order=0)]
      public AddUserCollectionToGroupRequestBody Body;
      
      public AddUserCollectionToGroupRequest()
      {
      }
      
      public AddUserCollectionToGroupRequest(AddUserCollectionToGroupRequestBody Body)
      {
         this.Body = Body;
      }
   }
   
   [DataContract]
   [DebuggerStepThrough]
   [GeneratedCode("System.ServiceModel", "4.0.0.0")]
   [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
   public class AddUserCollectionToGroupResponseBody
   {
   }
   
   [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
   [DebuggerStepThrough]
   [MessageContract(IsWrapped=false)]
   [GeneratedCode("System.ServiceModel", "4.0.0.0")]
   public class AddUserCollectionToGroupResponse
   {
      
      [MessageBodyMember(Name="AddUserCollectionToGroupResponse", Namespace="http://schemas.microsoft.com/sharepoint/soap/directory/", Order=0)]
      public AddUserCollectionToGroupResponseBody Body;
      
      public AddUserCollectionToGroupResponse()
      {
      }
      
      public AddUserCollectionToGroupResponse(AddUserCollectionToGroupResponseBody Body)
      {
         this.Body = Body;
      }
   }
   
   [DataContract(Namespace="http://schemas.microsoft.com/sharepoint/soap/directory/")]
   [DebuggerStepThrough]
   [GeneratedCode("System.ServiceModel", "4.0.0.0")]
   [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
   public class AddUserCollectionToRoleRequestBody
   {
      
      [DataMember(Order=0, EmitDefaultValue=false)]
      public string roleName;
      
      [DataMember(Order=1, EmitDefaultValue=false)]
      public System.Xml.Linq.XElement usersInfoXml;
      
      public AddUserCollectionToRoleRequestBody()
      {
      }
      
      public AddUserCollectionToRoleRequestBody(string roleName, System.Xml.Linq.XElement usersInfoXml)
      {
         this.roleName = roleName;
         this.usersInfoXml = usersInfoXml;
      }
   }
   
   [DebuggerStepThrough]
   [GeneratedCode("System.ServiceModel", "4.0.0.0")]
   [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
   [MessageContract(IsWrapped=false)]
   public class AddUserCollectionToRoleRequest
   {
      
      [MessageBodyMember(Name="AddUserCollectionToRole", Namespace="http://schemas.microsoft.com/sharepoint/soap/directory/", Order=0)]
      public AddUserCollectionToRoleRequestBody Body;
      
      public AddUserCollectionToRoleRequest()
      {
      }
      
      public AddUserCollectionToRoleRequest(AddUserCollectionToRoleRequestBody Body)
      {
         this.Body = Body;
      }
   }
   
   [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
   [DebuggerStepThrough]
   [MessageContract(IsWrapped=false)]
   [GeneratedCode("System.ServiceModel", "4.0.0.0")]
   public class AddUserCollectionToRoleResponse
   {
      
      [MessageBodyMember(Name="AddUserCollectionToRoleResponse", Namespace="http://schemas.microsoft.com/sharepoint/soap/directory/", Order=0)]
      public AddUserCollectionToRoleResponseBody Body;
      
      public AddUserCollectionToRoleResponse()
      {
      }
      
      public AddUserCollectionToRoleResponse(AddUserCollectionToRoleResponseBody Body)
      {
         this.Body = Body;
      }
   }
   
   [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
   [MessageContract(IsWrapped=false)]
   [GeneratedCode("System.ServiceModel", "4.0.0.0")]
   [DebuggerStepThrough]
   public class AddUserToGroupResponse
   {
      
      [MessageBodyMember(Name="AddUserToGroupResponse", Namespace="http://schemas.microsoft.com/sharepoint/soap/directory/", Order=0)]
      public AddUserToGroupResponseBody Body;
      
      public AddUserToGroupResponse()
      {
      }
      
      public AddUserToGroupResponse(AddUserToGroupResponseBody Body)
      {
         this.Body = Body;
      }
   }
   
   [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
   [DebuggerStepThrough]
   [GeneratedCode("System.ServiceModel", "4.0.0.0")]
   [MessageContract(IsWrapped=false)]
   public class AddUserToRoleRequest
   {
      
      [MessageBodyMember(Name="AddUserToRole", Namespace="http://schemas.microsoft.com/sharepoint/soap/directory/", Order=0)]
      public AddUserToRoleRequestBody Body;
      
      public AddUserToRoleRequest()
      {
      }
      
      public AddUserToRoleRequest(AddUserToRoleRequestBody Body)
      {
         this.Body = Body;
      }
   }
   
   [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
   [DataContract(Namespace="http://schemas.microsoft.com/sharepoint/soap/directory/")]
   [DebuggerStepThrough]
   [GeneratedCode("System.ServiceModel", "4.0.0.0")]
   public class AddUserToRoleRequestBody
   {
      
      [DataMember(Order=0, EmitDefaultValue=false)]
      public string roleName;
      
      [DataMember(Order=1, EmitDefaultValue=false)]
      public string userName;
      
      [DataMember(Order=2, EmitDefaultValue=false)]
      public string userLoginName;
      
      [DataMember(Order=3, EmitDefaultValue=false)]
      public string userEmail;
      
      [DataMember(Order=4, EmitDefaultValue=false)]
      public string userNotes;
      
      public AddUserToRoleRequestBody()
      {
      }
      
      public AddUserToRoleRequestBody(string roleName, string userName, string userLoginName, string userEmail, string userNotes)
      {
         this.roleName = roleName;
         this.userName = userName;
         this.userLoginName = userLoginName;
         this.userEmail = userEmail;
         this.userNotes = userNotes;
      }
   }
   
   [MessageContract(IsWrapped=false)]
   [DebuggerStepThrough]
   [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
   [GeneratedCode("System.ServiceModel", "4.0.0.0")]
   public class AddUserToRoleResponse
   {
      
      [MessageBodyMember(Name="AddUserToRoleResponse", Namespace="http://schemas.microsoft.com/sharepoint/soap/directory/", Order=0)]
      public AddUserToRoleResponseBody Body;
      
      public AddUserToRoleResponse()
      {
      }
      
      public AddUserToRoleResponse(AddUserToRoleResponseBody Body)
      {
         this.Body = Body;
      }
   }
   
   [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
   [DebuggerStepThrough]
   [GeneratedCode("System.ServiceModel", "4.0.0.0")]
   [MessageContract(IsWrapped=false)]
   public class GetCurrentUserInfoResponse
   {
      
      [MessageBodyMember(Name="GetCurrentUserInfoResponse", Namespace="http://schemas.microsoft.com/sharepoint/soap/directory/", Order=0)]
      public GetCurrentUserInfoResponseBody Body;
      
      public GetCurrentUserInfoResponse()
      {
      }
      
      public GetCurrentUserInfoResponse(GetCurrentUserInfoResponseBody Body)
      {
         this.Body = Body;
      }
   }
   
   [DebuggerStepThrough]
   [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
   [DataContract(Namespace="http://schemas.microsoft.com/sharepoint/soap/directory/")]
   [GeneratedCode("System.ServiceModel", "4.0.0.0")]
   public class GetCurrentUserInfoResponseBody
   {
      
      [DataMember(Order=0, EmitDefaultValue=false)]
      public System.Xml.Linq.XElement GetCurrentUserInfoResult;
      
      public GetCurrentUserInfoResponseBody()
      {
      }
      
      public GetCurrentUserInfoResponseBody(System.Xml.Linq.XElement GetCurrentUserInfoResult)
      {
         this.GetCurrentUserInfoResult = GetCurrentUserInfoResult;
      }
   }
   
   [DebuggerStepThrough]
   [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
   [MessageContract(IsWrapped=false)]
   [GeneratedCode("System.ServiceModel", "4.0.0.0")]
   public class GetUserCollectionFromRoleResponse
   {
      
      [MessageBodyMember(Name="GetUserCollectionFromRoleResponse", Namespace="http://schemas.microsoft.com/sharepoint/soap/directory/", Order=0)]
      public GetUserCollectionFromRoleResponseBody Body;
      
      public GetUserCollectionFromRoleResponse()
      {
      }
      
      public GetUserCollectionFromRoleResponse(GetUserCollectionFromRoleResponseBody Body)
      {
         this.Body = Body;
      }
   }
   
   [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
   [GeneratedCode("System.ServiceModel", "4.0.0.0")]
   [DebuggerStepThrough]
   [MessageContract(IsWrapped=false)]
   public class GetUserCollectionRequest
   {
      
      [MessageBodyMember(Name="GetUserCollection", Namespace="http://schemas.microsoft.com/sharepoint/soap/directory/", Order=0)]
      public GetUserCollectionRequestBody Body;
      
      public GetUserCollectionRequest()
      {
      }
      
      public GetUserCollectionRequest(GetUserCollectionRequestBody Body)
      {
         this.Body = Body;
      }
   }
   
   [DebuggerStepThrough]
   [MessageContract(IsWrapped=false)]
   [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
   [GeneratedCode("System.ServiceModel", "4.0.0.0")]
   public class GetUserCollectionResponse
   {
      
      [MessageBodyMember(Name="GetUserCollectionResponse", Namespace="http://schemas.microsoft.com/sharepoint/soap/directory/", Order=0)]
      public GetUserCollectionResponseBody Body;
      
      public GetUserCollectionResponse()
      {
      }
      
      public GetUserCollectionResponse(GetUserCollectionResponseBody Body)
      {
         this.Body = Body;
      }
   }
   
   [DebuggerStepThrough]
   [DataContract(Namespace="http://schemas.microsoft.com/sharepoint/soap/directory/")]
   [GeneratedCode("System.ServiceModel", "4.0.0.0")]
   [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
   public class GetUserCollectionResponseBody
   {
      
      [DataMember(Order=0, EmitDefaultValue=false)]
      public System.Xml.Linq.XElement GetUserCollectionResult;
      
      public GetUserCollectionResponseBody()
      {
      }
      
      public GetUserCollectionResponseBody(System.Xml.Linq.XElement GetUserCollectionResult)
      {
         this.GetUserCollectionResult = GetUserCollectionResult;
      }
   }
   
   [DebuggerStepThrough]
   [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
   [MessageContract(IsWrapped=false)]
   [GeneratedCode("System.ServiceModel", "4.0.0.0")]
   public class GetUserInfoRequest
   {
      
      [MessageBodyMember(Name="GetUserInfo", Namespace="http://schemas.microsoft.com/sharepoint/soap/directory/", Order=0)]
      public GetUserInfoRequestBody Body;
      
      public GetUserInfoRequest()
      {
      }
      
      public GetUserInfoRequest(GetUserInfoRequestBody Body)
      {
         this.Body = Body;
      }
   }
   
   [MessageContract(IsWrapped=false)]
   [DebuggerStepThrough]
   [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
   [GeneratedCode("System.ServiceModel", "4.0.0.0")]
   public class GetUserInfoResponse
   {
      
      [MessageBodyMember(Name="GetUserInfoResponse", Namespace="http://schemas.microsoft.com/sharepoint/soap/directory/", Order=0)]
      public GetUserInfoResponseBody Body;
      
      public GetUserInfoResponse()
      {
      }
      
      public GetUserInfoResponse(GetUserInfoResponseBody Body)
      {
         this.Body = Body;
      }
   }
   
   [GeneratedCode("System.ServiceModel", "4.0.0.0")]
   [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
   [DebuggerStepThrough]
   [DataContract(Namespace="http://schemas.microsoft.com/sharepoint/soap/directory/")]
   public class GetUserInfoResponseBody
   {
      
      [DataMember(Order=0, EmitDefaultValue=false)]
      public System.Xml.Linq.XElement GetUserInfoResult;
      
      public GetUserInfoResponseBody()
      {
      }
      
      public GetUserInfoResponseBody(System.Xml.Linq.XElement GetUserInfoResult)
      {
         this.GetUserInfoResult = GetUserInfoResult;
      }
   }
   
   [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
   [MessageContract(IsWrapped=false)]
   [DebuggerStepThrough]
   [GeneratedCode("System.ServiceModel", "4.0.0.0")]
   public class UpdateUserInfoRequest
   {
      
      [MessageBodyMember(Name="UpdateUserInfo", Namespace="http://schemas.microsoft.com/sharepoint/soap/directory/", Order=0)]
      public UpdateUserInfoRequestBody Body;
      
      public UpdateUserInfoRequest()
      {
      }
      
      public UpdateUserInfoRequest(UpdateUserInfoRequestBody Body)
      {
         this.Body = Body;
      }
   }
   
   [GeneratedCode("System.ServiceModel", "4.0.0.0")]
   [DebuggerStepThrough]
   [MessageContract(IsWrapped=false)]
   [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
   public class UpdateUserInfoResponse
   {
      
      [MessageBodyMember(Name="UpdateUserInfoResponse", Namespace="http://schemas.microsoft.com/sharepoint/soap/directory/", Order=0)]
      public UpdateUserInfoResponseBody Body;
      
      public UpdateUserInfoResponse()
      {
      }
      
      public UpdateUserInfoResponse(UpdateUserInfoResponseBody Body)
      {
         this.Body = Body;
      }
   }
   
   [MessageContract(IsWrapped=false)]
   [DebuggerStepThrough]
   [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
   [GeneratedCode("System.ServiceModel", "4.0.0.0")]
   public class RemoveUserFromSiteRequest
   {
      
      [MessageBodyMember(Name="RemoveUserFromSite", Namespace="http://schemas.microsoft.com/sharepoint/soap/directory/", Order=0)]
      public RemoveUserFromSiteRequestBody Body;
      
      public RemoveUserFromSiteRequest()
      {
      }
      
      public RemoveUserFromSiteRequest(RemoveUserFromSiteRequestBody Body)
      {
         this.Body = Body;
      }
   }
   
   [DebuggerStepThrough]
   [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
   [DataContract(Namespace="http://schemas.microsoft.com/sharepoint/soap/directory/")]
   [GeneratedCode("System.ServiceModel", "4.0.0.0")]
   public class RemoveUserFromSiteRequestBody
   {
      
      [DataMember(Order=0, EmitDefaultValue=false)]
      public string userLoginName;
      
      public RemoveUserFromSiteRequestBody()
      {
      }
      
      public RemoveUserFromSiteRequestBody(string userLoginName)
      {
         this.userLoginName = userLoginName;
      }
   }
   
   [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
   [MessageContract(IsWrapped=false)]
   [DebuggerStepThrough]
   [GeneratedCode("System.ServiceModel", "4.0.0.0")]
   public class RemoveUserFromSiteResponse
   {
      
      [MessageBodyMember(Name="RemoveUserFromSiteResponse", Namespace="http://schemas.microsoft.com/sharepoint/soap/directory/", Order=0)]
      public RemoveUserFromSiteResponseBody Body;
      
      public RemoveUserFromSiteResponse()
      {
      }
      
      public RemoveUserFromSiteResponse(RemoveUserFromSiteResponseBody Body)
      {
         this.Body = Body;
      }
   }
}
