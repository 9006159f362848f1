/*
 * Workflow activity that converts a stored InfoPath form into a PDF inside a SharePoint document
 * library. Dependency properties bound in the designer supply the source site, list and item, the
 * destination site and list, and the view name. The __Context, __ListId and __ListItem values fill
 * in when a source field or the destination site is empty. Execute checks the license and then
 * runs RunWithElevatedPrivileges, which resolves the form's absolute URL and the destination path,
 * using GetList for every list lookup, and passes both to InfoPathService. Every SPSite and SPWeb
 * is opened and disposed within its own step, so no SharePoint object outlives the call.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Collections.Generic;
using System.Workflow.ComponentModel;
using System.Workflow.ComponentModel.Compiler;
using System.Workflow.ComponentModel.Serialization;
using System.Workflow.Runtime;
using System.Diagnostics;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Workflow;
using Microsoft.SharePoint.WorkflowActions;
using Microsoft.SharePoint.Utilities;
using System.Data;
using Microsoft.SharePoint.Taxonomy;
using System.ServiceModel.Channels;
using ZaltaVex.Licensing.v3;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using Microsoft.Office.DocumentManagement.DocumentSets;
using System.Xml.Xsl;
using System.Xml.XPath;
using Prirador.Sharepoint.Activities.Utils;
using System.DirectoryServices;
using Prirador.Sharepoint.Activities.Extensions;
using Prirador.Sharepoint.Activities.Net.Converting;
using Prirador.Sharepoint.Activities.Net.Converting.InfoPath.Model;
namespace Prirador.Sharepoint.Activities
{
	[LicenseProvider(typeof(ZaltaVex.Licensing.v3.SecureLicenseManager))]
    public class ConvertInfoPathToPDF: BaseSharepointActivity
    {
	    #region Dependency Properties
	    /// <summary>
	    /// The workflow runtime binds to these registered DependencyProperty fields. Each wrapper
	    /// property below only forwards to GetValue and SetValue on its field, so the value lives
	    /// in the activity's property store and not in a CLR field.
	    /// </summary>
	    public static readonly DependencyProperty __ContextProperty = DependencyProperty.Register("__Context", typeof(Microsoft.SharePoint.WorkflowActions.WorkflowContext), typeof(Prirador.Sharepoint.Activities.ConvertInfoPathToPDF));

	     [ValidationOption(ValidationOption.Required)]
	    [Description("Current SharePoint Site")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		[Browsable(true)]
		
	    public Microsoft.SharePoint.WorkflowActions.WorkflowContext __Context
		{
			get
			{
				return ((Microsoft.SharePoint.WorkflowActions.WorkflowContext)(base.GetValue(Prirador.Sharepoint.Activities.ConvertInfoPathToPDF.__ContextProperty)));
			}
			set
			{
				base.SetValue(Prirador.Sharepoint.Activities.ConvertInfoPathToPDF.__ContextProperty, value);
			}
		}

		/// <summary>
		/// Used as the source list whenever SourceList is empty. Because it goes through GetList,
		/// it is tried first as a GUID, then as a list title, then as a web-relative URL.
		/// </summary>
		public static readonly DependencyProperty __ListIdProperty = DependencyProperty.Register("__ListId", typeof(System.String), typeof(Prirador.Sharepoint.Activities.ConvertInfoPathToPDF));

		 [ValidationOption(ValidationOption.Required)]
		[Description("ID of the list we are working with")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		[Browsable(true)]
		
		public System.String __ListId
		{
			get
			{
				return ((System.String)(base.GetValue(Prirador.Sharepoint.Activities.ConvertInfoPathToPDF.__ListIdProperty)));
			}
			set
			{
				base.SetValue(Prirador.Sharepoint.Activities.ConvertInfoPathToPDF.__ListIdProperty, value);
			}
		}

		/// <summary>
		/// Used as the item id only when SourceItem is empty. It is turned into text with ToString
		/// and then handled like any other SourceItem value.
		/// </summary>
		public static readonly DependencyProperty __ListItemProperty = DependencyProperty.Register("__ListItem", typeof(System.Int32), typeof(Prirador.Sharepoint.Activities.ConvertInfoPathToPDF));

		 [ValidationOption(ValidationOption.Required)]
		[Description("ID of the list item we are working with")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		[Browsable(true)]
		
		public System.Int32 __ListItem
		{
			get
			{
				return ((System.Int32)(base.GetValue(Prirador.Sharepoint.Activities.ConvertInfoPathToPDF.__ListItemProperty)));
			}
			set
			{
				base.SetValue(Prirador.Sharepoint.Activities.ConvertInfoPathToPDF.__ListItemProperty, value);
			}
		}

		/// <summary>
		/// Registered under the name SourceSiteURL, which differs from the SourceSite wrapper
		/// below. When empty, the workflow's current site URL is used.
		/// </summary>
		public static readonly DependencyProperty SourceSiteURLProperty = DependencyProperty.Register("SourceSiteURL", typeof(string), typeof(Prirador.Sharepoint.Activities.ConvertInfoPathToPDF));

		 [ValidationOption(ValidationOption.Required)]
		[Description("The URL of a source SharePoint site. If the value field is empty, current site will be used")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		[Browsable(true)]
		
		public string SourceSite
		{
			get
			{
				return ((string)(base.GetValue(Prirador.Sharepoint.Activities.ConvertInfoPathToPDF.SourceSiteURLProperty)));
			}
			set
			{
				base.SetValue(Prirador.Sharepoint.Activities.ConvertInfoPathToPDF.SourceSiteURLProperty, value);
			}
		}

		public static readonly DependencyProperty SourceListProperty = DependencyProperty.Register("SourceList", typeof(string), typeof(Prirador.Sharepoint.Activities.ConvertInfoPathToPDF));

		 [ValidationOption(ValidationOption.Required)]
		[Description("The list where the InfoPath form is. The value could be list name, guid or list url(the web site relative URL). If the value field is empty, current list will be used")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		[Browsable(true)]
		
		public string SourceList
		{
			get
			{
				return ((string)(base.GetValue(Prirador.Sharepoint.Activities.ConvertInfoPathToPDF.SourceListProperty)));
			}
			set
			{
				base.SetValue(Prirador.Sharepoint.Activities.ConvertInfoPathToPDF.SourceListProperty, value);
			}
		}

		/// <summary>
		/// Numeric text is read as an item id in the source list. Any other text is read as the
		/// form's URL, either absolute or relative to the source web.
		/// </summary>
		public static readonly DependencyProperty SourceItemProperty = DependencyProperty.Register("SourceItem", typeof(string), typeof(Prirador.Sharepoint.Activities.ConvertInfoPathToPDF));

		 [ValidationOption(ValidationOption.Required)]
		[Description("The URL of the InfoPath form to be converted. You can use absolute URL as well as web site relative URL. Or you can to specify the list item ID.")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		[Browsable(true)]
		
		public string SourceItem
		{
			get
			{
				return ((string)(base.GetValue(Prirador.Sharepoint.Activities.ConvertInfoPathToPDF.SourceItemProperty)));
			}
			set
			{
				base.SetValue(Prirador.Sharepoint.Activities.ConvertInfoPathToPDF.SourceItemProperty, value);
			}
		}

		/// <summary>
		/// Registered as DestinationSiteURL. It is read only when DestinationList is not an
		/// absolute URL, and when empty the current site is used.
		/// </summary>
		public static readonly DependencyProperty DestinationSiteURLProperty = DependencyProperty.Register("DestinationSiteURL", typeof(string), typeof(Prirador.Sharepoint.Activities.ConvertInfoPathToPDF));

		 [ValidationOption(ValidationOption.Required)]
		[Description("The URL of a destination SharePoint site. If the value field is empty, current site will be used")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		[Browsable(true)]
		
		public string DestinationSite
		{
			get
			{
				return ((string)(base.GetValue(Prirador.Sharepoint.Activities.ConvertInfoPathToPDF.DestinationSiteURLProperty)));
			}
			set
			{
				base.SetValue(Prirador.Sharepoint.Activities.ConvertInfoPathToPDF.DestinationSiteURLProperty, value);
			}
		}

		/// <summary>
		/// Required. An absolute URL here is used directly as the folder that receives the PDF,
		/// which skips DestinationSite and any list lookup.
		/// </summary>
		public static readonly DependencyProperty DestinationListProperty = DependencyProperty.Register("DestinationList", typeof(string), typeof(Prirador.Sharepoint.Activities.ConvertInfoPathToPDF));

		 [ValidationOption(ValidationOption.Required)]
		[Description("The list where the PDF file will be created. The value could be list name, guid or list url(the web site relative URL). If the value field is empty, current list will be used")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		[Browsable(true)]
		
		public string DestinationList
		{
			get
			{
				return ((string)(base.GetValue(Prirador.Sharepoint.Activities.ConvertInfoPathToPDF.DestinationListProperty)));
			}
			set
			{
				base.SetValue(Prirador.Sharepoint.Activities.ConvertInfoPathToPDF.DestinationListProperty, value);
			}
		}

		/// <summary>
		/// Passed to the converter unchanged, to choose which view of the form is rendered.
		/// </summary>
		public static readonly DependencyProperty ViewNameProperty = DependencyProperty.Register("ViewName", typeof(string), typeof(Prirador.Sharepoint.Activities.ConvertInfoPathToPDF));

		 [ValidationOption(ValidationOption.Required)]
		[Description("Specify the view name of InfoPath form that you want to convert")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		[Browsable(true)]
		
		public string ViewName
		{
			get
			{
				return ((string)(base.GetValue(Prirador.Sharepoint.Activities.ConvertInfoPathToPDF.ViewNameProperty)));
			}
			set
			{
				base.SetValue(Prirador.Sharepoint.Activities.ConvertInfoPathToPDF.ViewNameProperty, value);
			}
						
		}
        #endregion

        public ConvertInfoPathToPDF()
        {
           InitializeComponent();
        }
        /// <summary>
        /// A failed license check closes the activity without converting anything. Otherwise the
        /// work runs under SPSecurity.RunWithElevatedPrivileges. That delegate takes no arguments,
        /// so the execution context is handed over through ExecutionContext and cleared in finally,
        /// whether the conversion succeeds or throws.
        /// </summary>
        protected override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
        {
            VLicense license = new VLicense();
            if (!license.CheckLicense(this, executionContext, true))
            {
                return ActivityExecutionStatus.Closed;
            }

            try
            {
                ExecutionContext = executionContext;
                SPSecurity.RunWithElevatedPrivileges(RunWithElevatedPrivileges);
            }
            catch (Exception ex)
            {
                // Any failure is traced, passed to LogException and then rethrown, so the workflow
                // sees a fault rather than a normal completion.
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


		/// <summary>
		/// Builds the converter arguments in two phases. The source web first yields the form URL
		/// and the PDF file name; the destination path is then built from that name, so the source
		/// must be resolved first. Both phases need SourceItem and DestinationList to pass their
		/// invariant checks.
		/// </summary>
		private void RunWithElevatedPrivileges()
        {
			var sourceItem = SourceItem;

			sourceItem.InvariantNotNullOrEmpty("Source Item");
			DestinationList.InvariantNotNullOrEmpty("Destination List");

			ConvertInfopathToPDFArgs convertInfopathToPDFArgs = new ConvertInfopathToPDFArgs();
			convertInfopathToPDFArgs.ViewName = ViewName;
			// An empty SourceSite falls back to the URL of the site the workflow runs in.
			string sourceSite = !string.IsNullOrEmpty(SourceSite) ? SourceSite : __Context.Site.Url;

			string destinationFileName = string.Empty;
			using (var sourceSite2 = new SPSite(sourceSite))
			{
				using (var sourceWeb = sourceSite2.OpenWeb())
				{
					// When SourceItem is empty, the current item's __ListItem becomes the id text.
					var itemId = string.IsNullOrEmpty(SourceItem) ? __ListItem.ToString() : SourceItem;

					// Numeric text such as "42" is treated as an item id. The item is fetched from
					// SourceList, or from __ListId when SourceList is empty, and its EncodedAbsUrl
					// field gives the form's absolute URL.
					if (itemId.IsNumeric())
					{
						var sourceListName = string.IsNullOrEmpty(SourceList) ? __ListId : SourceList;
						var sourceList = GetList(sourceWeb, sourceListName);
						var sourceListItem = sourceList.GetItemById(int.Parse(itemId));
						convertInfopathToPDFArgs.FormUrl = (sourceListItem[SPBuiltInFieldId.EncodedAbsUrl]).ToString();
					}
					else
					{
						// Non-numeric text is treated as a URL. A relative one is made absolute
						// against the source web, so FormUrl always holds an absolute URL for
						// GetFile and for the converter.
						if (!itemId.IsAbsoluteUrl())
						{
							convertInfopathToPDFArgs.FormUrl = sourceWeb.ToAbsoluteUrl(itemId);
						}
						else
						{
							convertInfopathToPDFArgs.FormUrl = itemId;
						}
					}

					var sourceFile = sourceWeb.GetFile(convertInfopathToPDFArgs.FormUrl);
					sourceFile.InvariantNotNull();
					// The PDF takes the form's file name with every ".xml" replaced, so
					// "Order.xml" becomes "Order.pdf". A name without ".xml" is kept unchanged.
					// This is read while the source web is still open.
					destinationFileName = sourceFile.Name.Replace(".xml", ".pdf");
				}
			}

			// An absolute DestinationList is treated as the target folder: folder F and
			// "Order.pdf" give "F/Order.pdf".
			if (DestinationList.IsAbsoluteUrl())
			{
				convertInfopathToPDFArgs.DestinationPath = string.Format("{0}/{1}", DestinationList, destinationFileName);
			}
			else
			{
				string destinationSiteUrl = !string.IsNullOrEmpty(DestinationSite) ? DestinationSite : __Context.Site.Url;
				using (var destinationSite = new SPSite(destinationSiteUrl))
				{
					using (var destinationWeb = destinationSite.OpenWeb())
					{
						var destinationList = GetList(destinationWeb, DestinationList);
						// The path joins the list's parent web URL, its root folder's web-relative
						// URL and the file name. For example, web W and folder "Docs" give
						// "W/Docs/Order.pdf".
						convertInfopathToPDFArgs.DestinationPath = string.Format("{0}/{1}/{2}", destinationList.ParentWeb.Url, destinationList.RootFolder.Url, destinationFileName);
					}
				}
			}

			// The converter gets the form URL, view name and destination path gathered above, and
			// it is disposed right after its single save call.
			using (var converter = new InfoPathService(true))
			{
				converter.SaveInfoPathFormViewAsPDF(convertInfopathToPDFArgs);
			}

    
        }

        /// <summary>
        /// Resolves list text in a fixed order. A GUID string goes to the Lists indexer. Anything
        /// else is first matched by title with TryGetList, and if that returns null it is made an
        /// absolute URL and passed to SPWeb.GetList. The same lookup serves both the source and the
        /// destination list.
        /// </summary>
        private SPList GetList(SPWeb webSite, string destinationList)
        {
            SPList list = null;
			// Filled with the list text, the web's title and the site collection URL, so the
			// logged message says which site was searched.
			const string MESSAGE = "The list {0} is not found on the site {1} on the site collection with url {2}";

			if (destinationList.IsGuid())
			{
				list = webSite.Lists[new Guid(destinationList)];
			}
			else
			{
                var tryList = webSite.Lists.TryGetList(destinationList);

                list = tryList;

                if (list == null)
                {
					list = webSite.GetList(webSite.ToAbsoluteUrl(destinationList));
                }
            }

			if (list == null)
			{
				LogException(new System.Exception(string.Format(MESSAGE, destinationList, webSite.Title, webSite.Site.Url)));
			}

			// Runs for source and destination lookups alike, and reports any list that is not a
			// document library through LogException.
			if (list.BaseType != SPBaseType.DocumentLibrary)
			{
				LogException(new System.Exception("The source list must be a library"));
			}

            return list;
        }

        /// <summary>
        /// Sets the activity's Name; it is called only from the constructor.
        /// </summary>
        [DebuggerNonUserCode]
        private void InitializeComponent()
        {
            this.Name = "ConvertInfoPathToPDF";
        }

    }
}
