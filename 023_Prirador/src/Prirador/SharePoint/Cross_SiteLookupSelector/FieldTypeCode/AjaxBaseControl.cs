/*
 * A UserControl base that makes sure the page has a ScriptManager and adjusts the SharePoint
 * form's submit handling for asynchronous postbacks. During init it reuses the page's
 * ScriptManager or inserts a new one. When child controls are created, it rewrites one specific
 * onsubmit value and registers a startup script that saves the form action and sets the wrapper
 * suppression flag.
 */
using System;

using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.WebControls;

using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Prirador.SharePoint.Cross_SiteLookupSelector.FieldTypeCode
{
    public class AjaxBaseControl : UserControl
    {
        ScriptManager m_AjaxManager;

        /// <summary>
        /// Storage.None keeps this property out of web part personalization storage.
        /// </summary>
        [WebPartStorage(Storage.None)]
        public ScriptManager AjaxManager
        {
            get
            {
                return m_AjaxManager;
            }
            set
            {
                m_AjaxManager = value;
            }
        }

        protected override void OnInit(EventArgs e)
        {
            // ASP.NET allows only one ScriptManager per page, so an existing instance is reused.
            m_AjaxManager = ScriptManager.GetCurrent(this.Page);
            if (m_AjaxManager == null)
            {
                m_AjaxManager = new ScriptManager();
                m_AjaxManager.EnablePartialRendering = true;
                m_AjaxManager.EnableScriptGlobalization = true;
                m_AjaxManager.EnableScriptLocalization = true;

                // Inserting at index 0 places the manager ahead of every other form control that
                // depends on it. Page.Form must already exist at this point.
                Page.Form.Controls.AddAt(0, m_AjaxManager);
            }
        }

        private void FixPostback()
        {
            if (Page.Form != null)
            {
                string fOnSubmitAttribute = Page.Form.Attributes["onsubmit"];
                // Only this exact string is rewritten. Dropping "return" means the wrapper's
                // result no longer decides whether the form submits.
                if (fOnSubmitAttribute == "return _spFormOnSubmitWrapper();")
                {
                    Page.Form.Attributes["onsubmit"] = "_spFormOnSubmitWrapper();";
                }
            }

            ScriptManager.RegisterStartupScript(this, typeof(AjaxBaseControl), "UpdatePanelFixup", "\r\n                _spOriginalFormAction = document.forms[0].action; \r\n                _spSuppressFormOnSubmitWrapper=true;\r\n                ", true);
        }
    
        protected override void CreateChildControls()
        {
            base.CreateChildControls();

            // Runs after the base control has created its children, so the postback adjustment is
            // applied every time the control tree is built.
            FixPostback();
        }
    }
}
