/*
 * Request for deleting a group by GroupName. Validate checks that name and then replaces SiteUrl
 * with its ClearString result, leaving SiteUrl itself unchecked for emptiness.
 */
#region

using System.Runtime.Serialization;
using Prirador.SharePoint.Activities.v4.Helper;

#endregion

namespace Prirador.SharePoint.Activities.v4.ServiceModel.Model.AdministrationProcessing.Request
{
    [DataContract]
    public class DeleteSPGroupRequestModel : IRequestData
    {
        [DataMember]
        public string SiteUrl { get; set; }

        [DataMember]
        public string GroupName { get; set; }

        public void Validate()
        {
            Validation.NotNullOrEmpty(GroupName, "GroupName");

            SiteUrl = Validation.ClearString(SiteUrl);
        }
    }
}
