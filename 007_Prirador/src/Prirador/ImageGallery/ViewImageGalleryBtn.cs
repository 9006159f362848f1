/*
 * Registers the image gallery's client side on a SharePoint page, or an expiry alert in its place
 * when the licence check fails. Gallery settings are loaded for the current site, web and list,
 * and a load failure is logged before falling back to new settings. If the gallery is enabled, its
 * CSS and scripts are registered; if not, its ribbon buttons are trimmed. In both cases the
 * thumbnail variables are written to the page.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using System;
using Prirador.ImageGallery.License;
using System.Web.UI.HtmlControls;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Prirador.ImageGallery
{
    public sealed class ViewImageGalleryBtn : WebControl
    {
        protected override void OnLoad(EventArgs e)
        {
            // Forces CreateChildControls to run during load, so its script registrations happen
            // before the base load logic.
            this.EnsureChildControls();
            base.OnLoad(e);
        }


        protected override void CreateChildControls()
        {
            if (!LicensePageBase.CheckLicense())
            {
                // Client calls to ShowPrettyPhoto then show the expiry alert instead of opening
                // the gallery.
                var script = @"function ShowPrettyPhoto(xn) 
                {
                    alert('Your License of Prirador Thumbnail View is expired.');
                }";

                this.Page.ClientScript.RegisterClientScriptBlock(this.GetType(), "ShowPrettyPhotoKey", script, true);
            }
            else RegisterGallery();
        }

        /// <summary>What the control does with a licence: the gallery's settings, scripts and thumbnail variables.</summary>
        internal void RegisterGallery()
        {
            {

                GallerySettings setting = null;
                try
                {
                    // Any exception here is logged and swallowed, which leaves setting null.
                    setting = SettingsStore.LoadSettings(SPContext.Current.Site.ID, SPContext.Current.Web.ID, SPContext.Current.ListId);
                }
                catch (Exception ex)
                {
                    DiagnosticsLogger.Log(ex.ToString());
                }
                // A null result, whether from a failed load or a null return, falls back to new
                // settings for the current web and list.
                if (setting == null)
                {
                    setting = new GallerySettings(SPContext.Current.Web.ID, SPContext.Current.ListId);
                }


                if (setting.IsEnabled)
                {
                    CssRegistration.Register("/_layouts/15/Prirador.ImageGallery/css/prettyPhoto.css");
                    ScriptLink.RegisterScriptAfterUI(this.Page, "SP.Core.js", false, true);
                    ScriptLink.RegisterScriptAfterUI(this.Page, "Prirador.ImageGallery/js/CamlBuilder.js", false, true);
                    // jQuery is only registered when AddJquery is set, between CamlBuilder and the
                    // prettyPhoto plugin.
                    if (setting.AddJquery)
                        ScriptLink.RegisterScriptAfterUI(this.Page, "Prirador.ImageGallery/js/jquery-1.4.4.min.js", false, true);
                    ScriptLink.RegisterScriptAfterUI(this.Page, "Prirador.ImageGallery/js/ash.jquery.prettyPhoto.js", false, true);
                    ScriptLink.RegisterScriptAfterUI(this.Page, "Prirador.ImageGallery/js/viewGallery.min.js", false, true);
                }
                else {
                    SPRibbon ribbon = Microsoft.SharePoint.WebControls.SPRibbon.GetCurrent(this.Page);
                    // GetCurrent can return null, and trimming is then skipped.
                    if (ribbon != null)
                    {
                        ribbon.TrimById("Ribbon.Documents.New.Controls.ViewImageGallery");
                        ribbon.TrimById("Microsoft.SharePoint.ListEdit.DocumentLibrary.a9df4d0a-82a2-408c-bf0f-bffddfd642b5");
                    }
                }


                // ToLower turns True into the JavaScript literal true; for example, 150 by 100
                // thumbnails give "UseThumbnails = true; ThumbWidth = 150; ThumbHeight = 100;".
                var script = String.Format(@"UseThumbnails = {0}; ThumbWidth = {1}; ThumbHeight = {2};",
                    setting.UseThumbnails.ToString().ToLower(),
                    setting.ThumbWidth.ToString(),
                    setting.ThumbHeight.ToString());
                this.Page.ClientScript.RegisterClientScriptBlock(this.GetType(), "UseThumbnailsKey", script, true);
            }
        }
    }
}
