/*
 * Supplies derived web parts with a shared ScriptManager and a way to show error messages. OnInit
 * reuses the page's ScriptManager or creates one with partial rendering and puts it first in the
 * form. CreateChildControls adds a red-bordered ValidationSummary tied to a new validation group.
 * RegisterError then adds hidden, already-invalid validators in that group, so each message shows
 * in the summary. A derived part must call base.CreateChildControls before RegisterError, or the
 * request is sent to the error page.
 */
using System;
using System.Drawing;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint.WebPartPages;
using System.Web.UI;
using System.Xml.Serialization;
using System.Web.UI.WebControls;
using System.Web;
using Microsoft.SharePoint.Utilities;

namespace Prirador.SharePoint.Alert {
	[CLSCompliant(false)]
	[XmlRoot(Namespace = "Prirador.SharePoint.Alert.AjaxBasePart")]
	public abstract class AjaxBasePart : Microsoft.SharePoint.WebPartPages.WebPart {
		private string _ValidationGroup;
		private ValidationSummary _ErrorContainer;
		private ScriptManager _AjaxManager;
		[WebPartStorage(Storage.None)]
		public ScriptManager AjaxManager {
			get { return _AjaxManager; }
			set { _AjaxManager = value; }
		}
		protected override void OnInit(EventArgs e) {
			base.OnInit(e);
			this._AjaxManager = ScriptManager.GetCurrent(this.Page);
			if (this._AjaxManager == null) {
				this._AjaxManager = new ScriptManager();
				this._AjaxManager.EnablePartialRendering = true;
				this._AjaxManager.EnableScriptGlobalization = true;
				this._AjaxManager.EnableScriptLocalization = true;
				// Stores the form's action in a client-side variable when the page starts up, and
				// only when this part had to create the ScriptManager.
				this.Page.ClientScript.RegisterStartupScript(typeof(AjaxBasePart), this.ID, "_spOriginalFormAction = document.forms[0].action;", true);
				if (this.Page.Form != null) {
					string text = this.Page.Form.Attributes["onsubmit"];
					// Only this exact handler is rewritten; dropping "return" means the wrapper's
					// result can no longer cancel the form submit.
					if (!string.IsNullOrEmpty(text) && text == "return _spFormOnSubmitWrapper();") {
						this.Page.Form.Attributes["onsubmit"] = "_spFormOnSubmitWrapper();";
					}
					// Inserted at position 0 so the ScriptManager comes before every other control
					// in the form; with no form, the manager is created but never added.
					this.Page.Form.Controls.AddAt(0, this._AjaxManager);
				}
			}
		}
		protected override void CreateChildControls() {
			base.CreateChildControls();
			// Contains(null) is false on the first call; later calls skip this block, so a second
			// summary is never added.
			if (!this.Controls.Contains(_ErrorContainer)) {
				// Each part instance gets its own GUID group, so its summary lists only its own
				// errors.
				_ValidationGroup = Guid.NewGuid().ToString();
				_ErrorContainer = new ValidationSummary();
				_ErrorContainer.ID = "_ErrorContainer";
				_ErrorContainer.ValidationGroup = _ValidationGroup;
				_ErrorContainer.BorderStyle = BorderStyle.Solid;
				_ErrorContainer.BorderWidth = Unit.Pixel(3);
				_ErrorContainer.BorderColor = System.Drawing.Color.Red;
				this.Controls.Add(_ErrorContainer);
			}
		}
		public void RegisterError(string message) {
			if (this.Controls.Contains(this._ErrorContainer)) {
				int UniqueControlID;
				// The counter lives in HttpContext.Items, so every part shares it for the request;
				// two parts registering one error each get _Error_1 and _Error_2.
				if (HttpContext.Current.Items["GetUniqueControlId"] != null)
					UniqueControlID = (int)HttpContext.Current.Items["GetUniqueControlId"];
				else
					UniqueControlID = 0;
				UniqueControlID += 1;
				HttpContext.Current.Items["GetUniqueControlId"] = UniqueControlID;
				CustomValidator v = new CustomValidator();
				v.ID = "_Error_" + UniqueControlID;
				v.ValidationGroup = this._ValidationGroup;
				// Display None hides the validator itself, and IsValid false makes the summary
				// list its ErrorMessage.
				v.Display = ValidatorDisplay.None;
				v.IsValid = false;
				v.ErrorMessage = message;
				this.Controls.Add(v);
			} else {
				SPUtility.TransferToErrorPage("The CreateChildControls function of the AjaxBasePart has not been called.  You probably need to add \"base.CreateChildControls()\" to the top of your CreateChildControls override.");
			}
		}

	}
}
