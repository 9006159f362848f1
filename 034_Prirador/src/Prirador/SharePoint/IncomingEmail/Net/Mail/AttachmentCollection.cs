/*
 * Ordered list of attachments. The list constructor wraps the given list instead of copying it, so
 * changes through either one are seen by both.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Prirador.SharePoint.IncomingEmail.Net.Mail
{
    public class AttachmentCollection : Collection<Attachment>
    {
        public AttachmentCollection()
        {
        }

        public AttachmentCollection(IList<Attachment> attachments) : base(attachments)
        {
        }
    }
}
