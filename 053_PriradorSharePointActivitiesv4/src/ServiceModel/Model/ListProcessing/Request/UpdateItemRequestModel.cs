using System.Runtime.Serialization;

using Prirador.SharePoint.Activities.v4.Helper;
using Prirador.SharePoint.Activities.v4.ServiceModel.Model.ListProcessing.Response;

namespace Prirador.SharePoint.Activities.v4.ServiceModel.Model.ListProcessing.Request
{
    /// <summary>
    /// Request model for updating a list item
    /// </summary>
    [DataContract]
    public class UpdateItemRequestModel: IRequestData 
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
        /// Column values of the item to be updated
        /// </summary>
        [DataMember(Name = "field_values")]
        public ListItemModel ItemDefinition { get; set; }

        /// <summary>
        /// Item ID
        /// </summary>
        [DataMember(Name = "item_ID")]
        public int ItemID { get; set; }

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
            // The field set must be present. An item_ID missing from the request deserializes as 0
            // and reaches the ItemID check as 0.
            Validation.NotNullOrEmpty(SiteURL, "SiteURL");
            Validation.NotNullOrEmpty(TargetList, "TargetList");
            Validation.NotNull(ItemDefinition, "ItemDefinition");
            Validation.NotLessZero(ItemID, "ItemID");

            // The field values are not cleaned, and TriggerEvent is false when the request omits
            // it.
            SiteURL = Validation.ClearString(SiteURL);
            TargetList = Validation.ClearString(TargetList);
        }
    }
}
