using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.Xml.Linq;

namespace Prirador.SharePoint.ResourceUtilizationView.Services.UserGroup
{
    [GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
    [DebuggerStepThroughAttribute()]
    [MessageContractAttribute(IsWrapped = false)]
    public class GetUserCollectionFromSiteRequest
    {
        [MessageBodyMemberAttribute(Name = "GetUserCollectionFromSite", Namespace = "http://schemas.microsoft.com/sharepoint/soap/directory/", Order = 0)]
        public GetUserCollectionFromSiteRequestBody Body;

        public GetUserCollectionFromSiteRequest()
        {
        }

        public GetUserCollectionFromSiteRequest(GetUserCollectionFromSiteRequestBody Body)
        {
            this.Body = Body;
        }
    }

    [GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
    [DebuggerStepThroughAttribute()]
    [DataContractAttribute()]
    public class GetUserCollectionFromSiteRequestBody
    {
        public GetUserCollectionFromSiteRequestBody()
        {
        }
    }

    [GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
    [DebuggerStepThroughAttribute()]
    [MessageContractAttribute(IsWrapped = false)]
    public class GetUserCollectionFromSiteResponse
    {

        [MessageBodyMemberAttribute(Name = "GetUserCollectionFromSiteResponse", Namespace = "http://schemas.microsoft.com/sharepoint/soap/directory/", Order = 0)]
        public GetUserCollectionFromSiteResponseBody Body;

        public GetUserCollectionFromSiteResponse()
        {
        }

        public GetUserCollectionFromSiteResponse(GetUserCollectionFromSiteResponseBody Body)
        {
            this.Body = Body;
        }
    }

    [GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
    [DebuggerStepThroughAttribute()]
    [DataContractAttribute(Namespace = "http://schemas.microsoft.com/sharepoint/soap/directory/")]
    public class GetUserCollectionFromSiteResponseBody
    {

        [DataMemberAttribute(EmitDefaultValue = false, Order = 0)]
        public System.Xml.Linq.XElement GetUserCollectionFromSiteResult;

        public GetUserCollectionFromSiteResponseBody()
        {
        }

        public GetUserCollectionFromSiteResponseBody(System.Xml.Linq.XElement GetUserCollectionFromSiteResult)
        {
            this.GetUserCollectionFromSiteResult = GetUserCollectionFromSiteResult;
        }
    }

    [GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
    [DebuggerStepThroughAttribute()]
    [MessageContractAttribute(IsWrapped = false)]
    public class GetUserCollectionFromWebRequest
    {
        [MessageBodyMemberAttribute(Name = "GetUserCollectionFromWeb", Namespace = "http://schemas.microsoft.com/sharepoint/soap/directory/", Order = 0)]
        public GetUserCollectionFromWebRequestBody Body;

        public GetUserCollectionFromWebRequest()
        {
        }

        public GetUserCollectionFromWebRequest(GetUserCollectionFromWebRequestBody Body)
        {
            this.Body = Body;
        }
    }

    [GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
    [DebuggerStepThroughAttribute()]
    [DataContractAttribute()]
    public class GetUserCollectionFromWebRequestBody
    {

        public GetUserCollectionFromWebRequestBody()
        {
        }
    }

    [GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
    [DebuggerStepThroughAttribute()]
    [MessageContractAttribute(IsWrapped = false)]
    public class GetUserCollectionFromWebResponse
    {


        [MessageBodyMemberAttribute(Name = "GetUserCollectionFromWebResponse", Namespace = "http://schemas.microsoft.com/sharepoint/soap/directory/", Order = 0)]
        public GetUserCollectionFromWebResponseBody Body;

        public GetUserCollectionFromWebResponse()
        {
        }

        public GetUserCollectionFromWebResponse(GetUserCollectionFromWebResponseBody Body)
        {
            this.Body = Body;
        }
    }

    [GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
    [DebuggerStepThroughAttribute()]
    [DataContractAttribute(Namespace = "http://schemas.microsoft.com/sharepoint/soap/directory/")]
    public class GetUserCollectionFromWebResponseBody
    {

        [DataMemberAttribute(EmitDefaultValue = false, Order = 0)]
        public System.Xml.Linq.XElement GetUserCollectionFromWebResult;

        public GetUserCollectionFromWebResponseBody()
        {
        }

        public GetUserCollectionFromWebResponseBody(System.Xml.Linq.XElement GetUserCollectionFromWebResult)
        {
            this.GetUserCollectionFromWebResult = GetUserCollectionFromWebResult;
        }
    }

    [GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
    [DebuggerStepThroughAttribute()]
    [MessageContractAttribute(IsWrapped = false)]
    public class GetAllUserCollectionFromWebRequest
    {


        [MessageBodyMemberAttribute(Name = "GetAllUserCollectionFromWeb", Namespace = "http://schemas.microsoft.com/sharepoint/soap/directory/", Order = 0)]
        public GetAllUserCollectionFromWebRequestBody Body;

        public GetAllUserCollectionFromWebRequest()
        {
        }

        public GetAllUserCollectionFromWebRequest(GetAllUserCollectionFromWebRequestBody Body)
        {
            this.Body = Body;
        }
    }

    [GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
    [DebuggerStepThroughAttribute()]
    [DataContractAttribute()]
    public class GetAllUserCollectionFromWebRequestBody
    {

        public GetAllUserCollectionFromWebRequestBody()
        {
        }
    }

    [GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
    [DebuggerStepThroughAttribute()]
    [MessageContractAttribute(IsWrapped = false)]
    public class GetAllUserCollectionFromWebResponse
    {

        [MessageBodyMemberAttribute(Name = "GetAllUserCollectionFromWebResponse", Namespace = "http://schemas.microsoft.com/sharepoint/soap/directory/", Order = 0)]
        public GetAllUserCollectionFromWebResponseBody Body;

        public GetAllUserCollectionFromWebResponse()
        {
        }

        public GetAllUserCollectionFromWebResponse(GetAllUserCollectionFromWebResponseBody Body)
        {
            this.Body = Body;
        }
    }

    [GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
    [DebuggerStepThroughAttribute()]
    [DataContractAttribute(Namespace = "http://schemas.microsoft.com/sharepoint/soap/directory/")]
    public class GetAllUserCollectionFromWebResponseBody
    {

        [DataMemberAttribute(EmitDefaultValue = false, Order = 0)]
        public System.Xml.Linq.XElement GetAllUserCollectionFromWebResult;

        public GetAllUserCollectionFromWebResponseBody()
        {
        }

        public GetAllUserCollectionFromWebResponseBody(System.Xml.Linq.XElement GetAllUserCollectionFromWebResult)
        {
            this.GetAllUserCollectionFromWebResult = GetAllUserCollectionFromWebResult;
        }
    }

    [GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
    [DebuggerStepThroughAttribute()]
    [MessageContractAttribute(IsWrapped = false)]
    public class GetUserCollectionFromGroupRequest
    {

        [MessageBodyMemberAttribute(Name = "GetUserCollectionFromGroup", Namespace = "http://schemas.microsoft.com/sharepoint/soap/directory/", Order = 0)]
        public GetUserCollectionFromGroupRequestBody Body;

        public GetUserCollectionFromGroupRequest()
        {
        }

        public GetUserCollectionFromGroupRequest(GetUserCollectionFromGroupRequestBody Body)
        {
            this.Body = Body;
        }
    }

    [GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
    [DebuggerStepThroughAttribute()]
    [DataContractAttribute(Namespace = "http://schemas.microsoft.com/sharepoint/soap/directory/")]
    public class GetUserCollectionFromGroupRequestBody
    {

        [DataMemberAttribute(EmitDefaultValue = false, Order = 0)]
        public string groupName;

        public GetUserCollectionFromGroupRequestBody()
        {
        }

        public GetUserCollectionFromGroupRequestBody(string groupName)
        {
            this.groupName = groupName;
        }
    }
}
