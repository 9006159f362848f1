/*
 * Request for creating a list on a site, serialized through its DataMember properties. Validate
 * checks the title and the template number, then swaps SiteUrl for its ClearString result.
 */
#region

using System.Runtime.Serialization;
using Prirador.SharePoint.Activities.v4.Helper;

#endregion

namespace Prirador.SharePoint.Activities.v4.ServiceModel.Model.AdministrationProcessing.Request
{
    [DataContract]
    public class CreateListRequestModel : IRequestData
    {
        [DataMember]
        public string SiteUrl { get; set; }

        [DataMember]
        public string ListTitle { get; set; }

        [DataMember]
        public int ListTemplate { get; set; }

        [DataMember]
        public string ListDescription { get; set; }

        [DataMember]
        public bool DisplayOnQuickLaunch { get; set; }

        public void Validate()
        {
            Validation.NotNullOrEmpty(ListTitle, "ListTitle");
            // ListTemplate is an int, so it has no null case, and this is the one check on it. A
            // payload without it leaves the default 0.
            Validation.NotNegative(ListTemplate, "ListTemplate");

            SiteUrl = Validation.ClearString(SiteUrl);
        }
    }
}
