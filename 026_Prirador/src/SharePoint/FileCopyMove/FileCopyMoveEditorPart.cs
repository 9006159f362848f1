/*
 * Tool-pane editor for the copy/move web part; it moves its values through a DataSourceToolPart
 * user control. CreateChildControls loads that control into the tool pane's ControlPanel.
 * SyncChanges copies every web part property into the control and then calls LoadSettings.
 * ApplyChanges does the reverse: it lets the control save, copies the values back onto the web
 * part and has the web part rebuild its controls. Both sync methods use the same
 * dataSourcePartCtrl field, so the control has to be created first; SyncChanges ensures this by
 * calling EnsureChildControls.
 */
using System.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;



namespace Prirador.SharePoint.FileCopyMove
{
    class FileCopyMoveEditorPart : SPEditorPart
    {
        /// <summary>
        /// Hands the editor part's ID and title to the SPEditorPart base.
        /// </summary>
        public FileCopyMoveEditorPart(string ID, string title)
            : base(ID, title)
        {
        }
        #region fields and constructors
        /// <summary>
        /// Virtual path of the user control, under the version 15 control templates folder.
        /// </summary>
        const string dataSourceToolPartPath = "~/_controltemplates/15/Prirador.SharePoint.FileCopyMove/DataSourceToolPart.ascx";
        private DataSourceToolPart dataSourcePartCtrl = null;
        #endregion

        protected override void CreateChildControls()
        {
            base.CreateChildControls();
            //get the associated webpart instance
            var wp = (UI.WebControls.WebParts.FileCopyMoveWebPart)WebPartToEdit;

            // The 'as' cast leaves the field null if the loaded control is not a
            // DataSourceToolPart.
            dataSourcePartCtrl = this.Page.LoadControl(dataSourceToolPartPath) as DataSourceToolPart;
            this.ControlPanel.Controls.Add(dataSourcePartCtrl);
        }

        //sync from webpart to configuration ui 
        public override void SyncChanges()
        {
            //ensure the controls are initialized
            this.EnsureChildControls();

            //get the associated webpart instance
            var wp = (UI.WebControls.WebParts.FileCopyMoveWebPart)WebPartToEdit;

            //set the values from the webpart to the config controls
            this.dataSourcePartCtrl.SourceSiteUrl = wp.SourceSiteUrl;
            this.dataSourcePartCtrl.SourceListId = wp.SourceListId;
            this.dataSourcePartCtrl.SourceFolderUrl = wp.SourceFolderUrl;
            this.dataSourcePartCtrl.SourceViewId = wp.SourceView;
            this.dataSourcePartCtrl.DestSiteUrl = wp.DestSiteUrl;
            this.dataSourcePartCtrl.DestFolderUrl = wp.DestFolder;
            this.dataSourcePartCtrl.AllowChangeDestSiteUrl = wp.AllowChangeDestSiteUrl;
            this.dataSourcePartCtrl.CopyMoveMode = wp.CopyMoveMode;
            this.dataSourcePartCtrl.RedirectUrl = wp.RedirectUrl;
            this.dataSourcePartCtrl.SourceCheckState = wp.SourceCheckState;
            this.dataSourcePartCtrl.DestListMode = wp.DestListMode;
            this.dataSourcePartCtrl.DestListFilter = wp.DestListFilter;
            this.dataSourcePartCtrl.DestListTitle = wp.DestListTitle;
            // LoadSettings runs only after every property above is assigned, so it sees the web
            // part's current values.
            this.dataSourcePartCtrl.LoadSettings();
        }

        //sync from configuration ui to webpart
        public override bool ApplyChanges()
        {
            //get the webpart instance
            var wp = (UI.WebControls.WebParts.FileCopyMoveWebPart)WebPartToEdit;

            // SaveSettings runs on the control before any of its properties are read, so any value
            // it changes is the one copied to the web part.
            this.dataSourcePartCtrl.SaveSettings();
            //set the modified values to the webpart
            wp.SourceSiteUrl = this.dataSourcePartCtrl.SourceSiteUrl;
            wp.SourceListId = this.dataSourcePartCtrl.SourceListId;
            wp.SourceFolderUrl = this.dataSourcePartCtrl.SourceFolderUrl;
            wp.SourceView = this.dataSourcePartCtrl.SourceViewId;
            wp.DestSiteUrl = this.dataSourcePartCtrl.DestSiteUrl;
            wp.DestListTitle = this.dataSourcePartCtrl.DestListTitle;
            wp.DestFolder = this.dataSourcePartCtrl.DestFolderUrl;
            wp.DestListFilter = this.dataSourcePartCtrl.DestListFilter;
            wp.RedirectUrl = this.dataSourcePartCtrl.RedirectUrl;
            wp.CopyMoveMode = this.dataSourcePartCtrl.CopyMoveMode;
            wp.AllowChangeDestSiteUrl = this.dataSourcePartCtrl.AllowChangeDestSiteUrl;
            wp.SourceCheckState = this.dataSourcePartCtrl.SourceCheckState;
            wp.DestListMode = this.dataSourcePartCtrl.DestListMode;
            // Rebuilds the web part's controls in the same request so the new values take effect
            // at once.
            wp.BuildControls();


            // Returning true reports to the Web Parts framework that the changes were applied.
            return true;
        }
    }
}
