/*
 * Defines a SharePoint workflow activity that sends one HTML email with files attached. Execute
 * checks a license, then runs SendMail under elevated privileges. SendMail gets SMTP settings from
 * the workflow context, fills in the sender, recipients, subject and body through BuildHeaders,
 * adds files through AddAttachments, and sends. Attachments come from a newline-separated list of
 * local paths or web URLs, and GetFileNameFromWebResponse names the files fetched over HTTP. The
 * bound dependency properties supply every input, and the execution context is held on the
 * instance only while Execute runs.
 */
#pragma warning disable 1591

using System;
using System.Collections;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Diagnostics;
using System.Linq;
using System.Workflow.ComponentModel.Compiler;
using System.Workflow.ComponentModel.Serialization;
using System.Workflow.ComponentModel;
using System.Workflow.ComponentModel.Design;
using System.Workflow.Runtime;
using System.Workflow.Activities;
using System.Workflow.Activities.Rules;
using System.Net;
using System.IO;
using System.Net.Mail;
using Prirador.Sharepoint.Activities.Net.Mail;
using Microsoft.SharePoint.WorkflowActions;
using Microsoft.SharePoint;
using Path = System.IO.Path;

namespace Prirador.Sharepoint.Activities
{
    using ZaltaVex.Licensing.v3;
    using Net.Mail;

    /// <summary>
    /// Marks the class for component licensing; the per-run check itself happens at the start of
    /// Execute.
    /// </summary>
    [LicenseProvider(typeof(ZaltaVex.Licensing.v3.SecureLicenseManager))]
    public class SendEmailWithAttachments : BaseSharepointActivity
    {
        public SendEmailWithAttachments()
        {
            InitializeComponent();
        }

        #region __Context

        /// <summary>
        /// The workflow context is handed to the SMTP settings provider and to every address
        /// lookup, so both sender and recipient resolution depend on it.
        /// </summary>
        public static readonly DependencyProperty __ContextProperty = DependencyProperty.Register("__Context", typeof(WorkflowContext), typeof(SendEmailWithAttachments));

        [ValidationOption(ValidationOption.Required)]
        [Description("Current SharePoint Site")]
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public WorkflowContext __Context
        {
            get
            {
                return (WorkflowContext)GetValue(__ContextProperty);
            }
            set
            {
                SetValue(__ContextProperty, value);
            }
        }

        #endregion

        #region Subject

        public static readonly DependencyProperty SubjectProperty = DependencyProperty.Register("Subject", typeof(string), typeof(SendEmailWithAttachments));

        [ValidationOption(ValidationOption.Required)]
        [Description("Email subject")]
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public string Subject
        {
            get
            {
                return (string)GetValue(SubjectProperty);
            }
            set
            {
                SetValue(SubjectProperty, value);
            }
        }

        #endregion

        #region Body

        public static readonly DependencyProperty BodyProperty = DependencyProperty.Register("Body", typeof(string), typeof(SendEmailWithAttachments));

        [ValidationOption(ValidationOption.Required)]
        [Description("Email body")]
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public string Body
        {
            get
            {
                return (string)GetValue(BodyProperty);
            }
            set
            {
                SetValue(BodyProperty, value);
            }
        }

        #endregion

        #region FromEmailHeader

        /// <summary>
        /// Raw sender text. BuildHeaders runs it through ProcessStringField before resolving it,
        /// and throws if no sender address results.
        /// </summary>
        public static readonly DependencyProperty FromEmailHeaderProperty = DependencyProperty.Register("FromEmailHeader", typeof(string), typeof(SendEmailWithAttachments));

        [ValidationOption(ValidationOption.Required)]
        [Description("Sender address. If this value is not specified, default sharepoint sender address will be used.")]
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public string FromEmailHeader
        {
            get
            {
                return (string)GetValue(FromEmailHeaderProperty);
            }
            set
            {
                SetValue(FromEmailHeaderProperty, value);
            }
        }

        #endregion

        #region ToEmailHeader

        /// <summary>
        /// To, Cc and Bcc each hold an ArrayList of address entries. Each list is optional at run
        /// time, since BuildHeaders skips a null list rather than failing.
        /// </summary>
        public static readonly DependencyProperty ToEmailHeaderProperty = DependencyProperty.Register("ToEmailHeader", typeof(ArrayList), typeof(SendEmailWithAttachments));

        [ValidationOption(ValidationOption.Required)]
        [Description("Recipients addresses. If this value is not specified, email is not sent.")]
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public ArrayList ToEmailHeader
        {
            get
            {
                return (ArrayList)GetValue(ToEmailHeaderProperty);
            }
            set
            {
                SetValue(ToEmailHeaderProperty, value);
            }
        }

        #endregion

