/*
 * Request payload naming a Word document list item together with Value, ControlName and an integer
 * Format. Validate checks site, list and ItemID on the raw values, then rewrites SiteURL,
 * TargetList and Value with ClearString.
 */
using System.Runtime.Serialization;
using Prirador.SharePoint.Activities.v4.Helper;

namespace Prirador.SharePoint.Activities.v4.ServiceModel.Model.OfficeProcessing.Request
{
    [DataContract]
    internal class WordUpdateModel : IRequestData
    {
        [DataMember(Name = "site_url")]
        public string SiteURL { get; set; }
        [DataMember(Name = "target_list")]
        public string TargetList { get; set; }
        [DataMember(Name = "item_ID")]
        public int ItemID { get; set; }
        [DataMember(Name = "value")]
        public string Value { get; set; }
        [DataMember(Name = "control_name")]
        public string ControlName { get; set; }
        [DataMember(Name = "format")]
        public int Format { get; set; }

        public void Validate()
        {
            Validation.NotNullOrEmpty(SiteURL, "SiteURL");
            Validation.NotNullOrEmpty(TargetList, "TargetList");
            Validation.NotLessZero(ItemID, "ItemID");
            SiteURL = Validation.ClearString(SiteURL);
            TargetList = Validation.ClearString(TargetList);
            // Value is cleaned even when it is null or empty. ControlName and Format are neither
            // checked nor cleaned and pass through exactly as sent.
            Value = Validation.ClearString(Value);
        }
    }
}
