/*
 * Request for starting a workflow on one list item, naming the site, list, item id and workflow,
 * with input parameters carried as a WorkflowProperties bag. Validate checks the workflow name,
 * list and item id, then replaces SiteUrl with the ClearString result. The parameter bag itself is
 * not checked.
 */
#region

using System.Collections.Generic;
using System.Runtime.Serialization;
using Prirador.SharePoint.Activities.v4.Helper;

#endregion

namespace Prirador.SharePoint.Activities.v4.ServiceModel.Model.AdministrationProcessing.Request
{
    [DataContract]
    public class StartListWorkflowRequestModel : IRequestData
    {
        [DataMember]
        public string SiteUrl { get; set; }

        [DataMember]
        public string List { get; set; }

        [DataMember]
        public int ItemId { get; set; }

        [DataMember]
        public string WorkflowName { get; set; }

        [DataMember]
        public WorkflowProperties WorkflowInputParameters { get; set; }

        public void Validate()
        {
            Validation.NotNullOrEmpty(WorkflowName, "WorkflowName");
            Validation.NotNullOrEmpty(List, "List");
            Validation.NotLessZero(ItemId, "ItemId");

            SiteUrl = Validation.ClearString(SiteUrl);
        }
    }
}
