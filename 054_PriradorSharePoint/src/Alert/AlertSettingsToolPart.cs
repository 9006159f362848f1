/*
 * Tool part that lets a site administrator edit the alert web part's localization, site groups and
 * show-all flag through the settings template. On apply it writes the template's values back into
 * the selected web part, and on sync it refreshes the web part. For any other user, apply changes
 * nothing and does not reach the base logic.
 */
using System.Collections.Generic;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Xml.Serialization;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Security;

namespace Prirador.SharePoint.Alert {
    internal class AlertSettingsToolPart : AlertToolPartBase {
        public AlertSettingsToolPart() {
            // Settings render without the collapsible header markup that the base class can wrap
            // around a template.
            this.DisplayPlusMinus = false;            
        }

        public override string TemplateName {
            get {
                return ("SettingsToolPartTemplate.ascx");
            }
        }

        public override void ApplyChanges() {
            PriradorAlert alertWebPart = (PriradorAlert)this.ParentToolPane.SelectedWebPart;

            if (SPContext.Current.Web.CurrentUser.IsSiteAdmin) {

                // The template's Properties dictionary holds the edited values under the same keys
                // the base class fills. The casts below throw if an entry has another type, and
                // the indexer throws if a key is missing.
                var templateControl = this.FindControl("PropertiesTemplate") as Prirador.SharePoint.Alert.Templates.AlertToolPartTemplateBase;
                alertWebPart.Localization = templateControl.Properties["Localization"].ToString();
                var user = SPContext.Current.Web.CurrentUser;

                if (user.IsSiteAdmin) {
                    alertWebPart.SiteGroups = ((List<string>)templateControl.Properties["SiteGroups"]);
                    alertWebPart.ShowAllAlerts = (bool)templateControl.Properties["ShowAllAlerts"];
                }

                // This runs only after the web part has been updated, so the base reloads the
                // template from the values just saved.
                base.ApplyChanges();
            }
        }

        public override void SyncChanges() {
            PriradorAlert alertWebPart = (PriradorAlert)this.ParentToolPane.SelectedWebPart;
            // Refresh runs on the selected web part itself; the template's values are not touched
            // here.
            alertWebPart.Refresh();
        }

        public override void CancelChanges() {
        }
    }
}
