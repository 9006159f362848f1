/*
 * Base class for web parts that need ASP.NET AJAX and an in-part error list. OnInit makes sure the
 * page has a ScriptManager, creating and wiring one in only when none exists and the part is not
 * in a WebPartPreview. CreateChildControls adds a ValidationSummary bound to a per-instance
 * validation group. RegisterError adds hidden, already-failed validators to that group, so their
 * messages appear in the summary; it needs base.CreateChildControls() to have run first.
 */
using System;
using System.Linq;
using Microsoft.SharePoint.WebPartPages;
using System.Xml.Serialization;
using Microsoft.SharePoint.Utilities;
using System.Security.Permissions;
using System.Web.UI.WebControls;
using System.Web.UI;
using System.Web;

namespace Prirador.SharePoint.PivotView
{
    [XmlRoot(Namespace = "Prirador.SharePoint.PivotView.AjaxBasePart")]
    public abstract class AjaxBasePart : WebPart
    {
        string validationGroupUID;
        ValidationSummary errorSummary;
        ScriptManager ajaxManager = null;

        public ScriptManager AjaxManagerValue
        {
            get { return ajaxManager; }
            set { ajaxManager = value; }
        }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);

            ajaxManager = ScriptManager.GetCurrent(Page);

            bool isEditMode = Parent is WebPartPreview;

            if (ajaxManager == null && isEditMode == false)
            {
                ajaxManager = new ScriptManager();
                ajaxManager.EnablePartialRendering = true;
                ajaxManager.EnableScriptGlobalization = true;
                ajaxManager.EnableScriptLocalization = true;
                // The script saves the form's current action in _spOriginalFormAction and sets
                // _spSuppressFormOnSubmitWrapper. It is registered even when Page.Form is null, in
                // which case the new manager is never added to the page.
                ScriptManager.RegisterStartupScript(this, typeof(AjaxBasePart), "UpdatePanelFixup", 
@"
_spOriginalFormAction = document.forms[0].action; 
_spSuppressFormOnSubmitWrapper=true;
", true);

                if (Page.Form != null)
                {
                    string formOnSubmitAtt = Page.Form.Attributes["onsubmit"];
                    // Only this exact text is rewritten. Without the "return", the wrapper's
                    // result can no longer cancel the submit; any other onsubmit value is left as
                    // it is.
                    if (formOnSubmitAtt != null && formOnSubmitAtt == "return _spFormOnSubmitWrapper();")
                    {
                        Page.Form.Attributes["onsubmit"] = "_spFormOnSubmitWrapper();";
                    }
                    Page.Form.Controls.AddAt(0, ajaxManager);
                }
            }
        }

        protected override void CreateChildControls()
        {
            base.CreateChildControls();

            // errorSummary is null on the first call and Contains(null) is false, so the summary
            // is built once per instance. Later calls do nothing.
            if (!Controls.Contains(errorSummary))
            {
                validationGroupUID = Guid.NewGuid().ToString();
                errorSummary = new ValidationSummary();
                errorSummary.ID = "_ErrorContainer";
                errorSummary.ValidationGroup = validationGroupUID;
                errorSummary.BorderStyle = BorderStyle.Solid;
                errorSummary.BorderWidth = Unit.Pixel(3);
                errorSummary.BorderColor = System.Drawing.Color.Red;
                this.Controls.Add(errorSummary);
            }
        }

        public void RegisterError(string message)
        {
            if (Controls.Contains(errorSummary))
            {
                int id;
                // The counter lives in HttpContext.Current.Items, so all parts in one request
                // share it. The first error on the page gets the ID "_Error_1" and the next gets
                // "_Error_2", keeping validator IDs distinct.
                if (HttpContext.Current.Items["GetUniqueControlId"] != null)
                {
                    id = (int)(HttpContext.Current.Items["GetUniqueControlId"]);
                }
                else
                {
                    id = 0;
                }
                id++;
                HttpContext.Current.Items["GetUniqueControlId"] = id;

                var errorMessage = new CustomValidator();
                errorMessage.ID = "_Error_" + id;
                errorMessage.ValidationGroup = validationGroupUID;
                // With IsValid already false and Display set to None, the message shows only in
                // the summary.
                errorMessage.Display = ValidatorDisplay.None;
                errorMessage.IsValid = false;
                errorMessage.ErrorMessage = message;               
                this.Controls.Add(errorMessage);
               
            }
            else
            {
                SPUtility.TransferToErrorPage("The CreateChildControls function of the AjaxBasePart has not been called.  You probably need to add \"base.CreateChildControls()\" to the top of your CreateChildControls override.");
            }
        }
    }
}
