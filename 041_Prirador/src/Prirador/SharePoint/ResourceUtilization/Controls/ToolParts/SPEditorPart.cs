using System;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebPartPages;

using System.Reflection;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages.Communication;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint.Taxonomy;

namespace Prirador.SharePoint.ResourceUtilization.Controls.ToolParts
{
    /// <summary>
    /// A class the can be used to create edit panels for WebParts that will be
    /// rendered as part of the tool pane. Provides helper methods that are
    /// taken directly from TPA.dll (Microsoft.SharePoint.WebPartPages) where
    /// possible
    /// </summary>
    public abstract class SPEditorPart : EditorPart
    {
        /// <summary>
        /// The internal TPA object of the same name
        /// </summary>
        private Panel partPanel;
        /// <summary>
        /// Compared with ChromeState when the panel is built; the panel is passed true only when
        /// they are equal.
        /// </summary>
        private PartChromeState collapseState = PartChromeState.Minimized;

        /// <summary>
        /// The container for all the controls and markup that will make up
        /// the editors for the WebPart
        /// </summary>
        public Panel ControlPanel = new Panel();

        /// <summary>
        /// The assembly containing the TPA.dll PartPanel for expand and
        /// collapse
        /// </summary>
        private Assembly spApp = Assembly.Load(
          "Microsoft.SharePoint, Version=14.0.0.0,\r\n                                           Culture=neutral, PublicKeyToken=71e9bce111e9429c");

        private BindingFlags bindingFlags =
          BindingFlags.Instance | BindingFlags.Public;

        /// <summary>
        /// The title bar CollapseState. Used to indicate if the part panel is collapsed
        /// or expanded
        /// </summary>
        public PartChromeState CollapseState
        {
            get { return collapseState; }
            set { collapseState = value; }
        }

        /// <summary>
        /// Creates a new instance of this class passing in the specifids UI
        /// title and underlying ID. This constructor will also set the default
        /// styleto be used by any child controls that are added to the
        /// ControlPanel
        /// </summary>
        /// <param name="uniqueID"></param>
        /// <param name="uiTitle"></param>
        public SPEditorPart(string uniqueID, string uiTitle)
        {
            // ID must be set before ClientID is read below, or the panel id would not follow
            // uniqueID.
            ID = uniqueID;
            Title = uiTitle;
            ControlPanel.Attributes["id"] = ClientID;
            ControlPanel.Style.Add("padding", "1px");
            // No chrome from the editor part itself; the TPPanel built in CreateChildControls
            // draws the title bar and collapse control.
            ChromeType = PartChromeType.None;
        }

        /// <summary>
        /// Creates a SharePoint styled part panel with the appropriate name and
        /// adds all the custom Controls and containers to the Controls
        /// collection of this part
        /// </summary>
        protected override void CreateChildControls()
        {
            base.CreateChildControls();
            // TPPanel is created through reflection from the SharePoint 14 assembly so the section
            // matches the built-in tool pane. If that type or its three-argument constructor is
            // not there, CreateInstance fails and the part cannot render. The third argument
            // decides whether the panel starts expanded.
            partPanel = (Panel)spApp.CreateInstance("Microsoft.SharePoint.WebPartPages.TPPanel",
                                                    false, bindingFlags, null,
                                                    new Object[] {
                                                             Title,
                                                             ControlPanel,
                                                             ChromeState ==
                                                               CollapseState },
                                                    null, null);
            Controls.Add(partPanel);
        }
    }
}
