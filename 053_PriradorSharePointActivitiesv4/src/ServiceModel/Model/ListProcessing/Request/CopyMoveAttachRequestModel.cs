using System.Runtime.Serialization;

using Prirador.SharePoint.Activities.v4.Helper;

namespace Prirador.SharePoint.Activities.v4.ServiceModel.Model.ListProcessing.Request
{
    /// <summary>
    /// Request model for copy or move attach to the item
    /// </summary>
    [DataContract]
    public class CopyMoveAttachRequestModel : IRequestData 
    {
        /// <summary>
        /// Specifies the invoked method copy or move
        /// </summary>
        [DataMember(Name = "method")]
        public CopyMoveMethodType Method { get; set; }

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
        /// Destination url of the moved/copied item
        /// </summary>
        [DataMember(Name = "destination_url")]
        public string DestinationURL { get; set; }

        /// <summary>
        /// Specifies if the target file overwrites if the destination url is the same
        /// </summary>
        [DataMember(Name = "overwrite")]
        public bool Overwrite { get; set; }

        /// <summary>
        /// Model validation
        /// </summary>
        public void Validate()
        {
            // Method and Overwrite are not checked. Overwrite is false when the request omits it.
            Validation.NotNullOrEmpty(SiteURL, "SiteURL");
            Validation.NotNullOrEmpty(TargetList, "TargetList");
            // An item_ID missing from the request deserializes as 0 and reaches this check as 0.
            Validation.NotLessZero(ItemID, "ItemID");


            Validation.NotNullOrEmpty(DestinationURL, "DestinationURL");

            // Cleaned after the checks, so the required checks see the values as received.
            SiteURL = Validation.ClearString(SiteURL);
            DestinationURL = Validation.ClearString(DestinationURL);
            TargetList = Validation.ClearString(TargetList);
        }
    }
}
