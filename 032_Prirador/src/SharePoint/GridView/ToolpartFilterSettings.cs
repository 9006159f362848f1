/*
 * Tool pane part for the grid web part's filter settings. It renders a collapsible category
 * header, the filter builder user control and a footer. On ApplyChanges it saves the built filter
 * as CAML into the selected GridWebPart when that part's data source is a SharePoint list.
 * SyncChanges refreshes the grid, and errors in both methods are traced before being rethrown. The
 * control ID FilterSettings links CreateChildControls to ApplyChanges.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint.WebPartPages;
using Prirador.SharePoint.GridView.Templates;
using Prirador.SharePoint.FilterExpression;
using Microsoft.SharePoint.Taxonomy;
using Microsoft.SharePoint;
using System.Resources;
using System.Web.UI.WebControls;

namespace Prirador.SharePoint.GridView
{
	/// <summary>
	/// ToolpartFilterSettings
	/// </summary>
    public class ToolpartFilterSettings : ToolPart
    {
        /// <summary>
        /// Set in OnInit from the tool pane's selected web part. It stays null if the cast fails,
        /// because that error is swallowed.
        /// </summary>
        public GridWebPart gridWebPart;

        /// <summary>
        /// Инициализирует экземпляр <see cref="T:Prirador.SharePoint.GridView.ToolpartFilterSettings"/>
        /// </summary>
        public ToolpartFilterSettings()
        {
            this.UseDefaultStyles = true;
            this.AllowMinimize = true;
            this.ChromeType = PartChromeType.None;
        }       

        protected override void OnInit(EventArgs e)
        {
            try
            {
                gridWebPart = (GridWebPart)this.ParentToolPane.SelectedWebPart;
            }
            catch (Exception)
            {

            }
        }

		/// <summary>
		/// Initializes the child controls.
		/// </summary>
        protected override void CreateChildControls()
        {
            base.CreateChildControls();

            Literal beginHtml = new Literal();
            beginHtml.ID = "litBeginHtml";
            //begin header html text
            beginHtml.Text = @"
	        <div>
	        <table cellspacing=""0"" cellpadding=""0"" border=""0"" style=""width:0px; width:100%;border-Expand:Expand;"">
	         <tr>
	          <td>
				        <div class=""UserSectionTitle""><a id=""{0}_DataSourceCategory_IMAGEANCHOR"" TabIndex=""0"" onkeydown='MSOMenu_KeyboardClick(this, 13, 32);' 
					        style='cursor:hand' 
					        onclick=""javascript:MSOTlPn_ToggleDisplay('{0}_DataSourceCategory', '{0}_DataSourceCategory_IMAGE', '{0}_DataSourceCategory_ANCHOR', 'Expand category: {{0}}', 'Expand category: {{0}}','{0}_DataSourceCategory_IMAGEANCHOR');"" 
					        title=""Expand category: {1}"">&nbsp;<img id=""{0}_DataSourceCategory_IMAGE"" alt=""Expand category: {{0}}"" border=""0"" src=""/_layouts/images/TPMax2.gif"" /> 
					        </a>
					        <a TabIndex=""-1"" 
						        onkeydown='MSOMenu_KeyboardClick(this, 13, 32);' 
						        id=""{0}_DataSourceCategory_ANCHOR"" 
						        style='cursor:hand' 
						        onclick=""javascript:MSOTlPn_ToggleDisplay('{0}_DataSourceCategory', '{0}_DataSourceCategory_IMAGE', '{0}_DataSourceCategory_ANCHOR', 'Expand category: {{0}}', 'Expand category: {{0}}','{0}_DataSourceCategory_IMAGEANCHOR');"" 
						        title=""Expand category: {1}"">&nbsp;&nbsp;{1}</a>
				        </div>
			        </td>
		        </tr>
	        </table>
	        <div id=""{0}_DataSourceCategory"" style=""display:none;"">
		        <table cellspacing=""0"" border=""0"" style=""border-width:0px;width:100%;border-Expand:Expand;"">";
            // Fills {0} with the client ID and {1} with the title. The doubled braces {{0}} come
            // out of formatting as a literal {0}, which the client-side toggle script receives.
            beginHtml.Text = string.Format(beginHtml.Text, ClientID, Title);
            //end header html text


            Literal endHhtml = new Literal();
            //begin footer html text
            endHhtml.Text = @"
                </table>
            </div>";


            // ApplyChanges finds this control again by the ID set next, so both places must use
            // the same ID.
            ToolpartFilterSettingsTemplate myFilters = (ToolpartFilterSettingsTemplate)this.Page.LoadControl(String.Format("~/_controltemplates/Prirador.SharePoint.GridView/ToolpartFilters.ascx"));
            myFilters.ID = "FilterSettings";

            this.Controls.Add(beginHtml);
            this.Controls.Add(myFilters);
            this.Controls.Add(endHhtml);
        }

		/// <summary>
		/// When overridden in a derived class, saves display updates to gridView.
		/// </summary>
        public override void ApplyChanges()
        {
            try
            {
                GridWebPart gd = (GridWebPart)this.ParentToolPane.SelectedWebPart;
                // If the control is missing, myFilters is null and the inner catch below clears
                // the filter.
                ToolpartFilterSettingsTemplate myFilters = this.FindControl("FilterSettings") as ToolpartFilterSettingsTemplate;

                // Other data source types leave FilterSettings unchanged. If saving or reading the
                // CAML source fails, the filter is set to an empty string rather than failing the
                // whole apply.
                if (gd.DataSourceType == GridDataSourceType.SharepointList)
                {
                    try
                    {
                        myFilters.fBuilder.Save();
                        gd.FilterSettings = ((FilterExpression.CamlFilterExpressionProvider)myFilters.fBuilder.Provider).CamlSource;
                    }
                    catch (Exception)
                    {
                        gd.FilterSettings = String.Empty;
                    }
                }
               base.ApplyChanges();
            }
            catch (Exception ex)
            {
                Prirador.Licensing.Helpers.PriradorTraceProvider.WriteLicensingTrace(ex.ToString());
                throw;
            }
        }

		/// <summary>
		/// When implemented in a derived class, the RefreshDisplay method applies to subscribed WebParts the changes made by the user in a ToolPart. See RefreshDisplay Event.
		/// </summary>
		public override void SyncChanges()
		{
			try
			{
                GridWebPart gridView = (GridWebPart)this.ParentToolPane.SelectedWebPart;
				gridView.Refresh();
			}
			catch (Exception ex)
			{
				Prirador.Licensing.Helpers.PriradorTraceProvider.WriteLicensingTrace(ex.ToString());
				throw;
			}
		}

		/// <summary>
		/// When overridden in a derived class, cancels changes made to the gridView.
		/// </summary>
        public override void CancelChanges()
        {

        }

    }
}
