/*
 * Request payload for adding or removing permission levels on one list item. Plain DataMember
 * attributes make the property names themselves the wire keys. Validate requires UsersGroups,
 * PermissionLevels, List and ItemId. SiteUrl is never checked and is only passed through
 * ClearString.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Prirador.SharePoint.Activities.v4.Helper;
using Prirador.SharePoint.Activities.v4.ServiceModel.Model;

namespace Prirador.SharePoint.Activities.v4.ServiceModel.Model.PermissionsProcessing.Request
{
    [DataContract]
    public class AddRemoveListItemPermissionsRequestModel : IRequestData
    {
        [DataMember]
        public string SiteUrl { get; set; }
        [DataMember]
        public string List { get; set; }
        [DataMember]
        public int ItemId { get; set; }
        [DataMember]
        public string UsersGroups { get; set; }
        [DataMember]
        public string PermissionLevels { get; set; }

        /// <summary>
        /// The wire key carries the same spelling, OverridePepmissions, so renaming the property
        /// changes the payload contract.
        /// </summary>
        [DataMember]
        public bool OverridePepmissions { get; set; }

        public void Validate()
        {
            Validation.NotNullOrEmpty(UsersGroups, "UsersGroups");
            Validation.NotNullOrEmpty(PermissionLevels, "PermissionLevels");
            Validation.NotNullOrEmpty(List, "List");
            Validation.NotLessZero(ItemId, "ItemId");

            SiteUrl = Validation.ClearString(SiteUrl);
        }
    }
}
