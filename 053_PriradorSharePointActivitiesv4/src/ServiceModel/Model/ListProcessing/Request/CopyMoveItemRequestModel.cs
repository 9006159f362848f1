/*
 * Request payload for copying or moving one list item between a source list and a destination
 * list; Method picks the operation and the two flags travel with it. Validate checks the four
 * location strings and ItemID while they are still raw. Only afterwards does it rewrite those four
 * strings with ClearString, so callers read cleaned values.
 */
using System.Runtime.Serialization;
using Prirador.SharePoint.Activities.v4.Helper;

namespace Prirador.SharePoint.Activities.v4.ServiceModel.Model.ListProcessing.Request
{
    [DataContract]
    public class CopyMoveItemRequestModel
    {
        [DataMember(Name = "method")]
        public CopyMoveMethodType Method { get; set; }
        [DataMember(Name = "source_url")]
        public string SourceURL { get; set; }
        [DataMember(Name = "destination_url")]
        public string DestinationURL { get; set; }
        [DataMember(Name = "source_list")]
        public string SourceList { get; set; }
        [DataMember(Name = "destination_list")]
        public string DestinationList { get; set; }
        /// <summary>
        /// The wire key here is item_ID with a capital ID, unlike item_id in
        /// AddAttachmentsRequestModel. A payload that omits it leaves ItemID at 0.
        /// </summary>
        [DataMember(Name = "item_ID")]
        public int ItemID { get; set; }
        [DataMember(Name = "overwrite")]
        public bool Overwrite { get; set; }
        [DataMember(Name = "triggerEvent")]
        public bool TriggerEvent { get; set; }
               
        public void Validate()
        {

            Validation.NotNullOrEmpty(SourceURL, "SiteURL");
            Validation.NotNullOrEmpty(DestinationURL, "DestinationURL");

            Validation.NotNullOrEmpty(SourceList, "SourceList");
            Validation.NotNullOrEmpty(DestinationList, "DestinationList");

            Validation.NotLessZero(ItemID, "ItemID");
            SourceURL = Validation.ClearString(SourceURL);
            DestinationURL = Validation.ClearString(DestinationURL);
            SourceList = Validation.ClearString(SourceList);
            DestinationList = Validation.ClearString(DestinationList);
        }
    }
}
