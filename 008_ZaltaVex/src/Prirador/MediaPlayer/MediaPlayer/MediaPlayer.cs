/*
 * Web part that hosts the player user control. CreateChildControls adds a placeholder, runs the
 * license check into it, and loads the control only when the check succeeds. OnPreRender then
 * hands the personalized Settings to the control, and CreateEditorParts adds the custom editor
 * that changes those Settings.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Security.Permissions;
using System.Web.UI;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;

namespace Prirador.MediaPlayer.MediaPlayer
{
    /// <summary>
    /// Media player web part.
    /// </summary>
    [ToolboxItemAttribute(false)]
    public class MediaPlayer : LicensePartBase
    {

        #region Consts
        /// <summary>
        /// Application-relative path that Page.LoadControl resolves to the player user control.
        /// </summary>
        const string _ascxPath = @"~/_CONTROLTEMPLATES/Prirador.MediaPlayer/Prirador.MediaPlayerWebPart/PriradorMediaPlayerControl.ascx";
        #endregion

        #region Non-visual variables section

        PriradorMediaPlayerControl priradorPlayerControlTemplate;

        /// <summary>
        /// Personalizable makes SharePoint store Config with the part, which is why Settings is
        /// Serializable. WebBrowsable(false) keeps it out of the generic property grid, so it is
        /// edited only through MediaPlayerEditor.
        /// </summary>
        [Personalizable(true), WebBrowsable(false)]
        public Settings Config { get; set; }
        #endregion


        #region Web part methods section
        /// <summary>
        /// Checks the license and loads the player user control.
        /// </summary> 
        protected override void CreateChildControls()
        {
            if (this.DesignMode)
            {
                this.Controls.Add(new LiteralControl("Design mode..."));
                return;
            }

            var plhWebPart = new System.Web.UI.WebControls.PlaceHolder();
            this.Controls.Add(plhWebPart);

            // The placeholder is added before the player, so any license notice renders above it.
            var rez = CheckLicense(this, plhWebPart, true);
            if (rez)
            {

                // The as-cast yields null if the loaded control is not a
                // PriradorMediaPlayerControl. In that case nothing is added.
                this.priradorPlayerControlTemplate = this.Page.LoadControl(_ascxPath) as PriradorMediaPlayerControl;

                if (this.priradorPlayerControlTemplate != null)
                {
                    // The control needs this part for its ID, which it uses in its script key and
                    // in its tool pane link.
                    this.priradorPlayerControlTemplate.WebPart = this;
                    this.Controls.Add(this.priradorPlayerControlTemplate);
                }
            }
        }




        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);

            // ASP.NET runs a parent's OnPreRender before its children's. So Config is already set
            // when the control's own OnPreRender reads it.
            if (this.priradorPlayerControlTemplate != null)
                this.priradorPlayerControlTemplate.Config = this.Config;
        }

        public override EditorPartCollection CreateEditorParts()
        {
            var editorParts = new List<EditorPart>();

            var editor = new MediaPlayerEditor();
            // Deriving the editor's ID from the part's ID keeps editors unique when a page holds
            // several players.
            editor.ID = this.ID + "MediaPLayerEditor";
            editorParts.Add(editor);

            return new EditorPartCollection(base.CreateEditorParts(), editorParts);
        }



        #endregion

    }
}
