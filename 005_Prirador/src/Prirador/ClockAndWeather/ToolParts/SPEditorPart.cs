/*
 * Base editor part that wraps its content in SharePoint's TPPanel tool-part frame, created through
 * reflection, and places that frame inside an UpdatePanel. Controls added to ControlPanel become
 * the frame's body.
 */
using System;
using System.Web.UI;
using System.Reflection;
using Microsoft.SharePoint.WebControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;


namespace Prirador.ClockAndWeather.ToolParts
{
	public abstract class SPEditorPart : EditorPart
	{
		private Panel ctrlPnl = null;
		public PartChromeState CollapseState
		{
			get
			{
				return m_CollapseState;
			}
			set
			{
				m_CollapseState = value;
			}
		}

		public Panel ControlPanel = new Panel();
		readonly Assembly m_TPPanelAssembly = Assembly.Load(
			"Microsoft.SharePoint, Version=15.0.0.0,\r\n                                           Culture=neutral, PublicKeyToken=71e9bce111e9429c");
		private PartChromeState m_CollapseState = PartChromeState.Minimized;

		public SPEditorPart(string id, string title)
		{
			this.ID = id;
			this.Title = title;
			this.ControlPanel.Attributes["id"] = this.ClientID;
			this.ControlPanel.Style.Add("padding", "1px");
			ChromeType = PartChromeType.None;		
			
		}
		protected override void CreateChildControls()
		{
			base.CreateChildControls();

			// The third constructor argument is true only when the current ChromeState equals
			// CollapseState, which defaults to Minimized.
			ctrlPnl = (Panel)m_TPPanelAssembly.CreateInstance(
			   "Microsoft.SharePoint.WebPartPages.TPPanel",
			   false,
			   BindingFlags.Instance | BindingFlags.Public,
			   null,
			   new object[] {
					this.Title,
					ControlPanel,
					(this.ChromeState == CollapseState)
			   },
			   null, null
			);

			System.Web.UI.UpdatePanel updatePanelBase;
			// Clearing discards whatever the base call created, so the UpdatePanel is the only
			// child. If CreateInstance returned null, the UpdatePanel is added empty.
			Controls.Clear();			
			updatePanelBase = new System.Web.UI.UpdatePanel();
			updatePanelBase.ID = "updPanelBase";
			UpdatePanel updatePanel = updatePanelBase;
			if (ctrlPnl != null)
			{
				updatePanel.ContentTemplateContainer.Controls.Add(ctrlPnl);
			}
			Controls.Add(updatePanel);
		}




	}
}
