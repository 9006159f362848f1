/*
 * Links a script settings control to KanbanWebPart.ScriptConfigString in the editor pane.
 * SyncChanges copies the stored string into the control. ApplyChanges asks the control to save its
 * settings and then copies its serialized form back to the web part. Both methods act only when
 * the part being edited is a KanbanWebPart.
 */
using System.Runtime.CompilerServices;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Prirador.KanbanTaskManager;
using Prirador.KanbanTaskManager.ControlTemplates;
using Prirador.KanbanTaskManager.EditToolPart;

class ScriptEditorEditPart : SPEditorPart
{
	private const string ScriptEditorPartPath = "~/_controltemplates/15/Prirador.KanbanTaskManager/EditToolParts/ScriptEditorPartControl.ascx";
	private ScriptEditorPartControl scriptEditorPartControl;

	public ScriptEditorEditPart(string title, string exportMode) : base(title, exportMode) {
	}

	protected override void CreateChildControls() {
		scriptEditorPartControl = this.Page.LoadControl(ScriptEditorPartPath) as ScriptEditorPartControl;
		this.ControlPanel.Controls.Add(scriptEditorPartControl);
		base.CreateChildControls();
	}

	public override bool ApplyChanges() {
		var webPart = this.WebPartToEdit as KanbanWebPart;
		if (webPart == null) {
			// Returning false reports the edit as failed and leaves the part unchanged.
			return false;
		}
		scriptEditorPartControl.SaveSettings();
		webPart.ScriptConfigString = scriptEditorPartControl.SerializedSettings;
		return true;
	}

	public override void SyncChanges() {
		// SyncChanges can run before CreateChildControls, so this call creates
		// scriptEditorPartControl before it is used.
		this.EnsureChildControls();
		var webPart = this.WebPartToEdit as KanbanWebPart;
		if (webPart == null) {
			return;
		}
		scriptEditorPartControl.SerializedSettings = webPart.ScriptConfigString;
	}
}