        #region CcEmailHeader

        public static readonly DependencyProperty CcEmailHeaderProperty = DependencyProperty.Register("CcEmailHeader", typeof(ArrayList), typeof(SendEmailWithAttachments));

        [ValidationOption(ValidationOption.Required)]
        [Description("Carbon copy recipients addresses.")]
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public ArrayList CcEmailHeader
        {
            get
            {
                return (ArrayList)GetValue(CcEmailHeaderProperty);
            }
            set
            {
                SetValue(CcEmailHeaderProperty, value);
            }
        }

        #endregion

        #region BccEmailHeader

        public static readonly DependencyProperty BccEmailHeaderProperty = DependencyProperty.Register("BccEmailHeader", typeof(ArrayList), typeof(SendEmailWithAttachments));

        [ValidationOption(ValidationOption.Required)]
        [Description("Blind carbon copy recipients addresses.")]
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public ArrayList BccEmailHeader
        {
            get
            {
                return (ArrayList)GetValue(BccEmailHeaderProperty);
            }
            set
            {
                SetValue(BccEmailHeaderProperty, value);
            }
        }

        #endregion

        #region Attachments

        /// <summary>
        /// A single string holding several entries, one per line. Each entry is either a local file
        /// path or an absolute web URL.
        /// </summary>
        public static readonly DependencyProperty AttachmentsProperty = DependencyProperty.Register("Attachments", typeof(string), typeof(SendEmailWithAttachments));

        [ValidationOption(ValidationOption.Required)]
        [Description("Attachment List.")]
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public string Attachments
        {
            get
            {
                return (string)GetValue(AttachmentsProperty);
            }
            set
            {
                SetValue(AttachmentsProperty, value);
            }
        }

        #endregion

        protected override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
        {
            var validator = new VLicense();
            // When the license check fails, the activity closes without sending anything and
            // without raising an error.
            if (!validator.CheckLicense(this, executionContext, true))
            {
                return ActivityExecutionStatus.Closed;
            }
            try
            {
                // The context is set on the instance before SendMail runs and cleared in the
                // finally block, so it is set only for the duration of this call, whether the send
                // succeeds or fails.
                ExecutionContext = executionContext;
                SPSecurity.RunWithElevatedPrivileges(SendMail);
            }
            catch (Exception ex)
            {
                // A failure is traced and logged, then rethrown so the workflow sees the fault.
                // base.Execute is reached only after a successful send.
                Trace.WriteLine(ex.ToString());
                LogException(ex);
                throw;
            }
            finally
            {
                ExecutionContext = null;
            }
            return base.Execute(executionContext);
        }

        private void SendMail()
        {
            // Settings are read before the message is built, so a failure in the SMTP lookup stops
            // the run before any address or attachment work is done.
            var info = SmtpSettingsProvider.GetSmtpInfo(__Context, this);
            LogComment(String.Format("Connecting to SMTP {0}:{1}", info.Host, info.Port));

            var sender = new EmailMessage2();
            BuildHeaders(sender);
            AddAttachments(sender);
            LogComment(String.Format("Sending email to {0} from {1}", AddressResolver.Concat(sender.To), sender.From.Address));
            info.Send(new[] { sender });

            // After Send returns, a non-null Error on the message is turned into an exception,
            // which Execute then logs and rethrows.
            if (sender.Error != null)
            {
                throw new InvalidOperationException(sender.Error);
            }

            LogComment("The email has been successfully sent");
        }

        private void BuildHeaders(EmailMessage2 msg)
        {
            if (msg == null)
            {
                throw new ArgumentNullException("msg");
            }

            // Sender ///

            var fromStr = ProcessStringField(FromEmailHeader);
            // Sender resolution must succeed. A null result stops the send, and the error message
            // quotes the processed text.
            msg.From = AddressResolver.GetSender(__Context, fromStr);
            if (msg.From == null)
            {
                throw new ArgumentException("Could not resolve email sender from '" + fromStr + "'.");
            }

            // Recepients ///
            if (ToEmailHeader != null)
                AddressResolver.AddAddresses(__Context, ToEmailHeader, msg.To);
            if (CcEmailHeader != null)
                AddressResolver.AddAddresses(__Context, CcEmailHeader, msg.Cc);
            if (BccEmailHeader != null)
                AddressResolver.AddAddresses(__Context, BccEmailHeader, msg.Bcc);

            // Subject ///

            msg.Subject = ProcessStringField(Subject);

            // Body ///

            msg.Body = ProcessStringField(Body);
            // The body is always sent as HTML, so plain-text input shows its line breaks only if
            // they are written as markup.
            msg.IsHtml = true;
        }

