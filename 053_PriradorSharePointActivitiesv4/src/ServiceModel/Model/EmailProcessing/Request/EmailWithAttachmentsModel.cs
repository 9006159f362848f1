using System.Linq;
using System.Runtime.Serialization;
using System.Collections.ObjectModel;

using Prirador.SharePoint.Activities.v4.Helper;

namespace Prirador.SharePoint.Activities.v4.ServiceModel.Model.EmailProcessing.Request
{
    /// <summary>
    /// Request model for sending an email with attached items
    /// </summary>
    [DataContract]
    public class EmailWithAttachmentsModel : IRequestData
    {
        /// <summary>
        /// Current site URL (the site that triggered the email activity)
        /// </summary>
        [DataMember(Name = "site_URL")]
        public string CurrentSiteURL { get; set; }

        /// <summary>
        /// Target list container URL
        /// </summary>
        [DataMember(Name = "target_list")]
        public string TargetList { get; set; }

        /// <summary>
        /// Email body
        /// </summary>
        [DataMember(Name = "body")]
        public string Body { get; set; }

        /// <summary>
        /// Recipients
        /// </summary>
        [DataMember(Name = "to")]
        public Collection<string> To { get; set; }

        /// <summary>
        /// CC recipients
        /// </summary>
        [DataMember(Name = "cc")]
        public Collection<string> CC { get; set; }

        /// <summary>
        /// Email subject
        /// </summary>
        [DataMember(Name = "subject")]
        public string Subject { get; set; }
        
        /// <summary>
        /// Sender displayName
        /// </summary>
        [DataMember(Name = "from")]
        public string From { get; set; }

        /// <summary>
        /// BBC recipients
        /// </summary>
        [DataMember(Name = "bbc")]
        public Collection<string> BBC { get; set; }

        /// <summary>
        /// Attached items url's
        /// </summary>
        [DataMember(Name = "attachments")]
        public string Attachments { get; set; }

        /// <summary>
        /// Model validation
        /// </summary>
        public void Validate()
        {
            // Only the site URL and at least one To recipient are required. Body, CC and BBC are
            // neither checked nor cleaned, so they pass through as received.
            Validation.NotNullOrEmpty(CurrentSiteURL, "Current Site URL");
            Validation.NotNullOrCountMoreZero(To, "To");

            // Cleaning runs after the checks, so the required checks see the values as received.
            // Attachments is one string, not a collection.
            CurrentSiteURL = Validation.ClearString(CurrentSiteURL);
            TargetList = Validation.ClearString(TargetList);
            Subject = Validation.ClearString(Subject);
            From = Validation.ClearString(From);
            Attachments = Validation.ClearString(Attachments);
        }
    }
}
