/*
 * Request payload for site-level permission changes. Validate requires UsersGroups and
 * PermissionLevels and cleans SiteUrl, which nothing checks.
 */
using System.Runtime.Serialization;
using Prirador.SharePoint.Activities.v4.Helper;
using Prirador.SharePoint.Activities.v4.ServiceModel.Model;

namespace Prirador.SharePoint.Activities.v4.ServiceModel.Model.PermissionsProcessing.Request
{
    [DataContract]
    public class AddRemoveSitePermissionsRequestModel : IRequestData
    {
        [DataMember]
        public string SiteUrl { get; set; }
        [DataMember]
        public string UsersGroups { get; set; }
        [DataMember]
        public string PermissionLevels { get; set; }

        /// <summary>
        /// As in the list variants, this property name, spelling included, is also the wire key.
        /// </summary>
        [DataMember]
        public bool OverridePepmissions { get; set; }

        public void Validate()
        {
            Validation.NotNullOrEmpty(UsersGroups, "UsersGroups");
            Validation.NotNullOrEmpty(PermissionLevels, "PermissionLevels");

            SiteUrl = Validation.ClearString(SiteUrl);
        }
    }
}
