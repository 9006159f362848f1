using System.Runtime.Serialization;

using Prirador.SharePoint.Activities.v4.Helper;
using Prirador.SharePoint.Activities.v4.ServiceModel.Model.ListProcessing.Response;

namespace Prirador.SharePoint.Activities.v4.ServiceModel.Model.ListProcessing.Request
{
    /// <summary>
    /// Request model for creating an item in a list
    /// </summary>
    [DataContract]
    public class CreateItemRequestModel : IRequestData
    {
        /// <summary>
        /// Target site url
        /// </summary>
        [DataMember(Name = "site_url")]
        public string SiteURL { get; set; }

        /// <summary>
        /// Target list url
        /// </summary>
        [DataMember(Name = "target_list")]
        public string TargetList { get; set; }

        /// <summary>
        /// Column values for the item creation
        /// </summary>
        [DataMember(Name = "field_values")]
        public ListItemModel ItemDefinition { get; set; }

        /// <summary>
        /// Target folder path
        /// </summary>
        [DataMember(Name = "folder_path")]
        public string FolderPath { get; set; }

        /// <summary>
        /// True if triggered zero event, otherwise false
        /// </summary>
        [DataMember(Name = "trigger_event")]
        public bool TriggerEvent { get; set; }

        /// <summary>
        /// Model validation
        /// </summary>
        public void Validate()
        {
            // FolderPath is optional. Null or empty means the list root folder when the item is
            // created.
            Validation.NotNullOrEmpty(SiteURL, "SiteURL");
            Validation.NotNullOrEmpty(TargetList, "TargetList");
            // The field set must be present but may be empty. Its values are not cleaned.
            Validation.NotNull(ItemDefinition, "ItemDefinition");

            SiteURL = Validation.ClearString(SiteURL);
            TargetList = Validation.ClearString(TargetList);
            // TriggerEvent is false when the request omits it.
            FolderPath = Validation.ClearString(FolderPath);
        }
    }
}
