/*
 * Request describing a source site, list and item and a destination site, list and view name, each
 * carried under the snake_case name in its DataMember attribute. Validate checks SourceItem and
 * DestinationList, then replaces all six strings with their ClearString results.
 */
#region

using System.Runtime.Serialization;
using Prirador.SharePoint.Activities.v4.Helper;

#endregion

namespace Prirador.SharePoint.Activities.v4.ServiceModel.Model.InfoPathProcessing.Request
{
    [DataContract]
    public class ConvertInfoPathTaskModel : IRequestData
    {
        [DataMember(Name = "source_site_url")]
        public string SourceSiteURL { get; set; }

        [DataMember(Name = "source_list")]
        public string SourceList { get; set; }

        [DataMember(Name = "source_item")]
        public string SourceItem { get; set; }

        /// <summary>
        /// The wire name destination_site_url maps to DestinationSite, which is a property name
        /// without URL in it.
        /// </summary>
        [DataMember(Name = "destination_site_url")]
        public string DestinationSite { get; set; }

        [DataMember(Name = "destination_list")]
        public string DestinationList { get; set; }

        [DataMember(Name = "view_name")]
        public string ViewName { get; set; }

        /// <summary>
        ///     Checks if all data are correct
        /// </summary>
        public void Validate()
        {
            Validation.NotNullOrEmpty(SourceItem, "Source Item");
            Validation.NotNullOrEmpty(DestinationList, "Destination List");

            // The two checks above see the raw strings. ClearString runs afterwards on all six,
            // including those two.
            SourceSiteURL = Validation.ClearString(SourceSiteURL);
            SourceList = Validation.ClearString(SourceList);
            SourceItem = Validation.ClearString(SourceItem);
            DestinationSite = Validation.ClearString(DestinationSite);
            DestinationList = Validation.ClearString(DestinationList);
            ViewName = Validation.ClearString(ViewName);
        }
    }
}