        private void AddAttachments(EmailMessage2 msg)
        {
            if (msg == null)
            {
                throw new ArgumentNullException("msg");
            }

            // The empty check is made on the raw property, while the processed text is what gets
            // split into entries.
            if (!String.IsNullOrEmpty(Attachments))
            {
                var strictAtts = ProcessStringField(Attachments);
                // "Streaming" all ///
                foreach (var fileKey in strictAtts.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var trimmedKey = fileKey.Trim();
                    // Each entry has its own try block, so a bad entry is traced and logged while
                    // the remaining entries, and the send itself, go on without it.
                    try
                    {
                        // They could be a local path, inside the farm's files folder ///
                        if (File.Exists(trimmedKey) && SharePointWorkflowHelpers.IsInFilesFolder(trimmedKey))
                        {
                            // A local file is attached by path, with its content type taken from
                            // the file name. Files outside the farm's files folder fall through to
                            // the URL test and then to the error branch.
                            var att = new MailAttachment(ContentTypeResolver.GetContentType(trimmedKey), trimmedKey);
                            msg.Attachments.Add(att);
                        }
                        // Absolute remote uri
                        else if (Uri.IsWellFormedUriString(trimmedKey, UriKind.Absolute) && SharePointWorkflowHelpers.IsWebUrl(trimmedKey))
                        {
                            // The flag records whether the plain HTTP fetch failed, and it selects
                            // the SharePoint object model fallback below.
                            var sharepointElevate = false;
                            try
                            {
                                var webRequest = WebRequest.Create(trimmedKey);
                                // Farm URLs get the process's default network credentials;
                                // requests to other hosts carry no credentials.
                                if (SharePointWorkflowHelpers.IsFarmUrl(trimmedKey))
                                {
                                    webRequest.Credentials = CredentialCache.DefaultNetworkCredentials;
                                }
                                using var webResponse = webRequest.GetResponse();
                                var fileName = GetFileNameFromWebResponse(webResponse);
                                msg.Attachments.Add(new MailAttachment(ContentTypeResolver.GetContentType(fileName),
                                                                        fileName,
                                                                        webResponse.GetResponseStream()));
                            }
                            catch (Exception ex)
                            {
                                // Any failure on the HTTP path, including an authorization error,
                                // is only traced here rather than logged, and it triggers the
                                // fallback.
                                Trace.WriteLine(ex.ToString());
                                sharepointElevate = true;
                            }

                            if (sharepointElevate)
                                SPSecurity.RunWithElevatedPrivileges(delegate()
                                                                         {
                                                                             // The fallback opens the site and web from the full
                                                                             // URL under elevated privileges and attaches the
                                                                             // file's binary stream under its library name. If
                                                                             // this also fails, the outer catch logs the error.
                                                                             using (var site = new SPSite(trimmedKey))
                                                                                 using (var web = site.OpenWeb())
                                                                                 {
                                                                                     SPFile file = web.GetFile(trimmedKey);
                                                                                     var fileName = file.Name;
                                                                                     msg.Attachments.Add(new MailAttachment(ContentTypeResolver.GetContentType(fileName), fileName, file.OpenBinaryStream()));
                                                                                 }

                                                                         });
                        }
                        else
                            throw new NotSupportedException("Could not process '" + trimmedKey + "' attachment.");
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine(ex.ToString());
                        LogException(ex);
                    }
                }
            }
        }

        /// <summary>
        /// Prefers the filename parameter of Content-Disposition, decoded by FileNameHelper.
        /// Otherwise it takes the last segment of the response URI path, so a response from /Shared
        /// Documents/report.pdf is named report.pdf.
        /// </summary>
        private string GetFileNameFromWebResponse(WebResponse response)
        {
            var contentDisposition = response.Headers["Content-Disposition"];
            if (!String.IsNullOrEmpty(contentDisposition))
            {
                Hashtable dispParams;
                string dispName;
                ContentDispositionParser.ParseHeaderAttributes(contentDisposition, out dispName, out dispParams);
                // A header without a filename parameter, such as a bare "inline", falls through to
                // the URI path.
                var fileName = (String) dispParams["filename"];
                if (!String.IsNullOrEmpty(fileName))
                    return FileNameHelper.DecodeString(fileName);
            }
            try
            {
                return Path.GetFileName(response.ResponseUri.LocalPath);
            }
            catch
            {
            }
            // Unknown.dat is used only when reading the URI path throws, for instance on a path
            // containing characters that Path rejects.
            return "Unknown.dat";
        }

        /// <summary>
        /// Called from the constructor, and sets the activity's Name.
        /// </summary>
        [DebuggerNonUserCode]
        private void InitializeComponent()
        {
            this.Name = "SendEmailWithAttachments";
        }
    }
}

#pragma warning restore 1591
