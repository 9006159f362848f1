/*
 * Base web part that makes sure an ASP.NET AJAX ScriptManager exists before derived parts rely on
 * partial rendering. During init it reuses the page's current manager. If there is none and the
 * part is not in a web part preview, it creates one, places it first in the form and adjusts
 * SharePoint's form submit wrapper so asynchronous postbacks can go through.
 */
using System;
using System.Web.UI;
using Microsoft.SharePoint.WebPartPages;

namespace Prirador.SharePoint.ImageSlider
{
    [CLSCompliant(false)]
    public abstract class AjaxBasePart : System.Web.UI.WebControls.WebParts.WebPart
    {
        private ScriptManager CurrentScriptManager { get; set; }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            CurrentScriptManager = ScriptManager.GetCurrent(this.Page);
            bool isWPPreview = this.Parent is WebPartPreview;

            if (CurrentScriptManager == null && !isWPPreview)
            {
                CurrentScriptManager = new ScriptManager();
                CurrentScriptManager.EnablePartialRendering = true;
                CurrentScriptManager.EnableScriptGlobalization = true;
                CurrentScriptManager.EnableScriptLocalization = true;
                // The startup script saves the form's original action and sets
                // _spSuppressFormOnSubmitWrapper on the client.
                ScriptManager.RegisterStartupScript(
                        this, typeof(AjaxBasePart),
                        "UpdatePanelFixup", @"
_spOriginalFormAction = document.forms[0].action; 
_spSuppressFormOnSubmitWrapper=true;
", true);
                if (Page.Form != null)
                {
                    string updatePanelFixupScript =
                        Page.Form.Attributes["onsubmit"];
                    if (!string.IsNullOrEmpty(updatePanelFixupScript) &&
                        updatePanelFixupScript ==
                        "return _spFormOnSubmitWrapper();")
                    {
                        // Dropping "return" keeps the wrapper running, but its result no longer
                        // decides whether the submit goes ahead.
                        Page.Form.Attributes["onsubmit"] =
                            "_spFormOnSubmitWrapper();";
                    }
                    // Index 0 puts the manager ahead of every other form control, because a
                    // ScriptManager has to come before the controls that use it.
                    Page.Form.Controls.AddAt(0, CurrentScriptManager);
                }
            }

        }
    }
}
