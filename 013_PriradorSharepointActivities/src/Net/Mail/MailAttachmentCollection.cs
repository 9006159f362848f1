using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Prirador.Sharepoint.Activities.Net.Mail {
    /// <summary>
    /// Collections of attachments.
    /// </summary>
    internal class MailAttachmentCollection : Collection<MailAttachment> {
        /// <summary>
        /// Initializes a new instance of the MailAttachmentCollection class with empty collections.
        /// </summary>
        public MailAttachmentCollection() {}

        /// <summary>
        /// Initializes a new instance of the MailAttachmentCollection class with specified attachments.
        /// </summary>
        /// <param name="attachments">The attachments that need to add in collecions.</param>
        public MailAttachmentCollection(IList<MailAttachment> attachments) : base(attachments) {}
    }
}
