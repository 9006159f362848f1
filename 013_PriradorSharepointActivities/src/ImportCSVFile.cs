/*
 * Imports the rows of a CSV file into a SharePoint list as a workflow activity. Execute checks a
 * license, stores the execution context, and runs Run under elevated privileges. Run opens the
 * destination site from ListUrl and finds the target list and folder. It then turns the Delimiter
 * and Quote settings into characters, opens the CSV through ResolveReader, builds a
 * header-to-field mapping, and passes everything to ListItemHelper.ImportRows. ResolveReader tries
 * a local file first, then a SharePoint file, then a plain web request.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WorkflowActions;
using System.Net;
using System.Workflow.ComponentModel;
using System.Workflow.ComponentModel.Compiler;
using Prirador.Sharepoint.Activities.Net.Csv;
using Prirador.Sharepoint.Activities.Utils;
using System.ComponentModel;
using ZaltaVex.Licensing.v3;

namespace Prirador.Sharepoint.Activities
{
    [LicenseProvider(typeof(ZaltaVex.Licensing.v3.SecureLicenseManager))]
    public class ImportCSVFile : BaseSharepointActivity
	{
		public static readonly DependencyProperty __ContextProperty = DependencyProperty.Register("__Context", typeof(WorkflowContext), typeof(ImportCSVFile));
		public static readonly DependencyProperty CsvFileUrlProperty = DependencyProperty.Register("CsvFileUrl", typeof(string), typeof(ImportCSVFile));
		public static readonly DependencyProperty ListUrlProperty = DependencyProperty.Register("ListUrl", typeof(string), typeof(ImportCSVFile));
		public static readonly DependencyProperty MappingProperty = DependencyProperty.Register("Mapping", typeof(string), typeof(ImportCSVFile));
		/// <summary>
		/// The default strings here are the same ones ResolveDelimiterAndQuote recognises, so an
		/// unset property still resolves to a comma and a double quote.
		/// </summary>
		public static readonly DependencyProperty DelimiterProperty = DependencyProperty.Register("Delimiter", typeof(string), typeof(ImportCSVFile), new PropertyMetadata(","));
		public static readonly DependencyProperty QuoteProperty = DependencyProperty.Register("Quote", typeof(string), typeof(ImportCSVFile), new PropertyMetadata("\""));
		public static readonly DependencyProperty TriggerUpdateEventProperty = DependencyProperty.Register("TriggerUpdateEvent", typeof(bool), typeof(ImportCSVFile), new PropertyMetadata(false));

		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		[Browsable(true)]
		[ValidationOption(ValidationOption.Required)]
		[Description("Current SharePoint Site")]
		public WorkflowContext __Context
		{
			get { return (WorkflowContext)GetValue(__ContextProperty); }
			set { SetValue(__ContextProperty, value); }
		}

		[ValidationOption(ValidationOption.Required)]
		[Description("URL of the csv file")]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public string CsvFileUrl
		{
			get { return (string)GetValue(CsvFileUrlProperty); }
			set { SetValue(CsvFileUrlProperty, value); }
		}

		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		[ValidationOption(ValidationOption.Required)]
		[Description("Destination list url")]
		[Browsable(true)]
		public string ListUrl
		{
			get { return (string)GetValue(ListUrlProperty); }
			set { SetValue(ListUrlProperty, value); }
		}

		[Browsable(true)]
		[Description("Mapping")]
		[ValidationOption(ValidationOption.Required)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public string Mapping
		{
			get { return (string)GetValue(MappingProperty); }
			set { SetValue(MappingProperty, value); }
		}

		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		[ValidationOption(ValidationOption.Required)]
		[Browsable(true)]
		[Description("Delimiter")]
		public string Delimiter
		{
			get { return (string)GetValue(DelimiterProperty); }
			set { SetValue(DelimiterProperty, value); }
		}

		[Description("Quote")]
		[ValidationOption(ValidationOption.Required)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		[Browsable(true)]
		public string Quote
		{
			get { return (string)GetValue(QuoteProperty); }
			set { SetValue(QuoteProperty, value); }
		}

		[Description("TriggerUpdateEvent")]
		[DefaultValue(false)]
		[ValidationOption(ValidationOption.Required)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		[Browsable(true)]
		public bool TriggerUpdateEvent
		{
			get { return (bool)GetValue(TriggerUpdateEventProperty); }
			set { SetValue(TriggerUpdateEventProperty, value); }
		}

		public ImportCSVFile()
		{
			InitializeComponent();
		}

		[DebuggerNonUserCode]
		private void InitializeComponent()
		{
			this.Name = "ImportCSVFile";
		}

		protected override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
		{
            //CHECK LICENSE
            VLicense v = new VLicense();
            // When the license check fails, the activity closes at once and imports nothing.
            if (!v.CheckLicense(this, executionContext, true))
            {
                return ActivityExecutionStatus.Closed;
            }
            try
			{
				// Run takes no parameters, so the context is handed over through this property.
				// The finally block clears it whether the import succeeds or throws.
				ExecutionContext = executionContext;
				SPSecurity.RunWithElevatedPrivileges(Run);
			}
			catch (Exception ex)
			{
				Trace.WriteLine(ex.ToString());
				LogException(ex);
				// The exception is rethrown after tracing and logging, so the workflow still sees
				// the failure.
				throw;
			}
			finally
			{
				ExecutionContext = null;
			}

			return base.Execute(executionContext);
		}

		private void Run()
		{
			var urlString = ListUrl;
			using (SPSite site = SetUserToken.OpenSiteAsUser(__Context.Web, this, urlString))
			{
				using (SPWeb web = site.OpenWeb())
				{
					// GetFolder accepts either the list's root URL or a subfolder URL, which lets
					// ListUrl aim at a folder inside the list.
					SPFolder listFolder = web.GetFolder(urlString);
					if (!listFolder.Exists)
					{
						throw new InvalidOperationException(string.Format("List at {0} does not exist!", ListUrl));
					}

					// Looking the list up by the folder's ParentListId works for both the root and
					// a nested folder.
					SPList list = web.Lists[listFolder.ParentListId];
					// For ListUrl ".../Lists/Orders" the folder is the root, so folder is empty.
					// For ".../Lists/Orders/Archive" it is that folder's server-relative URL.
					string folder = list.RootFolder.UniqueId != listFolder.UniqueId ? listFolder.ServerRelativeUrl : string.Empty;
					// CsvFileUrl is run through ProcessStringField before it is resolved.
					var csvFileUrl = ProcessStringField(CsvFileUrl);

                    char delimeterChar;
                    char quoteChar;
                    ResolveDelimiterAndQuote(out delimeterChar, out quoteChar);
					// The first row is read as headers and '#' marks comment lines. The same quote
					// character fills both quote-related arguments, and only unquoted values are
					// trimmed.
					using (
						var csvReader = new CsvReader(ResolveReader(csvFileUrl), true,
													  delimeterChar, quoteChar, quoteChar, '#',
													  ValueTrimmingOptions.UnquotedOnly))
					{
						// The mapping needs the header row, so it can only be built after the
						// reader has opened the file.
						var mapping = ResolveMapping(ProcessStringField(Mapping), csvReader.GetFieldHeaders());

						// ContinueOnError is fixed to true, while StartWorkflows follows
						// TriggerUpdateEvent.
						ListItemHelper.ImportRows(csvReader, mapping, list, folder,
                            new FlagPair{
								ContinueOnError = true,
								StartWorkflows = TriggerUpdateEvent
							});
					}
				}
			}
		}

        /// <summary>
        /// Any value not matched below keeps the comma or double-quote default. For example, "TAB"
        /// gives '\t' and "|" gives ','.
        /// </summary>
        private void ResolveDelimiterAndQuote(out char delimeterChar, out char quoteChar)
        {
            delimeterChar = ',';
            switch (Delimiter)
            {
                case ",":
                    delimeterChar = ',';
                    break;
                case ";":
                    delimeterChar = ';';
                    break;
                case " ":
                    delimeterChar = ' ';
                    break;
                case "TAB":
                    delimeterChar = '\t';
                    break;
            }

            quoteChar = '"';
            switch (Quote)
            {
                case "\"":
                    quoteChar = '"';
                    break;
                case "'":
                    quoteChar = '\'';
                    break;
                case " ":
                    quoteChar = ' ';
                    break;
            }
	    }

		/// <summary>
		/// With no mapping text, each CSV header maps to a field of the same name. Two columns with
		/// the same header make Dictionary.Add throw.
		/// </summary>
		private static Dictionary<string, string> ResolveMapping(string text, string[] headers)
		{
			if (string.IsNullOrEmpty(text))
			{
				var map = new Dictionary<string, string>();
				foreach (var header in headers)
				{
					map.Add(header, header);
				}
				return map;
			}
			// Non-empty mapping text is parsed by ParseBulkUpdate, with null as its first
			// argument.
			return ListItemHelper.ParseBulkUpdate(null, text);
		}

		/// <summary>
		/// Sources are tried in a fixed order: an existing file that IsInFilesFolder accepts, then
		/// a SharePoint file at an absolute URL, then an absolute web URL. Anything else raises
		/// NotSupportedException.
		/// </summary>
		private static TextReader ResolveReader(string uri)
		{
			if (File.Exists(uri) && SharePointWorkflowHelpers.IsInFilesFolder(uri))
				return new StreamReader(uri, true);

			StreamReader reIn;
			if (TryResolveAbsoluteSp2010Uri(uri, out reIn))
				return reIn;

			if (Uri.IsWellFormedUriString(uri, UriKind.Absolute) && SharePointWorkflowHelpers.IsWebUrl(uri))
			{
				WebRequest request = WebRequest.Create(uri);
				if (SharePointWorkflowHelpers.IsFarmUrl(uri))
				{
					// Only farm URLs get the process's default network credentials; other web URLs
					// are requested without credentials.
					request.Credentials = CredentialCache.DefaultNetworkCredentials;
				}
				WebResponse response = request.GetResponse();
				return new StreamReader(response.GetResponseStream());
			}

			throw new NotSupportedException("Could not resolve '" + uri + "' file.");
		}

		/// <summary>
		/// Any exception, such as a URL that is not a SharePoint site, is swallowed and gives
		/// false, so ResolveReader falls through to the web request.
		/// </summary>
		private static bool TryResolveAbsoluteSp2010Uri(string uri, out StreamReader reIn)
		{
			reIn = null;
			try
			{
				using (SPSite site = new SPSite(uri))
				{
					using (SPWeb web = site.OpenWeb())
					{
						var file = web.GetFile(uri);
						if (file.Exists)
						{
							// The whole file is copied into memory, so the returned reader stays
							// usable after the site and web are disposed.
							reIn = new StreamReader(new MemoryStream(file.OpenBinary()));
							return true;
						}
					}
				}
			}
			catch (Exception)
			{ }
			return false;
		}
	}
}
