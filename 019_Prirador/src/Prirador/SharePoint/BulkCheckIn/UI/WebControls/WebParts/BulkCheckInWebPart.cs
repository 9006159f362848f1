/*
 * Web part that hosts the bulk check-in user control for a list chosen in its tool pane. During
 * load it writes the license check into a placeholder and verifies that the configured list and
 * folder still exist. It then either shows a prompt to open the tool pane, or loads the user
 * control and copies its settings into it. Design mode, web part preview and the tool pane page
 * skip the build, showing a placeholder or nothing. Any exception replaces the whole content with
 * its message and stops further building.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Web;

using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using Prirador.SharePoint.BulkCheckIn.Helpers;
using Prirador.Helpers;

namespace Prirador.SharePoint.BulkCheckIn.UI.WebControls.WebParts
{
    [Guid("9A081DC2-7C3C-4274-B473-68BEB780A7A5")]
    public class BulkCheckInWebPart : BulkBaseWebPart
    {
        #region Identifer
        /// <summary>
        /// Virtual path from which the page loads the user control; it must match where the .ascx
        /// is deployed.
        /// </summary>
        private const string BulkCheckInControlPath = "~/_controltemplates/Prirador.SharePoint.BulkCheckIn/BulkCheckInControl.ascx";        
        #endregion


        #region Constructor
        public BulkCheckInWebPart()
        {
            // All properties of the web part may be included when it is exported.
            this.ExportMode = WebPartExportMode.All;
        }
        #endregion

        #region Properties

        /// <summary>
        /// True makes the data source picker list only document libraries.
        /// </summary>
        public override bool ShowOnlyLibrariesInEditToolPart
        {
            get
            {
                return true;              
            }
        }
        #endregion

        #region Rendering Services

        /// <summary>
        /// Set by HandleException; once true, CreateChildControls and OnLoad do nothing more for
        /// this instance.
        /// </summary>
        bool _error;
        /// <summary>
        /// Holds either the configuration prompt or the user control. It is kept in a field so
        /// repeated GenerateWebPartUI calls clear and reuse one panel with ID pnlVTC.
        /// </summary>
        protected Panel pnl;
        protected override void CreateChildControls()
        {
            if (!_error)
            {
                try
                {                    
                    if(CheckWPPreviewOrDesingMode()) return;          
                    base.CreateChildControls();
                }
                catch (Exception ex)
                {
                    HandleException(ex);
                }
            }                          
        }
       
        protected override void OnLoad(EventArgs e)
        {     
            if (!_error)
            {
                try
                {
                    base.OnLoad(e);                    
                    GenerateWebPartUI();
                }
                catch (Exception ex)
                {
                    HandleException(ex);
                }
            }
                      
        }

        /// <summary>
        /// Handles the exception.
        /// </summary>
        private void HandleException(Exception ex)
        {
            // The error text is left as the only child, so no partly built UI is shown next to it.
            _error = true;
            this.Controls.Clear();            
            this.Controls.Add(new LiteralControl(ex.Message));            
        }

        #endregion

        #region Tool Parts

        public override EditorPartCollection CreateEditorParts()
        {
            List<EditorPart> lc = new List<EditorPart>();

            // The editor part ID is built from the web part ID, so each instance gets its own;
            // lists without content approval are not filtered out.
            EDataSourceToolPart dataSourceToolPart = new EDataSourceToolPart(base.ID + "EDataSource", "Data source");
            dataSourceToolPart.ShowOnlyLibrariesInEditToolPart = this.ShowOnlyLibrariesInEditToolPart;
            dataSourceToolPart.ShowOnlyApproveEnabledLists = false;
            dataSourceToolPart.CollapseState = PartChromeState.Normal;
            lc.Add(dataSourceToolPart);

            return new EditorPartCollection(lc);
        }

        public override ToolPart[] GetToolParts()
        {
            ToolPart[] toolparts = new ToolPart[2];
            WebPartToolPart customProperties = new WebPartToolPart();
            CustomPropertyToolPart defaultProperties = new CustomPropertyToolPart();

            toolparts[0] = defaultProperties;
            toolparts[1] = customProperties;
            return toolparts;
        }
        #endregion

        #region Control Generator
        internal override void GenerateWebPartUI()
        {         
            if (CheckWPPreviewOrDesingMode()) return;           
            bool IsLicValid = false;            
            PlaceHolder phLic = new PlaceHolder();
            phLic.ID = "phLicense";          
            // The placeholder is added only if none with that ID exists yet, so a second call in
            // the same request does not stack license notices.
            IsLicValid = LicensePartBase.CheckLicense(this, phLic, true);
            if(FindControl("phLicense") == null)
                this.Controls.Add(phLic);

            // With an invalid license, nothing but the license notice is shown.
            if (!IsLicValid) return;            

            bool isFolderExists = WebHelper.IsFolderExists(SourceSiteUrl, SourceFolderId);
            bool isListExists = WebHelper.IsListExists(SourceSiteUrl, SourceListId);
            // A missing list or folder shows a link that opens the tool pane through the page's
            // MSOTlPn_ShowToolPane2Wrapper script, using this web part's ID.
            if (!isFolderExists || !isListExists)
            {
                if (pnl == null)
                {
                    pnl = new Panel();
                    pnl.ID = "pnlVTC";
                    this.Controls.Add(pnl);
                }
                else
                {
                    pnl.Controls.Clear();
                }
              
                pnl.Controls.Add(new LiteralControl("<div class=\"UserGeneric\">To link to an list, <a href=\"javascript:MSOTlPn_ShowToolPane2Wrapper('Edit',this,'" + this.ID + "');\">open the tool pane</a> and then select list.<p/></div>"));
                this.Controls.Add(pnl);
            }
            else
            {                  
                BulkCheckInControl BulkCheckInControl = this.Page.LoadControl(BulkCheckInControlPath) as BulkCheckInControl;
                BulkCheckInControl.ID = "vtc";
                BulkCheckInControl.SourceSiteUrl = this.SourceSiteUrl;
                // Empty ID strings become Guid.Empty; a non-empty string that is not a Guid makes
                // the Guid constructor throw, and HandleException then shows that message.
                BulkCheckInControl.SourceListId = string.IsNullOrEmpty(this.SourceListId) ? Guid.Empty : new Guid(this.SourceListId);
                BulkCheckInControl.SourceListViewId = string.IsNullOrEmpty(this.SourceViewId) ? Guid.Empty : new Guid(this.SourceViewId);
                BulkCheckInControl.SourceFolderId = string.IsNullOrEmpty(this.SourceFolderId) ? Guid.Empty : new Guid(this.SourceFolderId);
                BulkCheckInControl.RedirectUrl = this.RedirectUrl;
                // The web part always runs the control in page mode, so its buttons navigate
                // rather than close a dialog.
                BulkCheckInControl.IsDialogMode = false;
                if (this.pnl == null)
                {
                    this.pnl = new Panel();
                    this.pnl.ID = "pnlVTC";                   
                    this.Controls.Add(pnl);                               
                    this.pnl.Controls.Add(BulkCheckInControl);  
                }
                else
                {
                    this.pnl.Controls.Clear();
                    this.pnl.Controls.Add(BulkCheckInControl);  
                }

                // On a first request the control is marked as unbound, so its own load builds the
                // view list and tree; on postbacks the stored ViewState value stands.
                if (!Page.IsPostBack)
                {
                    BulkCheckInControl.IsDataBound = false;
                }

            }
        }

        #endregion

        /// <summary>
        /// Returns true when the normal UI must not be built. In design mode it adds a "Design
        /// Mode" notice, and inside a web part preview it adds a preview image. On the tool pane
        /// page (toolpane.aspx in the path) it adds nothing.
        /// </summary>
        private bool CheckWPPreviewOrDesingMode()
        {
            if (DesignMode)
            {
                HtmlGenericControl designModeControl = new HtmlGenericControl("div");
                designModeControl.ID = "divDesignMode";
                designModeControl.InnerHtml = string.Format("<div id='spanPriradorLicense'><div style='background-color:#ffffe1;padding:5px;'><blockquote style='border-left:solid 2px #CE3431; padding-left:10px; margin:5px; margin-left:15px; padding-top:3px; padding-bottom:3px'><table width='90%' style='background-color:#ffffe1;'><tr><td style='padding:3px;'></td><td style='padding:5px;color:red;font-size:11px;font-names:Arial;'>{0}</td></tr></table></blockquote></div></div>", "Design Mode");
                this.Controls.Add(designModeControl);
                return true;
            }
            else if (Parent is WebPartPreview)
            {
                HtmlGenericControl designModeControl = new HtmlGenericControl("div");
                designModeControl.ID = "divDesignMode";
                designModeControl.InnerHtml = string.Format("<img alt='{0}' title='{0}' src='{1}' border='0' />", "Prirador WebPart Preview", ResolveClientUrl("~/_layouts/images/Prirador.SharePoint.BulkCheckIn/Prirador.SharePoint.BulkCheckIn.Preview.PNG"));
                this.Controls.Add(designModeControl);
               return true; 
            }
            else if (Page.Request.Url.AbsolutePath.Contains("toolpane.aspx"))
            {
                return true;
            }

            return false;
        }
    }
}
