/*
 * Tool part that shows the About template for the alert web part with no chrome around it. Saving
 * only runs the shared base logic, and syncing or cancelling does nothing.
 */
using System.Web.UI.WebControls.WebParts;
using System.Web.UI;
using System.Xml.Serialization;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint;
using Prirador.SharePoint.Alert;
using System.Web.UI.WebControls;

namespace Prirador.SharePoint.Alert {
    internal class AlertAboutToolPart : AlertToolPartBase {
        public AlertAboutToolPart() {
            this.UseDefaultStyles = true;
            this.AllowMinimize = true;
            this.ChromeType = System.Web.UI.WebControls.WebParts.PartChromeType.None;
        }

        public override string TemplateName {
            get {
                // The base class loads this template from ~/_controltemplates/Prirador.Alert/ when
                // it creates child controls.
                return ("AboutToolPartTemplate.ascx");
            }
        }

        public override void ApplyChanges() {
            base.ApplyChanges();
        }

        public override void SyncChanges() {     
        }

        public override void CancelChanges() {            
        }
    }
}
