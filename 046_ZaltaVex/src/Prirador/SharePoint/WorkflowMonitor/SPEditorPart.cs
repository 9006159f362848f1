/*
 * Base for editor parts that show their content inside a SharePoint tool pane panel. Subclasses
 * add controls to the public ControlPanel. CreateChildControls builds a
 * Microsoft.SharePoint.WebPartPages.TPPanel by reflection from the version 15 SharePoint assembly,
 * passes it the title, ControlPanel and a collapse flag, and adds it to this part.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Reflection;

namespace Prirador.SharePoint.WorkflowMonitor
{
    public abstract class SPEditorPart : EditorPart
    {
        public PartChromeState CollapseState
        {
            get
            {
                return _collapseState;
            }
            set
            {
                _collapseState = value;
            }
        }

        public Panel ControlPanel = new Panel();
        private Panel propertyPanel;
        private Assembly spAssembly = Assembly.Load(@"Microsoft.SharePoint, Version=15.0.0.0,
                                           Culture=neutral, PublicKeyToken=71e9bce111e9429c");
        private BindingFlags bindingFlags = BindingFlags.Instance | BindingFlags.Public;
        /// <summary>
        /// The third TPPanel argument is true only when the part's ChromeState equals this value,
        /// which is Minimized unless it is set.
        /// </summary>
        private PartChromeState _collapseState = PartChromeState.Minimized;

        public SPEditorPart(string PartID, string Title)
        {
            this.ID = PartID;
            this.Title = Title;
            ControlPanel.Attributes["id"] = this.ClientID;
            ControlPanel.Style.Add("padding", "1px");
            this.ChromeType = PartChromeType.None;
        }

        protected override void CreateChildControls()
        {
            base.CreateChildControls();
            // Only a public instance constructor taking a string, a Panel and a bool is matched.
            // The created object is then cast to Panel.
            propertyPanel = (Panel)spAssembly.CreateInstance(
                                "Microsoft.SharePoint.WebPartPages.TPPanel",false,
                                bindingFlags, null, 
                                new object[] { this.Title, ControlPanel, this.ChromeState == CollapseState }, 
                                null, null);
            this.Controls.Add(propertyPanel);
        }
    }
}
