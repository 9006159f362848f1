/*
 * Request for creating a site from a title, description, template, web URL, LCID and four display
 * and permission flags, all carried as DataMember properties. Validate checks Title and WebUrl and
 * then replaces SiteUrl with its ClearString result.
 */
#region

using System.Runtime.Serialization;
using Prirador.SharePoint.Activities.v4.Helper;

#endregion

namespace Prirador.SharePoint.Activities.v4.ServiceModel.Model.AdministrationProcessing.Request
{
    [DataContract]
    public class CreateSiteRequestModel : IRequestData
    {
        [DataMember]
        public string SiteUrl { get; set; }

        [DataMember]
        public string Title { get; set; }

        [DataMember]
        public string Description { get; set; }

        [DataMember]
        public string Template { get; set; }

        [DataMember]
        public string WebUrl { get; set; }

        /// <summary>
        /// LCID and the four bool flags get no check. Any of them missing from the payload keeps
        /// its default of 0 or false.
        /// </summary>
        [DataMember]
        public int LCID { get; set; }

        [DataMember]
        public bool UniquePermissions { get; set; }

        [DataMember]
        public bool TopLinkBarFromParentSite { get; set; }

        [DataMember]
        public bool DiaplayOnQuickLaunch { get; set; }

        [DataMember]
        public bool DisplayOnTopOfParentSite { get; set; }

        public void Validate()
        {
            Validation.NotNullOrEmpty(Title, "Title");
            Validation.NotNullOrEmpty(WebUrl, "WebUrl");

            SiteUrl = Validation.ClearString(SiteUrl);
        }
    }
}
