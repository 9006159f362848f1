using System;
using System.Web.UI;
using Microsoft.SharePoint.WebPartPages;

namespace Prirador.SharePoint.Tabs
{
    /// <summary>
    /// Base web part that makes sure the page has a ScriptManager (as 003's AjaxBasePart), so the
    /// tabs control can register its scripts.
    /// </summary>
    [CLSCompliant(false)]
    public abstract class AjaxBasePart : Microsoft.SharePoint.WebPartPages.WebPart
    {
        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            if (ScriptManager.GetCurrent(Page) == null && !(Parent is WebPartPreview) && Page.Form != null)
            {
                ScriptManager.RegisterStartupScript(this, typeof(AjaxBasePart), "UpdatePanelFixup",
                    "\r\n_spOriginalFormAction = document.forms[0].action; \r\n_spSuppressFormOnSubmitWrapper=true;\r\n", true);
                if (Page.Form.Attributes["onsubmit"] == "return _spFormOnSubmitWrapper();")
                    Page.Form.Attributes["onsubmit"] = "_spFormOnSubmitWrapper();";
                Page.Form.Controls.AddAt(0, new ScriptManager { EnablePartialRendering = true, EnableScriptGlobalization = true, EnableScriptLocalization = true });
            }
        }
    }
}
