/*
 * Request payload for replacing OldValue with NewValue in a Word document held as a list item.
 * Validate checks site, list, OldValue and ItemID first, then rewrites the four strings with
 * ClearString in place. MatchCase and ReplaceMode are carried as plain ints and are not checked.
 */
using System.Runtime.Serialization;
using Prirador.SharePoint.Activities.v4.Helper;

namespace Prirador.SharePoint.Activities.v4.ServiceModel.Model.OfficeProcessing.Request
{
    [DataContract]
    internal class WordTextReplaceModel: IRequestData
    {
        [DataMember(Name = "site_url")]
        public string SiteURL { get; set; }
        [DataMember(Name = "target_list")]
        public string TargetList { get; set; }
        [DataMember(Name = "item_ID")]
        public int ItemID { get; set; }
        [DataMember(Name = "old_value")]
        public string OldValue { get; set; }
        [DataMember(Name = "new_value")]
        public string NewValue { get; set; }
        [DataMember(Name = "match_case")]
        public int MatchCase { get; set; }
        [DataMember(Name = "replace_mode")]
        public int ReplaceMode { get; set; }
        
        public void Validate()
        {
            
            Validation.NotNullOrEmpty(SiteURL, "SiteURL");
            Validation.NotNullOrEmpty(TargetList, "TargetList");
            Validation.NotNullOrEmpty(OldValue, "OldValue");
            Validation.NotLessZero(ItemID, "ItemID");
            SiteURL = Validation.ClearString(SiteURL);
            TargetList = Validation.ClearString(TargetList);
            OldValue = Validation.ClearString(OldValue);
            // NewValue has no required check, so it may arrive null or empty and still goes
            // through ClearString.
            NewValue = Validation.ClearString(NewValue);
        }
    }
}
