/*
 * Request for creating a group, with name, description, owner, permission levels, view and edit
 * settings and members, all carried as DataMember properties. Validate checks only SiteUrl and
 * GroupName, and the other fields pass through unchanged.
 */
#region

using System.Runtime.Serialization;
using Prirador.SharePoint.Activities.v4.Helper;

#endregion

namespace Prirador.SharePoint.Activities.v4.ServiceModel.Model.AdministrationProcessing.Request
{
    [DataContract]
    public class CreateSPGroupRequestModel : IRequestData
    {
        [DataMember]
        public string SiteUrl { get; set; }

        [DataMember]
        public string GroupName { get; set; }

        [DataMember]
        public string GroupDescription { get; set; }

        [DataMember]
        public string GroupOwner { get; set; }

        [DataMember]
        public string PermissionLevels { get; set; }

        /// <summary>
        /// WhoCanView and WhoCanEdit are plain ints with no check. If they are absent from the
        /// payload, they stay 0.
        /// </summary>
        [DataMember]
        public int WhoCanView { get; set; }

        [DataMember]
        public int WhoCanEdit { get; set; }

        [DataMember]
        public string GroupMembers { get; set; }

        public void Validate()
        {
            // SiteUrl is checked in its raw form, before ClearString on the line below replaces
            // it.
            Validation.NotNullOrEmpty(SiteUrl, "SiteUrl");
            Validation.NotNullOrEmpty(GroupName, "GroupName");

            SiteUrl = Validation.ClearString(SiteUrl);
        }
    }
}
