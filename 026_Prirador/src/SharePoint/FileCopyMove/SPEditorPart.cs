using System;
using System.Reflection;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

namespace Prirador.SharePoint.FileCopyMove
{
    /// <summary>
    /// This is the genric edit part class for our editable web parts.
    /// </summary>
    public abstract class SPEditorPart : EditorPart
    {
        /// <summary>
        /// The state of the editparts's chrome - minimized or maximized
        /// </summary>
        public PartChromeState CollapseState
        {
            get { return collapseState; }
            set { collapseState = value; }
        }

        /// <summary>
        /// The ASP.Net control panel that will be used to display
        /// all the contents
        /// </summary>
        public Panel ControlPanel = new Panel();

        /// <summary>
        /// part's chrome panel
        /// </summary>
        private Panel tppPanel;

        /// <summary>
        /// An assembly instance for the SharePoint dll
        /// used to create an instance of the TPP panel which contains
        /// the edit part contents - found by using Reflector
        /// </summary>
        private Assembly spAssembly = Assembly.Load
            ("Microsoft.SharePoint, Version=15.0.0.0, " +
                                  "Culture=neutral, PublicKeyToken=71e9bce111e9429c");

        /// <summary>
        /// Binding flags to be used when creating the SharePoint TPP panel
        /// </summary>
        private BindingFlags createFlags =
            BindingFlags.Instance | BindingFlags.Public;

        /// <summary>
        /// part's chrome state
        /// </summary>
        private PartChromeState collapseState = PartChromeState.Minimized;

        /// <summary>
        /// constructor
        /// </summary>
        /// <param name="PartID"></param>
        /// <param name="Title"></param>
        public SPEditorPart(string PartID, string Title)
        {
            //set global properties
            this.ID = PartID;
            this.Title = Title;
            // The panel's client id is tied to this part's ClientID so client script can find the
            // content by the part's id.
            this.ControlPanel.Attributes["id"] = this.ClientID;
            this.ControlPanel.Style.Add("padding", "1px");
            // No chrome is drawn here because the tool pane panel supplies its own title bar.
            this.ChromeType = PartChromeType.None;
        }

        /// <summary>
        /// This method is used to create the child controls inside the 
        /// AbstractEditorPart class
        /// </summary>
        protected override void CreateChildControls()
        {
            // The base controls are built first and then cleared, so only the tool pane panel
            // remains as a child.
            base.CreateChildControls();

            //Create an instance of the TPP panel to embed the
            //edit part controls into
            tppPanel = (Panel)spAssembly.CreateInstance(
                "Microsoft.SharePoint.WebPartPages.TPPanel",
                false, createFlags, null, new object[] {
          this.Title, 
          this.ControlPanel, 
          this.ChromeState == this.CollapseState },
                null, null);

            //let us clear any controls that we
            //might have added already
            this.Controls.Clear();

            //finally add the TPP panel to the
            //edit part controls collection
            this.Controls.Add(tppPanel);
        }
    }
}
