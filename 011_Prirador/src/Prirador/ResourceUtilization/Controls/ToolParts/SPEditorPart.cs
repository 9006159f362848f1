/*
 * Abstract base for the editor parts. Each subclass places its template in ControlPanel.
 * CreateChildControls then creates SharePoint's TPPanel by reflection, passing it the title,
 * ControlPanel and whether ChromeState equals CollapseState, and adds that panel as the part's
 * child.
 */
using System;
using System.Reflection;
using System.Security.Permissions;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

namespace Prirador.ResourceUtilization.Controls.ToolParts {
    public abstract class SPEditorPart : EditorPart{
        
        public PartChromeState CollapseState {
            get { return _CollapseState; }
            set { _CollapseState = value; }
        }

        public Panel ControlPanel = new Panel();

        //Needed Starting Moss 1007 type and other member changed names
        //This is because of type changes from Internal to public.
        private Assembly moss = Assembly.Load("Microsoft.SharePoint, Version=15.0.0.0,\r\n                                           Culture=neutral, PublicKeyToken=71e9bce111e9429c");
        private BindingFlags moss_Flags = BindingFlags.Public | BindingFlags.Instance;



        public SPEditorPart(string ID, string Title){
            this.ID = ID;
            this.Title = Title;
            // The panel's id attribute takes the ClientID available at construction time, after
            // the ID is assigned above.
            this.ControlPanel.Attributes["id"] = this.ClientID;
            this.ControlPanel.Style.Add("padding", "1px");
            // No chrome is drawn for the part itself; the reflected panel is added in its place.
            this.ChromeType = PartChromeType.None;
        }

        private PartChromeState _CollapseState = 
            PartChromeState.Minimized;

        private Panel Mosspanel; 

        protected override void CreateChildControls() {
            base.CreateChildControls();

            // The type is looked up case-sensitively and built through a public instance
            // constructor. The third argument is true only when ChromeState equals CollapseState,
            // which defaults to Minimized.
            Mosspanel = (Panel)moss.CreateInstance(
                "Microsoft.SharePoint.WebPartPages.TPPanel",
                false, moss_Flags, null, new object[] { 
                    this.Title, this.ControlPanel, 
                    (ChromeState == CollapseState)},
                null, null);

            Controls.Add(Mosspanel);
        }
    }
}
