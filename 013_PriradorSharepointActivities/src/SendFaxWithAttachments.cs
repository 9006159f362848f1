/*
 * Sends one fax whose pages come from a list of attachments, one per line, each either a local
 * file or an http or https address to download, as a SharePoint workflow activity. Execute checks
 * the license, stores the execution context on the instance and runs ExecuteInternal with elevated
 * privileges. ExecuteInternal calls GetAttachments, passes the result to
 * FaxSender.SendAttachedDocument, then logs per-attachment errors and deletes temporary copies.
 * GetAttachments resolves each entry on its own, so a bad entry is logged and skipped while the
 * rest are still sent. Downloaded files are copied into temp files before their response is
 * closed, and GetFileNameFromResponse supplies the name whose extension the temp file takes.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Collections;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Workflow;
using Microsoft.SharePoint.WorkflowActions;
using System.Workflow.ComponentModel;
using System.Workflow.ComponentModel.Compiler;
using System.Workflow.ComponentModel.Design;
using System.Workflow.ComponentModel.Serialization;
using System.Workflow.Runtime;
using System.Workflow.Activities;
using System.Workflow.Activities.Rules;
using System.IO;
using ZaltaVex.Licensing.v3;
using System.Collections.Generic;
using System.Diagnostics;
using Prirador.Sharepoint.Activities.Net.Fax;
using Prirador.Sharepoint.Activities.Net.Mail;

namespace Prirador.Sharepoint.Activities
{
    [LicenseProvider(typeof(ZaltaVex.Licensing.v3.SecureLicenseManager))]
    public class SendFaxWithAttachments : BaseSharepointActivity
    {
        #region Dependency Properties

        public static readonly DependencyProperty __ContextProperty = DependencyProperty.Register(
            "__Context",
            typeof(WorkflowContext),
            typeof(SendFaxWithAttachments));

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [ValidationOption(ValidationOption.Required)]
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

        /// <summary>
        /// FaxServerName, FaxSubject and RecipientName default to an empty string through their
        /// metadata, while RecipientFaxNumber and Attachments are registered without a default
        /// value.
        /// </summary>
        public static readonly DependencyProperty FaxServerNameProperty = DependencyProperty.Register(
            "FaxServerName",
            typeof(string),
            typeof(SendFaxWithAttachments),
            new PropertyMetadata(string.Empty));

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [ValidationOption(ValidationOption.Required)]
        [Description("Name of the fax server")]
        [Browsable(true)]
        [DefaultValue("")]
        public string FaxServerName
        {
            get
            {
                return ((string)(base.GetValue(FaxServerNameProperty)));
            }
            set
            {
                base.SetValue(FaxServerNameProperty, value);
            }
        }

        public static readonly DependencyProperty FaxSubjectProperty = DependencyProperty.Register(
            "FaxSubject",
            typeof(string),
            typeof(SendFaxWithAttachments),
            new PropertyMetadata(string.Empty));

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [ValidationOption(ValidationOption.Required)]
        [Description("Fax subject")]
        [Browsable(true)]
        [DefaultValue("")]
        public string FaxSubject
        {
            get
            {
                return ((string)(base.GetValue(FaxSubjectProperty)));
            }
            set
            {
                base.SetValue(FaxSubjectProperty, value);
            }
        }

        public static readonly DependencyProperty RecipientFaxNumberProperty = DependencyProperty.Register(
            "RecipientFaxNumber",
            typeof(string),
            typeof(SendFaxWithAttachments));

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [ValidationOption(ValidationOption.Required)]
        [Description("Recipient fax number")]
        [Browsable(true)]
        public string RecipientFaxNumber
        {
            get
            {
                return ((string)(base.GetValue(RecipientFaxNumberProperty)));
            }
            set
            {
                base.SetValue(RecipientFaxNumberProperty, value);
            }
        }

        public static readonly DependencyProperty RecipientNameProperty = DependencyProperty.Register(
            "RecipientName",
            typeof(string),
            typeof(SendFaxWithAttachments),
            new PropertyMetadata(string.Empty));

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [ValidationOption(ValidationOption.Required)]
        [Description("Name of the recipient")]
        [Browsable(true)]
        [DefaultValue("")]
        public string RecipientName
        {
            get
            {
                return ((string)(base.GetValue(RecipientNameProperty)));
            }
            set
            {
                base.SetValue(RecipientNameProperty, value);
            }
        }

        /// <summary>
        /// Attachments is one string holding one entry per line. GetAttachments splits it on both
        /// CR and LF, so Windows and Unix line endings both work and blank lines are dropped.
        /// </summary>
        public static readonly DependencyProperty AttachmentsProperty = DependencyProperty.Register(
            "Attachments",
            typeof(String),
            typeof(SendFaxWithAttachments));

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [ValidationOption(ValidationOption.Required)]
        [Description("Attachment List")]
        [Browsable(true)]
        public string Attachments
        {
            get
            {
                return ((string)(base.GetValue(AttachmentsProperty)));
            }
            set
            {
                base.SetValue(AttachmentsProperty, value);
            }
        }
        #endregion

        /// <summary>
        /// Standard constructor.
        /// </summary>
        public SendFaxWithAttachments()
        {
            InitializeComponent();
        }

        [DebuggerNonUserCode]
        private void InitializeComponent()
        {
            this.Name = "SendFaxWithAttachments";
        }

        #region Execute method

        /// <summary>
        /// Returns Closed without sending when the license check fails. Otherwise any exception
        /// from the elevated work is traced, logged and rethrown, so the activity faults instead of
        /// completing. On success the base implementation's status is returned.
        /// </summary>
        protected override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
        {
            VLicense lxObjValidator = new VLicense();
            if (!lxObjValidator.CheckLicense(this, executionContext, true))
            {
                return ActivityExecutionStatus.Closed;
            }

            try
            {
                // ExecuteInternal takes no arguments, so the context is kept on the instance for
                // the members it calls. The finally block clears it whether the send succeeds or
                // throws.
                this.ExecutionContext = executionContext;
                // ExecuteInternal runs under SharePoint's elevated identity, so file access and
                // the default network credentials used for farm downloads belong to that identity.
                SPSecurity.RunWithElevatedPrivileges(ExecuteInternal);
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.ToString());
                LogException(ex);
                throw;
            }
            finally
            {
                this.ExecutionContext = null;
            }

            return base.Execute(executionContext);
        }

        /// <summary>
        /// With no usable attachment the fax is not sent at all. After sending, every attachment is
        /// visited even if an earlier one failed: a non-null Error is logged and temp copies are
        /// deleted. A failed delete is only logged and does not stop the loop.
        /// </summary>
        private void ExecuteInternal()
        {
            FaxAttachment[] faxAttachments = GetAttachments();
            if (faxAttachments.Length > 0)
            {

                FaxSender.SendAttachedDocument(FaxServerName, RecipientFaxNumber, RecipientName, FaxSubject, faxAttachments);

                foreach (FaxAttachment faxAttachment in faxAttachments)
                {
                    if (faxAttachment.Error != null)
                    {
                        Trace.WriteLine(faxAttachment.Error.ToString());
                        LogException(faxAttachment.Error);
                    }

                    // Remove temp files
                    if (faxAttachment.DeleteAfterSend)
                    {
                        try
                        {
                            // Only downloaded entries have DeleteAfterSend set, because local
                            // files are added with the path-only constructor, which leaves it
                            // false. A user's own local file is therefore never deleted by this
                            // activity.
                            File.Delete(faxAttachment.FilePath);
                        }
                        catch (Exception ex)
                        {
                            Trace.WriteLine(ex.ToString());
                            LogException(ex);
                        }
                    }

                }
            }
        }

        /// <summary>
        /// Builds the attachment list from the Attachments value after ProcessStringField. For
        /// example, text with a local path line, a blank line and an https line gives two entries:
        /// the path is used in place and the URL is downloaded. An entry that passes neither test
        /// throws NotSupportedException, which the per-entry catch logs, so the result can be
        /// shorter than the list or empty.
        /// </summary>
        FaxAttachment[] GetAttachments()
        {
            var result = new List<FaxAttachment>();
            
            // Outgoing attachments

            string attachmentList = ProcessStringField(Attachments);

            if (!string.IsNullOrEmpty(attachmentList))
            {
                foreach (var attachment in attachmentList.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    // A whitespace-only line trims to an empty string, fails both tests below and
                    // is logged as unsupported.
                    string attachmentPath = attachment.Trim();
                    try
                    {
                        // A local path must both exist and pass IsInFilesFolder. Otherwise it
                        // falls through to the URL test and is rejected unless it is also an
                        // absolute web URL.
                        if (File.Exists(attachmentPath) && SharePointWorkflowHelpers.IsInFilesFolder(attachmentPath))
                        {
                            result.Add(new FaxAttachment(attachmentPath));
                        }
                        else if (Uri.IsWellFormedUriString(attachmentPath, UriKind.Absolute) && SharePointWorkflowHelpers.IsWebUrl(attachmentPath))
                        {
                            // Download file

                            WebRequest webRequest = WebRequest.Create(attachmentPath);
                            // Default network credentials are attached only for farm URLs; other
                            // web addresses are requested without credentials.
                            if (SharePointWorkflowHelpers.IsFarmUrl(attachmentPath))
                            {
                                webRequest.Credentials = CredentialCache.DefaultNetworkCredentials;
                            }

                            using WebResponse webResponse = webRequest.GetResponse();

                            String fileName = GetFileNameFromResponse(webResponse);
                            result.Add(new FaxAttachment(fileName, webResponse.GetResponseStream()));

                        }
                        else
                        {
                            throw new NotSupportedException("Could not process '" + attachmentPath + "' attachment.");
                        }
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine(ex.ToString());
                        LogException(ex);
                    }
                }
            }
            
            return result.ToArray();
        }

        /// <summary>
        /// Uses the filename attribute of Content-Disposition, decoded by
        /// FileNameHelper.DecodeString, when it is present and non-empty. Otherwise it uses the
        /// last segment of the response URI, and it returns Unknown.dat if reading that throws.
        /// </summary>
        String GetFileNameFromResponse(WebResponse webResponse)
        {
            string fileName = webResponse.Headers["Content-Disposition"];

            if (!string.IsNullOrEmpty(fileName))
            {
                string displayNameHeader;
                Hashtable ht;

                ContentDispositionParser.ParseHeaderAttributes(fileName, out displayNameHeader, out ht);

                var value = ht["filename"];
                if (!string.IsNullOrEmpty((string)value))
                {
                    return FileNameHelper.DecodeString((string)ht["filename"]);
                }
            }

            try
            {
                // LocalPath leaves out the query string, so a response from
                // .../docs/report.pdf?v=2 gives report.pdf.
                return Path.GetFileName(webResponse.ResponseUri.LocalPath);
            }
            catch
            {
            }

            return "Unknown.dat";
        }
        #endregion
    }
}
