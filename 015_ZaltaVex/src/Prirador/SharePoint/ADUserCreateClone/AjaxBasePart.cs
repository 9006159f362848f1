/*
 * Gives derived web parts a ScriptManager for partial rendering. OnInit reuses the page's existing
 * one or, outside design preview, creates one and inserts it first in the form. When it creates
 * one, it also adjusts SharePoint's form submit wrapper.
 */
using System;
using System.Web.UI;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.WebControls;

namespace Prirador.SharePoint.ADUserCreateClone
{
    [System.CLSCompliant(false)]
    public abstract class AjaxBasePart : WebPart
    {
        private ScriptManager _ajaxManager;
        /// <summary>
        /// Not persisted with the web part's stored properties; the value is found or created
        /// afresh in each OnInit.
        /// </summary>
        [WebPartStorage(Storage.None)]
        public ScriptManager AjaxManager
        {
            get { return _ajaxManager; }
            set { _ajaxManager = value; }
        }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);

            this._ajaxManager = ScriptManager.GetCurrent(this.Page);
            // A WebPartPreview parent marks design preview, where no ScriptManager is created.
            bool inDesignMode = (this.Parent as WebPartPreview) != null;

            if (this._ajaxManager == null && !inDesignMode)
            {
                this._ajaxManager = new ScriptManager
                                    {
                                        EnablePartialRendering = true,
                                        EnableScriptGlobalization = true,
                                        EnableScriptLocalization = true
                                    };

                ScriptManager.RegisterStartupScript(this, typeof(AjaxBasePart), "UpdatePanelFixup", @"
_spOriginalFormAction = document.forms[0].action; 
_spSuppressFormOnSubmitWrapper=true;
", true);

                if (this.Page.Form != null)
                {
                    String onsubmit = this.Page.Form.Attributes["onsubmit"];
                    if (!String.IsNullOrEmpty(onsubmit) && onsubmit == "return _spFormOnSubmitWrapper();")
                    {
                        // Dropping "return" keeps the wrapper call but stops its result from
                        // cancelling the submit.
                        this.Page.Form.Attributes["onsubmit"] = "_spFormOnSubmitWrapper();";
                    }

                    // Index 0 puts the ScriptManager ahead of every other form control, so it
                    // precedes any UpdatePanel that needs it.
                    this.Page.Form.Controls.AddAt(0, this._ajaxManager);
                }
            }
        }
    }
}
