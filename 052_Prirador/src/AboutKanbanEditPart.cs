/*
 * Adds a static information control to a web part's editor pane. ApplyChanges always reports
 * success, and SyncChanges only makes sure the control exists, so this editor neither reads nor
 * writes any web part property.
 */
using System.Runtime.CompilerServices;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Prirador.KanbanTaskManager;
using Prirador.KanbanTaskManager.ControlTemplates;
using Prirador.KanbanTaskManager.EditToolPart;

class AboutKanbanEditPart : SPEditorPart
{
	private const string AboutKanbanControlPath = "~/_controltemplates/15/Prirador.KanbanTaskManager/EditToolParts/AboutKanbanControl.ascx";

	public AboutKanbanEditPart(string title, string exportMode) : base(title, exportMode) {
	}

	protected override void CreateChildControls() {
		AboutKanbanControl about = this.Page.LoadControl(AboutKanbanControlPath) as AboutKanbanControl;
		this.ControlPanel.Controls.Add(about);
		base.CreateChildControls();
	}

	public override bool ApplyChanges() {
		// Returning true lets the editor pane treat the edit as successful even though nothing is
		// saved.
		return true;
	}

	public override void SyncChanges() {
		this.EnsureChildControls();
	}
}
