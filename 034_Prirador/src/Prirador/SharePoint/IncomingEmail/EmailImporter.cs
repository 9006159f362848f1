using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Workflow;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using Prirador.SharePoint.IncomingEmail.Net.Mail;

namespace Prirador.SharePoint.IncomingEmail
{
    /// <summary>
    /// Provides API for the Incoming Email functions.
    /// </summary>
    internal static class EmailImporter
    {
        private const int KB64 = 65536;

        #region Public Methods

        #region Checking the POP3 connection

        /// <summary>
        /// Checks the connection to the specified POP3 server.
        /// </summary>
        /// <param name="host">The POP3 server host name or IP address.</param>
        /// <param name="port">The POP3 server port.</param>
        /// <param name="connectionType">Indicates whether the POP3 server uses SSL or not.</param>
        /// <param name="user">The POP3 server user name.</param>
        /// <param name="password">The POP3 server password.</param>
        /// <exception cref="ArgumentNullException">
        /// <para>host</para>
        /// <para>- or -</para>
        /// <para>user</para>
        /// <para>- or -</para>
        /// <para>password</para>
        /// </exception>
        internal static void TestPop3Connection(string host, int port, SecureConnectionType connectionType,
            string user, string password)
        {
            
            if (host == null)
                throw new ArgumentNullException("host");
            if (user == null)
                throw new ArgumentNullException("user");
            if (password == null)
                throw new ArgumentNullException("password");

            Pop3Client client = CreatePop3Client(host, port, connectionType, user, password);
            client.GetMailboxStats();
            client.Close();
        }
        #endregion 

        #region Listing IMAP folders

        /// <summary>
        /// Returns array of IMAP folder names.
        /// </summary>
        /// <param name="host">The IMAP server host name or IP address.</param>
        /// <param name="port">The IMAP server port.</param>
        /// <param name="connectionType">Indicates whether the IMAP server uses SSL or not.</param>
        /// <param name="user">The IMAP server user name.</param>
        /// <param name="password">The IMAP server password.</param>
        /// <exception cref="ArgumentNullException">
        /// <para>host</para>
        /// <para>- or -</para>
        /// <para>user</para>
        /// <para>- or -</para>
        /// <para>password</para>
        /// </exception>
        internal static string[] GetImapFolderNames(string host, int port, SecureConnectionType connectionType, string user, string password)
        {
            if (host == null)
                throw new ArgumentNullException("host");
            if (user == null)
                throw new ArgumentNullException("user");
            if (password == null)
                throw new ArgumentNullException("password");

            List<string> mailboxes = new List<string>();
            using (ImapClient client = CreateImapClient(host, port, connectionType, user, password))
            {
                ImapCommands commands = new ImapCommands(client);
                ImapFolderList mailboxesInfo = commands.ListMailboxes();
                FillMailboxesList(mailboxes, mailboxesInfo);
                client.Disconnect();
            }
            return mailboxes.ToArray();
        }

        private static void FillMailboxesList(List<string> mailboxes, ImapFolder mailbox)
        {
            foreach (ImapFolder mb in mailbox.SubFolders)
            {
                mailboxes.Add(mb.ToString());
                FillMailboxesList(mailboxes, mb);
            }
        }
        #endregion

        #region Retrieving email messages on timer job

        /// <summary>
        /// Retrieves email messages from mail servers (POP3 or IMAP) and saves (copies) them
        /// to the associated SharePoint libraries (or lists) against of mailbox configurations defined in a settings library(list).
        /// </summary>
        /// <param name="webApplication">The web application.</param>
        /// <exception cref="ArgumentNullException">
        /// <para>webApplication</para>
        /// </exception>
        internal static void ProcessAllMailboxes(SPWebApplication webApplication)
        {
            if (webApplication == null)
                throw new ArgumentNullException("webApplication");

            VLicense l = new VLicense();
            
            if (!l.CheckLicense())
                throw new Exception("Prirador.IncomingEmail. License expired.");

            List<EmailHistorySession> sessions = new List<EmailHistorySession>();

            foreach (SPSite site in webApplication.Sites)
            {
                using (site)
                using (SPWeb web = site.OpenWeb())
                {
                    SPList list = EmailBoxList.EnsureBoxList(web);
                    if (list != null)
                    {
                        foreach (SPListItem pop3Box in list.Items)
                        {
                            if (IsMustExecute(pop3Box))
                            {
                                ConnectionType cType = GetConnectionType(pop3Box);
                                EmailHistorySession session;

                                if (cType != ConnectionType.Imap)
                                    session = ReceivePop3Box(pop3Box);
                                else
                                    session = ReceiveImapBox(pop3Box);

                                if (session != null)
                                {
                                    pop3Box.Web.AllowUnsafeUpdates = true;
                                    try
                                    {
                                        pop3Box["RecentActivity"] = DateTime.Now;
                                        pop3Box.Update();
                                    }
                                    finally
                                    {
                                        pop3Box.Web.AllowUnsafeUpdates = false;
                                    }
                                    sessions.Add(session);
                                }
                            }
                        } 
                    }
                }
            }
            {
                StringBuilder strerrors = new StringBuilder(1024);
                foreach (EmailHistorySession hist in sessions)
                {
                    if (hist.Errors.Count > 0)
                        strerrors.Append(PrepareTraceErrors(hist.Errors));
                }
                if (strerrors.Length > 0)
                    throw new Exception("Prirador Incoming Email Timer Errors:" + strerrors.ToString());
            }
        }
        /// <summary>
        /// Gets the type of the connection value from the settings library item.
        /// </summary>
        /// <param name="settingsItem">The settings item.</param>
        /// <returns>The connection type; POP3 if the value cannot be read.</returns>
        internal static ConnectionType GetConnectionType(SPListItem settingsItem)
        {
            try
            {
                string ctype = settingsItem["ConnectionType"].ToString();
                return (ctype == "1") ? ConnectionType.Imap : ConnectionType.Pop3;
            }
            catch (Exception)
            {
                return ConnectionType.Pop3;
            }
        }
        /// <summary>
        /// Retrieves email messages against specified "POP3 Email box" from POP3 server.
        /// </summary>
        /// <param name="pop3BoxId">The "POP3 Email Box" item identifier in the settings library.</param>
        internal static EmailHistorySession GetSessionById(int pop3BoxId)
        {
            SPList list = EmailBoxList.GetCurrentSiteBoxList();
            SPListItem pop3Box = list.GetItemById(pop3BoxId);
            return ReceivePop3Box(pop3Box);
        }
        /// <summary>
        /// Retrieves email messages from POP3 server to the specified SP document library or list.
        /// </summary>
        /// <returns>Email history.</returns>
        internal static EmailHistorySession SavePop3SettingsAndReceive(int pop3BoxId,
            string host, int port, SecureConnectionType connectionType,
            string user, string password,
            EmailProcessorType processorType, string listName, string webUrl, string localDiskPath, int attachmentMode)
        {
            SPList list = EmailBoxList.GetCurrentSiteBoxList();
            
            SPListItem pop3Box = list.GetItemById(pop3BoxId);
            pop3Box["Pop3ServerHost"] = host;
            pop3Box["Pop3ServerPort"] = port;
            pop3Box["SecureConnectionType"] = (int)connectionType;
            pop3Box["UserName"] = user;
            pop3Box["Password"] = password;
            pop3Box["ProcessorType"] = (int)processorType;
            pop3Box["ListName"] = listName;
            pop3Box["WebUrl"] = webUrl;
            pop3Box["LocalDiskPath"] = localDiskPath;
            pop3Box["AttachmentMode"] = attachmentMode;
            return ReceivePop3Box(pop3Box);
            
        }

