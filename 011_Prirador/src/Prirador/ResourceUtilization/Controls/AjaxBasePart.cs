using System;
using System.Security.Permissions;
using System.Web;
using System.Web.Configuration;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint.WebPartPages;

namespace Prirador.ResourceUtilization.Controls
{
    #region AjaxBasePart

    /// <summary>
    /// Base for web parts that need partial-page updates on host pages that may not declare a
    /// ScriptManager.
    /// </summary>
    [CLSCompliant(false)]
    public abstract class AjaxBasePart : Microsoft.SharePoint.WebPartPages.WebPart
    {
        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            // Runs during Init so the ScriptManager exists before any UpdatePanel in the part
            // looks it up.
            EnsureUpdatePanelFixups();
        }

        /// <summary>
        /// When using the UpdatePanel control from the Microsoft AJAX Extensions v1.0, certain elements must be in place for the control to work correctly.
        /// 
        /// Element 1: The ScriptManager or ScriptManagerProxy must be declared in the page, preferably on the master page.
        /// Element 2: That the updatepanel have the property ChildrenAsTriggers="false", cause we want ajaxified part but not UI
        /// </summary>
        private void EnsureUpdatePanelFixups()
        {
            ScriptManager scriptManager = ScriptManager.GetCurrent(this.Page);
            // In the edit preview no ScriptManager is injected.
            bool isInWebPartEditMode = this.Parent is Microsoft.SharePoint.WebPartPages.WebPartPreview;
            if (scriptManager == null && !isInWebPartEditMode)
            {
                // Webpart instantiation logic
                // create new ScriptManager
                scriptManager = new ScriptManager();
                scriptManager.EnablePartialRendering = true;
                scriptManager.EnableScriptGlobalization = true;
                scriptManager.EnableScriptLocalization = true;
                // Add script to page to clear the _spOriginalFormAction variable
                ScriptManager.RegisterStartupScript(this, typeof(AjaxBasePart), "UpdatePanelFixup", @"
_spOriginalFormAction = document.forms[0].action; 
_spSuppressFormOnSubmitWrapper=true;
", true);

                if (this.Page.Form != null)
                {
                    string onSubmitAtt = this.Page.Form.Attributes["onsubmit"];
                    // The "return" is removed so the host wrapper still runs but its result cannot
                    // cancel the asynchronous submit.
                    if (!string.IsNullOrEmpty(onSubmitAtt) && onSubmitAtt == "return _spFormOnSubmitWrapper();")
                        this.Page.Form.Attributes["onsubmit"] = "_spFormOnSubmitWrapper();";
                    // Inserted first in the form so it precedes any control that registers scripts
                    // with it.
                    this.Page.Form.Controls.AddAt(0, scriptManager);
                }
            }
        }

        
    }
    #endregion
}
