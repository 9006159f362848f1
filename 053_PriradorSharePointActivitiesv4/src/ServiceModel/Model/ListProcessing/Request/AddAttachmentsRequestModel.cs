/*
 * Request payload for attaching files to a list item. The DataMember names are the wire keys.
 * Validate runs the helper checks on the raw values and only then rewrites SiteURL, TargetList and
 * Attachments with ClearString. GetAttachmentURLs turns the semicolon-joined Attachments string
 * into a list, so it belongs after Validate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Prirador.SharePoint.Activities.v4.Helper;

namespace Prirador.SharePoint.Activities.v4.ServiceModel.Model.ListProcessing.Request
{
    [DataContract]
    public class AddAttachmentsRequestModel: IRequestData
    {
        [DataMember(Name = "site_url")]
        public string SiteURL { get; set; }
        [DataMember(Name = "target_list")]
        public string TargetList { get; set; }
        [DataMember(Name = "item_id")]
        public int ItemID { get; set; }
        [DataMember(Name = "attachments")]
        public string Attachments { get; set; }
        public void Validate()
        {

            Validation.NotNullOrEmpty(SiteURL, "SiteURL");
            Validation.NotNullOrEmpty(TargetList, "TargetList");
            Validation.NotLessZero(ItemID, "ItemID");
            Validation.NotNullOrEmpty(Attachments, "Attachments");
            SiteURL = Validation.ClearString(SiteURL);
            TargetList = Validation.ClearString(TargetList);
            Attachments = Validation.ClearString(Attachments);
        }

        /// <summary>
        /// Empty pieces are dropped before trimming. "a.docx; b.pdf;" yields ["a.docx", "b.pdf"],
        /// ";;" throws the ArgumentException, and "a; ;b" keeps a blank middle entry. A null
        /// Attachments makes Split throw NullReferenceException.
        /// </summary>
        internal List<string> GetAttachmentURLs()
        {
            var urls = Attachments.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            if (urls.Length == 0)
                throw new ArgumentException("Attachment urls must be delimited by semicolon");

            var result = urls.Select(s => s.Trim()).ToList();
            return result;
        }
    }
}