        internal static EmailHistorySession SaveImapSettingsAndReceive(int imapBoxId,
            string host, int port, SecureConnectionType connectionType,
            string user, string password,
            EmailProcessorType processorType, string listName, string webUrl, string localDiskPath, int attachmentMode)
        {
            SPList list = EmailBoxList.GetCurrentSiteBoxList();

            SPListItem imapBox = list.GetItemById(imapBoxId);
            imapBox["Pop3ServerHost"] = host;
            imapBox["Pop3ServerPort"] = port;
            imapBox["SecureConnectionType"] = (int)connectionType;
            imapBox["UserName"] = user;
            imapBox["Password"] = password;
            imapBox["ProcessorType"] = (int)processorType;
            imapBox["ListName"] = listName;
            imapBox["WebUrl"] = webUrl;
            imapBox["LocalDiskPath"] = localDiskPath;
            imapBox["AttachmentMode"] = attachmentMode;
            return ReceiveImapBox(imapBox);

        }
        #endregion

        #endregion

        #region Private Methods

        /// <summary>
        /// Determines, does the specified email processor must be executed at current date and time.
        /// </summary>
        /// <param name="pop3Box">The Pop3 email box settings information item.</param>
        private static bool IsMustExecute(SPListItem pop3Box)
        {
            if (pop3Box == null)
                throw new ArgumentNullException("pop3Box");

            bool isActive = (bool)pop3Box["IsActive"];
            if (!isActive)
                return false;

            DateTime? dtAct = (DateTime?)pop3Box["RecentActivity"];
            if (dtAct != null)
            {
                if ((DateTime.Now - dtAct.Value).TotalMinutes < (double)pop3Box["CheckPeriod"])
                    return false;
            }

            return true;
        }
        /// <summary>
        /// Retrieves email messages against specified "POP3 Email box" from POP3 server.
        /// </summary>
        /// <param name="pop3Box">The email box setting information item, if null the exception will be thrown.</param>
        internal static EmailHistorySession ReceivePop3Box(SPListItem pop3Box)
        {
            if (pop3Box == null)
                throw new ArgumentNullException("pop3Box");

            EmailHistorySession session = new EmailHistorySession();

            try
            {
                Pop3Client client = CreatePop3Client(pop3Box);
                Pop3Stat stat = client.GetMailboxStats();
                if (stat.MessageCout > 0)
                {
                    DeliverEmails(pop3Box, client, session);
                }
                client.Close();
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.ToString(), "Prirador.SharePoint.IncomingEmail");
                session.Errors.Add(ex);
            }
            session.CloseSession();
            Trace.WriteLine(String.Format("Prirador.IncomingEmail. Received Emails: {0}. Errors: {1}.{2}", session.ReceivedEmails, session.Errors.Count, PrepareTraceErrors(session.Errors)));

            return session;
        }
        /// <summary>
        /// Retrieves email messages against specified "IMAP Email box" from IMAP server.
        /// </summary>
        /// <param name="imapBox">The email box setting information item, if null the exception will be thrown.</param>
        internal static EmailHistorySession ReceiveImapBox(SPListItem imapBox)
        {
            if (imapBox == null)
                throw new ArgumentNullException("imapBox");

            EmailHistorySession session = new EmailHistorySession();

            string mailboxes = (string)imapBox["ImapSubscriptions"];

            if (!String.IsNullOrEmpty(mailboxes))
            {
                try
                {
                    using (ImapClient client = CreateImapClient(imapBox))
                    {
                        ImapCommands cmd = new ImapCommands(client);
                        foreach (string mailbox in mailboxes.Split(';'))
                        {
                            try
                            {
                                DeliverMail(imapBox, cmd, mailbox, session);
                            }
                            catch (Exception ex)
                            {
                                Trace.WriteLine(ex.ToString(), "Prirador.SharePoint.IncomingEmail");
                                session.Errors.Add(ex);
                            }
                            
                        }
                        client.Disconnect();
                    }
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(ex.ToString(), "Prirador.SharePoint.IncomingEmail");
                    session.Errors.Add(ex);
                }
            }
            
            session.CloseSession();
            Trace.WriteLine(String.Format("Prirador.IncomingEmail. Received Emails: {0}. Errors: {1}.{2}", session.ReceivedEmails, session.Errors.Count, PrepareTraceErrors(session.Errors)));

            return session;
        }

