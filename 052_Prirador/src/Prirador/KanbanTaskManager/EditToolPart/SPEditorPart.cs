/*
 * Serves as a base for editor parts whose content goes into ControlPanel, which is shown inside a
 * panel type from the SharePoint assembly that is created by reflection. The constructor sets the
 * ID, the title and no chrome. CreateChildControls then builds the reflected panel around
 * ControlPanel, clears any controls the base added, and wraps the panel in a new panel that
 * becomes the only child.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Reflection;


namespace Prirador.KanbanTaskManager.EditToolPart
{
    /// <summary>
    /// Basic custom controls
    /// </summary>
    public abstract class SPEditorPart : EditorPart
    {
        private Panel TPPanel;
        /// <summary>
        /// Custom panel container SPEditorPart control
        /// </summary>
        public Panel ControlPanel = new Panel();

        // Common SPEditorPart WebPart panel for the management interface
        #region Load "Microsoft.SharePoint.WebPartPages.TPPanel" object

        private Assembly asb =
          Assembly.Load("Microsoft.SharePoint, Version=15.0.0.0," +
                         "Culture=neutral, PublicKeyToken=71e9bce111e9429c");

        /// <summary>
        /// Only public instance constructors are searched when the panel type is created below.
        /// </summary>
        private BindingFlags bf = BindingFlags.Instance | BindingFlags.Public;

        #endregion

        private PartChromeState _collapseState = PartChromeState.Minimized;

        /// <summary>
        /// Init
        /// </summary>
        /// <param name="PartID"></param>
        /// <param name="Title"></param>
        public SPEditorPart(string PartID, string Title)
        {
            ID = PartID;
            this.Title = Title;
            // ClientID is read after ID is set above, so swapping these two lines changes the id
            // written here.
            ControlPanel.Attributes["id"] = ClientID;
            ControlPanel.Style.Add("padding", "1px");
            ChromeType = PartChromeType.None;
        }

        /// <summary>
        /// Set collapse state of the panel
        /// </summary>
        public PartChromeState CollapseState
        {
            get { return _collapseState; }
            set { _collapseState = value; }
        }

        /// <summary>
        /// Creation sub-control
        /// </summary>
        protected override void CreateChildControls()
        {
            base.CreateChildControls();
            TPPanel = (Panel)asb.CreateInstance(
                            "Microsoft.SharePoint.WebPartPages.TPPanel",
                           false, bf, null,
                            new object[] { Title, ControlPanel, ChromeState == CollapseState },
                           null, null);

            Controls.Clear();

            Panel updPanelBase = new Panel() { ID = "updPanelBase" };
            updPanelBase.Controls.Add(TPPanel);
            Controls.Add(updPanelBase);

        }
    }
}
