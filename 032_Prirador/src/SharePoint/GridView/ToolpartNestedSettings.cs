/*
 * Adds a collapsible settings section to the SharePoint tool pane for the selected GridWebPart,
 * hosting a user control loaded from the control templates folder. CreateChildControls places that
 * control between opening and closing HTML fragments. ApplyChanges later finds the control by its
 * ID and copies its nested-list settings onto the web part, and SyncChanges asks the web part to
 * refresh. Both methods log any exception to the licensing trace and rethrow it.
 */
using System;
using Microsoft.SharePoint.WebPartPages;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;


namespace Prirador.SharePoint.GridView
{
    public class ToolpartNestedSettings : ToolPart
    {
        /// <summary>
        /// OnInit sets this from the tool pane's selected web part, and it stays null when that
        /// cast fails. ApplyChanges and SyncChanges read the pane again rather than this field.
        /// </summary>
        public GridWebPart gridWebPart;

        public ToolpartNestedSettings()
        {
            this.UseDefaultStyles = true;
            this.AllowMinimize = true;
            // There is no chrome, because the section draws its own expandable header in
            // CreateChildControls.
            this.ChromeType = PartChromeType.None;
        }

        protected override void OnInit(EventArgs e)
        {
            // Any failure here is dropped and leaves gridWebPart null, including a selected part
            // that isn't a GridWebPart.
            try
            {
                gridWebPart =  (GridWebPart) this.ParentToolPane.SelectedWebPart;
            }
            catch (Exception)
            {}
        }
        
        protected override void CreateChildControls()
        {
            base.CreateChildControls();
            Literal beginHtml = new Literal();
            beginHtml.ID = "litBeginHtml";
            // {0} becomes the tool part's client ID, which prefixes every element ID the toggle
            // script uses, and {1} becomes the title shown in the header. The doubled braces come
            // out of formatting as a literal {0} for the script's own text. The fragment leaves a
            // div and a table open, and the body div stays hidden by display:none until the header
            // is clicked.
            beginHtml.Text = ""+
	        "\r\n\t        <div>\r\n\t        <table cellspacing=\"0\" cellpadding=\"0\" border=\"0\" style=\"width:0px; width:100%;border-Expand:Expand;\">\r\n\t         <tr>\r\n\t          <td>\r\n\t\t\t\t        <div class=\"UserSectionTitle\"><a id=\"{0}_DataSourceCategory_IMAGEANCHOR\" TabIndex=\"0\" onkeydown='MSOMenu_KeyboardClick(this, 13, 32);' \r\n\t\t\t\t\t        style='cursor:hand' \r\n\t\t\t\t\t        onclick=\"javascript:MSOTlPn_ToggleDisplay('{0}_DataSourceCategory', '{0}_DataSourceCategory_IMAGE', '{0}_DataSourceCategory_ANCHOR', 'Expand category: {{0}}', 'Expand category: {{0}}','{0}_DataSourceCategory_IMAGEANCHOR');\" \r\n\t\t\t\t\t        title=\"Expand category: {1}\">&nbsp;<img id=\"{0}_DataSourceCategory_IMAGE\" alt=\"Expand category: {{0}}\" border=\"0\" src=\"/_layouts/images/TPMax2.gif\" /> \r\n\t\t\t\t\t        </a>\r\n\t\t\t\t\t        <a TabIndex=\"-1\" \r\n\t\t\t\t\t\t        onkeydown='MSOMenu_KeyboardClick(this, 13, 32);' \r\n\t\t\t\t\t\t        id=\"{0}_DataSourceCategory_ANCHOR\" \r\n\t\t\t\t\t\t        style='cursor:hand' \r\n\t\t\t\t\t\t        onclick=\"javascript:MSOTlPn_ToggleDisplay('{0}_DataSourceCategory', '{0}_DataSourceCategory_IMAGE', '{0}_DataSourceCategory_ANCHOR', 'Expand category: {{0}}', 'Expand category: {{0}}','{0}_DataSourceCategory_IMAGEANCHOR');\" \r\n\t\t\t\t\t\t        title=\"Expand category: {1}\">&nbsp;&nbsp;{1}</a>\r\n\t\t\t\t        </div>\r\n\t\t\t        </td>\r\n\t\t        </tr>\r\n\t        </table>\r\n\t        <div id=\"{0}_DataSourceCategory\" style=\"display:none;\">\r\n\t\t        <table cellspacing=\"0\" border=\"0\" style=\"border-width:0px;width:100%;border-Expand:Expand;\">";
            beginHtml.Text = string.Format(beginHtml.Text, this.ClientID, this.Title);
            Literal endHtml = new Literal();
            // Closes the table and the body div that beginHtml opened.
            endHtml.Text = ""+
                "\r\n                </table>\r\n            </div>";
            Templates.ToolpartNestedSettingsTemplate control = (Templates.ToolpartNestedSettingsTemplate)this.Page.LoadControl(string.Format("~/_controltemplates/Prirador.SharePoint.GridView/ToolpartNestedSettings.ascx"));
            // ApplyChanges looks the control up by this ID, so the two must match.
            control.ID = "NestedSettings";

            // Order matters here: the control must sit between the opening and closing fragments
            // so that it renders inside the collapsible body.
            this.Controls.Add(beginHtml);
            this.Controls.Add(control);
            this.Controls.Add(endHtml);
        }

        public override void ApplyChanges()
        {
            try
            {
                // This reads from the pane at save time. A null or wrong-type part, or no control
                // found under NestedSettings, throws here and lands in the catch.
                GridWebPart gridWebpart = (GridWebPart)this.ParentToolPane.SelectedWebPart;
                Templates.ToolpartNestedSettingsTemplate control = this.FindControl("NestedSettings") as Templates.ToolpartNestedSettingsTemplate;
                gridWebpart.NestedEnabled = control.NestedEnabled;
                gridWebpart.NestedListName = control.NestedListName;
                gridWebpart.NestedChildColumnName = control.NestedChildColumnName;
                gridWebpart.NestedParentColumnName = control.NestedParentColumnName;
                gridWebpart.NestedVisibleFields = control.ListVisibleItems;
                base.ApplyChanges();
            }
            catch(Exception ex)
            {
                // Logs the full exception text, then rethrows so the tool pane still sees the
                // failure.
                Prirador.Licensing.Helpers.PriradorTraceProvider.WriteLicensingTrace(ex.ToString());
                throw;
            }
        }

        public override void SyncChanges()
        {
            try
            {
                GridWebPart gridWebpart =  (GridWebPart) this.ParentToolPane.SelectedWebPart;
                // SharePoint runs this after ApplyChanges, so the grid rebuilds from the settings
                // copied there.
                gridWebpart.Refresh();
            }
            catch(Exception ex)
            {
                Prirador.Licensing.Helpers.PriradorTraceProvider.WriteLicensingTrace(ex.ToString());
                throw;
            }
        }

        /// <summary>
        /// There is nothing to undo, because the web part only changes in ApplyChanges.
        /// </summary>
        public override void CancelChanges()
        {
            
        }
    }
}
