/*
 * Makes sure an ASP.NET AJAX ScriptManager exists before derived web parts render. When the page
 * has none and the part is not in a preview, it builds one with partial rendering and script
 * globalization and localization enabled, and registers a startup script that sets two client
 * variables. It then drops the "return" from the form's onsubmit wrapper, so that handler's result
 * no longer cancels the submit, and puts the manager first in the form.
 */
using System;
using System.Web.UI;

namespace Prirador.SharePoint.BulkEdit
{
	public abstract class AjaxBasePart : Microsoft.SharePoint.WebPartPages.WebPart
	{
		protected override void OnInit(EventArgs e)
		{
			base.OnInit(e);
			DoInit();
		}

		private void DoInit()
		{
			var scriptManager = ScriptManager.GetCurrent(Page);
			if (scriptManager != null || (Parent is Microsoft.SharePoint.WebPartPages.WebPartPreview))
				return;

			scriptManager = new ScriptManager();
			scriptManager.EnablePartialRendering = true;
			scriptManager.EnableScriptGlobalization = true;
			scriptManager.EnableScriptLocalization = true;

			ScriptManager.RegisterStartupScript(this, typeof(AjaxBasePart), "UpdatePanelFixup", @"
_spOriginalFormAction = document.forms[0].action; 
_spSuppressFormOnSubmitWrapper=true;
", true);

			// The startup script is still registered when there is no server form, but the manager
			// itself is not added.
			if (Page.Form == null)
				return;

			string onSubmit = Page.Form.Attributes["onsubmit"];
			if (!string.IsNullOrEmpty(onSubmit) && onSubmit == "return _spFormOnSubmitWrapper();")
			{
				Page.Form.Attributes["onsubmit"] = "_spFormOnSubmitWrapper();";
			}

			// Register the script manager with the page:
			Page.Form.Controls.AddAt(0, scriptManager);
		}
	}
}
