// Stand-in for the Windows Fax Service Extended COM API (FAXCOMEX) that the fax workflow steps call. Not the Fax
// Service and no fax device: a connected server queues each submitted document, one job a recipient, as a copy
// of the file and a line in jobs.txt in its outbox folder (the temp folder's Fax\<server name>).
using System;
using System.Collections.Generic;
using System.IO;

namespace Prirador.Interop.FAXCOMEXLib
{
    public enum FAX_PRIORITY_TYPE_ENUM { fptLOW, fptNORMAL, fptHIGH }

    public enum FAX_SCHEDULE_TYPE_ENUM { fstNOW, fstSPECIFIC_TIME, fstDISCOUNT_PERIOD }

    public class FaxServerClass
    {
        /// <summary>The connected server's outbox folder; null when not connected.</summary>
        public string Outbox { get; private set; }

        public void Connect(string bstrServerName)
        {
            Outbox = Path.Combine(Path.GetTempPath(), "Fax", bstrServerName.Length == 0 ? "local" : bstrServerName);
            Directory.CreateDirectory(Outbox);
        }

        public void Disconnect() { Outbox = null; }
    }

    public class FaxSenderClass
    {
        public void LoadDefaultSender() { }
    }

    public class FaxRecipientsClass : List<KeyValuePair<string, string>>
    {
        public void Add(string bstrFaxNumber, string bstrRecipientName) { Add(new KeyValuePair<string, string>(bstrFaxNumber, bstrRecipientName)); }
    }

    public class FaxDocumentClass
    {
        public string Body { get; set; }
        public string DocumentName { get; set; }
        public string Subject { get; set; }
        public FAX_PRIORITY_TYPE_ENUM Priority { get; set; }
        public FAX_SCHEDULE_TYPE_ENUM ScheduleType { get; set; }
        public bool AttachFaxToReceipt { get; set; }
        public FaxSenderClass Sender { get; } = new FaxSenderClass();
        public FaxRecipientsClass Recipients { get; } = new FaxRecipientsClass();

        /// <summary>Queues the body file for each recipient on the connected server and returns the job ids.</summary>
        public object ConnectedSubmit(FaxServerClass pFaxServer)
        {
            if (pFaxServer.Outbox == null) throw new InvalidOperationException("The fax server is not connected.");
            if (!File.Exists(Body)) throw new FileNotFoundException("The fax body file does not exist.", Body);
            if (Recipients.Count == 0) throw new InvalidOperationException("The fax has no recipient.");
            var jobs = new List<string>();
            foreach (var recipient in Recipients)
            {
                var job = Guid.NewGuid().ToString("N");
                File.Copy(Body, Path.Combine(pFaxServer.Outbox, job + Path.GetExtension(Body)));
                File.AppendAllText(Path.Combine(pFaxServer.Outbox, "jobs.txt"), string.Join("\t", job, recipient.Key, recipient.Value, Subject, DocumentName) + Environment.NewLine);
                jobs.Add(job);
            }
            return jobs.ToArray();
        }
    }
}
