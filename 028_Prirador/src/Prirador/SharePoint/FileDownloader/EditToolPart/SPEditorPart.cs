using System;
using System.Reflection;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

namespace Prirador.SharePoint.FileDownloader.EditToolPart
{
	/// <summary>
	/// Base UI editor part that hosts its controls inside a SharePoint tool pane panel.
	/// </summary>
	public abstract class SPEditorPart : EditorPart
	{
		/// <summary>
		/// Assembly containing the SharePoint utility objects, loaded
		/// dynamically to avoid creating a compile-time dependency.
		/// </summary>
		private readonly Assembly spAssembly =
		 Assembly.Load("Microsoft.SharePoint, Version=16.0.0.0,\r\n                                           Culture=neutral, PublicKeyToken=71e9bce111e9429c");

		/// <summary>
		/// Binding flags to use for loading SharePoint object instances.
		/// </summary>
		private readonly BindingFlags bindFlags =
		 BindingFlags.Instance | BindingFlags.Public;

		/// <summary>
		/// Panel created from the SharePoint DLL's TPPanel class
		/// that displays our controls.
		/// </summary>
		private Panel tpPanel;

		/// <summary>
		/// field for storing the collapse state
		/// </summary>
		private PartChromeState collapseState = PartChromeState.Minimized;

		public PartChromeState CollapseState
		{
			get { return collapseState; }
			set { collapseState = value; }
		}

		/// <summary>
		/// A child panel that holds the other child controls.  This is added
		/// to the overall Controls collection of the UI part.
		/// </summary>
		public Panel ControlPanel = new Panel();

		/// <summary>
		/// Constructor for the UI editor part instance.
		/// </summary>
		/// <param name="PartID">The unique ID for this Editor part.</param>
		public SPEditorPart(string PartID, string Title)
		{
			this.ID = PartID;
			this.Title = Title;
			// The panel's id is set from ClientID in the constructor, before the part is placed in
			// any naming container.
			ControlPanel.Attributes["id"] = this.ClientID;
			ControlPanel.Style.Add("padding", "1px");
			this.ChromeType = System.Web.UI.WebControls.WebParts.PartChromeType.None;
		}

		/// <summary>
		/// Create the .NET control hierarchy for this UI editor part.
		/// </summary>
		protected override void CreateChildControls()
		{
			// TPPanel is created by reflection from the assembly loaded by name. The third
			// argument tells it whether the current chrome state equals CollapseState. If the type
			// cannot be created, the Panel cast or the add that follows fails.
			base.CreateChildControls();

			//Get the Trusted Point Panel object using reflection
			//to get around having a dependancy on the Office DLL.
			tpPanel = (Panel)spAssembly.CreateInstance(
			  "Microsoft.SharePoint.WebPartPages.TPPanel",
			  false,
			  bindFlags,
			  null,
			  new object[] { this.Title, ControlPanel, CollapseState == this.ChromeState },
			  null,
			  null);

			// Any children added by the base class are removed, so only the base panel wrapping
			// TPPanel is rendered.
			Controls.Clear();

			//Create the Panel object
			Panel BasePanel = new Panel { ID = "basePanel" };
			BasePanel.Controls.Add(tpPanel);
			Controls.Add(BasePanel);
		}
	}
}
