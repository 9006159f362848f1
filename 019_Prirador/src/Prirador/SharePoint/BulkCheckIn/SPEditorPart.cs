using System;
using System.Reflection;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.WebControls;
using System.Web.UI;

namespace Prirador.SharePoint.BulkCheckIn
{
    /// <summary>
    /// Base for editor parts (as 020's Bulk Edit SPEditorPart) that render inside SharePoint's collapsible tool pane panel, created
    /// through reflection against the SharePoint 15 assembly.
    /// </summary>
    public abstract class SPEditorPart : System.Web.UI.WebControls.WebParts.EditorPart
    {
        public PartChromeState CollapseState
        {
            get
            {
                return state;
            }
            set
            {
                state = value;
            }
        }

        public Panel ControlPanel = new Panel();

        Assembly SPAssembly = Assembly.Load("Microsoft.SharePoint, Version=15.0.0.0,\r\n                                           Culture=neutral, PublicKeyToken=71e9bce111e9429c");

        BindingFlags Flags = BindingFlags.Public | BindingFlags.Instance;

        Panel panel;

        /// <summary>
        /// Panels start collapsed unless a subclass sets CollapseState.
        /// </summary>
        PartChromeState state = PartChromeState.Minimized;


        public SPEditorPart(string PartID, string Title)
            : base()
        {
            ID = PartID;
            this.Title = Title;
            ControlPanel.Attributes["id"] = ClientID;
            ControlPanel.Style.Add("padding", "1px");
            ChromeType = PartChromeType.None;
        }


        protected override void CreateChildControls()
        {
            base.CreateChildControls();

            // The third constructor argument is true when the part's current chrome state equals
            // CollapseState, which decides whether the panel opens collapsed.
            panel = (Panel)SPAssembly.CreateInstance("Microsoft.SharePoint.WebPartPages.TPPanel",
                                                     false,
                                                     Flags,
                                                     null,
                                                     new object[] {Title,ControlPanel, ChromeState == CollapseState},
                                                     null,
                                                     null
                                                    );

            // Drops whatever the base added so only the panel, wrapped in an UpdatePanel, is
            // rendered.
            Controls.Clear();

            UpdatePanel updPanel = new UpdatePanel { ID = "updPanelBase" };
            updPanel.ContentTemplateContainer.Controls.Add(panel);
            Controls.Add(updPanel);
        }
    }
}
