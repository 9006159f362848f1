/*
 * Wraps a FilterExpressionBuilder so a host page can read and write a CAML filter for one
 * SharePoint list. The host sets Url and List, a list GUID string, and then calls ResetBuilder to
 * bind the builder to that list. SetCamlString pushes a stored query into the builder's
 * CamlFilterExpressionProvider. GetCamlString saves the builder and reads the query back from that
 * provider. On every load the control also registers the client script that shows and hides the
 * filter panel.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Prirador.SharePoint.FilterExpression;
using Prirador.Helpers;

namespace Prirador.SharePoint.BulkCheckIn.AdvancedFilter
{
	public class CamlBuilderControl : UserControl
	{
		protected FilterExpressionBuilder fBuilder;
		protected Button btnCamlQuery;

		private string _Url;
		private string _List;

		internal string Url
		{
			get
			{
				return _Url;
			}

			set
			{
				_Url = value;
			}
		}

		internal string List
		{
			get
			{
				return _List;
			}

			set
			{
				_List = value;
			}
		}

		#region Add Fixed CSS links And Html



		/// <summary>
		/// Runs on postbacks too, but the ScriptManager keys in AddHeadStyle mean each script is
		/// emitted once per page.
		/// </summary>
		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
			AddHeadStyle();
		}

		#endregion

		#region Functionality

		/// <summary>
		/// Returns an empty string, never null, in three cases: the builder has no expression
		/// place, Save yields no CAML, or Save or the provider cast throws.
		/// </summary>
		internal string GetCamlString()
		{
			if (string.IsNullOrEmpty(fBuilder.expressionPlace))
				return string.Empty;
			try
			{
				fBuilder.Save();
				string camlString = ((CamlFilterExpressionProvider)fBuilder.Provider).CamlSource;
				if (string.IsNullOrEmpty(camlString))
					return string.Empty;

				return camlString;
			}
			catch
			{
				return string.Empty;
			}
		}

		internal void ResetBuilder()
		{
			// Clears first, so if Url or List is empty the builder ends up empty rather than still
			// bound to an earlier list.
			fBuilder.ClearNodeCollection();
			if(!string.IsNullOrEmpty(Url) && !string.IsNullOrEmpty(List))
			{
				using (SPSite site = new SPSite(Url))
				{
					using (SPWeb currentWeb = site.OpenWeb())
					{
						// The data source is the expression place built from site URL, web URL and
						// list title, followed by a semicolon; List must parse as a GUID or the
						// Guid constructor throws here.
						fBuilder.DataSource = CamlFilterExpressionProvider.CreateExpressionPlace(site.Url, currentWeb.Url, currentWeb.Lists[new Guid(List)].Title) + ";";
						fBuilder.DataBind();
					}
				}
           }
		}

		/// <summary>
		/// Assumes Provider is a CamlFilterExpressionProvider; any other provider makes the cast
		/// throw, and unlike GetCamlString nothing catches it.
		/// </summary>
		internal void SetCamlString(string camlString)
		{
			((CamlFilterExpressionProvider)fBuilder.Provider).CamlSource = camlString;
			fBuilder.ClearNodeCollection();
		}

		private void AddHeadStyle()
		{
			// hideShow flips divFilterExpression between block and none, and shows the aShow
			// element only when the caller's id is aHide.
			string script = @"<script type =""text/javascript"">
                                function hideShow(idSender){
                                    if (!document.getElementById)
                                        return;
                                    var which = document.getElementById(""divFilterExpression"");
                                    if (which.style.display == ""block"")
                                        which.style.display = ""none"";
                                    else
                                        which.style.display = ""block"";
                                    var aShow = document.getElementById(""aShow"");
                                    if(idSender === ""aHide"")
                                    {
                                        aShow.style.display = ""block"";
                                    }
                                    else
                                        aShow.style.display = ""none"";
                                }
                            </script>";
			ScriptManager.RegisterClientScriptBlock(Page, typeof(Page), "HideShowScript", script, false);
			// Also includes the SharePoint date picker script under a fixed key, so it appears
			// once however many times this runs.
			ScriptManager.RegisterClientScriptInclude(Page, Page.GetType(), "PriradorDatepicker.js", "/_layouts/datepicker.js");
		}

		#endregion
	}
}
