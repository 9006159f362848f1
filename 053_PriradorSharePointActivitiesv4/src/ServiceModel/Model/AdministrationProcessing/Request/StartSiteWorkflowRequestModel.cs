/*
 * Request for starting a workflow on a site rather than on a list item. Its input parameters
 * travel as a WorkflowProperties bag and are left unchecked, while Validate checks WorkflowName
 * and replaces SiteUrl with its ClearString result.
 */
#region

using System.Runtime.Serialization;
using Prirador.SharePoint.Activities.v4.Helper;

#endregion

namespace Prirador.SharePoint.Activities.v4.ServiceModel.Model.AdministrationProcessing.Request
{
    [DataContract]
    public class StartSiteWorkflowRequestModel : IRequestData
    {
        [DataMember]
        public string SiteUrl { get; set; }

        [DataMember]
        public string WorkflowName { get; set; }

        [DataMember]
        public WorkflowProperties WorkflowInputParameters { get; set; }

        public void Validate()
        {
            Validation.NotNullOrEmpty(WorkflowName, "WorkflowName");

            SiteUrl = Validation.ClearString(SiteUrl);
        }
    }
}
