/*
 * Workflow activity that builds a URL for one list item and writes it to OutputText. Execute
 * checks the license and runs DoWork with elevated privileges. DoWork opens the site through
 * SetUserToken.OpenSiteAsUser, finds the list by the GUID in ListId and the item by ListItem, and
 * derives the host part of the site URL. It then joins that host part to the display form, the
 * edit form or the item path, depending on UrlMode.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Workflow.ComponentModel;
using System.Workflow.ComponentModel.Compiler;
using System.Workflow.ComponentModel.Serialization;
using System.Workflow.ComponentModel.Design;
using System.Diagnostics;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Workflow;
using Microsoft.SharePoint.WorkflowActions;
using ZaltaVex.Licensing.v3;
using System.Web;

namespace Prirador.Sharepoint.Activities
{
	[LicenseProvider(typeof(ZaltaVex.Licensing.v3.SecureLicenseManager))]
	public partial class GetCurrentListItemUrl : BaseSharepointActivity
	{

		#region Constructors

		public GetCurrentListItemUrl()
		{
			InitializeComponent();
		}

		#endregion

		protected override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
		{
            VLicense license = new VLicense();
            if (!license.CheckLicense(this, executionContext, true))
                return ActivityExecutionStatus.Closed;
			
			try
			{
				ExecutionContext = executionContext;
                SPSecurity.RunWithElevatedPrivileges(DoWork);
			}
			catch (Exception ex)
			{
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
        void DoWork()
        {
            // The site and web are opened in using blocks, so both are disposed when DoWork
            // returns or throws.
            using (SPSite site = SetUserToken.OpenSiteAsUser(__Context.Web, this, __Context.Web.Url))
            {
                using (SPWeb web = site.OpenWeb())
                {
                    // new Guid throws a FormatException when ListId is not a GUID string.
                    SPList list = web.Lists[new Guid(ListId)];
                    SPListItem item = list.GetItemById(ListItem);

                    string siteUrl = item.ParentList.ParentWeb.Site.Url;

                    if (__Context.Web.Site.ServerRelativeUrl != "/")
                    {
                        int lastIndex = siteUrl.LastIndexOf(item.ParentList.ParentWeb.Site.ServerRelativeUrl);
                        siteUrl = siteUrl.Substring(0, lastIndex);
                    }

                    // The trailing slash is removed because the server-relative form URLs begin
                    // with one.
                    if (siteUrl.EndsWith("/"))
                        siteUrl = siteUrl.Substring(0, siteUrl.Length - 1);

                    switch (UrlMode)
                    {
                        // A recurring event occurrence carries a RecurrenceID, which replaces the
                        // numeric item ID in the ID query value.
                        case 0:
                            OutputText = string.Format("{0}{1}?ID={2}",
                                siteUrl,
                                item.ParentList.Forms[PAGETYPE.PAGE_DISPLAYFORM].ServerRelativeUrl,
                                (string.IsNullOrEmpty(item.RecurrenceID) ? item.ID.ToString() : item.RecurrenceID));
                            break;

                        case 1:
                            OutputText = string.Format("{0}{1}?ID={2}",
                                siteUrl,
                                item.ParentList.Forms[PAGETYPE.PAGE_EDITFORM].ServerRelativeUrl,
                                (string.IsNullOrEmpty(item.RecurrenceID) ? item.ID.ToString() : item.RecurrenceID));
                            break;

                        case 2:
                            // Mode 2 points at the item's own URL under the workflow's web rather
                            // than at a form. Any other UrlMode value leaves OutputText unchanged
                            // before encoding.
                            OutputText = __Context.Web.Url + "/" + item.Url;
                            break;
                    }

                    // UrlPathEncode escapes characters such as spaces in the path, turning a space
                    // into %20.
                    OutputText = HttpUtility.UrlPathEncode(OutputText);
                }
            }
        }
	}
}