        private static void DeliverMail(SPListItem imapBox, ImapCommands cmd, string mailbox, EmailHistorySession session)
        {
            if (imapBox == null)
                throw new ArgumentNullException("imapBox");
            if (cmd == null)
                throw new ArgumentNullException("cmd");
            if (mailbox == null)
                throw new ArgumentNullException("mailbox");

            ImapMailbox selected = cmd.SelectMailbox(mailbox);
            if (selected == null)
                throw new ImapException("Could not select '" + mailbox + "'");
            int[] unseen = cmd.SearchMail("UNSEEN");
            foreach (int i in unseen)
            {
                try
                {
                    string msgText = cmd.GetMessage(i);
                    MemoryStream ms = new MemoryStream();
                    try
                    {

                        byte[] data = Encoding.Default.GetBytes(msgText);

                        ms.Write(data, 0, data.Length);
                        ms.Position = 0;
                        Pop3Message msg = new Pop3Message(ms);
                        DeliverPop3Message(imapBox, msg);
                    }
                    finally
                    {
                        if (ms != null)
                            ms.Dispose();
                    }
                    cmd.SetMessageFlags(i, true);
                    session.ReceivedEmails++;
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(ex.ToString(), "Prirador.SharePoint.IncomingEmail");
                    session.Errors.Add(ex);
                }
            }
        }

        /// <summary>
        /// Prepares the trace errors.
        /// </summary>
        /// <param name="errors">The errors.</param>
        /// <returns>The text of all errors, one per line.</returns>
        private static string PrepareTraceErrors(List<Exception> errors)
        {
            if (errors == null)
                throw new ArgumentNullException("errors");
            StringBuilder stringBuilder = new StringBuilder();
            if (errors.Count > 0)
            {
                stringBuilder.AppendLine();
                foreach (Exception error in errors)
                {
                    
                    stringBuilder.AppendLine(error.ToString());
                }
            }
            return stringBuilder.ToString();
        }

        private static void DeliverEmails(SPListItem pop3Box, Pop3Client client, EmailHistorySession session)
        {
            Pop3UIDInfoList uidList = client.GetMessageUIDs();
            
            foreach (Pop3UIDInfo uid in uidList)
            {
                try
                {
                    Pop3Message msg = client.GetMessage(uid.ID);
                    DeliverPop3Message(pop3Box, msg);
                    client.DeleteMessage(uid.ID);
                    session.ReceivedEmails++;
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(ex.ToString(), "Prirador.SharePoint.IncomingEmail");
                    session.Errors.Add(ex);
                }
            }
        }

        /// <summary>
        /// Creates the Pop3 client.
        /// </summary>
        /// <param name="domain">The domain name of the POP3 server.</param>
        /// <param name="port">The port of the POP3 server.</param>
        /// <param name="connectionType">Type of the connection security (SSL or TLS).</param>
        /// <param name="user">The user name to login on the POP3 server.</param>
        /// <param name="password">The password to login on the POP3 server.</param>
        /// <returns>The POP3 client instance connected to the specified email box on the POP3 server.</returns>
        /// <exception cref="ArgumentNullException">
        /// <para>domain</para>
        /// <para>- or -</para>
        /// <para>user</para>
        /// <para>- or -</para>
        /// <para>password</para>
        /// </exception>
        private static Pop3Client CreatePop3Client(string domain, int port, SecureConnectionType connectionType,
            string user, string password)
        {

            if (domain == null)
                throw new ArgumentNullException("domain");
            if (user == null)
                throw new ArgumentNullException("user");
            if (password == null)
                throw new ArgumentNullException("password");
            Pop3Client pop3Client = new Pop3Client();
            if (connectionType == SecureConnectionType.Ssl)
                pop3Client.SSLConnect(domain, port);
            else
                pop3Client.Connect(domain, port);
            if (connectionType == SecureConnectionType.Tls)
                pop3Client.StartTLS(domain);
            pop3Client.SendUser(user);
            pop3Client.SendPassword(password);
            return pop3Client;
        }

        /// <summary>
        /// Creates the IMAP client.
        /// </summary>
        /// <param name="domain">The domain name of the IMAP server.</param>
        /// <param name="port">The port of the IMAP server.</param>
        /// <param name="connectionType">Type of the connection security (SSL or TLS).</param>
        /// <param name="user">The email box user name.</param>
        /// <param name="password">The email box password.</param>
        /// <returns>The IMAP client instance connected to the specified email box on the IMAP server.</returns>
        /// <exception cref="ArgumentNullException">
        /// <para>domain</para>
        /// <para>- or -</para>
        /// <para>user</para>
        /// <para>- or -</para>
        /// <para>password</para>
        /// </exception>
        private static ImapClient CreateImapClient(string domain, int port, 
            SecureConnectionType connectionType,
            string user, string password)
        {
            if (domain == null)
                throw new ArgumentNullException("domain");
            if (user == null)
                throw new ArgumentNullException("user");
            if (password == null)
                throw new ArgumentNullException("password");
            if (connectionType == SecureConnectionType.Tls)
                connectionType = SecureConnectionType.Ssl;
            ImapClient client = new ImapClient(domain, port, connectionType == SecureConnectionType.Ssl);
            client.Connect();

            ImapLogin login = new ImapLogin(client, user, password);
            login.Login();
            return client;
        }

