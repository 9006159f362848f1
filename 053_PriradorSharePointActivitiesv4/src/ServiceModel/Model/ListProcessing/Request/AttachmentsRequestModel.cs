using System.Runtime.Serialization;

using Prirador.SharePoint.Activities.v4.Helper;

namespace Prirador.SharePoint.Activities.v4.ServiceModel.Model.ListProcessing.Request
{
    /// <summary>
    /// Request model for list item attachments
    /// </summary>
    [DataContract]
    public class AttachmentsRequestModel : IRequestData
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
        /// Target item ID
        /// </summary>
        [DataMember(Name = "item_ID")]
        public int ItemID { get; set; }

        /// <summary>
        /// Model validation
        /// </summary>
        public void Validate()
        {
            Validation.NotNullOrEmpty(SiteURL, "SiteURL");
            Validation.NotNullOrEmpty(TargetList, "TargetList");
            // An item_ID missing from the request deserializes as 0 and reaches this check as 0.
            Validation.NotLessZero(ItemID, "ItemID");

            // Cleaned after the checks. ItemID is a number and needs no cleaning.
            SiteURL = Validation.ClearString(SiteURL);
            TargetList = Validation.ClearString(TargetList);
        }
    }
}
