using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;


namespace Prirador.MediaPlayer
{
    internal class MediaPlayerEditor : EditorPart
    {
        /// <summary>
        /// Create the child controls
        /// </summary>
        protected override void CreateChildControls()
        {

            // The editor is reloaded on every request. SyncChanges and ApplyChanges depend on this
            // through tm.
            tm = Page.LoadControl(_path) as VisualEditor;
            Controls.Add(tm);
        }



        /// <summary>
        /// Apply the change
        /// </summary>
        /// <returns>boolean value that indicate the result of this operation</returns>
        public override bool ApplyChanges()
        {
            var myPart = WebPartToEdit as MediaPlayer.MediaPlayer;


            if (myPart != null)
            {
                // SaveSettings writes into tm.Config, which SyncChanges set to the part's config,
                // so this updates the same object.
                tm.SaveSettings();

            }
            myPart.Config = tm.Config;
            return true;
        }



        /// <summary>
        /// Sync the changes.
        /// </summary>
        public override void SyncChanges()
        {
            // Ensures tm exists before the part's config is handed to it.
            this.EnsureChildControls();

            var mypart = WebPartToEdit as MediaPlayer.MediaPlayer;

            if (mypart != null)
            {
                tm.Config = mypart.Config;
                // The control's OnLoad has run already, with no config, so it shows the saved one here.
                if (tm.Config != null) tm.SetData();

            }
        }

        #region Non-visual Variables

        private string _path = "~/_CONTROLTEMPLATES/Prirador.MediaPlayer/VisualEditor.ascx";
        private VisualEditor tm;
        #endregion Non-visual Variables
    }
}
