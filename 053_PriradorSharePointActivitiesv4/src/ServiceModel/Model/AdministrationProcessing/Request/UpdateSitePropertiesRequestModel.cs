/*
 * Request for updating site properties. The values travel in a WorkflowProperties bag, which
 * Validate passes to NotNull before replacing SiteUrl with its ClearString result.
 */
#region

using System.Runtime.Serialization;
using Prirador.SharePoint.Activities.v4.Helper;

#endregion

namespace Prirador.SharePoint.Activities.v4.ServiceModel.Model.AdministrationProcessing.Request
{
    [DataContract]
    public class UpdateSitePropertiesRequestModel : IRequestData
    {
        [DataMember]
        public string SiteUrl { get; set; }

        [DataMember]
        public WorkflowProperties SiteProperties { get; set; }

        public void Validate()
        {
            Validation.NotNull(SiteProperties, "SiteProperties");

            SiteUrl = Validation.ClearString(SiteUrl);
        }
    }
}
