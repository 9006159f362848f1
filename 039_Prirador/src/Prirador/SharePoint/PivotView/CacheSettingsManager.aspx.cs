/*
 * Lists the cached web part settings of the current web in a checkbox table and lets the user
 * rebuild, enable, disable or delete the checked ones from a toolbar. After a license check, Load
 * builds the toolbar and the table. Each row checkbox ID carries the item's cache folder name,
 * which the click handlers read back and pass to CacheHelper before rebuilding the table.
 * PreRender, which does its work only when Load passed the license check, writes a client-side
 * array of checkbox IDs and the confirm or alert scripts for the Delete and Rebuild buttons.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using Prirador.SharePoint.PivotView.Helpers;
using System.Collections.Generic;
using System.Drawing;

namespace Prirador.SharePoint.PivotView
{
	public class CacheSettingsManager : LicensePageBase
	{
		const string ToolBarButtonUri = "~/_controltemplates/15/ToolBarButton.ascx";
		const string ToolBarUri = "~/_controltemplates/15/ToolBar.ascx";
		const string CacheSettingsUrl = "~/_layouts/15/Prirador.SharePoint.PivotView/CacheSettings.aspx?webPartUrl={0}&webPartId={1}";

		#region internal control locators

		protected Panel pnlToolbar;
		protected Panel pnlSchedule;
		protected PlaceHolder phInnerControl1;
		protected Literal checkBoxIDsArray;

		protected ToolBarButton toolbuttonDelete;
		protected ToolBarButton toolbuttonRun;
		#endregion

		#region Messages
		const string deleteMsg = "Are you sure want to delete selected cache settings?";
		const string notSelectedMsg = "No items selected.";
		const string runMsg = "The operation is running. Cash will be generated in several minutes.";
		#endregion

		/// <summary>
		/// Index 0 is the header select-all checkbox and index 1 onward are the row checkboxes in
		/// table order. For that reason the handlers loop from 1 and treat a count above 1 as at
		/// least one row.
		/// </summary>
		List<CheckBox> checkboxes = new List<CheckBox>();

		/// <summary>
		/// Set only after the license check passes; PreRender returns early otherwise, because the
		/// toolbar buttons it scripts are created only in that case.
		/// </summary>
		public bool SetInPreRender { get; set; }

		private void RebuildCacheButton_Click(object sender, EventArgs e)
		{
			// SetRebuild runs with elevated privileges, and the table is then rebuilt so the new
			// status shows.
			SPSecurity.RunWithElevatedPrivileges(SetRebuild);
			LoadPageFromSPFarm();
		}

		private void DeleteCacheButton_Click(object sender, EventArgs e)
		{
			if (checkboxes.Count > 1)
			{
				for (int i = 1; i < checkboxes.Count; i++)
					if (checkboxes[i].Checked)
					{
						// Row IDs are "cb" plus the cache folder name, so dropping two characters
						// gives the name back, e.g. "cbA1" becomes "A1".
						var id = checkboxes[i].ID.Substring(2);
						CacheHelper.Delete(SPContext.Current.Web, id);
					}
			}
			// Rebuilding clears the list and recreates every checkbox unchecked, showing the table
			// as it is after the deletes.
			LoadPageFromSPFarm();
		}

		private void disableButton_Click(object sender, EventArgs e)
		{
			if (checkboxes.Count > 1)
			{
				for (int i = 1; i < checkboxes.Count; i++)
					if (checkboxes[i].Checked)
					{
						var id = checkboxes[i].ID.Substring(2);
						// Marks caching of each checked item as disabled; the enable handler below
						// does the same with true.
						CacheHelper.UpdateWebPartEnabled(SPContext.Current.Web, id, false);
					}
			}
			LoadPageFromSPFarm();
		}

		private void enableButton_Click(object sender, EventArgs e)
		{
			if (checkboxes.Count > 1)
			{
				for (int i = 1; i < checkboxes.Count; i++)
					if (checkboxes[i].Checked)
					{
						var id = checkboxes[i].ID.Substring(2);
						CacheHelper.UpdateWebPartEnabled(SPContext.Current.Web, id, true);
					}
			}
			LoadPageFromSPFarm();
		}

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);

			//License check
			if (LicensePageBase.CheckLicense(this, phInnerControl1, true))
			{
				// The toolbar and table are created on every request, postbacks included. The
				// buttons must exist with their Click handlers for the event to fire. The
				// checkboxes must be recreated with the same IDs during Load so that their posted
				// checked state is restored before the handlers read it.
				InitToolbar();
				LoadPageFromSPFarm();
				SetInPreRender = true;
			}
		}

		private void InitToolbar()
		{
			// Clearing first keeps repeated calls from stacking toolbars.
			pnlToolbar.Controls.Clear();

			var toolbar = (ToolBar)this.Page.LoadControl(ToolBarUri);

			// Rebuild
			toolbuttonRun = (ToolBarButton)this.Page.LoadControl(ToolBarButtonUri);
			toolbuttonRun.Text = ResourceHelper.GetLocalizedString("RebuildButton");
			toolbuttonRun.ID = "tbRebuild";
			toolbuttonRun.Click += new EventHandler(RebuildCacheButton_Click);
			toolbar.Buttons.Controls.Add(toolbuttonRun);



			// Enable Cache
			var toolbuttonEnable = (ToolBarButton)this.Page.LoadControl(ToolBarButtonUri);
			toolbuttonEnable.Text = ResourceHelper.GetLocalizedString("EnableButton");
			toolbuttonEnable.ID = "tbEnable";
			toolbuttonEnable.Click += new EventHandler(enableButton_Click);
			toolbar.Buttons.Controls.Add(toolbuttonEnable);


			// Disable Cache
			var toolbuttonDisable = (ToolBarButton)this.Page.LoadControl(ToolBarButtonUri);
			toolbuttonDisable.Text = ResourceHelper.GetLocalizedString("DisableButton");
			toolbuttonDisable.ID = "tbDisable";
			toolbuttonDisable.Click += new EventHandler(disableButton_Click);
			toolbar.Buttons.Controls.Add(toolbuttonDisable);


			// Delete Cache
			toolbuttonDelete = (ToolBarButton)this.Page.LoadControl(ToolBarButtonUri);
			toolbuttonDelete.Text = ResourceHelper.GetLocalizedString("DeleteButton");
			toolbuttonDelete.ID = "tbDelete";
			toolbuttonDelete.Click += new EventHandler(DeleteCacheButton_Click);
			toolbar.Buttons.Controls.Add(toolbuttonDelete);

			pnlToolbar.Controls.Add(toolbar);
		}

		/// <summary>
		/// Fill the table with the cache settings of the web parts
		/// </summary>
		private void LoadPageFromSPFarm()
		{
			// Starts from an empty panel, checkbox list and script literal, so the method can be
			// called again after a handler changes the data.
			pnlSchedule.Controls.Clear();
			checkboxes.Clear();
			checkBoxIDsArray.Text = string.Empty;

			var t = new Table();
			t.GridLines = GridLines.None;
			t.Width = Unit.Percentage(100);
			t.CellPadding = 0;
			t.CellSpacing = 0;

			var rowTitle = new TableHeaderRow();
			rowTitle.CssClass = "ms-vh2";
			rowTitle.ForeColor = Color.Gray;
			rowTitle.HorizontalAlign = HorizontalAlign.Left;

			var c0 = new TableCell();
			var cb = new CheckBox();
			cb.ID = "hcb";
			// The header checkbox is added to the list first, which is what makes index 0 the
			// select-all box.
			checkboxes.Add(cb); 
			c0.Controls.Add(cb);
			rowTitle.Cells.Add(c0);

			var list = new List<string>();
			// The index comments match the cells list below: cell i of a row sits under title i.
			list.Add("Web Part Title"); // 0
			list.Add("Web Part Id"); // 1 
			list.Add("Web Part Page Url");// 2
			list.Add("Cache Status"); // 3
			list.Add("Next Runtime"); // 4
			list.Add("Last Runtime"); // 5
			list.Add("Result"); // 6

			foreach (var str in list)
			{
				rowTitle.Cells.Add(new TableCell { Text = str });
			}

			t.Rows.Add(rowTitle);
			bool sw = false;
			foreach (var item in CacheHelper.GetList(SPContext.Current.Web))
			{
				try
				{
					var row = new TableRow();
					row.CssClass = "ms-vb2";
					row.Font.Size = FontUnit.Point(8);
					// Alternates row colors: the first row is white, the second light gray, and so
					// on.
					row.BackColor = sw ? ColorTranslator.FromHtml("#f9f9f9") : Color.White; // SWITCH
					sw = !sw;

					cb = new CheckBox();
					// The ID encodes the cache folder name that the handlers recover with
					// Substring(2).
					cb.ID = "cb" + item.CacheFolderName;
					checkboxes.Add(cb);

					var c = new TableCell();
					c.Controls.Add(cb);
					row.Cells.Add(c);

					var cells = new List<TableCell>();

					for (int i = 0; i < list.Count; i++)
					{
						var cell = new TableCell();
						row.Cells.Add(cell);
						cells.Add(cell);
					}

					var link0 = new HyperLink();
					link0.Text = HttpUtility.HtmlEncode(item.WebPartDisplayTitle);
					// Links back to the settings page in web part mode. The page URL is
					// URL-encoded so its own query characters stay inside the webPartUrl value.
					link0.NavigateUrl = string.Format(CacheSettingsUrl, HttpUtility.UrlEncode(item.WebPartPageUrl), item.WebPartId);
					cells[0].Controls.Add(link0);
					cells[1].Text = HttpUtility.HtmlEncode(item.WebPartId);
					
					var link = new HyperLink();
					link.Text = HttpUtility.HtmlEncode(item.WebPartPageUrl);
					link.NavigateUrl = GetPageLinkUrl(item.WebPartPageUrl);
					cells[2].Controls.Add(link);

					var strTableCell = "<span style='color:{0}'>{1}</span>";

					// The status text is wrapped in a green or red span.
					if (item.Enabled)
						cells[3].Text = string.Format(strTableCell, "Green", ResourceHelper.GetLocalizedString("WebPartChacheSettings_Enable"));
					else
						cells[3].Text = string.Format(strTableCell, "Red", ResourceHelper.GetLocalizedString("WebPartChacheSettings_Disable"));

					var next = item.NextRuntime;
					// The next runtime is shown only for enabled items and stays blank when unset;
					// a disabled item leaves the cell empty.
					if (item.Enabled)
						cells[4].Text = (next == default(DateTime)) ? string.Empty : next.ToString();

					// An unset last runtime, equal to default(DateTime), shows the localized
					// "never" text.
					cells[5].Text = (item.LastRuntime == default(DateTime)) ? ResourceHelper.GetLocalizedString("WebPartChacheSettings_Never") : item.LastRuntime.ToString();
					cells[6].Text = HttpUtility.HtmlEncode(item.LastResolved);

					// The row is added only after all its cells are built, so an exception while
					// building a row leaves that row out of the table.
					t.Rows.Add(row);
				}
				catch
				{ }
			}

			pnlSchedule.Controls.Add(t);
		}

		/// <summary>
		/// Returns the URL only when it is an absolute http or https URL, or a relative one with no
		/// colon ahead of its first '/', '?' or '#'. Anything else, including null, empty or
		/// unparsable input, gives an empty link. For example, "/sites/a/p.aspx?t=1:2" is kept
		/// because the '/' comes before the colon, while "mailto:x" is dropped as an absolute
		/// non-web scheme.
		/// </summary>
		private static string GetPageLinkUrl(string url)
		{
			Uri uri;
			if (string.IsNullOrEmpty(url) || !Uri.TryCreate(url.Trim(), UriKind.RelativeOrAbsolute, out uri))
				return string.Empty;
			if (uri.IsAbsoluteUri)
				return (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps) ? url : string.Empty;
			// A relative string with a colon before any path, query or fragment delimiter would
			// read as a scheme, so it is rejected.
			int colon = url.IndexOf(':');
			int delimiter = url.IndexOfAny(new[] { '/', '?', '#' });
			return (colon < 0 || (delimiter >= 0 && delimiter < colon)) ? url : string.Empty;
		}

		/// <summary>
		/// Builds the Delete button's client click script. It checks each row checkbox from index
		/// 1, skipping the header, and if none is checked it alerts and returns false to cancel the
		/// postback; otherwise it returns the user's confirm answer. With isOn false the click is
		/// cancelled outright.
		/// </summary>
		protected string SetConfirmMessage(bool isOn, string message)
		{
			if (isOn)
			{
				return @"
            var msg = '" + message + @"';
            if (CheckBoxIDs != null) {
                        // check to see if all other checkboxes are checked
                        var isEmpty = true;
                        
                        for (var i = 1; i < CheckBoxIDs.length; i++) {
                            var cb = document.getElementById(CheckBoxIDs[i]);
                            if (cb.checked) {
                                isEmpty = false;
                                break;
                            }
                        }
                        if (isEmpty)
                        {
                            msg = 'No items selected.';
                            alert(msg);
                            return false ;
                        }
                    }
            return confirm(msg)";
			}
			else
			{
				return "return false;";
			}
		}
		/// <summary>
		/// Runs the same selection check as SetConfirmMessage. When something is selected it only
		/// shows the message and returns nothing, so the postback goes ahead.
		/// </summary>
		protected string SetAlertMessage(bool isOn, string message)
		{
			if (isOn)
			{
				return @"
            var msg = '" + message + @"';
            if (CheckBoxIDs != null) {
                        // check to see if all other checkboxes are checked
                        var isEmpty = true;
                        
                        for (var i = 1; i < CheckBoxIDs.length; i++) {
                            var cb = document.getElementById(CheckBoxIDs[i]);
                            if (cb.checked) {
                                isEmpty = false;
                                break;
                            }
                        }
                        if (isEmpty)
                        {
                            msg = 'No items selected.';
                            alert(msg);
                            return false;
                        }
                        alert(msg);
                    }";
			}
			else
			{
				return "return false;";
			}
		}

		protected override void OnPreRender(EventArgs e)
		{
			base.OnPreRender(e);

			if (!SetInPreRender)
				return;

			// True when the table has at least one data row.
			var showHeader = checkboxes.Count > 1 ? true : false;

			if (showHeader)
			{
				var clientIDs = new List<string>();
				clientIDs.Add("'" + checkboxes[0].ClientID + "'");

				// The header box toggles all rows, and each row box calls ChangeHeaderAsNeeded
				// when clicked.
				checkboxes[0].Attributes["onclick"] = "ChangeAllCheckBoxStates(this.checked);";

				for (int i = 1; i < checkboxes.Count; i++)
				{
					checkboxes[i].Attributes["onclick"] = "ChangeHeaderAsNeeded()";
					clientIDs.Add("'" + checkboxes[i].ClientID + "'");
				}

				// Emits the CheckBoxIDs array used by the button scripts, with each client ID
				// quoted in the same order as the checkboxes list.
				checkBoxIDsArray.Text = @"<script type=""text/javascript"">
<!--
var CheckBoxIDs =  new Array(" + string.Join(",", clientIDs.ToArray()) + @");
// -->
</script>";
			}
			// With no rows, both buttons get "return false;", so clicking them never posts back.
			toolbuttonDelete.OnClientClick += SetConfirmMessage(showHeader, deleteMsg);
			toolbuttonRun.OnClientClick = SetAlertMessage(showHeader, runMsg);
		}

		void SetRebuild()
		{
			// The SPSite and SPWeb are opened inside the elevated delegate so they carry the
			// elevated account, and both are disposed by the using blocks.
			using (var site = new SPSite(SPContext.Current.Site.Url))
			{
				using (SPWeb web = site.OpenWeb(SPContext.Current.Web.ID))
				{
					try
					{
						CacheHelper.GetList(SPContext.Current.Web);

						if (checkboxes.Count > 1)
						{
							SPList list = CacheHelper.GetSPListCache(web);
							// Allows updates on this web for the loop; the finally block turns
							// this off again even if an item fails.
							web.AllowUnsafeUpdates = true;

							for (int i = 1; i < checkboxes.Count; i++)
							{
								if (checkboxes[i].Checked)
								{
									var id = checkboxes[i].ID.Substring(2);

									SPListItem item = CacheHelper.GetCurrentListItems(list, id);
									// Deletes the stored cache for the id, then marks the matching
									// list item NotGenerated with NextRuntime set to now.
									CacheHelper.DeleteCache(web, id);

									if (item != null)
									{
										item["CurrentStatus"] = CacheListItemStatus.NotGenerated.ToString();
										item["NextRuntime"] = DateTime.Now;
										item.Update();
									}
								}
							}
						}
					}
					catch (Exception ex)
					{
						// Errors are written to the SharePoint diagnostics log under the category
						// "VPVWP" rather than thrown to the page.
						SPDiagnosticsService.Local.WriteTrace(0,
							new SPDiagnosticsCategory("VPVWP", TraceSeverity.Unexpected, EventSeverity.Error),
							TraceSeverity.Unexpected,
							ex.ToString(), new object[] { });
					}
					finally
					{
						web.AllowUnsafeUpdates = false;
					}
				}
			}
		}

		public string GetFolderBreadcrumbsHtml()
		{
			try
			{
				// Reopens the current web by its URL and renders a single link to it followed by a
				// '>' separator; any exception returns an empty string.
				using (var site = new SPSite(SPContext.Current.Web.Url))
				{
					using (SPWeb web = site.OpenWeb())
					{
                        SPWeb currentWeb = web;
						List<string> result = new List<string>();

						AddWeb(result, currentWeb.Url, currentWeb.Title);
						result.Reverse();

						return string.Join(Environment.NewLine, result.ToArray());
					}
				}
			}
			catch
			{
				return "";
			}
		}

		static void AddWeb(List<string> myWeb, string url, string title)
		{
			myWeb.Add(string.Format(@"<span><a class=""ms-sitemapdirectional"" href=""{0}"">{1}</a></span><span> &gt; </span>", HttpUtility.HtmlAttributeEncode(url), HttpUtility.HtmlEncode(title)));
		}
	}
}
