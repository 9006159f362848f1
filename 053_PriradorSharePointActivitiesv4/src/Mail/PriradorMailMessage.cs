/*
 * Builds an HTML mail message for SharePoint workflow activities. Recipients given as logins or
 * email addresses are resolved through a web opened from the site. Attachments come from local
 * files, web URLs, list item attachments, or base64 values inside InfoPath form XML. The web
 * opened by the constructor is used for recipient lookups and list access, and it is released only
 * when the message is disposed. Attachments that come from files or URLs and cannot be built are
 * traced and skipped, while failed InfoPath lookups and validation errors surface as exceptions.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Xml;
using Microsoft.SharePoint;
using Prirador.SharePoint.Activities.v4.Helper;
using Prirador.SharePoint.Activities.v4.InfoPath;
using Prirador.SharePoint.Activities.v4.ServiceModel;
using Attachment = System.Net.Mail.Attachment;

namespace Prirador.SharePoint.Activities.v4.Mail
{
    internal class PriradorMailMessage : MailMessage
    {
        #region Constructors
        /// <summary>
        /// Opened by the constructor and owned by this message; Dispose closes it, so callers must
        /// dispose the message rather than this web.
        /// </summary>
        private SPWeb web;

        internal PriradorMailMessage(SPSite site) : base()
        {
            // The web is opened here and passed to Validation.CheckAuthorization before any
            // recipient or attachment call can use it.
            this.web = site.OpenWeb();
            Validation.CheckAuthorization(this.web);
            this.IsBodyHtml = true;
        }
        #endregion

        #region Internal Methods
        /// <summary>
        /// A null collection leaves To unchanged. Each call adds to the existing recipients, so
        /// repeated calls accumulate addresses, and logins that resolve to no email are silently
        /// dropped.
        /// </summary>
        internal void SetTo(Collection<string> to)
        {
            if (to != null)
            {
                Collection<string> loginCollectionToEmailCollection = this.LoginCollectionToEmailCollection(to);
                foreach (var userLogin in loginCollectionToEmailCollection)
                {
                    // MailAddress parses the resolved string here, so an email value stored on a
                    // user that is not a valid address makes this call throw.
                    this.To.Add(new MailAddress(userLogin));
                }
            }
        }

        internal void SetCC(Collection<string> cc)
        {
            if (cc != null)
            {
                Collection<string> loginCollectionToEmailCollection = this.LoginCollectionToEmailCollection(cc);
                foreach (string userLogin in loginCollectionToEmailCollection)
                {
                    this.CC.Add(new MailAddress(userLogin));
                }
            }
        }

        /// <summary>
        /// A null or empty value keeps whatever From address the message already has.
        /// </summary>
        internal void SetFrom(string from)
        {
            if (!string.IsNullOrEmpty(from))
            {
                this.From = new MailAddress(from);
            }
        }

        /// <summary>
        /// Despite the name, resolved addresses go to Bcc, with the same null handling as SetTo.
        /// </summary>
        internal void SetBBC(Collection<string> bbc)
        {
            if (bbc != null)
            {
                Collection<string> loginCollectionToEmailCollection = this.LoginCollectionToEmailCollection(bbc);
                foreach (string userLogin in loginCollectionToEmailCollection)
                {
                    this.Bcc.Add(new MailAddress(userLogin));
                }
            }
        }

        internal void SetAttachments(string attachemtns)
        {
            if (!string.IsNullOrEmpty(attachemtns))
            {
                var attachments = attachemtns.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                if (attachments.Length > 0)
                {
                    for (int i = 0; i < attachments.Length; i++)
                    {
                        var path = attachments[i];
                        // SetAttachment traces failures instead of throwing, so one unresolvable
                        // path does not stop the remaining ones.
                        this.SetAttachment(path);
                    }
                }
            }
        }

        internal void SetAttachments(string targetList, int itemID)
        {
            Validation.NotNullOrEmpty(targetList, "TargetList");
            Validation.NotLessZero(itemID, "ItemID");
            // The list is looked up on the web owned by this message, not on a site derived from
            // the item.
            var listRepository = new ListDataRepository(this.web, targetList);
            SPAttachmentCollection attachments = listRepository.GetItemAttachments(itemID);
            if (attachments != null)
            {
                string urlPreffix = attachments.UrlPrefix;
                string filePath;
                foreach (string fileURL in attachments)
                {
                    // The prefix is the folder URL of the item's attachments, so joining it with
                    // each file name gives a full URL that CreateAttachmentByURL can download or
                    // read.
                    filePath = urlPreffix + fileURL;
                    this.SetAttachment(filePath);
                }
            }
        }

        /// <summary>
        /// Used when the list item itself is an InfoPath form: the item's file holds the form XML
        /// to search.
        /// </summary>
        internal void SetInfoPathAttachments(string targetList, int itemID, IEnumerable<string> fields)
        {
            Validation.NotLessZero(itemID, "ItemID");
            Validation.NotNullOrEmpty(targetList, "TargetList");
            Validation.NotNull(fields, "InfoPathFields");
            var listRepository = new ListDataRepository(this.web, targetList);
            SPFile infoPath = listRepository.GetItem(itemID).File;
            this.SetInfoPathAttachments(infoPath, fields);
        }

        internal void SetInfoPathAttachments(string formURL, IEnumerable<string> fields)
        {
            Validation.NotNullOrEmpty(formURL, "formURL");
            Validation.NotNull(fields, "InfoPathFields");
            Uri targetLibUri = null;
            // Only absolute URLs are accepted; a relative or malformed value throws instead of
            // being resolved against this message's web.
            var isCorrectUri = Uri.TryCreate(formURL, UriKind.Absolute, out targetLibUri);
            if (isCorrectUri)
            {
                // A separate site and web are opened for the form's own location and disposed
                // right after reading, which works because decoded attachments are copied into
                // memory.
                using (SPSite site = SPServiceHelper.CreateSite(targetLibUri.AbsoluteUri))
                {
                    using (SPWeb web = site.OpenWeb())
                    {
                        SPFile infoPath = web.GetFile(targetLibUri.AbsoluteUri);
                        this.SetInfoPathAttachments(infoPath, fields);
                    }
                }
            }
            else
            {
                throw new Exception(string.Format("Cannot find InfoPath form by {0} URL", formURL));
            }
        }

        internal void SetInfoPathAttachments(SPFile infoPath, IEnumerable<string> fields)
        {
            Validation.NotNull(infoPath, "InfoPathForm");
            Validation.NotNull(fields, "InfoPathFields");
            Validation.FileExists(infoPath);
            // The whole form is loaded into memory, and the file stream is closed before any XPath
            // query runs.
            XmlDocument doc = new XmlDocument();
            using (Stream xmlStream = infoPath.OpenBinaryStream())
            {
                doc.Load(xmlStream);
            }

            XmlNodeList attachments;
            var xmlNamespaceManager = new XmlNamespaceManager(doc.NameTable);
            // The "my" prefix is bound to the root element's namespace, so field paths such as
            // "/my:myFields/my:file" match InfoPath's default schema.
            xmlNamespaceManager.AddNamespace("my", doc.DocumentElement.NamespaceURI);
            foreach (string xpath in fields)
            {
                attachments = doc.SelectNodes(xpath, xmlNamespaceManager);
                if (attachments != null)
                {
                    foreach (XmlNode node in attachments)
                    {
                        // Every matched node's inner text is treated as one encoded InfoPath
                        // attachment; a matched node with empty text fails validation and throws.
                        this.SetInfoPathAttachment(node.InnerText);
                    }
                }
                else
                {
                    throw new Exception(string.Format("Cannot find InfoPath field by {0} Xpath", xpath));
                }
            }
        }
        #endregion        

        #region Private Methods
        /// <summary>
        /// InfoPathAttachmentDecoder supplies the decoded bytes and the original file name, and the
        /// file name's extension decides the content type.
        /// </summary>
        private void SetInfoPathAttachment(string base64EncodedString)
        {
            Validation.NotNullOrEmpty(base64EncodedString, "base64EncodedString");
            InfoPathAttachmentDecoder decoder = new InfoPathAttachmentDecoder(base64EncodedString);
            var attachmentStream = new MemoryStream(decoder.DecodedAttachment);
            Attachment attachment = new Attachment(attachmentStream, decoder.Filename, ContentType.ResolveByPath(decoder.Filename));
            this.Attachments.Add(attachment);
        }

        /// <summary>
        /// Unlike the InfoPath path, a file that cannot be resolved only writes a trace, and the
        /// message is sent without it.
        /// </summary>
        internal void SetAttachment(string fileURL)
        {
            Validation.NotNullOrEmpty(fileURL, "Attachment URL");
            Attachment file = this.CreateAttachmentByURL(fileURL);
            if (file != null)
            {
                this.Attachments.Add(file);
            }
            else
            {
                TraceProvider.WriteTrace(string.Format("Cannot resolve the attachment file by {0}", fileURL));
            }
        }
        
        /// <summary>
        /// Creates the attachment by a local file path inside the farm's files folder or an absolute http or https URL.
        /// If the URL cannot be downloaded, the file is read from the SharePoint site.
        /// If cannot create the attachment, return null
        /// </summary>
        /// <param name="attachmentURL">The attachment URL.</param>
        private Attachment CreateAttachmentByURL(string attachmentURL)
        {
            Validation.NotNullOrEmpty(attachmentURL, "Attachment URL");
            Attachment file = null;
            try
            {
                // A local path is used only when the file exists and Validation.IsInFilesFolder
                // accepts it; any other value is tried as a URL.
                if (File.Exists(attachmentURL) && Validation.IsInFilesFolder(attachmentURL))
                {
                    file = new Attachment(attachmentURL, ContentType.ResolveByPath(attachmentURL));
                }
                else
                {
                    Uri targetLibUri = null;
                    var isCorrectUri = Uri.TryCreate(attachmentURL, UriKind.Absolute, out targetLibUri);
                    // Values that are neither accepted local files nor absolute web URLs leave
                    // file null, and the caller traces them.
                    if (isCorrectUri && Validation.IsWebURL(targetLibUri))
                    {
                        bool useBackUpMethod = false;
                        try
                        {
                            WebRequest webRequest = WebRequest.Create(targetLibUri.AbsoluteUri);
                            // Default network credentials are attached only for URLs that
                            // Validation.IsFarmURL accepts; other hosts are requested without
                            // them.
                            if (Validation.IsFarmURL(targetLibUri))
                            {
                                webRequest.Credentials = CredentialCache.DefaultNetworkCredentials;
                            }
                            WebResponse downloadResponse = webRequest.GetResponse();
                            // GetFileName on the response supplies the name used both as the
                            // attachment name and to pick its content type.
                            string fileName = downloadResponse.GetFileName();
                            file = new Attachment(downloadResponse.GetResponseStream(), fileName, ContentType.ResolveByPath(fileName));
                        }
                        catch (Exception e)
                        { /*
                         * If WebRequest doesn't working!
                         * For example system account doesn't have access to file (RESTRICTED READ) permissions
                         */
                            TraceProvider.WriteTrace(e.ToString());
                            useBackUpMethod = true;
                        }

                        // The fallback reads the file through the SharePoint object model, which
                        // can succeed when the HTTP request was refused.
                        if (useBackUpMethod)
                        {
                            using (SPSite site = SPServiceHelper.CreateSite(targetLibUri.AbsoluteUri))
                            {
                                using (SPWeb web = site.OpenWeb())
                                {
                                    SPFile uploadedFile = web.GetFile(targetLibUri.AbsoluteUri);
                                    if (uploadedFile.Exists)
                                    {
                                        // The bytes are copied into memory so the attachment stays
                                        // readable after the site and web below are disposed.
                                        var content = uploadedFile.OpenBinary();
                                        var attachmentStream = new MemoryStream(content);
                                        file = new Attachment(attachmentStream, uploadedFile.Name, ContentType.ResolveByPath(uploadedFile.Name));
                                    }
                                    else
                                    {
                                        TraceProvider.WriteTrace(string.Format("{0} File is not found", targetLibUri.AbsoluteUri));
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                TraceProvider.WriteTrace(e.ToString());
            }

            // Returns null when no route applied, the SharePoint file was missing, or any step
            // threw; every such case has already been traced.
            return file;
        }

        private Collection<string> LoginCollectionToEmailCollection(Collection<string> logins)
        {
            Collection<string> mails = new Collection<string>();
            // The lookup runs inside RunUnsafeUpdates because EnsureUser can add an unknown login
            // to the web, which is a write.
            this.web.RunUnsafeUpdates(() =>
            {
                if (logins.Count > 0)
                {
                    string mail;
                    SPUser user;
                    foreach (string login in logins)
                    {
                        if (!string.IsNullOrEmpty(login))
                        {
                            mail = string.Empty;
                            if (Validation.IsEmail(login))
                            {
                                mail = login;
                            }
                            else
                            {
                                user = this.web.EnsureUser(login);
                                mail = user.Email;
                            }
                            if (!string.IsNullOrEmpty(mail))
                            {
                                mails.Add(mail);
                            }
                        }
                    }
                }
            });
            return mails;
        }
        #endregion

        /// <summary>
        /// The base call disposes the message's attachments and their streams; the web opened in
        /// the constructor is closed afterwards.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (this.web != null)
            {
                this.web.Dispose();
            }
        }
    }
}
