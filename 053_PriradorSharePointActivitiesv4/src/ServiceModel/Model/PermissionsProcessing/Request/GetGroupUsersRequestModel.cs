/*
 * Request payload naming a group on a site. Validate requires Group and leaves it as sent, and it
 * passes the unchecked SiteUrl through ClearString.
 */
using System.Runtime.Serialization;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Client;
using Prirador.SharePoint.Activities.v4.Helper;
using Prirador.SharePoint.Activities.v4.ServiceModel.Model;

namespace Prirador.SharePoint.Activities.v4.ServiceModel.Model.PermissionsProcessing.Request
{
    [DataContract]
    public class GetGroupUsersRequestModel : IRequestData
    {
        [DataMember]
        public string SiteUrl { get; set; }

        [DataMember]
        public string Group { get; set; }

        public void Validate()
        {
            Validation.NotNullOrEmpty(Group, "Group");
            SiteUrl = Validation.ClearString(SiteUrl);
        }
    }
}
