/*
 * Workflow activity that builds one HTML email from its bound properties, attaches the files of a
 * SharePoint list item, and hands the message to an SMTP sender. Execute checks the license,
 * stores the execution context in the inherited ExecutionContext property, and runs Default with
 * elevated SharePoint privileges. Default gets the SMTP settings, fills the message with
 * GetEmailParameters and then GetEmailAttachements, sends it, and turns an error recorded on the
 * message into an exception. ExecutionContext is cleared in a finally block, so it is set only
 * while Execute is running.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Diagnostics;
using System.Workflow.ComponentModel;
using System.Workflow.ComponentModel.Compiler;
using System.Workflow.ComponentModel.Serialization;
using System.Workflow.Runtime;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Workflow;
using Microsoft.SharePoint.WorkflowActions;
using System.Collections;
using Prirador.Sharepoint.Activities.Net.Mail;
using System.IO;
using System.Data;
using Microsoft.SharePoint.Utilities;

namespace Prirador.Sharepoint.Activities
{
    /// <summary>
    /// Sends an email with attached list item attachments 
    /// </summary>
    [System.ComponentModel.LicenseProvider(typeof(ZaltaVex.Licensing.v3.SecureLicenseManager))]
    public class SendEmailWithListItemAttachments : BaseSharepointActivity
    {
        /// <summary>
        /// Current SharePoint site
        /// </summary>
        public static readonly DependencyProperty __ContextProperty = DependencyProperty.Register("__Context", typeof(WorkflowContext), typeof(SendEmailWithListItemAttachments));
     
        /// <summary>
        /// Current SharePoint site
        /// </summary>
        [ValidationOption(ValidationOption.Required)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Description("Current SharePoint Site")]
        [Browsable(true)]
        public WorkflowContext __Context
        {
            get
            {
                return ((WorkflowContext)(base.GetValue(__ContextProperty)));
            }
            set
            {
                base.SetValue(__ContextProperty, value);
            }
        }


        #region parameters

        /// <summary>
        /// Identifier of the list
        /// </summary>
        public static readonly DependencyProperty ListIdProperty = DependencyProperty.Register("ListId", typeof(string), typeof(SendEmailWithListItemAttachments));

        /// <summary>
        /// ID of the list we are working with.
        /// </summary>
        [ValidationOption(ValidationOption.Required)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Description("ID of the list we are working with")]
        [Browsable(true)]
        public System.String ListId
        {
            get
            {
                // GetEmailAttachements parses this value with new Guid, so it must hold a GUID
                // string; any other text throws FormatException when the attachments are
                // collected.
                return ((string)(base.GetValue(SendEmailWithListItemAttachments.ListIdProperty)));
            }
            set
            {
                base.SetValue(SendEmailWithListItemAttachments.ListIdProperty, value);
            }
        }

        /// <summary>
        /// Identifier of the list item for the email
        /// </summary>
        public static readonly DependencyProperty ListItemProperty = DependencyProperty.Register("ListItem", typeof(int), typeof(SendEmailWithListItemAttachments));

        /// <summary>
        /// ID of the list item we are working with.
        /// </summary>
        [ValidationOption(ValidationOption.Required)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Description("ID of the list item we are working with")]
        [Browsable(true)]
        public int ListItem
        {
            get
            {
                // Passed unchanged to GetItemById, so it must be the ID of an item in the list
                // chosen by ListId.
                return ((int)(base.GetValue(SendEmailWithListItemAttachments.ListItemProperty)));
            }
            set
            {
                base.SetValue(SendEmailWithListItemAttachments.ListItemProperty, value);
            }
        }


        /// <summary>
        /// Subject of the email
        /// </summary>
        public static readonly DependencyProperty SubjectProperty = DependencyProperty.Register("Subject", typeof(string), typeof(SendEmailWithListItemAttachments));

        /// <summary>
        /// Subject of the email
        /// </summary>
        [ValidationOption(ValidationOption.Required)]
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Description("Email subject")]
        public string Subject
        {
            get
            {
                return ((string)(base.GetValue(SubjectProperty)));
            }
            set
            {
                base.SetValue(SubjectProperty, value);
            }
        }

        /// <summary>
        /// Body of the email
        /// </summary>
        public static readonly DependencyProperty BodyProperty = DependencyProperty.Register("Body", typeof(string), typeof(SendEmailWithListItemAttachments));

        /// <summary>
        /// Email body
        /// </summary>
        [ValidationOption(ValidationOption.Required)]
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Description("Email body")]
        public string Body
        {
            get
            {
                return ((string)(base.GetValue(BodyProperty)));
            }
            set
            {
                base.SetValue(BodyProperty, value);
            }
        }

        /// <summary>
        /// Sender Email address
        /// </summary>
        public static readonly DependencyProperty FromEmailHeaderProperty = DependencyProperty.Register("FromEmailHeader", typeof(string), typeof(SendEmailWithListItemAttachments));

        /// <summary>
        /// Sender address
        /// </summary>
        [ValidationOption(ValidationOption.Required)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Browsable(true)]
        [Description("Sender address. If this value is not specified, default sharepoint sender address will be used.")]
        public string FromEmailHeader
        {
            get
            {
                // Run through ProcessStringField and then AddressResolver.GetSender; if no sender
                // is resolved, GetEmailParameters throws ArgumentException and nothing is sent.
                return ((string)(base.GetValue(FromEmailHeaderProperty)));
            }
            set
            {
                base.SetValue(FromEmailHeaderProperty, value);
            }
        }

        /// <summary>
        /// Recipients emails
        /// </summary>
        public static readonly DependencyProperty ToEmailHeaderProperty = DependencyProperty.Register("ToEmailHeader", typeof(ArrayList), typeof(SendEmailWithListItemAttachments));

        /// <summary>
        /// Recipients addresses
        /// </summary>
        [ValidationOption(ValidationOption.Required)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Browsable(true)]
        [Description("Recipients addresses. If this value is not specified, email is not sent.")]
        public ArrayList ToEmailHeader
        {
            get
            {
                // A null list is skipped in GetEmailParameters rather than rejected, and the Cc
                // and Bcc lists are treated the same way.
                return ((ArrayList)(base.GetValue(ToEmailHeaderProperty)));
            }
            set
            {
                base.SetValue(ToEmailHeaderProperty, value);
            }
        }


        /// <summary>
        /// Carbon copy recipients emails
        /// </summary>
        public static readonly DependencyProperty CcEmailHeaderProperty = DependencyProperty.Register("CcEmailHeader", typeof(ArrayList), typeof(SendEmailWithListItemAttachments));

        /// <summary>
        /// Carbon copy recipients addresses
        /// </summary>
        [ValidationOption(ValidationOption.Required)]
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Description("Carbon copy recipients addresses.")]
        public ArrayList CcEmailHeader
        {
            get
            {
                return ((ArrayList)(base.GetValue(CcEmailHeaderProperty)));
            }
            set
            {
                base.SetValue(CcEmailHeaderProperty, value);
            }
        }

        /// <summary>
        /// Blind Carbon copy recipients emails
        /// </summary>
        public static readonly DependencyProperty BccEmailHeaderProperty = DependencyProperty.Register("BccEmailHeader", typeof(ArrayList), typeof(SendEmailWithListItemAttachments));

        /// <summary>
        /// Blind carbon copy recipients addresses
        /// </summary>
       [ValidationOption(ValidationOption.Required)]
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
       [Description("Blind carbon copy recipients addresses.")]
        public ArrayList BccEmailHeader
        {
            get
            {
                return ((ArrayList)(base.GetValue(BccEmailHeaderProperty)));
            }
            set
            {
                base.SetValue(BccEmailHeaderProperty, value);
            }
        }
        #endregion

        /// <summary>
        /// Constructor
        /// </summary>
        public SendEmailWithListItemAttachments()
        {
            InitializeComponent();
        }


        /// <summary>
        /// Executes the SendEmailWithListItemAttachments
        /// </summary>
        /// <param name="executionContext">Provides a structure of methods that can be called by an activity or workflow to schedule execution or request callbacks during the execution process.</param>
        /// <returns>The value returned either represents how the execution and scheduling of the activity is to progress or signals that an error has occurred. </returns>
        protected override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
        {
            VLicense license = new VLicense();
            // If the license check returns false, the activity reports Closed without sending
            // anything, so the workflow carries on as though the step had completed.
            bool licrun = license.CheckLicense(this, executionContext, true);
            if (licrun == false)
            {
                return ActivityExecutionStatus.Closed;
            }
                
            try
            {
                // Set before Default runs so the inherited helpers used during the send can reach
                // the current execution context.
                ExecutionContext = executionContext;
                // Default is passed as a delegate, so it runs with elevated privileges, and any
                // exception it throws comes back out of this call into the catch below.
                SPSecurity.RunWithElevatedPrivileges(Default);
            }
            catch (Exception e)
            {
                // The exception is written to the trace and to LogException, then rethrown with a
                // bare throw so the workflow faults with the original stack trace.
                System.Diagnostics.Trace.WriteLine(e.ToString());
                LogException(e);
                throw;
            }
            finally
            {
                // Cleared on success and on failure alike, so the context is never kept after
                // Execute returns.
                ExecutionContext = null;
            }

            return base.Execute(executionContext);
        }

        /// <summary>
        /// Executes all operations represented by this activity activity
        /// </summary>
        private void Default()
        {
            // SMTP host, port and sending logic come from SmtpSettingsProvider, using the workflow
            // context and this activity.
            SmtpSender options = SmtpSettingsProvider.GetSmtpInfo(__Context, this);

            LogComment(string.Format("Connecting to SMTP {0}:{1}", options.Host, options.Port));

            EmailMessage2 msg = new EmailMessage2();
            // Parameters are filled before attachments, and the log line below reads msg.From,
            // which GetEmailParameters has already checked is not null.
            GetEmailParameters(msg);
            GetEmailAttachements(msg);
            LogComment(string.Format("Sending email to {0} from {1}", AddressResolver.Concat(msg.To), msg.From.Address));

            // Send takes an array of messages and reports a failure by setting msg.Error rather
            // than by throwing, which is why Error is checked afterwards.
            options.Send(new EmailMessage2[] { msg });

            if (msg.Error != null)
            {
                // A recorded send error becomes an InvalidOperationException, so Execute logs it
                // and the workflow faults instead of reporting success.
                throw new InvalidOperationException(msg.Error);
            }
            LogComment("The email has been successfully sent");
        }

        /// <summary>
        /// Sets the email parameters specified in activity's properties
        /// </summary>
        /// <param name="msg">The message being sent.</param>
        private void GetEmailParameters(EmailMessage2 msg)
        {
            // Guards against a null message before any property is assigned.
            if (msg == null)
            {
                throw new ArgumentNullException("msg");
            }         
           
            // The raw property goes through ProcessStringField first, and that processed text is
            // what the error message below reports.
            string sender = ProcessStringField(this.FromEmailHeader);
            msg.From = AddressResolver.GetSender(__Context, sender);
            if (msg.From == null)
            {
                throw new ArgumentException("Could not resolve email sender from '" + sender + "'.");
            }

            // Each recipient list is optional; AddressResolver.AddAddresses resolves the entries
            // against the workflow context and appends them to the matching message collection.
            if (this.ToEmailHeader != null)
            {
                AddressResolver.AddAddresses(__Context, this.ToEmailHeader, msg.To);
            }

            if (this.CcEmailHeader != null)
            {
                AddressResolver.AddAddresses(__Context, this.CcEmailHeader, msg.Cc);
            }

            if (this.BccEmailHeader != null)
            {
                AddressResolver.AddAddresses(__Context, this.BccEmailHeader, msg.Bcc);
            }
            msg.Subject = ProcessStringField(Subject);
            msg.Body = ProcessStringField(Body);
            // Always set, so the processed Body is sent as HTML even when it is plain text.
            msg.IsHtml = true;
        }


        private void GetEmailAttachements(EmailMessage2 msg)
        {
            if (msg == null)
            {
                throw new ArgumentNullException("msg");
            }

            // The site is opened through SetUserToken.OpenSiteAsUser at the current web's URL, and
            // both the site and the web are disposed by the using blocks when the attachments have
            // been read.
            using (var site = SetUserToken.OpenSiteAsUser(__Context.Web, this, __Context.Web.Url))
            {
                using (var web = site.OpenWeb())
                {
                    // new Guid throws FormatException when ListId is not in GUID format, which
                    // Execute logs and rethrows.
                    var l = web.Lists[new Guid(ListId)];
                    var item = l.GetItemById(ListItem);

                    // Lists without an Attachments field skip the loop, and the library-file check
                    // below still runs.
                    if (item.Fields.ContainsField("Attachments"))
                    {
                        for (int i = 0; i < item.Attachments.Count;i++ )
                        {
                            // Each attachment entry is a file name, and UrlPrefix is the folder
                            // that holds it; for example, a prefix ending in Attachments/5/ plus
                            // a.pdf gives the URL of that file.
                            SPFile spFile = item.Web.GetFile(item.Attachments.UrlPrefix + item.Attachments[i]);
                            // The MIME type is derived from the file name through
                            // ContentTypeResolver.
                            string mimeType = ContentTypeResolver.GetContentType(spFile.Name);
                            // The file's binary stream is opened here and handed to MailAttachment
                            // with the type and name.
                            MailAttachment msgatt = new MailAttachment(mimeType, spFile.Name, spFile.OpenBinaryStream()); 
                            msg.Attachments.Add(msgatt);
                        } 
                    } 

                    // For an item that has a file, such as a document, the file itself is attached
                    // as well, so a message can carry both list attachments and the document.
                    if (item.File != null)
                    {
                        string mimeType = ContentTypeResolver.GetContentType(item.File.Name);
                        MailAttachment msgatt = new MailAttachment(mimeType, item.File.Name, item.File.OpenBinaryStream());
                        msg.Attachments.Add(msgatt);
                    }
                }
            }
        }

        /// <summary>
        /// Sets the activity Name used by the workflow.
        /// </summary>
        [DebuggerNonUserCode]
        private void InitializeComponent()
        {
            this.Name = "SendEmailWithListItemAttachments";
        }
    }
}