        /// <summary>
        /// Creates the POP3 client and connect to the POP3 server.
        /// </summary>
        /// <param name="pop3Box">Email box settings item.</param>
        /// <returns>The POP3 client instance connected to the specified email box on the POP3 server.</returns>
        private static Pop3Client CreatePop3Client(SPListItem pop3Box)
        {
            string domain = pop3Box["Pop3ServerHost"].ToString();
            if (String.IsNullOrEmpty(domain))
                domain = "localhost";
            int port = int.Parse(pop3Box["Pop3ServerPort"].ToString());
            string user = pop3Box["UserName"].ToString();
            string password = pop3Box["Password"].ToString();
            SecureConnectionType connectionType = (SecureConnectionType)Enum.Parse(typeof(SecureConnectionType), pop3Box["SecureConnectionType"].ToString());
            return CreatePop3Client(domain, port, connectionType, user, password);
        }

        
        /// <summary>
        /// Creates the IMAP client and connect to the IMAP server.
        /// </summary>
        /// <param name="imapBox">The email box setting item.</param>
        /// <returns>The IMAP instance connected to the specified email box on the IMAP server.</returns>
        private static ImapClient CreateImapClient(SPListItem imapBox)
        {
            string domain = imapBox["Pop3ServerHost"].ToString();
            if (String.IsNullOrEmpty(domain))
                domain = "localhost";
            int port = int.Parse(imapBox["Pop3ServerPort"].ToString());
            string user = imapBox["UserName"].ToString();
            string password = imapBox["Password"].ToString();
            SecureConnectionType connectionType = (SecureConnectionType)Enum.Parse(typeof(SecureConnectionType), imapBox["SecureConnectionType"].ToString());
            return CreateImapClient(domain, port, connectionType, user, password);
        }

        /// <summary>
        /// Delivers the POP3 message to the SharePoint library (list) or local folder.
        /// </summary>
        /// <param name="pop3Box">Email box setting information item.</param>
        /// <param name="msg">The POP3 message instance.</param>
        /// <exception cref="ArgumentNullException">
        /// <para>pop3Box</para>
        /// <para>- or -</para>
        /// <para>msg</para>
        /// </exception>
        private static void DeliverPop3Message(SPListItem pop3Box, Pop3Message msg)
        {
            if (pop3Box == null)
                throw new ArgumentNullException("pop3Box");
            if (msg == null)
                throw new ArgumentNullException("msg");

            EmailProcessorType procType = (EmailProcessorType)Enum.Parse(typeof(EmailProcessorType), pop3Box["ProcessorType"].ToString());
            switch (procType)
            {
                case EmailProcessorType.Folder:
                    string localPath = pop3Box["LocalDiskPath"].ToString();
                    DeliverMesageToLocalFolder(msg, localPath);
                    break;
                case EmailProcessorType.List:
                    string webUrl = pop3Box["WebUrl"].ToString();
                    string listName = pop3Box["ListName"].ToString();

                    {
                        SPSecurity.RunWithElevatedPrivileges(delegate()
                        {
                            using (SPWeb web = pop3Box.Web.Site.OpenWeb(webUrl))
                            {
                                web.AllowUnsafeUpdates = true;
                                try
                                {
                                    SPList list = web.Lists[listName];
                                    AddEmailFields(list);
                                    switch (list.BaseTemplate)
                                    {
                                        case SPListTemplateType.DiscussionBoard:
                                            DeliverMesageToDiscussionList(msg, list);
                                            break;
                                        case SPListTemplateType.DocumentLibrary:
                                        case SPListTemplateType.PictureLibrary:
                                        case SPListTemplateType.XMLForm:
                                            int attachmentMode = 0;
                                            try
                                            {
                                                attachmentMode = (int)(double)pop3Box["AttachmentMode"];
                                            }
                                            catch (Exception) { }
                                            DeliverMesageToDocumentLibrary(msg, list, attachmentMode);
                                            break;
                                        default:
                                            DeliverMesageToList(msg, list);
                                            break;
                                    }
                                }
                                finally
                                {
                                    web.AllowUnsafeUpdates = false;
                                }
                            }
                        });
                    }
                    break;
                default:
                    break;
            }
        }
        /// <summary>
        /// Delivers the message to the SharePoint list as a discussion board entry.
        /// </summary>
        /// <param name="msg">The POP3 message instance.</param>
        /// <param name="list">SharePoint list (the type must be the "Discussion Board List" <see cref="Microsoft.SharePoint.SPListTemplateType"/>).</param>
        /// <exception cref="ArgumentNullException">
        /// <para>msg</para>
        /// <para>- or -</para>
        /// <para>list</para>
        /// </exception>
        private static void DeliverMesageToDiscussionList(Pop3Message msg, SPList list)
        {
            if (msg == null)
                throw new ArgumentNullException("msg");
            if (list == null)
                throw new ArgumentNullException("list");

            SPListItem listItem = null;
            string title = msg.Subject;

            string from = MailHelper.ExtractEmailAddresses(msg.Headers["From"]);
            string sender = MailHelper.ExtractEmailAddresses(msg.Headers["Sender"]);
            string to = MailHelper.ExtractEmailAddresses(msg.Headers["To"]);
            string cc = MailHelper.ExtractEmailAddresses(msg.Headers["Cc"]);
            string body = MailHelper.GetMessageBody(msg);

            listItem = SPUtility.CreateNewDiscussion(list.Items, title);
            listItem[SPBuiltInFieldId.Body] = body;
            listItem[SPBuiltInFieldId.EmailSender] = sender;
            listItem[SPBuiltInFieldId.EmailTo] = to;
            listItem[SPBuiltInFieldId.EmailCc] = cc;
            listItem[SPBuiltInFieldId.EmailFrom] = from;
            listItem[SPBuiltInFieldId.EmailSubject] = title;
            listItem[EmailStorageHelper.EmailHtmlBody] = body;
            listItem.Attachments.Add("Original Email.eml", MailHelper.GetMessageBytes(msg));
            PutEmailMessageAsAttachments(msg.MimeEntries, listItem);
            listItem.Update();
            PrepareWorkflows(listItem);
        }
        /// <summary>
        /// Delivers the message to the SharePoint list as new item.
        /// </summary>
        /// <param name="msg">The POP3 message instance.</param>
        /// <param name="list">SharePoint list (the type must be the "Custom list" <see cref="Microsoft.SharePoint.SPListTemplateType"/>).</param>
        /// <exception cref="ArgumentNullException">
        /// <para>msg</para>
        /// <para>- or -</para>
        /// <para>list</para>
        /// </exception>
        private static void DeliverMesageToList(Pop3Message msg, SPList list)
        {
            if (msg == null)
                throw new ArgumentNullException("msg");
            if (list == null)
                throw new ArgumentNullException("list");

            SPListItem listItem = null;
            string title = msg.Subject;

            string from = MailHelper.ExtractEmailAddresses(msg.Headers["From"]);
            string sender = MailHelper.ExtractEmailAddresses(msg.Headers["Sender"]);
            string to = MailHelper.ExtractEmailAddresses(msg.Headers["To"]);
            string cc = MailHelper.ExtractEmailAddresses(msg.Headers["Cc"]);
            string body = MailHelper.GetMessageBody(msg);

            listItem = list.Items.Add();
            listItem[SPBuiltInFieldId.Title] = title;
            listItem[SPBuiltInFieldId.EmailSender] = sender;
            listItem[SPBuiltInFieldId.EmailTo] = to;
            listItem[SPBuiltInFieldId.EmailCc] = cc;
            listItem[SPBuiltInFieldId.EmailFrom] = from;
            listItem[SPBuiltInFieldId.EmailSubject] = title;
            listItem[EmailStorageHelper.EmailHtmlBody] = body;
            listItem.Attachments.Add("Original Email.eml", MailHelper.GetMessageBytes(msg));
            PutEmailMessageAsAttachments(msg.MimeEntries, listItem);
            listItem.Update();
            PrepareWorkflows(listItem);
        }
        /// <summary>
        /// Delivers the message to the SharePoint document library.
        /// </summary>
        /// <param name="msg">The POP3 message instance.</param>
        /// <param name="list">SharePoint document library (the type must be the "Document Library" <see cref="Microsoft.SharePoint.SPListTemplateType"/>).</param>
        /// <param name="attachmentMode">The attachment option: 0 - Save Original, 1 - Save As Separate Document, 2 - Organize By Subject, 3 - Organize By Sender, 4 - Organize By Email.</param>
        /// <exception cref="ArgumentNullException">
        /// <para>msg</para>
        /// <para>- or -</para>
        /// <para>list</para>
        /// </exception>
        private static void DeliverMesageToDocumentLibrary(Pop3Message msg, SPList list, int attachmentMode)
        {
            if (msg == null)
                throw new ArgumentNullException("msg");
            if (list == null)
                throw new ArgumentNullException("list");

            string fileName = GetDocumentLibraryFileName(list.RootFolder, msg.Subject, ".eml");
            DeliverMessageToDocumentLibrary(fileName, MailHelper.GetMessageBytes(msg), list.RootFolder, msg, attachmentMode);
        }

