/*
 * Request payload naming a user, a group and a site. Validate requires both User and Group but
 * cleans only SiteUrl, so User and Group reach later code exactly as sent.
 */
using System.Runtime.Serialization;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Client;
using Prirador.SharePoint.Activities.v4.Helper;
using Prirador.SharePoint.Activities.v4.ServiceModel.Model;

namespace Prirador.SharePoint.Activities.v4.ServiceModel.Model.PermissionsProcessing.Request
{
    [DataContract]
    public class AddRemoveUserRequestModel : IRequestData
    {
        [DataMember]
        public string User { get; set; }

        [DataMember]
        public string Group { get; set; }

        [DataMember]
        public string SiteUrl { get; set; }

        public void Validate()
        {
            Validation.NotNullOrEmpty(User, "User");
            Validation.NotNullOrEmpty(Group, "Group");
            SiteUrl = Validation.ClearString(SiteUrl);
        }
    }
}
