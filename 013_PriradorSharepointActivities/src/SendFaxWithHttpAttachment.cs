/*
 * Sends faxes from SharePoint workflows in two more ways. SendFaxWithHttpAttachment downloads a
 * single file from an http or https URL, and SendFaxWithListItemAttachments gathers a list item's
 * attachments and its document file. Both follow the same path: Execute checks the license, stores
 * the execution context, runs ExecuteInternal with elevated privileges and clears the context
 * afterwards. ExecuteInternal calls GetAttachments, sends through FaxSender.SendAttachedDocument,
 * logs per-attachment errors and deletes temp copies. FaxAttachment carries a local path, a delete
 * flag and an error. Its stream constructor copies data into a new temp file marked for deletion,
 * which is how every downloaded or SharePoint-stored file here reaches the sender.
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
    public class SendFaxWithHttpAttachment : BaseSharepointActivity
    {
        #region Dependency Properties

        public static readonly DependencyProperty __ContextProperty = DependencyProperty.Register(
            "__Context",
            typeof(WorkflowContext),
            typeof(SendFaxWithHttpAttachment));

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
        /// metadata; the other string properties are registered without a default.
        /// </summary>
        public static readonly DependencyProperty FaxServerNameProperty = DependencyProperty.Register(
            "FaxServerName",
            typeof(string),
            typeof(SendFaxWithHttpAttachment),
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
            typeof(SendFaxWithHttpAttachment),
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
            typeof(SendFaxWithHttpAttachment));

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
            typeof(SendFaxWithHttpAttachment),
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
        /// At run time an empty AttachmentFileName is allowed, and GetAttachments then takes the
        /// name from the response. Only its extension matters, because the stream constructor uses
        /// nothing else of the name when it picks the temp file path.
        /// </summary>
        public static readonly DependencyProperty AttachmentFileNameProperty = DependencyProperty.Register(
            "AttachmentFileName",
            typeof(string),
            typeof(SendFaxWithHttpAttachment));

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [ValidationOption(ValidationOption.Required)]
        [Description("Name of the attachment.")]
        [Browsable(true)]
        public string AttachmentFileName
        {
            get
            {
                return ((string)(base.GetValue(AttachmentFileNameProperty)));
            }
            set
            {
                base.SetValue(AttachmentFileNameProperty, value);
            }
        }

        /// <summary>
        /// AttachmentWebUrl is passed through ProcessStringField before use and must then be an
        /// http or https address; otherwise GetAttachments throws ArgumentException.
        /// </summary>
        public static readonly DependencyProperty AttachmentWebUrlProperty = DependencyProperty.Register(
            "AttachmentWebUrl",
            typeof(string),
            typeof(SendFaxWithHttpAttachment));

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [ValidationOption(ValidationOption.Required)]
        [Description("Url of the file to be downloaded and attached to the email.")]
        [Browsable(true)]
        public string AttachmentWebUrl
        {
            get
            {
                return ((string)(base.GetValue(AttachmentWebUrlProperty)));
            }
            set
            {
                base.SetValue(AttachmentWebUrlProperty, value);
            }
        }
        #endregion

        public SendFaxWithHttpAttachment()
        {
            InitializeComponent();
        }

        [DebuggerNonUserCode]
        private void InitializeComponent()
        {
            this.Name = "SendFaxWithHttpAttachment";
        }

        #region Execute method

        /// <summary>
        /// A failed license check closes the activity without sending. Any exception from
        /// GetAttachments or the send is traced, logged and rethrown. Unlike bad entries in the
        /// multi-attachment activity, a bad URL here therefore faults the activity.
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
                // ExecuteInternal is parameterless, so the context is kept on the instance while
                // it runs and cleared in the finally block.
                this.ExecutionContext = executionContext;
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
        /// GetAttachments here returns exactly one attachment or throws, so the length check always
        /// passes. The single temp copy is deleted after sending, and a failed delete is only
        /// logged.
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
        /// Downloads the file at AttachmentWebUrl and wraps it as one temp-file attachment. Nothing
        /// is caught here: a non-web scheme, a malformed URL rejected by WebRequest.Create, or a
        /// failed request all propagate to Execute.
        /// </summary>
        FaxAttachment[] GetAttachments()
        {
            var result = new List<FaxAttachment>();

            // Download file

            string url = ProcessStringField(AttachmentWebUrl);
            // The scheme check runs before any request is built, so a value such as a local path
            // never reaches WebRequest.Create.
            if (!SharePointWorkflowHelpers.IsWebUrl(url))
            {
                throw new ArgumentException("Attachment url '" + url + "' must use http or https.");
            }
            WebRequest webRequest = WebRequest.Create(url);
            // Only farm URLs get the default network credentials; other hosts are requested
            // without any.
            if (SharePointWorkflowHelpers.IsFarmUrl(url))
            {
                webRequest.Credentials = CredentialCache.DefaultNetworkCredentials;
            }

            using WebResponse webResponse = webRequest.GetResponse();

            // The response stays open until this method returns, so the FaxAttachment built below
            // copies the stream into its temp file first.
            string attachmentFileName = AttachmentFileName;

            // An explicit AttachmentFileName wins over the response. For example, scan.tif gives a
            // temp file ending in .tif whatever the server reports.
            if (String.IsNullOrEmpty(attachmentFileName))
                attachmentFileName = GetFileNameFromResponse(webResponse);

            result.Add(new FaxAttachment(attachmentFileName, webResponse.GetResponseStream()));

            return result.ToArray();
        }

        /// <summary>
        /// Called only when AttachmentFileName is empty. It prefers the decoded Content-Disposition
        /// filename, then the URI path, then Unknown.dat.
        /// </summary>
        String GetFileNameFromResponse(WebResponse webResponse)
        {
            string fileName = webResponse.Headers["Content-Disposition"];

            if (!string.IsNullOrEmpty(fileName))
            {
                string displayNameHeader;
                Hashtable ht;

                // Only the filename attribute from the parsed table is read; the display value
                // returned alongside it is not used.
                ContentDispositionParser.ParseHeaderAttributes(fileName, out displayNameHeader, out ht);

                // A missing key reads as null from the Hashtable, so a missing or empty filename
                // falls through to the URI-based name below.
                var value = ht["filename"];
                if (!string.IsNullOrEmpty((string)value))
                {
                    return FileNameHelper.DecodeString((string)ht["filename"]);
                }
            }

            try
            {
                // LocalPath leaves out the query, so .../files/report.pdf?id=7 gives report.pdf.
                // Any exception here is swallowed and Unknown.dat is returned.
                return Path.GetFileName(webResponse.ResponseUri.LocalPath);
            }
            catch
            {
            }

            return "Unknown.dat";
        }
        #endregion
    }



    [LicenseProvider(typeof(ZaltaVex.Licensing.v3.SecureLicenseManager))]
    public class SendFaxWithListItemAttachments : BaseSharepointActivity
    {
        #region Dependency Properties

        /// <summary>
        /// GetAttachments reads __Context.Web first to open the site, so this must be set before
        /// Execute runs.
        /// </summary>
        public static readonly DependencyProperty __ContextProperty = DependencyProperty.Register(
            "__Context",
            typeof(WorkflowContext),
            typeof(SendFaxWithListItemAttachments));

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
        /// ListId holds the list's GUID as text. GetAttachments parses it with new Guid, so a value
        /// that is not a GUID throws FormatException and faults the activity.
        /// </summary>
        public static readonly DependencyProperty ListIdProperty = DependencyProperty.Register(
            "ListId",
            typeof(string),
            typeof(SendFaxWithListItemAttachments));

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [ValidationOption(ValidationOption.Required)]
        [Description("ID of the list we are working with")]
        [Browsable(true)]
        public string ListId
        {
            get
            {
                return ((string)(base.GetValue(ListIdProperty)));
            }
            set
            {
                base.SetValue(ListIdProperty, value);
            }
        }

        /// <summary>
        /// ListItem is the integer item ID that GetAttachments passes to GetItemById.
        /// </summary>
        public static readonly DependencyProperty ListItemProperty = DependencyProperty.Register(
            "ListItem",
            typeof(int),
            typeof(SendFaxWithListItemAttachments));

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [ValidationOption(ValidationOption.Required)]
        [Description("ID of the list item we are working with")]
        [Browsable(true)]
        public int ListItem
        {
            get
            {
                return ((int)(base.GetValue(ListItemProperty)));
            }
            set
            {
                base.SetValue(ListItemProperty, value);
            }
        }

        /// <summary>
        /// FaxServerName, FaxSubject and RecipientName default to an empty string;
        /// RecipientFaxNumber has no default metadata.
        /// </summary>
        public static readonly DependencyProperty FaxServerNameProperty = DependencyProperty.Register(
            "FaxServerName",
            typeof(string),
            typeof(SendFaxWithListItemAttachments),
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
            typeof(SendFaxWithListItemAttachments),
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
            typeof(SendFaxWithListItemAttachments));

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
            typeof(SendFaxWithListItemAttachments),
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
        #endregion

        public SendFaxWithListItemAttachments()
        {
            InitializeComponent();
        }

        [DebuggerNonUserCode]
        private void InitializeComponent()
        {
            this.Name = "SendFaxWithListItemAttachments";
        }

        #region Execute method

        /// <summary>
        /// This follows the same flow as the other fax activities. A failed license check closes
        /// without sending, and errors from reading the list or sending are logged and rethrown.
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
                // The context is kept on the instance only while the elevated delegate runs, and
                // the finally block resets it.
                this.ExecutionContext = executionContext;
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
        /// An item with no attachments and no document file gives an empty array, so nothing is
        /// sent and no error is raised. Every attachment here comes from the stream constructor, so
        /// each is a temp copy deleted after the send.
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
        /// Opens the site through SetUserToken.OpenSiteAsUser for the context web's URL, finds the
        /// list by ListId and the item by ListItem. List attachments are added first and the item's
        /// document file last, which is the order of the array passed to the sender. The site and
        /// web are disposed by the using blocks only after every stream has been copied to a temp
        /// file.
        /// </summary>
        FaxAttachment[] GetAttachments()
        {
            var result = new List<FaxAttachment>();

            using (SPSite elevatedSite = SetUserToken.OpenSiteAsUser(__Context.Web, this, __Context.Web.Url))
            {
                using (SPWeb elevatedWeb = elevatedSite.OpenWeb())
                {
                    // Lists is indexed by GUID here, so ListId must parse before the item is
                    // fetched by its numeric ID.
                    SPList spList = elevatedWeb.Lists[new Guid(ListId)];
                    SPListItem spListItem = spList.GetItemById(ListItem);

                    // List attachments
                    if (spListItem.Fields.ContainsField("Attachments"))
                    {
                        // This runs only when the item's fields include Attachments. Each
                        // attachment name is appended to UrlPrefix to form the URL that GetFile
                        // needs.
                        for (int i = 0; i < spListItem.Attachments.Count; i++)
                        {
                            SPFile spAttachment = spListItem.Web.GetFile(spListItem.Attachments.UrlPrefix + spListItem.Attachments[i]);
                            // The stream's content is copied to a temp file in the constructor
                            // while elevatedWeb is still open; the SharePoint file name
                            // contributes only its extension.
                            result.Add(new FaxAttachment(spAttachment.Name, spAttachment.OpenBinaryStream()));
                        }
                    }

                    // Document file
                    if (spListItem.File != null)
                    {
                        // For an item that has its own file, that file is faxed after the
                        // attachments; items without a file skip this step.
                        result.Add(new FaxAttachment(spListItem.File.Name, spListItem.File.OpenBinaryStream()));
                    }

                }
            }

            return result.ToArray();
        }

        #endregion
    }

    namespace Net.Fax
    {
        /// <summary>
        /// A file to be sent by fax.
        /// </summary>
        internal class FaxAttachment
        {
            /// <summary>
            /// _Path is the file the sender reads and _Remove marks it for deletion after sending.
            /// _Exception is read by the activities after the send and logged when non-null.
            /// </summary>
            string _Path;
            bool _Remove;
            Exception _Exception;

            /// <summary>
            /// The local path of the file
            /// </summary>
            public string FilePath
            {
                get { return _Path; }
                set { _Path = value; }
            }

            /// <summary>
            /// Use <see langword="true"/> to automatically remove the attached file.
            /// </summary>
            public bool DeleteAfterSend
            {
                get { return _Remove; }
                set { _Remove = value; }
            }

            /// <summary>
            /// Exception that occurred when faxing the attachment.
            /// </summary>
            public Exception Error
            {
                get { return _Exception; }
                set { _Exception = value; }
            }

            /// <summary>
            /// Basic construct.
            /// </summary>
            public FaxAttachment()
            {
            }

            /// <summary>
            /// Create a Asset from the provided file path.
            /// </summary>
            /// <param name="filePath">The local file path to the asset.</param>
            /// <exception cref="ArgumentNullException"><paramref name="filePath"/> is null.</exception>
            public FaxAttachment(string filePath)
            {
                // A null path throws ArgumentNullException. DeleteAfterSend stays false, so the
                // file at filePath is left in place after sending.
                if (filePath == null)
                    throw new ArgumentNullException("filePath");

                _Path = filePath;
                _Remove = false;
            }

            /// <summary>
            /// Create a Asset from the provided file path.
            /// </summary>
            /// <param name="filePath">The local file path to the asset.</param>
            /// <param name="removeOnDelete"><see langword="true"/> to auto remove the file.</param>
            /// <exception cref="ArgumentNullException"><paramref name="filePath"/> is null.</exception>
            public FaxAttachment(string filePath, bool removeOnDelete)
            {
                // This works like the path-only constructor except that the caller decides whether
                // the file is deleted after the fax is sent.
                if (filePath == null)
                    throw new ArgumentNullException("filePath");

                _Path = filePath;
                _Remove = removeOnDelete;
            }

            /// <summary>
            /// Creates an Asset from a stream.  The stream's contents are written to a temporary file.
            /// The temporary file is marked for removal after sending.
            /// </summary>
            /// <param name="fileName">The file name for the attachment.</param>
            /// <param name="sourceStream">The stream containing the asset data.</param>
            /// <exception cref="ArgumentNullException"><paramref name="fileName"/> was null.</exception>
            public FaxAttachment(string fileName, Stream sourceStream)
            {
                // Only fileName's extension is used below; the name itself is not stored.
                if (fileName == null)
                    throw new ArgumentNullException("fileName");

                // GetTempFileName creates an empty temp file and returns its path, and the data is
                // written to that path plus fileName's extension. For example, tmp5A1.tmp with
                // report.pdf gives tmp5A1.tmp.pdf, which OpenOrCreate creates. A name without an
                // extension adds nothing.
                _Path = Path.GetTempFileName() + Path.GetExtension(fileName);
                // The temp copy belongs to this attachment, so it is marked for removal, and the
                // activities delete it once the fax is sent.
                _Remove = true;

                using (var fout = new FileStream(_Path, FileMode.OpenOrCreate, FileAccess.Write))
                {
                    // The data is copied in chunks of the buffer length, from the stream's current
                    // position until Read returns 0. Each Write uses the count actually read, so a
                    // short final chunk is written exactly. The source stream is left open for its
                    // owner.
                    byte[] buffer = new byte[0xfa00];
                    int len = 0;
                    while ((len = sourceStream.Read(buffer, 0, 0xfa00)) > 0)
                        fout.Write(buffer, 0, len);
                    fout.Flush();
                    fout.Close();
                }
            }
        }
    }
}