        /// <summary>
        /// Adds a file with email content to document library.
        /// </summary>
        /// <param name="fileName">Name of the file.</param>
        /// <param name="emailBody">Email file content.</param>
        /// <param name="folder">Parent folder of document library.</param>
        /// <param name="message">Message to be sent.</param>
        /// <param name="mode">Email attachments saving option.</param>
        private static void DeliverMessageToDocumentLibrary(string fileName, byte[] emailBody, SPFolder folder, Pop3Message message, int mode)
        {
            SPFile file = folder.Files.Add(HttpUtility.UrlPathEncode(fileName), emailBody);
            // update metadata fields (for document library metadata are loaded after file creation)
            UpdateMetadataFields(message, file);
            file.Item.Update();
            
            CheckIn(file);
            
            PrepareWorkflows(file.Item);

            switch (mode)
            {
                case 1:
                    PutEmailMessageAsFiles(message.MimeEntries, folder, message);
                    break;
                case 2:
                    PutEmailMessageToSubjectFolder(message.MimeEntries, folder, message);
                    break;
                case 3:
                    PutEmailMessageToSenderFolder(message.MimeEntries, folder, message);
                    break;
                case 4:
                    PutEmailMessageToLinkedFilesFolder(Path.GetFileNameWithoutExtension(fileName), message.MimeEntries, folder, message);
                    break;
                default:
                    break;
            }
        }
        /// <summary>
        /// Puts all email messages attachments to sub folder in parent folder. Sub folder name equals the email file name.
        /// </summary>
        /// <param name="folderName">Name of the sub folder.</param>
        /// <param name="mimeEntries">Message attachments.</param>
        /// <param name="parentFolder">Parent folder.</param>
        /// <param name="msg">Email message.</param>
        private static void PutEmailMessageToLinkedFilesFolder(string folderName, MimeEntryCollection mimeEntries, SPFolder parentFolder, Pop3Message msg)
        {
            if (mimeEntries == null)
                throw new ArgumentNullException("mimeEntries");
            if (parentFolder == null)
                throw new ArgumentNullException("parentFolder");
            if (msg == null)
                throw new ArgumentNullException("msg");

            SPFolder emailFolder = CreateSubFolder(parentFolder, folderName);
            PutEmailMessageAsFiles(mimeEntries, emailFolder, msg);
        }
        /// <summary>
        /// Updates SharePoint document library file metadata fields.
        /// </summary>
        /// <param name="message">POP3 Email message.</param>
        /// <param name="file">SharePoint document.</param>
        private static void UpdateMetadataFields(Pop3Message message, SPFile file)
        {
            string subject = message.Subject;

            string from = MailHelper.ExtractEmailAddresses(message.Headers["From"]);
            string sender = MailHelper.ExtractEmailAddresses(message.Headers["Sender"]);
            string to = MailHelper.ExtractEmailAddresses(message.Headers["To"]);
            string cc = MailHelper.ExtractEmailAddresses(message.Headers["Cc"]);
            string body = MailHelper.GetMessageBody(message);

            file.Item[SPBuiltInFieldId.EmailSender] = sender;
            file.Item[SPBuiltInFieldId.EmailTo] = to;
            file.Item[SPBuiltInFieldId.EmailCc] = cc;
            file.Item[SPBuiltInFieldId.EmailFrom] = from;
            file.Item[SPBuiltInFieldId.EmailSubject] = subject;
            file.Item[EmailStorageHelper.EmailHtmlBody] = body;
        }
        /// <summary>
        /// Puts email message attachments as files in the sender named folder.
        /// </summary>
        /// <param name="mimeEntries">Message attachments.</param>
        /// <param name="parentFolder">The parent folder.</param>
        /// <param name="msg">The email message.</param>
        private static void PutEmailMessageToSenderFolder(MimeEntryCollection mimeEntries, SPFolder parentFolder, Pop3Message msg)
        {
            if (mimeEntries == null)
                throw new ArgumentNullException("mimeEntries");
            if (parentFolder == null)
                throw new ArgumentNullException("parentFolder");
            if (msg == null)
                throw new ArgumentNullException("msg");
            string folderName = msg.Headers["Sender"];
            if (String.IsNullOrEmpty(folderName))
                folderName = msg.Headers["From"];
            string folderNameSh = FileSysSafeFormat(folderName, 120);
            SPFolder emailFolder = CreateSubFolder(parentFolder, folderNameSh);
            PutEmailMessageAsFiles(mimeEntries, emailFolder, msg);
        }
        /// <summary>
        /// Creates the sub-folder.
        /// </summary>
        /// <param name="parentFolder">Parent folder.</param>
        /// <param name="folderName">Name of the folder.</param>
        /// <returns>The created sub-folder, or the parent folder if no name is given.</returns>
        private static SPFolder CreateSubFolder(SPFolder parentFolder, string folderName)
        {
            SPFolder emailFolder = parentFolder;
            if (!String.IsNullOrEmpty(folderName))
            {
                try
                {
                    emailFolder = parentFolder.SubFolders.Add(folderName);
                }
                catch (Exception)
                {
                    folderName += "0";
                    emailFolder = parentFolder.SubFolders.Add(folderName);
                }
            }
            return emailFolder;
        }
        /// <summary>
        /// Puts email message attachments as files in the message subject named folder.
        /// </summary>
        /// <param name="mimeEntries">Message attachments.</param>
        /// <param name="parentFolder">The parent folder.</param>
        /// <param name="msg">The email message.</param>
        private static void PutEmailMessageToSubjectFolder(MimeEntryCollection mimeEntries, SPFolder parentFolder, Pop3Message msg)
        {
            if (mimeEntries == null)
                throw new ArgumentNullException("mimeEntries");
            if (parentFolder == null)
                throw new ArgumentNullException("parentFolder");
            if (msg == null)
                throw new ArgumentNullException("msg");
            string folderName = msg.Subject;
            string folderNameSh = FileSysSafeFormat(folderName, 120);
            SPFolder emailFolder = CreateSubFolder(parentFolder, folderNameSh);
            PutEmailMessageAsFiles(mimeEntries, emailFolder, msg);
        }
        /// <summary>
        /// Puts email message attachments as separate document library files.
        /// </summary>
        /// <param name="mimeEntries">Message attachments.</param>
        /// <param name="parentFolder">The parent folder.</param>
        /// <param name="msg">The email message.</param>
        private static void PutEmailMessageAsFiles(MimeEntryCollection mimeEntries, SPFolder parentFolder, Pop3Message msg)
        {
            if (mimeEntries == null)
                throw new ArgumentNullException("mimeEntries");
            if (parentFolder == null)
                throw new ArgumentNullException("parentFolder");
            if (msg == null)
                throw new ArgumentNullException("msg");
            string fileName;
            foreach (MimeEntry entry in mimeEntries)
            {
                if (entry.ContentDisposition == Disposition.Attachment ||
                    entry.ContentDisposition == Disposition.Inline ||
                    entry.ContentType == "message/rfc822" ||
                    entry.ContentType == "application/ms-tnef" ||
                    entry.ContentType.StartsWith("image/", StringComparison.InvariantCultureIgnoreCase)
                    )
                {//put message attachment
                    fileName = GetMimeEntryFileName(entry, 120);
                    fileName = GetDocumentLibraryFileName(parentFolder, Path.GetFileNameWithoutExtension(fileName), Path.GetExtension(fileName));
                    //check does the attachment have TNEF encoding
                    if (entry.ContentType == "application/ms-tnef")
                    {
                        AttachmentParser tnef = new AttachmentParser(entry.Body);
                        if (tnef.Parse())
                        {
                            foreach (AttachmentInfo attachInfo in tnef.Attachments)
                            {
                                DeliverMessageToDocumentLibrary(GetDocumentLibraryFileName(parentFolder, Path.GetFileNameWithoutExtension(attachInfo.FileName), Path.GetExtension(attachInfo.FileName)), tnef.GetAttachmentBytes(attachInfo), parentFolder, msg, 0);
                            }
                        }
                        else
                        {
                            DeliverMessageToDocumentLibrary(fileName, entry.Body, parentFolder, msg, 0);
                        }
                    }
                    else
                        DeliverMessageToDocumentLibrary(fileName, entry.Body, parentFolder, msg, 0);
                }
                //scan for the sub-level attachments
                if (entry.MimeEntries.Count > 0)
                    PutEmailMessageAsFiles(entry.MimeEntries, parentFolder, msg);
            }
        }

