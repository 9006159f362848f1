/*
 * Adds attachments to one SharePoint list item as a workflow activity, reading the sources from
 * the Attachments text with one source per line. Execute checks the license, keeps the execution
 * context for the duration of the call and runs RunWorkflow with elevated privileges. RunWorkflow
 * finds the target item, either from ListItemUrl or from __ListId plus __ListItem, and hands it to
 * a helper callback. Each line is read as a SharePoint file, a local file or a web URL, and the
 * item is updated once at the end. GetWebFileName names files downloaded from the web.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Collections;
using System.Web;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Workflow.ComponentModel;
using System.Workflow.ComponentModel.Design;
using System.Workflow.ComponentModel.Serialization;
using System.Workflow.ComponentModel.Compiler;
using System.Workflow.Activities;
using System.Workflow.Runtime;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using System.Net;

namespace Prirador.Sharepoint.Activities
{
	[System.ComponentModel.LicenseProviderAttribute(typeof(ZaltaVex.Licensing.v3.SecureLicenseManager))]
	public class UploadAttachments: BaseSharepointActivity
	{
		/// <summary>
		/// Registers the workflow dependency property that stores the __Context value; the property
		/// below only reads and writes through it.
		/// </summary>
		public static readonly DependencyProperty __ContextProperty = DependencyProperty.Register("__Context", typeof(Microsoft.SharePoint.WorkflowActions.WorkflowContext), typeof(Prirador.Sharepoint.Activities.UploadAttachments));

		[Description("Current SharePoint Site")]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		[ValidationOption(ValidationOption.Required)]
		public Microsoft.SharePoint.WorkflowActions.WorkflowContext __Context
		{
			get
			{
				return ((Microsoft.SharePoint.WorkflowActions.WorkflowContext) (base.GetValue(Prirador.Sharepoint.Activities.UploadAttachments.__ContextProperty)));
			}
			set
			{
				base.SetValue(Prirador.Sharepoint.Activities.UploadAttachments.__ContextProperty, value);
			}
		}

		public static readonly DependencyProperty __ListIdProperty = DependencyProperty.Register("__ListId", typeof(System.String), typeof(Prirador.Sharepoint.Activities.UploadAttachments));

		[Description("ID of the list we are working with")]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		[ValidationOption(ValidationOption.Required)]
		public string __ListId
		{
			get
			{
				return ((string) (base.GetValue(Prirador.Sharepoint.Activities.UploadAttachments.__ListIdProperty)));
			}
			set
			{
				base.SetValue(Prirador.Sharepoint.Activities.UploadAttachments.__ListIdProperty, value);
			}
		}

		/// <summary>
		/// Being an Int32 property, __ListItem reads as 0 when never bound.
		/// </summary>
		public static readonly DependencyProperty __ListItemProperty = DependencyProperty.Register("__ListItem", typeof(System.Int32), typeof(Prirador.Sharepoint.Activities.UploadAttachments));

		[Description("ID of the list item we are working with")]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		[ValidationOption(ValidationOption.Required)]
		public int __ListItem
		{
			get
			{
				return ((int) (base.GetValue(Prirador.Sharepoint.Activities.UploadAttachments.__ListItemProperty)));
			}
			set
			{
				base.SetValue(Prirador.Sharepoint.Activities.UploadAttachments.__ListItemProperty, value);
			}
		}

		public static readonly DependencyProperty ListItemUrlProperty = DependencyProperty.Register("ListItemUrl", typeof(System.String), typeof(Prirador.Sharepoint.Activities.UploadAttachments));

		[Description("URL of the list item")]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		[ValidationOption(ValidationOption.Required)]
		public string ListItemUrl
		{
			get
			{
				return ((string) (base.GetValue(Prirador.Sharepoint.Activities.UploadAttachments.ListItemUrlProperty)));
			}
			set
			{
				base.SetValue(Prirador.Sharepoint.Activities.UploadAttachments.ListItemUrlProperty, value);
			}
		}

		public static readonly DependencyProperty AttachmentsProperty = DependencyProperty.Register("Attachments", typeof(System.String), typeof(Prirador.Sharepoint.Activities.UploadAttachments));

		[Description("Attachments")]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		[ValidationOption(ValidationOption.Required)]
		public string Attachments
		{
			get
			{
				return ((string) (base.GetValue(Prirador.Sharepoint.Activities.UploadAttachments.AttachmentsProperty)));
			}
			set
			{
				base.SetValue(Prirador.Sharepoint.Activities.UploadAttachments.AttachmentsProperty, value);
			}
		}

		public UploadAttachments()
		{
			

			this.InitializeComponent();
		}

		/// <summary>
		/// A failed license check returns Closed without touching the list item. Errors from
		/// RunWorkflow are traced, logged and rethrown, and ExecutionContext is cleared in finally
		/// whether or not the call succeeds.
		/// </summary>
		protected override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
		{
			VLicense lvl = new VLicense();
			if (!lvl.CheckLicense(this, executionContext, true))
				// Closed means that validation activity execution
				return ActivityExecutionStatus.Closed;
			try
			{
				// Set the current execution context
				ExecutionContext = executionContext;
				// Upgrade to elevated privileges so that the code can make a change to the current Web.
				SPSecurity.RunWithElevatedPrivileges(RunWorkflow);
			}
			catch (System.Exception ex)
			{
				Trace.WriteLine(ex.ToString());
				LogException(ex);
				throw;
			}
			finally
			{
				// Unset the current execution context
				ExecutionContext = null;
			}
			return base.Execute(executionContext);
		}

		private void RunWorkflow()
		{
			// An empty ListItemUrl makes the code look up the item instead. new Guid throws a
			// FormatException when __ListId is not GUID text. The URL is the web URL, a slash and
			// the item's relative URL, so a web W and an item URL Lists/L/5_.000 give
			// W/Lists/L/5_.000.
			string itemUrl = ListItemUrl;
			if (string.IsNullOrEmpty(itemUrl))
			{
				SPListItem listItem = __Context.Web.Lists[new Guid(__ListId)].GetItemById(__ListItem);
				itemUrl = __Context.Web.Url + "/" + listItem.Url;
			}

			SharePointWorkflowHelpers.InvokeWithResolvedListItem(__Context.Web, this, itemUrl, (listItem) =>
			{
				if (listItem == null)
					throw new ArgumentNullException("listItem");
				// Splitting on both CR and LF with RemoveEmptyEntries makes "a\r\n\r\nb" yield
				// just "a" and "b", so both Windows and Unix line endings work.
				string attachmentsdata = ProcessStringField(Attachments);
				foreach (string attachement in attachmentsdata.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
				{
					string src = attachement.Trim();
					// The sources are tried in order: a SharePoint file found by the helper, then
					// a local file the helper accepts, then an absolute web URL. Any other line
					// throws NotSupportedException. The catch below logs that error, or any other
					// failure, and moves on to the next line, so one bad source does not stop the
					// rest.
					try
					{
						SPFile attFile = SharePointWorkflowHelpers.GetFileAsUser(__Context.Web, this, src);

						if (attFile != null)
						{
							listItem.Attachments.Add(attFile.Name, attFile.OpenBinary());
						}
						else if (global::System.IO.File.Exists(src) && SharePointWorkflowHelpers.IsInFilesFolder(src))
						{
							using (Stream stream = global::System.IO.File.OpenRead(src))
							{
								byte[] data = SharePointWorkflowHelpers.ReadStreamToBytes(stream);
								listItem.Attachments.Add(System.IO.Path.GetFileName(src), data);
							}
						}
						else if (System.Uri.IsWellFormedUriString(src, UriKind.Absolute) && SharePointWorkflowHelpers.IsWebUrl(src))
						{
							WebRequest webRequest = WebRequest.Create(src);
							// Only URLs that IsFarmUrl accepts are sent with the running process's
							// default network credentials; other URLs are requested without
							// credentials.
							if (SharePointWorkflowHelpers.IsFarmUrl(src))
							{
								webRequest.Credentials = CredentialCache.DefaultNetworkCredentials;
							}
							WebResponse webResponse = webRequest.GetResponse();
							string fileName = GetWebFileName(webResponse);
							using (Stream stream = webResponse.GetResponseStream())
							{
								byte[] data = SharePointWorkflowHelpers.ReadStreamToBytes(stream);
								listItem.Attachments.Add(fileName, data);
							}
						}
						else
						{
							throw new NotSupportedException("Could not process '" + src + "' attachment.");
						}
					}
					catch (Exception ex)
					{
						LogException(ex);
					}
				}
				// Attachments added in the loop are saved here in a single Update, even if some
				// lines failed.
				listItem.Update();
			});
		}

		/// <summary>
		/// The filename attribute of a Content-Disposition header is preferred and decoded by
		/// DecodeString. Without it, the last segment of the response URI's local path is used. If
		/// reading that path throws, the name is Unknown.dat.
		/// </summary>
		private string GetWebFileName(WebResponse webResponse)
		{
			var contentDispositionValue = webResponse.Headers["Content-Disposition"];
			if (!string.IsNullOrEmpty(contentDispositionValue))
			{
				string value;
				Hashtable parts;
				Prirador.Sharepoint.Activities.Net.Mail.ContentDispositionParser.ParseHeaderAttributes(contentDispositionValue,
					out value, out parts);
				var filename = (string)parts["filename"];
				if (!string.IsNullOrEmpty(filename))
					return Net.Mail.FileNameHelper.DecodeString(filename);
			}
			try
			{
				return System.IO.Path.GetFileName(webResponse.ResponseUri.LocalPath);
			}
			catch
			{
			}
			return "Unknown.dat";
		}

		/// <summary>
		/// Sets the activity Name; the constructor calls it.
		/// </summary>
		[DebuggerNonUserCode]
		private void InitializeComponent()
		{
			this.Name = "UploadAttachments";
		}
	}
}
