/*
 * Base web part that makes sure the page has an ASP.NET AJAX ScriptManager before any derived part
 * uses it. On init it reuses the page's current manager or, outside the web part preview, creates
 * one, adjusts SharePoint's form submit handling for partial rendering, and inserts the manager as
 * the form's first control. Derived parts reach the manager through AjaxManager.
 */
using System;
using System.Web.UI;
using Microsoft.SharePoint.WebPartPages;

namespace Prirador.SocialAggregator
{
    [System.CLSCompliant(false)]
    public abstract class AjaxBasePart : WebPart
    {
        #region Properties
        private ScriptManager ajaxManager = null;

        /// <summary>
        /// Storage.None keeps the manager out of the web part's persisted properties.
        /// </summary>
        [WebPartStorage(Storage.None)]
        public ScriptManager AjaxManager
        {
            get
            {
                return ajaxManager;
            }
            set
            {
                ajaxManager = value;
            }
        }
        #endregion

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);

            // Reuses a manager already registered on the page, since ASP.NET allows only one per
            // page.
            ajaxManager = ScriptManager.GetCurrent(this.Page);

            // Inside the WebPartPreview container no manager is created, so AjaxManager stays null
            // there when the page has none.
            if (this.ajaxManager == null && !(this.Parent is Microsoft.SharePoint.WebPartPages.WebPartPreview))
            {
                this.ajaxManager = new ScriptManager();
                this.ajaxManager.EnablePartialRendering = true;
                this.ajaxManager.EnableScriptGlobalization = true;
                this.ajaxManager.EnableScriptLocalization = true;

                // Saves the form's current action and sets SharePoint's suppress flag so its
                // submit wrapper does not interfere with partial postbacks; the key plus type
                // register the script once per page.
                System.Web.UI.ScriptManager.RegisterStartupScript(
                            this,
                            typeof(AjaxBasePart),
                            "UpdatePanelFixup",
                            @"
_spOriginalFormAction = document.forms[0].action; 
_spSuppressFormOnSubmitWrapper=true;
",
                            true);

                if (this.Page.Form != null)
                {
                    string onFormSubmitHandler = this.Page.Form.Attributes["onsubmit"];
                    if (!string.IsNullOrEmpty(onFormSubmitHandler))
                    {
                        // Dropping the leading return means the wrapper still runs but its result
                        // no longer cancels the browser's submit; any other handler is left
                        // unchanged.
                        if (onFormSubmitHandler == "return _spFormOnSubmitWrapper();")
                        {
                            this.Page.Form.Attributes["onsubmit"] = "_spFormOnSubmitWrapper();";
                        }
                    }

                    // Position 0 places the manager ahead of the form's other controls, which must
                    // come after it to use it. If the page has no form, the new manager is kept in
                    // the field but never added to the page.
                    this.Page.Form.Controls.AddAt(0, this.ajaxManager);
                }
            }
        }

        protected AjaxBasePart()
        {
        }
    }
}