        /// <summary>
        /// Checks the document library file into library.
        /// </summary>
        /// <param name="file">The document library file.</param>
        /// <returns><c>true</c> if file was checked in into library; otherwise <c>false</c>.</returns>
        private static bool CheckIn(SPFile file)
        {
            if (file == null)
                throw new ArgumentNullException("file");
            bool isCheckedIn = false;
            SPUser checkedOutBy = file.CheckedOutBy;
            if (checkedOutBy != null)
            {
                SPList list = file.ParentFolder.ParentWeb.Lists[file.ParentFolder.ParentListId];
                if (list.ForceCheckout)
                {
                    file.CheckIn("File created from email by Prirador Incoming Email http://www.vendor.example");
                    isCheckedIn = true;
                }
            }
            return isCheckedIn;
        }
        /// <summary>
        /// Gets the name of document library file.
        /// </summary>
        /// <param name="parentFolder">The SharePoint document library folder.</param>
        /// <param name="fileName">The original file name.</param>
        /// <param name="extension">The extension of file.</param>
        /// <returns>Unique name of the file in document library folder.</returns>
        private static string GetDocumentLibraryFileName(SPFolder parentFolder, string fileName, string extension)
        {
            string documentName = null;

            string fileNameSh = FileSysSafeFormat(fileName, 120);
            if (String.IsNullOrEmpty(fileNameSh))
            {
                fileNameSh = String.Format("Email_{0:s}", DateTime.Now);
                fileNameSh = FileSysSafeFormat(fileNameSh, 120);
            }
            string suffix = String.Empty;
            try
            {
                while (true)
                {
                    documentName = String.Format("{0}{1}{2}", fileNameSh, suffix, extension);
                    SPFile file = parentFolder.Files[documentName];
                    if (file == null)
                        break;
                    suffix = "_" + DateTime.Now.Ticks.ToString("X");
                }
            }
            catch (ArgumentException)
            {
            }
            return documentName;
        }
        /// <summary>
        /// Makes the name safe for the file system and SharePoint URLs.
        /// </summary>
        /// <param name="name">The original name.</param>
        /// <param name="length">The maximum length of the name; not limited if not positive.</param>
        /// <returns>The safe name.</returns>
        private static string FileSysSafeFormat(string name, int length)
        {
            if (String.IsNullOrEmpty(name))
                return String.Empty;
            name = name.Trim();
            name = name.TrimEnd('.');
            if (!String.IsNullOrEmpty(name))
            {
                name = name.Replace('<', '(');
                name = name.Replace('>', ')');
                char[] forbiddenChars = { '\\', '/', ':', '*', '?', '"', '<', '>', '|', '#', '{', '}', '%', '~', '&' };
                int index;
                while ((index = name.IndexOfAny(forbiddenChars)) != -1)
                    name = name.Remove(index, 1);
                while ((index = name.IndexOfAny(Path.GetInvalidFileNameChars())) != -1)
                    name = name.Remove(index, 1);
                while ((index = name.IndexOf("..")) != -1)
                    name = name.Remove(index, 1);
                if (length > 0 && name.Length > length)
                    name = name.Substring(0, length);
            }
            return name;
        }
        /// <summary>
        /// Gets the MIME entry file name.
        /// </summary>
        /// <param name="mimeEntry">The MIME entry.</param>
        /// <returns>The file name of MIME entry.</returns>
        private static string GetMimeEntryFileName(MimeEntry mimeEntry, int length)
        {
            string fileName = mimeEntry.FileName;
            if (fileName == null)
            {
                if (mimeEntry.ContentType != null)
                {
                    if (mimeEntry.ContentType == "message/rfc822")// Eml attachment
                        fileName = "Attached.eml";
                    else 
                    {
                        Hashtable parameters = new Hashtable();
                        Regex re = new Regex(@"(?<type>[^;]+)(;(\s)*(?<parameter>((?<attribute>[^=]+)=(?<value>((""[^""]*"")?[^;]*)))))*");
                        Match m = re.Match(mimeEntry.Headers["Content-Type"]);
                        string filetype = m.Groups["type"].Value;
                        int capCount1 = m.Groups["parameter"].Captures.Count;
                        for (int i = 0; i < capCount1; i++)
                        {
                            parameters[m.Groups["attribute"].Captures[i].Value.ToLower()] = m.Groups["value"].Captures[i].Value.Replace("\"", "");
                        }
                        fileName = (string)parameters["name"];
                        if (fileName == null)
                            fileName = "Attached.dat";
                    }
                }
                if (fileName == null)
                    fileName = "Unknown.dat";
            }
            fileName = FileSysSafeFormat(fileName, -1);
            return fileName;
        }
        /// <summary>
        /// Puts all email messages attachments to SharePoint list item as attachments.
        /// </summary>
        /// <param name="mimeEntries">Message attachments.</param>
        /// <param name="listItem">The SharePoint list item.</param>
        private static void PutEmailMessageAsAttachments(MimeEntryCollection mimeEntries, SPListItem listItem)
        {
            if (mimeEntries == null)
                throw new ArgumentNullException("mimeEntries");
            if (listItem == null)
                throw new ArgumentNullException("listItem");

            Dictionary<string, int> usedFileNames = new Dictionary<string, int>();
            string attachmentName;
            int count;
            foreach (MimeEntry entry in mimeEntries)
            {
                if (entry.ContentDisposition == Disposition.Attachment ||
                    entry.ContentDisposition == Disposition.Inline || 
                    entry.ContentType == "message/rfc822" ||
                    entry.ContentType == "application/ms-tnef" ||
                    entry.ContentType.StartsWith("image/", StringComparison.InvariantCultureIgnoreCase)
                    )
                {//put message attachment
                    attachmentName = GetMimeEntryFileName(entry, -1);
                    if (usedFileNames.TryGetValue(attachmentName, out count))
                    {
                        usedFileNames[attachmentName] = ++count;
                        attachmentName = GetEntryFileName(attachmentName, count);
                        usedFileNames[attachmentName] = 0;
                    }
                    else
                        usedFileNames[attachmentName] = 0;

                    //check does the attachment have TNEF encoding
                    if (entry.ContentType == "application/ms-tnef")
                    {
                        AttachmentParser tnef = new AttachmentParser(entry.Body);
                        if (tnef.Parse())
                        {
                            foreach (AttachmentInfo attachInfo in tnef.Attachments)
                            {
                                listItem.Attachments.Add(attachInfo.FileName, tnef.GetAttachmentBytes(attachInfo));
                            }
                        }
                        else
                        {
                            listItem.Attachments.Add(attachmentName, entry.Body);
                        }
                    }
                    else
                        listItem.Attachments.Add(attachmentName, entry.Body);
                }

                if (entry.MimeEntries.Count > 0)
                    PutEmailMessageAsAttachments(entry.MimeEntries, listItem);
            }
        }

