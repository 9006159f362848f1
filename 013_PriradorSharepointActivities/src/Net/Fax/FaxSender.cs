/*
 * Sends files as faxes through the Windows Fax Service COM interop. The two batch methods connect
 * one FaxServerClass, submit each file through the connection-based SendFileToFax, and disconnect
 * at the end. They differ only in how a failure on one file is reported. The overload that takes a
 * server name builds its own document and connection for a single file and disconnects in finally.
 */
namespace Prirador.Sharepoint.Activities.Net.Fax
{
    using System;
    using System.IO;

    using Prirador.Interop.FAXCOMEXLib;
    internal static class FaxSender
    {
        /// <summary>
        /// Each attachment is sent on its own. A failure is stored in that attachment's Error
        /// instead of stopping the batch, so the caller has to check every Error afterwards. The
        /// subject is not checked here; a null subject leaves an ArgumentNullException in each
        /// attachment's Error.
        /// </summary>
        public static void SendAttachedDocument(string serverName, string faxNumber, string recipientName, string subject, params FaxAttachment[] documents)
        {
            if (serverName == null)
            {
                throw new ArgumentNullException("serverName");
            }
            if (faxNumber == null)
            {
                throw new ArgumentNullException("faxNumber");
            }
            if (recipientName == null)
            {
                throw new ArgumentNullException("recipientName");
            }
            if (documents == null)
            {
                throw new ArgumentNullException("documents");
            }
            var faxServer = new FaxServerClass();
            // A single connection serves every document in the batch.
            faxServer.Connect(serverName);
            foreach (var doc in documents)
            {
                try
                {
                    FaxSender.SendFileToFax(faxServer, faxNumber, recipientName, subject, doc.FilePath);
                }
                catch (Exception exc1)
                {
                    doc.Error = exc1;
                }

            }
            // Reached after the loop, because every send failure is caught inside it.
            faxServer.Disconnect();
        }
        /// <summary>
        /// Same flow as SendAttachedDocument, but for plain file paths. Failures are only written
        /// to trace output, so the caller cannot tell which files were sent.
        /// </summary>
        public static void SendMultipleFilesToFax(string serverName, string faxNumber, string recipientName, string subject, params string[] files)
        {
            if (serverName == null)
            {
                throw new ArgumentNullException("serverName");
            }
            if (faxNumber == null)
            {
                throw new ArgumentNullException("faxNumber");
            }
            if (recipientName == null)
            {
                throw new ArgumentNullException("recipientName");
            }
            if (files == null)
            {
                throw new ArgumentNullException("files");
            }
            var faxServer = new FaxServerClass();
            faxServer.Connect(serverName);
            foreach (var file in files)
            {
                try
                {
                    FaxSender.SendFileToFax(faxServer, faxNumber, recipientName, subject, file);
                }
                catch (Exception exc)
                {
                    System.Diagnostics.Trace.WriteLine(exc.ToString());
                }

            }
            faxServer.Disconnect();
        }

        
        /// <summary>
        /// Uses a server that is already connected and leaves connecting and disconnecting to the
        /// caller. Every argument, including subject, must be non-null.
        /// </summary>
        public static void SendFileToFax(FaxServerClass faxServer, string faxNumber, string recipientName, string subject, string file)
        {
            if (faxServer == null)
            {
                throw new ArgumentNullException("faxServer");
            }
            if (faxNumber == null)
            {
                throw new ArgumentNullException("faxNumber");
            }
            if (recipientName == null)
            {
                throw new ArgumentNullException("recipientName");
            }
            if (subject == null)
            {
                throw new ArgumentNullException("subject");
            }
            if (file == null)
            {
                throw new ArgumentNullException("file");
            }


            var oDocument = new FaxDocumentClass();
            // Body holds the path of the file to fax, while DocumentName keeps only the file name;
            // for example, 'C:\out\memo.pdf' gives 'memo.pdf'.
            oDocument.Body = file;
            oDocument.DocumentName = Path.GetFileName(file);
            oDocument.Priority = FAX_PRIORITY_TYPE_ENUM.fptNORMAL;
            oDocument.ScheduleType = FAX_SCHEDULE_TYPE_ENUM.fstNOW;
            oDocument.AttachFaxToReceipt = true;
            // Sender details come from the stored default sender information rather than from
            // arguments.
            oDocument.Sender.LoadDefaultSender();
            oDocument.Subject = subject;
            oDocument.Recipients.Add(faxNumber, recipientName);
            // The document is submitted here for immediate sending at normal priority, with the
            // fax attached to the receipt.
            string[] JobID = (string[])oDocument.ConnectedSubmit(faxServer);
        }

        /// <summary>
        /// Single-file send with no subject and no default sender loaded; it opens a connection of
        /// its own.
        /// </summary>
        public static void SendFileToFax(string serverName, string faxNumber, string recipientName, string file)
        {
            if (serverName == null)
            {
                throw new ArgumentNullException("serverName");
            }
            if (faxNumber == null)
            {
                throw new ArgumentNullException("faxNumber");
            }
            if (recipientName == null)
            {
                throw new ArgumentNullException("recipientName");
            }
            if (file == null)
            {
                throw new ArgumentNullException("file");
            }
            
            var oDocument = new FaxDocumentClass();
            oDocument.Body = file;
            oDocument.DocumentName = Path.GetFileName(file);
            oDocument.Priority = FAX_PRIORITY_TYPE_ENUM.fptNORMAL;
            oDocument.ScheduleType = FAX_SCHEDULE_TYPE_ENUM.fstNOW;
            oDocument.AttachFaxToReceipt = true;
            oDocument.Recipients.Add(faxNumber, recipientName);
            var faxServer = new FaxServerClass();
            faxServer.Connect(serverName);
            // The try/finally ensures that a failed submit still disconnects from the server.
            try
            {
                oDocument.ConnectedSubmit(faxServer);
            }
            finally
            {
                faxServer.Disconnect();
            }
        }
        
    }
}
