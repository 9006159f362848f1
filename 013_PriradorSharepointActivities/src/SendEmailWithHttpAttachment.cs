/*
 * Workflow activity that sends one HTML email with a single file fetched over HTTP or HTTPS as its
 * attachment. Dependency properties hold the site context, subject, body, sender, recipient lists
 * and the attachment name and URL. Execute checks the license and then runs Run under SharePoint
 * elevated privileges. Run resolves the SMTP settings, composes the message, downloads the
 * attachment and sends it, logging each stage. Any failure is traced, logged and rethrown, and the
 * stored execution context is cleared whether or not sending succeeds.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Net;
using System.Net.Security;
using System.Net.Mail;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Xsl;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Workflow;
using System.Workflow.Activities;
using System.Workflow.ComponentModel;
using System.Workflow.ComponentModel.Compiler;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WorkflowActions;
using System.ComponentModel.Design;
using System.ComponentModel.Design.Serialization;
using System.ComponentModel;
using Prirador.Sharepoint.Activities.Net.Mail;
using System.IO;
using ZaltaVex.Licensing.v3;
namespace Prirador.Sharepoint.Activities
{
    /// <summary>
    /// The attribute ties the class to the licensing provider, while the check that can stop a run
    /// is made in Execute through VLicense.
    /// </summary>
    [LicenseProvider(typeof(ZaltaVex.Licensing.v3.SecureLicenseManager))]
    public class SendEmailWithHttpAttachment : BaseSharepointActivity
    {

        /// <summary>
        /// Each property below is backed by one of these registered dependency properties, and each
        /// registered name matches the property name that reads and writes it.
        /// </summary>
        public static readonly DependencyProperty __ContextProperty = DependencyProperty.Register("__Context", typeof(WorkflowContext), typeof(SendEmailWithHttpAttachment));
        public static readonly DependencyProperty SubjectProperty = DependencyProperty.Register("Subject", typeof(string), typeof(SendEmailWithHttpAttachment));
        public static readonly DependencyProperty BodyProperty = DependencyProperty.Register("Body", typeof(string), typeof(SendEmailWithHttpAttachment));
        public static readonly DependencyProperty FromEmailHeaderProperty = DependencyProperty.Register("FromEmailHeader", typeof(string), typeof(SendEmailWithHttpAttachment));
        /// <summary>
        /// Each recipient list is an ArrayList whose entries are passed as they are to
        /// AddressResolver.AddAddresses, together with the workflow context.
        /// </summary>
        public static readonly DependencyProperty ToEmailHeaderProperty = DependencyProperty.Register("ToEmailHeader", typeof(ArrayList), typeof(SendEmailWithHttpAttachment));
        public static readonly DependencyProperty CcEmailHeaderProperty = DependencyProperty.Register("CcEmailHeader", typeof(ArrayList), typeof(SendEmailWithHttpAttachment));
        public static readonly DependencyProperty BccEmailHeaderProperty = DependencyProperty.Register("BccEmailHeader", typeof(ArrayList), typeof(SendEmailWithHttpAttachment));
        public static readonly DependencyProperty AttachmentFileNameProperty = DependencyProperty.Register("AttachmentFileName", typeof(string), typeof(SendEmailWithHttpAttachment));
        public static readonly DependencyProperty AttachmentWebUrlProperty = DependencyProperty.Register("AttachmentWebUrl", typeof(string), typeof(SendEmailWithHttpAttachment));


        /// <summary>
        /// The context is passed to the SMTP settings provider and to every sender and recipient
        /// lookup, so all of them depend on it.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [ValidationOption(ValidationOption.Required)]
        [Browsable(true)]
        [Description("Current SharePoint Site")]
        public WorkflowContext __Context
        {
            get
            {
                return ((WorkflowContext)(base.GetValue(SendEmailWithHttpAttachment.__ContextProperty)));
            }
            set
            {
                base.SetValue(SendEmailWithHttpAttachment.__ContextProperty, value);
            }
        }

        [Description("Email subject")]
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [ValidationOption(ValidationOption.Required)]
        public string Subject
        {
            get
            {
                return ((string)(base.GetValue(SendEmailWithHttpAttachment.SubjectProperty)));
            }
            set
            {
                base.SetValue(SendEmailWithHttpAttachment.SubjectProperty, value);
            }
        }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [ValidationOption(ValidationOption.Required)]
        [Description("Email body")]
        [Browsable(true)]
        public string Body
        {
            get
            {
                return ((string)(base.GetValue(SendEmailWithHttpAttachment.BodyProperty)));
            }
            set
            {
                base.SetValue(SendEmailWithHttpAttachment.BodyProperty, value);
            }
        }

        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [ValidationOption(ValidationOption.Required)]
        [Description("Sender address. If this value is not specified, default sharepoint sender address will be used.")]
        public string FromEmailHeader
        {
            get
            {
                return ((string)(base.GetValue(SendEmailWithHttpAttachment.FromEmailHeaderProperty)));
            }
            set
            {
                base.SetValue(SendEmailWithHttpAttachment.FromEmailHeaderProperty, value);
            }
        }

        [Description("Recipients addresses. If this value is not specified, email is not sent.")]
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [ValidationOption(ValidationOption.Required)]
        public ArrayList ToEmailHeader
        {
            get
            {
                return ((ArrayList)(base.GetValue(SendEmailWithHttpAttachment.ToEmailHeaderProperty)));
            }
            set
            {
                base.SetValue(SendEmailWithHttpAttachment.ToEmailHeaderProperty, value);
            }
        }

        [Description("Carbon copy recipients addresses.")]
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [ValidationOption(ValidationOption.Required)]
        public ArrayList CcEmailHeader
        {
            get
            {
                return ((ArrayList)(base.GetValue(SendEmailWithHttpAttachment.CcEmailHeaderProperty)));
            }
            set
            {
                base.SetValue(SendEmailWithHttpAttachment.CcEmailHeaderProperty, value);
            }
        }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [ValidationOption(ValidationOption.Required)]
        [Description("Blind carbon copy recipients addresses.")]
        [Browsable(true)]
        public ArrayList BccEmailHeader
        {
            get
            {
                return ((ArrayList)(base.GetValue(SendEmailWithHttpAttachment.BccEmailHeaderProperty)));
            }
            set
            {
                base.SetValue(SendEmailWithHttpAttachment.BccEmailHeaderProperty, value);
            }
        }

        [Description("Name of the attachment.")]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [ValidationOption(ValidationOption.Required)]
        [Browsable(true)]
        public string AttachmentFileName
        {
            get
            {
                return ((string)(base.GetValue(SendEmailWithHttpAttachment.AttachmentFileNameProperty)));
            }
            set
            {
                base.SetValue(SendEmailWithHttpAttachment.AttachmentFileNameProperty, value);
            }
        }

        [Description("Url of the file to be downloaded and attached to the email.")]
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [ValidationOption(ValidationOption.Required)]
        public string AttachmentWebUrl
        {
            get
            {
                return ((string)(base.GetValue(SendEmailWithHttpAttachment.AttachmentWebUrlProperty)));
            }
            set
            {
                base.SetValue(SendEmailWithHttpAttachment.AttachmentWebUrlProperty, value);
            }
        }

        public SendEmailWithHttpAttachment()
        {
            this.InitializeComponent();
        }

        protected override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
        {
            VLicense v = new VLicense();
            // If the license check fails, the activity closes without sending anything and without
            // raising an error.
            if (!v.CheckLicense(this, executionContext, true)) return ActivityExecutionStatus.Closed;
            try
            {
                // This is stored only for the duration of the elevated call, and the finally block
                // resets it to null on success and on failure.
                ExecutionContext = executionContext;
                // Run executes with elevated privileges, so the SMTP lookup, address resolution
                // and attachment download run as the elevated identity rather than as the workflow
                // user.
                SPSecurity.RunWithElevatedPrivileges(Run);
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.ToString());
                this.LogException(ex);
                // Rethrowing after logging lets the workflow runtime see the fault instead of
                // treating the activity as completed.
                throw;
            }
            finally
            {
                ExecutionContext = null;
            }

            // This line is reached only when the license passed and Run returned normally, and the
            // base class decides the returned status.
            return base.Execute(executionContext);
        }

        private void Run()
        {
            // The host and port come from the provider for this context and activity, and they are
            // logged before any message work so that a later failure shows which server was
            // targeted.
            SmtpSender smtp = SmtpSettingsProvider.GetSmtpInfo(__Context, this);
            LogComment(string.Format("Connecting to SMTP {0}:{1}", smtp.Host, smtp.Port));
            EmailMessage2 msg = new EmailMessage2();
            // The order matters here. The message is composed and its attachment downloaded before
            // Send is called, so an unresolvable sender or a bad attachment URL stops the run
            // before any send attempt.
            this.ComposeMessage(msg);
            this.SetupAttachments(msg);
            // msg.From cannot be null at this point because ComposeMessage throws when the sender
            // does not resolve.
            LogComment(string.Format("Sending email to {0} from {1}", AddressResolver.Concat(msg.To), msg.From.Address));
            smtp.Send(new EmailMessage2[] { msg });
            // Send can report a failure through the message's Error text. A non-null value is
            // turned into an exception here, so Execute logs and rethrows it and the success
            // comment is skipped.
            if (msg.Error != null) throw new InvalidOperationException(msg.Error);
            LogComment("The email has been successfully sent");
        }

        private void ComposeMessage(EmailMessage2 msg)
        {
            if (msg == null) throw new ArgumentNullException("msg");
            // The sender text is first passed through ProcessStringField and then resolved against
            // the context. A null result aborts the run, and the exception message includes the
            // processed text.
            string f = ProcessStringField(this.FromEmailHeader);
            msg.From = AddressResolver.GetSender(__Context, f);
            if (msg.From == null) throw new ArgumentException("Could not resolve email sender from '" + f + "'.");
            // A null list is skipped rather than rejected, so a message can reach Send with an
            // empty To, Cc or Bcc collection. Resolved entries are appended to the message's own
            // collections.
            if (this.ToEmailHeader != null) AddressResolver.AddAddresses(__Context, this.ToEmailHeader, msg.To);
            if (this.CcEmailHeader != null) AddressResolver.AddAddresses(__Context, this.CcEmailHeader, msg.Cc);
            if (this.BccEmailHeader != null) AddressResolver.AddAddresses(__Context, this.BccEmailHeader, msg.Bcc);

            msg.Subject = this.ProcessStringField(Subject);
            msg.Body = this.ProcessStringField(Body);
            // The body is always sent as HTML, so plain-text line breaks in Body are not kept
            // unless they are written as markup.
            msg.IsHtml = true;
        }
        

        private void SetupAttachments(EmailMessage2 msg)
        {
            if (msg == null) throw new ArgumentNullException("msg");

            // The URL is processed like the other text fields and must be absolute. A relative
            // value such as "/docs/a.pdf" makes the Uri constructor throw UriFormatException, and
            // schemes such as ftp or file are rejected with ArgumentException.
            string url = ProcessStringField(AttachmentWebUrl);
            Uri uri = new Uri(url, UriKind.Absolute);
            if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
                throw new ArgumentException("Attachment url '" + url + "' must use http or https.");
            WebRequest request = WebRequest.Create(uri);
            // Only URLs that the helper recognises as farm URLs receive the default network
            // credentials, and any other URL is requested without credentials. Because Run is
            // elevated, those credentials belong to the elevated identity.
            if (SharePointWorkflowHelpers.IsFarmUrl(url))
            {
                request.Credentials = CredentialCache.DefaultNetworkCredentials;
            }
            using WebResponse response = request.GetResponse();

            // The MIME type comes from the processed attachment file name, not from the response's
            // Content-Type header. The same processed name becomes the attachment's name, and the
            // response stream is given as its content.
            msg.Attachments.Add(new MailAttachment(ContentTypeResolver.GetContentType(ProcessStringField(AttachmentFileName)), ProcessStringField(AttachmentFileName), response.GetResponseStream()));
        }

        /// <summary>
        /// This gives the activity its default name and is called once, from the constructor.
        /// </summary>
        [DebuggerNonUserCode]
        private void InitializeComponent()
        {
            this.Name = "SendEmailWithHttpAttachment";
        }
    }
}
