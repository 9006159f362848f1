/*
 * Abstract editor part whose subclasses put their controls in ControlPanel, which is shown inside
 * a SharePoint TPPanel created by reflection. The constructor sets the id, title and padding and
 * removes the chrome. CreateChildControls builds the TPPanel from the title, ControlPanel and a
 * flag for whether the current chrome state equals CollapseState, which defaults to Minimized,
 * then makes that panel the only child control.
 */
using System;
using System.Reflection;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

namespace Prirador.SharePoint.FileDownloader
{
    public abstract class SPEditorPart : EditorPart
    {
        private System.Web.UI.WebControls.Panel tpPanel;

        public Panel ControlPanel = new Panel();
        /// <summary>
        /// The assembly loads when the part is constructed, so construction fails if it cannot be
        /// found.
        /// </summary>
        private Assembly sharePointAssembly = Assembly.Load("Microsoft.SharePoint, Version=14.0.0.0,\r\n                                           Culture=neutral, PublicKeyToken=71e9bce111e9429c");
        private BindingFlags bindingFlags = (BindingFlags.Instance | BindingFlags.Public);
        private PartChromeState collapseState = PartChromeState.Minimized;

        public PartChromeState CollapseState
        {
            get
            {
                return this.collapseState;
            }
            set
            {
                this.collapseState = value;
            }
        }

        public SPEditorPart(string strID, string strTitle)
        {
            this.ID = strID;
            this.Title = strTitle;
            this.ControlPanel.Attributes["id"] = base.ClientID;
            this.ControlPanel.Style.Add("padding", "1px");
            this.ChromeType = PartChromeType.None;
        }

        protected override void CreateChildControls()
        {
            base.CreateChildControls();
            this.tpPanel = (Panel) this.sharePointAssembly.CreateInstance("Microsoft.SharePoint.WebPartPages.TPPanel", false, this.bindingFlags, null, new object[] { 
                this.Title, this.ControlPanel, this.ChromeState == this.CollapseState 
             }, null, null);
            // Clearing first drops whatever the base created, leaving the TPPanel as the only
            // child.
            this.Controls.Clear();
            this.Controls.Add(this.tpPanel);
        }
    }
}
