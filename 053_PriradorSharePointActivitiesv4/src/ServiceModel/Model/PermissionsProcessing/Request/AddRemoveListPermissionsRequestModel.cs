/*
 * List-level payload for permission changes, shaped like the list item variant but without ItemId.
 * Its property names are the wire keys. Validate requires UsersGroups, PermissionLevels and List.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Prirador.SharePoint.Activities.v4.Helper;
using Prirador.SharePoint.Activities.v4.ServiceModel.Model;

namespace Prirador.SharePoint.Activities.v4.ServiceModel.Model.PermissionsProcessing.Request
{
    [DataContract]
    public class AddRemoveListPermissionsRequestModel : IRequestData
    {
        [DataMember]
        public string SiteUrl { get; set; }
        [DataMember]
        public string List { get; set; }
        [DataMember]
        public string UsersGroups { get; set; }
        [DataMember]
        public string PermissionLevels { get; set; }

        [DataMember]
        public bool OverridePepmissions { get; set; }

        public void Validate()
        {
            Validation.NotNullOrEmpty(UsersGroups, "UsersGroups");
            Validation.NotNullOrEmpty(PermissionLevels, "PermissionLevels");
            Validation.NotNullOrEmpty(List, "List");

            // SiteUrl is the only string cleaned here and has no required check, so an absent site
            // URL reaches ClearString as null.
            SiteUrl = Validation.ClearString(SiteUrl);
        }
    }
}
