/*
 * Abstract SharePoint web part base that makes sure the page has an ASP.NET AJAX ScriptManager
 * during its own initialization. A manager is created only when the page has none and the part is
 * not inside a WebPartPreview, and it is then inserted as the form's first control.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebPartPages;

namespace Prirador.SharePoint.TaskManager.Controls
{
	[System.CLSCompliant(false)]
	public abstract class AjaxBasePart : Microsoft.SharePoint.WebPartPages.WebPart
	{
		// Methods
		protected override void OnInit(EventArgs e)
		{
			base.OnInit(e);
			this.EnsureScriptManager();
		}

		private void EnsureScriptManager()
		{
			ScriptManager current = ScriptManager.GetCurrent(this.Page);
			bool flag = this.Parent is WebPartPreview;
			if ((current == null) && !flag)
			{
				current = new ScriptManager();
				current.EnablePartialRendering = true;
				current.EnableScriptGlobalization = true;
				current.EnableScriptLocalization = true;
				// The startup script stores the form's current action in _spOriginalFormAction and
				// sets _spSuppressFormOnSubmitWrapper to true on the client.
				ScriptManager.RegisterStartupScript(this, typeof(AjaxBasePart), "UpdatePanelFixup", "\r\n_spOriginalFormAction = document.forms[0].action; \r\n_spSuppressFormOnSubmitWrapper=true;\r\n", true);
				if (this.Page.Form != null)
				{
					string input = this.Page.Form.Attributes["onsubmit"];
					if (!string.IsNullOrEmpty(input) && (input == "return _spFormOnSubmitWrapper();"))
					{
						// Without 'return', a false result from the wrapper no longer cancels the
						// submit.
						this.Page.Form.Attributes["onsubmit"] = "_spFormOnSubmitWrapper();";
					}
					this.Page.Form.Controls.AddAt(0, current);
				}
			}
		}
	}
}
