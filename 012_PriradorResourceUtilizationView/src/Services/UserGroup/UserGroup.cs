using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.Xml.Linq;

namespace Prirador.ResourceUtilization.View.Services.UserGroup {
    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [DebuggerStepThroughAttribute()]
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    [MessageContractAttribute(IsWrapped = false)]
    public class GetRoleCollectionFromUserResponse {

        [MessageBodyMemberAttribute(Name = "GetRoleCollectionFromUserResponse", Namespace = "http://schemas.microsoft.com/sharepoint/soap/directory/", Order = 0)]
        public GetRoleCollectionFromUserResponseBody Body;

        public GetRoleCollectionFromUserResponse() {
        }

        public GetRoleCollectionFromUserResponse(GetRoleCollectionFromUserResponseBody Body) {
            this.Body = Body;
        }
    }
    
    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [DebuggerStepThroughAttribute()]
    [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
    [DataContractAttribute(Namespace="http://schemas.microsoft.com/sharepoint/soap/directory/")]
    public class GetRoleCollectionFromUserResponseBody {

        [DataMemberAttribute(EmitDefaultValue = false, Order = 0)]
        public System.Xml.Linq.XElement GetRoleCollectionFromUserResult;

        public GetRoleCollectionFromUserResponseBody() {
        }

        public GetRoleCollectionFromUserResponseBody(System.Xml.Linq.XElement GetRoleCollectionFromUserResult) {
            this.GetRoleCollectionFromUserResult = GetRoleCollectionFromUserResult;
        }
    }
    
    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [DebuggerStepThroughAttribute()]
    [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
    [MessageContractAttribute(IsWrapped = false)]
    public class GetRoleCollectionRequest {

        [MessageBodyMemberAttribute(Name = "GetRoleCollection", Namespace = "http://schemas.microsoft.com/sharepoint/soap/directory/", Order = 0)]
        public GetRoleCollectionRequestBody Body;

        public GetRoleCollectionRequest() {
        }

        public GetRoleCollectionRequest(GetRoleCollectionRequestBody Body) {
            this.Body = Body;
        }
    }
    
    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [DebuggerStepThroughAttribute()]
    [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
    [DataContractAttribute(Namespace="http://schemas.microsoft.com/sharepoint/soap/directory/")]
    public class GetRoleCollectionRequestBody {

        [DataMemberAttribute(EmitDefaultValue = false, Order = 0)]
        public System.Xml.Linq.XElement roleNamesXml;

        public GetRoleCollectionRequestBody() {
        }

        public GetRoleCollectionRequestBody(System.Xml.Linq.XElement roleNamesXml) {
            this.roleNamesXml = roleNamesXml;
        }
    }
    
    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [DebuggerStepThroughAttribute()]
    [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
    [MessageContractAttribute(IsWrapped = false)]
    public class GetRoleCollectionResponse {

        [MessageBodyMemberAttribute(Name = "GetRoleCollectionResponse", Namespace = "http://schemas.microsoft.com/sharepoint/soap/directory/", Order = 0)]
        public GetRoleCollectionResponseBody Body;

        public GetRoleCollectionResponse() {
        }

        public GetRoleCollectionResponse(GetRoleCollectionResponseBody Body) {
            this.Body = Body;
        }
    }
    
    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [DebuggerStepThroughAttribute()]
    [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
    [DataContractAttribute(Namespace="http://schemas.microsoft.com/sharepoint/soap/directory/")]
    public class GetRoleCollectionResponseBody {

        [DataMemberAttribute(EmitDefaultValue = false, Order = 0)]
        public System.Xml.Linq.XElement GetRoleCollectionResult;

        public GetRoleCollectionResponseBody() {
        }

        public GetRoleCollectionResponseBody(System.Xml.Linq.XElement GetRoleCollectionResult) {
            this.GetRoleCollectionResult = GetRoleCollectionResult;
        }
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [DebuggerStepThroughAttribute()]
    [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
    [MessageContractAttribute(IsWrapped = false)]
    public class GetRoleInfoRequest {

        [MessageBodyMemberAttribute(Name = "GetRoleInfo", Namespace = "http://schemas.microsoft.com/sharepoint/soap/directory/", Order = 0)]
        public GetRoleInfoRequestBody Body;

        public GetRoleInfoRequest() {
        }

        public GetRoleInfoRequest(GetRoleInfoRequestBody Body) {
            this.Body = Body;
        }
    }
    
    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [DebuggerStepThroughAttribute()]
    [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
    [MessageContractAttribute(IsWrapped = false)]
    public class GetRoleInfoResponse {

        [MessageBodyMemberAttribute(Name = "GetRoleInfoResponse", Namespace = "http://schemas.microsoft.com/sharepoint/soap/directory/", Order = 0)]
        public GetRoleInfoResponseBody Body;

        public GetRoleInfoResponse() {
        }

        public GetRoleInfoResponse(GetRoleInfoResponseBody Body) {
            this.Body = Body;
        }
    }
    
    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [DebuggerStepThroughAttribute()]
    [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
    [DataContractAttribute(Namespace="http://schemas.microsoft.com/sharepoint/soap/directory/")]
    public class GetRoleInfoResponseBody {

        [DataMemberAttribute(EmitDefaultValue = false, Order = 0)]
        public System.Xml.Linq.XElement GetRoleInfoResult;

        public GetRoleInfoResponseBody() {
        }

        public GetRoleInfoResponseBody(System.Xml.Linq.XElement GetRoleInfoResult) {
            this.GetRoleInfoResult = GetRoleInfoResult;
        }
    }
    
    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [DebuggerStepThroughAttribute()]
    [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
    [MessageContractAttribute(IsWrapped = false)]
    public class AddRoleRequest {

        [MessageBodyMemberAttribute(Name = "AddRole", Namespace = "http://schemas.microsoft.com/sharepoint/soap/directory/", Order = 0)]
        public AddRoleRequestBody Body;

        public AddRoleRequest() {
        }

        public AddRoleRequest(AddRoleRequestBody Body) {
            this.Body = Body;
        }
    }
    
    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [DebuggerStepThroughAttribute()]
    [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
    [DataContractAttribute()]
    public class AddRoleResponseBody {

        public AddRoleResponseBody() {
        }
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [DebuggerStepThroughAttribute()]
    [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
    [MessageContractAttribute(IsWrapped = false)]
    public class AddRoleDefRequest {

        [MessageBodyMemberAttribute(Name = "AddRoleDef", Namespace = "http://schemas.microsoft.com/sharepoint/soap/directory/", Order = 0)]
        public AddRoleDefRequestBody Body;

        public AddRoleDefRequest() {
        }

        public AddRoleDefRequest(AddRoleDefRequestBody Body) {
            this.Body = Body;
        }
    }
    
    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [DebuggerStepThroughAttribute()]
    [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
    [MessageContractAttribute(IsWrapped = false)]
    public class AddRoleDefResponse {

        [MessageBodyMemberAttribute(Name = "AddRoleDefResponse", Namespace = "http://schemas.microsoft.com/sharepoint/soap/directory/", Order = 0)]
        public AddRoleDefResponseBody Body;

        public AddRoleDefResponse() {
        }

        public AddRoleDefResponse(AddRoleDefResponseBody Body) {
            this.Body = Body;
        }
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [DebuggerStepThroughAttribute()]
    [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
    [MessageContractAttribute(IsWrapped = false)]
    public class UpdateRoleInfoRequest {

        [MessageBodyMemberAttribute(Name = "UpdateRoleInfo", Namespace = "http://schemas.microsoft.com/sharepoint/soap/directory/", Order = 0)]
        public UpdateRoleInfoRequestBody Body;

        public UpdateRoleInfoRequest() {
        }

        public UpdateRoleInfoRequest(UpdateRoleInfoRequestBody Body) {
            this.Body = Body;
        }
    }
    
    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [DebuggerStepThroughAttribute()]
    [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
    [MessageContractAttribute(IsWrapped = false)]
    public class UpdateRoleInfoResponse {

        [MessageBodyMemberAttribute(Name = "UpdateRoleInfoResponse", Namespace = "http://schemas.microsoft.com/sharepoint/soap/directory/", Order = 0)]
        public UpdateRoleInfoResponseBody Body;

        public UpdateRoleInfoResponse() {
        }

        public UpdateRoleInfoResponse(UpdateRoleInfoResponseBody Body) {
            this.Body = Body;
        }
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [DebuggerStepThroughAttribute()]
    [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
    [MessageContractAttribute(IsWrapped = false)]
    public class UpdateRoleDefInfoRequest {

        [MessageBodyMemberAttribute(Name = "UpdateRoleDefInfo", Namespace = "http://schemas.microsoft.com/sharepoint/soap/directory/", Order = 0)]
        public UpdateRoleDefInfoRequestBody Body;

        public UpdateRoleDefInfoRequest() {
        }

        public UpdateRoleDefInfoRequest(UpdateRoleDefInfoRequestBody Body) {
            this.Body = Body;
        }
    }
    
    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [DebuggerStepThroughAttribute()]
    [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
    [DataContractAttribute()]
    public class UpdateRoleDefInfoResponseBody {

        public UpdateRoleDefInfoResponseBody() {
        }
    }

    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [DebuggerStepThroughAttribute()]
    [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
    [MessageContractAttribute(IsWrapped = false)]
    public class RemoveRoleRequest {

        [MessageBodyMemberAttribute(Name = "RemoveRole", Namespace = "http://schemas.microsoft.com/sharepoint/soap/directory/", Order = 0)]
        public RemoveRoleRequestBody Body;

        public RemoveRoleRequest() {
        }

        public RemoveRoleRequest(RemoveRoleRequestBody Body) {
            this.Body = Body;
        }
    }
    
    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [DebuggerStepThroughAttribute()]
    [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
    [MessageContractAttribute(IsWrapped = false)]
    public class RemoveRoleResponse {

        [MessageBodyMemberAttribute(Name = "RemoveRoleResponse", Namespace = "http://schemas.microsoft.com/sharepoint/soap/directory/", Order = 0)]
        public RemoveRoleResponseBody Body;

        public RemoveRoleResponse() {
        }

        public RemoveRoleResponse(RemoveRoleResponseBody Body) {
            this.Body = Body;
        }
    }
    
    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [DebuggerStepThroughAttribute()]
    [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
    [MessageContractAttribute(IsWrapped = false)]
    public class GetUserLoginFromEmailRequest {

        [MessageBodyMemberAttribute(Name = "GetUserLoginFromEmail", Namespace = "http://schemas.microsoft.com/sharepoint/soap/directory/", Order = 0)]
        public GetUserLoginFromEmailRequestBody Body;

        public GetUserLoginFromEmailRequest() {
        }

        public GetUserLoginFromEmailRequest(GetUserLoginFromEmailRequestBody Body) {
            this.Body = Body;
        }
    }
    
    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [DebuggerStepThroughAttribute()]
    [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
    [DataContractAttribute(Namespace="http://schemas.microsoft.com/sharepoint/soap/directory/")]
    public class GetUserLoginFromEmailRequestBody {

        [DataMemberAttribute(EmitDefaultValue = false, Order = 0)]
        public System.Xml.Linq.XElement emailXml;

        public GetUserLoginFromEmailRequestBody() {
        }

        public GetUserLoginFromEmailRequestBody(System.Xml.Linq.XElement emailXml) {
            this.emailXml = emailXml;
        }
    }
    
    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [DebuggerStepThroughAttribute()]
    [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
    [DataContractAttribute(Namespace="http://schemas.microsoft.com/sharepoint/soap/directory/")]
    public class GetUserLoginFromEmailResponseBody {

        [DataMemberAttribute(EmitDefaultValue = false, Order = 0)]
        public System.Xml.Linq.XElement GetUserLoginFromEmailResult;

        public GetUserLoginFromEmailResponseBody() {
        }

        public GetUserLoginFromEmailResponseBody(System.Xml.Linq.XElement GetUserLoginFromEmailResult) {
            this.GetUserLoginFromEmailResult = GetUserLoginFromEmailResult;
        }
    }
    
    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [DebuggerStepThroughAttribute()]
    [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
    [MessageContractAttribute(IsWrapped = false)]
    public class GetRolesAndPermissionsForCurrentUserRequest {

        [MessageBodyMemberAttribute(Name = "GetRolesAndPermissionsForCurrentUser", Namespace = "http://schemas.microsoft.com/sharepoint/soap/directory/", Order = 0)]
        public GetRolesAndPermissionsForCurrentUserRequestBody Body;

        public GetRolesAndPermissionsForCurrentUserRequest() {
        }

        public GetRolesAndPermissionsForCurrentUserRequest(GetRolesAndPermissionsForCurrentUserRequestBody Body) {
            this.Body = Body;
        }
    }
    
    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [DebuggerStepThroughAttribute()]
    [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
    [MessageContractAttribute(IsWrapped = false)]
    public class GetRolesAndPermissionsForCurrentUserResponse {

        [MessageBodyMemberAttribute(Name = "GetRolesAndPermissionsForCurrentUserResponse", Namespace = "http://schemas.microsoft.com/sharepoint/soap/directory/", Order = 0)]
        public GetRolesAndPermissionsForCurrentUserResponseBody Body;

        public GetRolesAndPermissionsForCurrentUserResponse() {
        }

        public GetRolesAndPermissionsForCurrentUserResponse(GetRolesAndPermissionsForCurrentUserResponseBody Body) {
            this.Body = Body;
        }
    }
    
    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [DebuggerStepThroughAttribute()]
    [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
    [DataContractAttribute(Namespace="http://schemas.microsoft.com/sharepoint/soap/directory/")]
    public class GetRolesAndPermissionsForCurrentUserResponseBody {

        [DataMemberAttribute(EmitDefaultValue = false, Order = 0)]
        public System.Xml.Linq.XElement GetRolesAndPermissionsForCurrentUserResult;

        public GetRolesAndPermissionsForCurrentUserResponseBody() {
        }

        public GetRolesAndPermissionsForCurrentUserResponseBody(System.Xml.Linq.XElement GetRolesAndPermissionsForCurrentUserResult) {
            this.GetRolesAndPermissionsForCurrentUserResult = GetRolesAndPermissionsForCurrentUserResult;
        }
    }
}
