namespace Prirador.SharePoint.GanttView.Services.Lists
{
    using System.ServiceModel;
    using System.ServiceModel.Channels;
    
    
    /// <remarks/>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(IsWrapped=false)]
    public class GetListResponse {
        
        /// <remarks/>
        [System.ServiceModel.MessageBodyMemberAttribute(Name="GetListResponse", Namespace = "http://schemas.microsoft.com/sharepoint/soap/", Order=0)]
        public Prirador.SharePoint.GanttView.Services.Lists.GetListResponseBody Body;

        public GetListResponse() {
        }
        
        public GetListResponse(Prirador.SharePoint.GanttView.Services.Lists.GetListResponseBody Body) {
            this.Body = Body;
        }
    }

    /// <remarks/>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(IsWrapped=false)]
    public class AddListFromFeatureResponse {
        
        /// <remarks/>
        [System.ServiceModel.MessageBodyMemberAttribute(Name="AddListFromFeatureResponse", Namespace="http://schemas.microsoft.com/sharepoint/soap/", Order=0)]
        public Prirador.SharePoint.GanttView.Services.Lists.AddListFromFeatureResponseBody Body;
        
        public AddListFromFeatureResponse() {
        }
        
        public AddListFromFeatureResponse(Prirador.SharePoint.GanttView.Services.Lists.AddListFromFeatureResponseBody Body) {
            this.Body = Body;
        }
    }
}
