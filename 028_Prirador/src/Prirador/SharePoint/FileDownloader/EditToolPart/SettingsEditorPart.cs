/*
 * Hosts a user control in the tool pane that edits the file-download part's configuration.
 * CreateChildControls loads the control and hands it the part's stored configuration. ApplyChanges
 * has the control commit its edits, copies the configuration back and saves the part.
 */
using Prirador.SharePoint.FileDownloader.ControlTemplates;

namespace Prirador.SharePoint.FileDownloader.EditToolPart
{
    /// <summary>Written from its caller (defined nowhere): FDEditToolPart.ascx in the tool pane; Apply stores its settings in the web part.</summary>
    public class SettingsEditorPart : SPEditorPart
    {
        private const string _ascxPath = @"/_controltemplates/15/Prirador.SharePoint.FileDownloader/FDEditToolPart.ascx";
        private FDEditToolPart toolPart;

        public SettingsEditorPart(string partId, string title) : base(partId, title) { }

        private FileDownloadWebPart Part { get { return (FileDownloadWebPart)WebPartToEdit; } }

        protected override void CreateChildControls()
        {
            toolPart = (FDEditToolPart)Page.LoadControl(_ascxPath);
            // LoadConfig runs before Config is read, so the control starts from the stored values.
            Part.LoadConfig();
            toolPart.JSConfig = Part.Config;
            ControlPanel.Controls.Add(toolPart);
            base.CreateChildControls();
        }

        public override bool ApplyChanges()
        {
            // Makes sure toolPart exists even when Apply comes before the controls were built.
            EnsureChildControls();
            // The control writes its edits into JSConfig, so this must happen before JSConfig is
            // read on the next line.
            toolPart.SaveChangedProperty();
            Part.Config = toolPart.JSConfig;
            Part.Save();
            return true;
        }

        public override void SyncChanges() { }
    }
}
