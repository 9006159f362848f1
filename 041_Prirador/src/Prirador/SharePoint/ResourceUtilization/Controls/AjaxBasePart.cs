using System;
using System.Web.UI;
using Microsoft.SharePoint.WebPartPages;

namespace Prirador.SharePoint.ResourceUtilization.Controls
{
    /// <summary>
    /// Used as a base class for Microsoft SharePoint DevLab Web Parts that support AJAX partial page rendering
    /// </summary>
    [System.CLSCompliant(false)]
    public abstract class AjaxBasePart: WebPart
    {
        /// <summary>
        /// Inserts a ScriptManager instance into the Page
        /// </summary>
        /// <param name="e">The Load event parameters.</param>
        protected override void OnInit(EventArgs e)
        {
            // Runs after base initialisation so Page and Parent are available.
            base.OnInit(e);
            EnsureScriptManager();
        }

        /// <summary>
        /// Inserts a ScriptManager instance into the Page
        /// </summary>
        private void EnsureScriptManager()
        {
            var sm = ScriptManager.GetCurrent(Page);
            // No ScriptManager is added in the web part gallery preview.
            var inWebPartPreview = (Parent is WebPartPreview);
            if (sm == null && !inWebPartPreview)
            {
                sm = new ScriptManager();
                sm.EnablePartialRendering = true;
                sm.EnableScriptGlobalization = true;
                sm.EnableScriptLocalization = true;

                // Tells SharePoint script to keep its own form action and skip its submit wrapper,
                // which clashes with partial postbacks.
                ScriptManager.RegisterStartupScript(this, typeof(AjaxBasePart), "UpdatePanelFixup",
                    "\r\n_spOriginalFormAction = document.forms[0].action; \r\n" +
                    "_spSuppressFormOnSubmitWrapper=true;\r\n", true);
                
                //  We need to check to make sure that the cached HTML for the form only
                //  has _spFormOnSubmitWrapper(); in it. Anything with that has a problem
                //  because it is returning a non-standard value which breaks with AJAX.

                //  We know it won't need it because we are throwing this new script manager
                //  on it which means we are in full control of the scripts on the page.
                if (Page.Form != null)
                {
                    var onSubmit = Page.Form.Attributes["onsubmit"];

                    // The wrapper's return value would cancel or change an AJAX submit, so only
                    // this exact handler is replaced with a call that returns nothing.
                    if (!string.IsNullOrEmpty(onSubmit) && onSubmit == "return _spFormOnSubmitWrapper();")
                    {
                        Page.Form.Attributes["onsubmit"] = "_spFormOnSubmitWrapper();";
                    }

                    // The ScriptManager goes first in the form so it exists before any UpdatePanel
                    // or script registration that needs it. Without a form nothing is added.
                    Page.Form.Controls.AddAt(0, sm);
                }
            }
        }
    }
}
