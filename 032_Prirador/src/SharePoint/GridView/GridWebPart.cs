/*
 * A SharePoint web part that keeps the grid's data-source, filter and nested-list settings as
 * personalized properties and supplies editing panes for them. CreateChildControls shows the grid
 * only after a licence check passes, by loading the GridWebPart.ascx control template into its own
 * controls. Refresh clears those controls so the next EnsureChildControls builds them again.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using System.Collections.Generic;
using Personalizable = System.Web.UI.WebControls.WebParts.PersonalizableAttribute;


namespace Prirador.SharePoint.GridView
{
    [CLSCompliant(false)]
    public class GridWebPart : AjaxBasePart
    {
        protected UserControl userControl;

        // The settings the tool parts read and Apply writes (kept per web part by SharePoint).
        [Personalizable] public GridDataSourceType DataSourceType { get; set; }
        [Personalizable] public string SiteName { get; set; } = string.Empty;
        [Personalizable] public string ListName { get; set; } = string.Empty;
        [Personalizable] public List<SerializableOrderedListItem> VisibleFields { get; set; }
        [Personalizable] public string SqlServerName { get; set; }
        [Personalizable] public string SqlDatabaseName { get; set; }
        [Personalizable] public string SqlTableName { get; set; }
        [Personalizable] public string SqlUserName { get; set; }
        [Personalizable] public string SqlPassword { get; set; }
        [Personalizable] public bool SqlWindowsAuthentication { get; set; }
        [Personalizable] public string FilterSettings { get; set; } = string.Empty;
        [Personalizable] public bool NestedEnabled { get; set; }
        [Personalizable] public string NestedListName { get; set; }
        [Personalizable] public string NestedParentColumnName { get; set; }
        [Personalizable] public string NestedChildColumnName { get; set; }
        [Personalizable] public List<SerializableOrderedListItem> NestedVisibleFields { get; set; }
        [Personalizable] public bool IsBlank { get; set; } = true;

        /// <summary>Builds the grid again from the current settings.</summary>
        public void Refresh()
        {
            // Resetting ChildControlsCreated makes ASP.NET call CreateChildControls again on the
            // next EnsureChildControls, so the licence check and the template load run once more.
            Controls.Clear();
            ChildControlsCreated = false;
        }

        
        public GridWebPart()
        {
            // Every instance gets this same fixed ID and title.
            this.ID = "priradorGridView";
            this.Title = "Prirador GridView";
        }

        public override ToolPart[] GetToolParts()
        {
            // The standard tool part and the grid's source, filter and nested-list panes.
            ToolPart[] toolParts = new ToolPart[4];
            // Index 0 keeps the standard web part tool part first; the three custom panes follow
            // it in array order.
            WebPartToolPart standardToolParts = new WebPartToolPart();
            toolParts[0] = standardToolParts;
            toolParts[1] = new ToolpartSourceSettings();
            toolParts[2] = new ToolpartFilterSettings();
            toolParts[3] = new ToolpartNestedSettings();
                    
            return toolParts;
        }


        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
        }

        protected override void CreateChildControls()
        {
            base.CreateChildControls();
            // The licence is checked before the grid is built; unlicensed, only the banner shows.
            var licensePlaceHolder = new PlaceHolder();
            // The placeholder is added before the check, so whatever CheckLicense writes into it
            // becomes part of the web part's output.
            this.Controls.Add(licensePlaceHolder);
            if (!CheckLicense(this, licensePlaceHolder, true))
                return;
            // A server-relative virtual path under _controltemplates; Page.LoadControl loads the
            // template from it, and the result is cast to UserControl.
            string controlTemplatePath = "/_controltemplates/Prirador.SharePoint.GridView/GridWebPart.ascx";
            userControl =
            (System.Web.UI.UserControl)Page.LoadControl(controlTemplatePath);

            // Added after the licence placeholder, so the grid renders after any licence output.
            this.Controls.Add(userControl);
        }
    }
}