        private static string GetEntryFileName(string fileName, int counter)
        {
            return String.Format("{0}_{1}{2}", Path.GetFileNameWithoutExtension(fileName), counter, Path.GetExtension(fileName));
        }
        /// <summary>
        /// Starts the workflows associated with SharePoint list item.
        /// </summary>
        /// <param name="listItem">The SharePoint list item.</param>
        /// <exception cref="ArgumentNullException">
        /// <para>listItem</para>
        /// </exception>
        private static void PrepareWorkflows(SPListItem listItem)
        {
            if (listItem == null)
                throw new ArgumentNullException("listItem");
            SPWorkflowManager manager = listItem.Web.Site.WorkflowManager;
            if (manager.GetItemWorkflows(listItem).Count == 0)
            {
                SPWorkflowAssociationCollection wfacCol = listItem.ParentList.WorkflowAssociations;
                foreach (SPWorkflowAssociation wfas in wfacCol)
                {
                    if (wfas.AutoStartCreate)
                    {
                        try
                        {
                            manager.StartWorkflow(listItem, wfas, wfas.AssociationData, true);
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Saves the email data to a file in the local folder.
        /// </summary>
        /// <param name="msg">The POP3 email message instance.</param>
        /// <param name="localPath">The local folder path.</param>
        private static void DeliverMesageToLocalFolder(Pop3Message msg, string localPath)
        {
            if (msg == null)
                throw new ArgumentNullException("msg");

            DateTime created = DateTime.Now;

            string fileName = Path.Combine(localPath, string.Format("{0:yyyy-MM-dd}-{1:X}.eml", created, created.Ticks));
            using (FileStream fs = File.Create(fileName))
            {
                byte[] data = new byte[KB64];
                msg.InputStream.Position = 0;
                int count = 0;
                while ((count = msg.InputStream.Read(data, 0, KB64)) != 0)
                {
                    fs.Write(data, 0, count);
                }
                fs.Flush();
                fs.Close();
            }
        }
        /// <summary>
        /// Updates the fields collection in the SharePoint list, if the field is missing.
        /// </summary>
        /// <param name="webUrl">The web site URL.</param>
        /// <param name="listName">The SharePoint list name.</param>
        internal static void EnsureEmailFieldsInList(string webUrl, string listName)
        {
            if (webUrl == null)
                throw new ArgumentNullException("webUrl");
            if (listName == null)
                throw new ArgumentNullException("listName");
            using (SPWeb web = SPContext.Current.Web.Site.OpenWeb(webUrl))
            {
                web.AllowUnsafeUpdates = true;
                try
                {
                    SPList list = web.Lists[listName];
                    AddEmailFields(list);
                }
                finally
                {
                    web.AllowUnsafeUpdates = false;
                }
            }
        }
        /// <summary>
        /// Updates the fields collection in the SharePoint list, if the field is missing.
        /// </summary>
        /// <param name="list">The SharePoint list.</param>
        internal static void AddEmailFields(SPList list)
        {
            SPFieldCollection listFields = list.Fields;
            Guid[] fieldsIds = 
            {
                SPBuiltInFieldId.EmailSender, 
                SPBuiltInFieldId.EmailTo, 
                SPBuiltInFieldId.EmailCc, 
                SPBuiltInFieldId.EmailFrom, 
                SPBuiltInFieldId.EmailSubject,
                EmailStorageHelper.EmailHtmlBody
            };
            foreach (Guid fieldId in fieldsIds)
            {
                AddFieldToListIfNotExists(listFields, fieldId);
            }
        }
        /// <summary>
        /// Adds field to list, if the field is missing.
        /// </summary>
        /// <param name="fields">The field collection of a SharePoint list.</param>
        /// <param name="fieldId">The field identifier.</param>
        /// <exception cref="ArgumentNullException">fields</exception>
        private static void AddFieldToListIfNotExists(SPFieldCollection fields, Guid fieldId)
        {
            if (fields == null)
                throw new ArgumentNullException("fields");
            try
            {
                SPField field = fields[fieldId];
            }
            catch (ArgumentException)
            {
                fields.Add(fields.Web.AvailableFields[fieldId]);
            }
        }
        /// <summary>
        /// Adds field to list, if the field is missing.
        /// </summary>
        /// <param name="fields">The field collection of a SharePoint list.</param>
        /// <param name="field">The field instance to add.</param>
        /// <exception cref="ArgumentNullException">
        /// <para>fields</para>
        /// <para>- or -</para>
        /// <para>field</para>
        /// </exception>
        private static void AddFieldToListIfNotExists(SPFieldCollection fields, SPField field)
        {
            if (fields == null)
                throw new ArgumentNullException("fields");
            if (field == null)
                throw new ArgumentNullException("field");
            try
            {
                SPField field2 = fields[field.Title];
            }
            catch (ArgumentException)
            {
                fields.Add(field);
            }
        }

        #endregion
    }
}
