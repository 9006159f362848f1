/*
 * Gives web parts a shared base for AJAX and error display. OnInit makes sure the page has a
 * ScriptManager. CreateChildControls adds a validation summary tied to a fresh validation group.
 * RegisterError adds a validator already marked invalid in that group, so its message shows in the
 * summary. Derived parts must call base.CreateChildControls before RegisterError, or the request
 * is sent to the SharePoint error page.
 */
using System;
using System.Xml.Serialization;
using System.Security.Permissions;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint.WebPartPages;
using System.Web;


namespace Prirador.SharePoint.FileCopyMove
{
    [XmlRoot(Namespace = "Prirador.SharePoint.FileCopyMove")]
    [CLSCompliant(false)]
    public abstract class AjaxBasePart : LicensePartBase
    {
        private string validationGroup;

        private ValidationSummary errors;

        private System.Web.UI.ScriptManager scriptManager;

        [WebPartStorage(Storage.None)]
        public System.Web.UI.ScriptManager AjaxManager
        {
            get { return scriptManager; }
            set { scriptManager = value; }
        }

         protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            // An existing ScriptManager is reused because a page may hold only one; a new one is
            // built only when none exists and the part is not shown inside a web part preview.
            scriptManager = System.Web.UI.ScriptManager.GetCurrent(Page); 
            bool isWebPartPreview = this.Parent is WebPartPreview;
            if (scriptManager == null && !isWebPartPreview)
            {
                scriptManager = new System.Web.UI.ScriptManager();
                scriptManager.EnablePartialRendering = true;
                scriptManager.EnableScriptGlobalization = true;
                scriptManager.EnableScriptLocalization = true;
                // Emits a client script that saves the form's current action in
                // _spOriginalFormAction and sets _spSuppressFormOnSubmitWrapper to true.
                System.Web.UI.ScriptManager.RegisterStartupScript(this, typeof(AjaxBasePart), "UpdatePanelFixup", "\r\n_spOriginalFormAction = document.forms[0].action; \r\n_spSuppressFormOnSubmitWrapper=true;\r\n", true);
                if (Page.Form != null)
                {
                    string onFormSubmitAttribute = Page.Form.Attributes["onsubmit"];
                    // Only the exact value "return _spFormOnSubmitWrapper();" is rewritten, and
                    // any other onsubmit value is left as is; dropping the return means the
                    // wrapper's result can no longer cancel the submit.
                    if (!string.IsNullOrEmpty(onFormSubmitAttribute) && onFormSubmitAttribute == "return _spFormOnSubmitWrapper();")
                    {
                        Page.Form.Attributes["onsubmit"] = "_spFormOnSubmitWrapper();";
                    }
                    // Inserting at index 0 places the ScriptManager ahead of every other control
                    // in the form, since AJAX controls need it to exist before them.
                    Page.Form.Controls.AddAt(0, scriptManager);
                }
            }
        }

        protected override void CreateChildControls()
        {
            base.CreateChildControls();
            // The Contains check stops repeated calls from adding a second summary; each time a
            // summary is created, a new GUID becomes its validation group, so separate parts use
            // separate groups.
            if (!this.Controls.Contains(errors))
            {
                validationGroup = Guid.NewGuid().ToString();
                errors = new ValidationSummary();
                errors.ID = "_ErrorContainer";
                errors.ValidationGroup = validationGroup;
                errors.BorderStyle = BorderStyle.Solid;
                errors.BorderWidth = Unit.Pixel(3);
                errors.BorderColor = System.Drawing.Color.Red;

                this.Controls.Add(errors);
            }
        }

        public void RegisterError(string message)
        {
            if (this.Controls.Contains(errors))
            {
                int controlId;
                // The counter lives in HttpContext.Items, so every AjaxBasePart in the request
                // shares it and it starts over on the next request; the first error gets ID
                // "_Error_1" and the next "_Error_2".
                if (HttpContext.Current.Items["GetUniqueControlId"] != null)
                {
                    controlId = (int)HttpContext.Current.Items["GetUniqueControlId"];
                }
                else
                {
                    controlId = 0;
                }
                controlId++;
                HttpContext.Current.Items["GetUniqueControlId"] = controlId;

                CustomValidator cv = new CustomValidator();
                cv.ID = "_Error_" + controlId;
                cv.ValidationGroup = validationGroup;
                cv.Display = ValidatorDisplay.None;
                cv.IsValid = false;
                cv.ErrorMessage = message;
                // Add a control to a page's control tree. 
                this.Controls.Add(cv);
            }
            else
            {
                SPUtility.TransferToErrorPage("The CreateChildControls function of the AjaxBasePart has not been called.  You probably need to add \"base.CreateChildControls()\" to the top of your CreateChildControls override.");
            }
        }
    }
}
