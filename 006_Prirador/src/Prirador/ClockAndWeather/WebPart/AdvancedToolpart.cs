/*
 * Adds a collapsible settings section to the SharePoint tool pane for the clock-and-weather web
 * part. CreateChildControls wraps a user control from the control templates folder in expandable
 * HTML. ApplyChanges then finds that control by its ID and copies its colors, forecast, image
 * height, work-day hours and flags onto the web part selected in the pane. SyncChanges asks that
 * web part to refresh.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Prirador.ClockAndWeather.WebPart.Templates;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;

namespace Prirador.ClockAndWeather.WebPart
{
    public class AdvancedToolpart : ToolPart
    {
        #region Constructor
        public AdvancedToolpart()
        {
            UseDefaultStyles = true;
            AllowMinimize = true;
            // No part chrome, so no title bar is drawn for the tool part itself; the visible
            // header comes from the markup built in CreateChildControls.
            ChromeType = PartChromeType.None;
        }
        #endregion
        public ClockAndWeatherWebPart clockWebPart = null;


        protected override void OnInit(EventArgs e)
        {
            try
            {
                // If the selected part is not a ClockAndWeatherWebPart, the cast throws, the
                // exception is discarded and the field stays null.
                clockWebPart = (ClockAndWeatherWebPart)ParentToolPane.SelectedWebPart;
            }
            catch (Exception)
            {
                
            }         
        }

        protected override void CreateChildControls()
        {
            base.CreateChildControls();
            var loadToolpartTemplate = new Literal();
            loadToolpartTemplate.ID = String.Format("litBeginHtml");
            loadToolpartTemplate.Text = @"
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

            // {0} becomes ClientID and {1} becomes Title, which keeps element IDs unique for each
            // tool part; the doubled braces come out as a literal {0} that is passed to the
            // client-side toggle script.
            loadToolpartTemplate.Text = string.Format(loadToolpartTemplate.Text, ClientID, Title);

            var loadToolpartTemplate2 = new Literal();
            loadToolpartTemplate2.Text = @"
            </table>
        </div>";

            // ApplyChanges relies on this template and on the ID set on the next line when it
            // looks the control up with FindControl.
            var toolpartTemplate = (AdvancedToolpartTemplate)Page.LoadControl(String.Format("~/_controltemplates/Prirador.SharePoint.ClockAndWeather/{0}",
                                                "AdvancedToolpart.ascx"));
            toolpartTemplate.ID = "AdvancedToolpart";

            // Adding the controls in this order makes the template render between the opening
            // markup and the closing tags, inside the category div that starts hidden.
            Controls.Add(loadToolpartTemplate);
            Controls.Add(toolpartTemplate);
            Controls.Add(loadToolpartTemplate2);   
        }

        public override void ApplyChanges()
        {
            var webPart = (ClockAndWeatherWebPart)ParentToolPane.SelectedWebPart;
            // This is null if CreateChildControls has not added the template under this ID.
            var ctrl = FindControl("AdvancedToolpart") as AdvancedToolpartTemplate;
            webPart.ColorText = ctrl.TextColor;
            webPart.ColorBackground = ctrl.BackgroundColor;
            webPart.ColorNonWorkingBG = ctrl.NonWorkingBGColor;
            webPart.Forecast = ctrl.Forecast;
            webPart.ImageHeight = ctrl.ImageHeight;
            // Hours and minutes become a time of day with zero seconds; for example, 8 and 30 give
            // 08:30:00.
            webPart.WorkDayStart = new TimeSpan(ctrl.StartHour, ctrl.StartMin, 0);
            webPart.WorkDayEnd = new TimeSpan(ctrl.EndHour, ctrl.EndMin, 0);
            webPart.EnableNonWorking = ctrl.EnableNonWorking;
            webPart.AddJQuery = ctrl.AddJQuery;
            base.ApplyChanges();
        }

        public override void SyncChanges()
        {
            var webPart = (ClockAndWeatherWebPart)ParentToolPane.SelectedWebPart;
            webPart.Refresh();
            
        }

        public override void CancelChanges()
        {
          
        }
    }
}
