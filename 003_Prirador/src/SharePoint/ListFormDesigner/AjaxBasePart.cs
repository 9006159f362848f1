/*
 * Gives derived web parts a ScriptManager so partial rendering can work on the page. OnInit reuses
 * the page's existing manager. When the page has none and the part is not in a web part preview,
 * it creates one, registers a startup fix-up script and inserts the manager into the form.
 */
using System;
using System.Web.UI;
using Microsoft.SharePoint.WebPartPages;
using Prirador.BusinessFoundation.MetaForm;
using Microsoft.SharePoint;
using System.Security.Permissions;

namespace Prirador.SharePoint.ListFormDesigner
{
	[global::System.CLSCompliant(false)]
	public abstract class AjaxBasePart : Microsoft.SharePoint.WebPartPages.WebPart
    {
        private ScriptManager ajaxManager = null;
        /// <summary>
        /// Storage.None keeps the manager out of the web part's persisted properties.
        /// </summary>
        [WebPartStorage(Storage.None)]
        public ScriptManager AjaxManager
        {
            get { return ajaxManager; }
            set { ajaxManager = value; }
        }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            ajaxManager = ScriptManager.GetCurrent(this.Page);

            bool isinWPpreview = (this.Parent is WebPartPreview);
            // In a preview no manager is created, so AjaxManager stays null when the page has
            // none.
            if (ajaxManager == null && !isinWPpreview)
            {
                ajaxManager = new ScriptManager();
                ajaxManager.EnablePartialRendering = true;
                ajaxManager.EnableScriptGlobalization = true;
                ajaxManager.EnableScriptLocalization = true;
                ScriptManager.RegisterStartupScript(this, typeof(AjaxBasePart), "UpdatePanelFixup",
                    "\r\n_spOriginalFormAction = document.forms[0].action; \r\n_spSuppressFormOnSubmitWrapper=true;\r\n", true);

                if (this.Page.Form != null)
                {
                    string onsubmitattr = this.Page.Form.Attributes["onsubmit"];
                    // Dropping the return means the form submit no longer depends on the wrapper's
                    // result.
                    if (!String.IsNullOrEmpty(onsubmitattr) && onsubmitattr == "return _spFormOnSubmitWrapper();")
                        this.Page.Form.Attributes["onsubmit"] = "_spFormOnSubmitWrapper();";

                    // Index 0 puts the manager ahead of the form's other controls. With no form,
                    // the manager is created but never added.
                    this.Page.Form.Controls.AddAt(0, ajaxManager);
                }
            }
        }
    }
}
