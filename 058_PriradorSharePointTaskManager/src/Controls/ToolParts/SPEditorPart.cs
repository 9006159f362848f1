/*
 * Base editor part that wraps a public ControlPanel in SharePoint's TPPanel, which is created by
 * reflection from the Microsoft.SharePoint assembly. Derived parts add their content to
 * ControlPanel after calling base.CreateChildControls. The part itself is drawn without chrome,
 * and TPPanel receives the title, the panel, and whether the current chrome state equals
 * CollapseState.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls.WebParts;

namespace Prirador.SharePoint.TaskManager.Controls.ToolParts
{
	/// <summary>
	/// Абстрактный класс, породивший класс <code>AboutToolPart</code>
	/// </summary>
	public abstract class SPEditorPart : EditorPart
	{
		// Поля
		private System.Web.UI.WebControls.Panel panel;
		public System.Web.UI.WebControls.Panel ControlPanel = new System.Web.UI.WebControls.Panel();

		// Сборка Microsoft.SharePoint для создания панели TPPanel
		private System.Reflection.Assembly assMicrosoftSharePoint = System.Reflection.Assembly.Load("Microsoft.SharePoint, Version=14.0.0.0," + "Culture=neutral, PublicKeyToken=71e9bce111e9429c");
		/// <summary>
		/// With public instance flags, CreateInstance only finds a public constructor taking the
		/// title, panel and flag.
		/// </summary>
		private System.Reflection.BindingFlags bf = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public;
		/// <summary>
		/// Minimized by default, so the flag passed to TPPanel is true only while the part's chrome
		/// state is Minimized.
		/// </summary>
		private PartChromeState _collapseState = PartChromeState.Minimized;

		// Конструкторы
		public SPEditorPart(string id, string title)
		{
			this.ID = id;
			this.Title = title;
			ControlPanel.Attributes["id"] = this.ClientID;
			ControlPanel.Style.Add("padding", "1px");
			this.ChromeType = PartChromeType.None;
		}

		// Методы
		protected override void CreateChildControls()
		{
			base.CreateChildControls();

			// Создаем экземпляр класса Microsoft.SharePoint.WebPartPages.TPPanel
			this.panel = (System.Web.UI.WebControls.Panel)assMicrosoftSharePoint.CreateInstance("Microsoft.SharePoint.WebPartPages.TPPanel", false, bf, null,
				 new System.Object[] { this.Title, ControlPanel, (this.ChromeState == this.CollapseState) }, null, null);

			this.Controls.Add(this.panel);
		}

		public PartChromeState CollapseState
		{
			get
			{
				return this._collapseState;
			}
			set
			{
				this._collapseState = value;
			}
		}
	}
}
