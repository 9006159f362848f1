extern alias v1;
using System;
using System.Collections.Generic;
using System.Web.UI.WebControls.WebParts;
using System.Xml.Serialization;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebPartPages;
using Prirador.SharePoint.Alert.Templates;
using V1 = v1::Prirador.SharePoint.AlertsReceivers;

namespace Prirador.SharePoint.Alert
{
    /// <summary>
    /// The alert subscriptions web part, nowhere in the code: written from its callers. It shows the
    /// ConfigTemplate control under its licence banner, keeps the settings its tool parts edit, and makes the
    /// alert lists (subscriptions, pending rows, channels) on the root web when they are not there yet.
    /// </summary>
    [CLSCompliant(false)]
    [XmlRoot(Namespace = "Prirador.SharePoint.Alert.PriradorAlert")]
    public class PriradorAlert : AjaxBasePart
    {
        /// <summary>Root web properties that the SPFx settings write and the services and pending list read.</summary>
        public const string showAllAlertsPropName = "showAllAlertsProp";
        public const string externalHostPathPropName = "externalHostPathProp";
        public const string connectionStringPropName = "connectionStringPropName";

        private AlertTemplateBase template;

        [Personalizable(PersonalizationScope.Shared), WebBrowsable(false)]
        public string Localization { get; set; } = "1033.English";

        [Personalizable(PersonalizationScope.Shared), WebBrowsable(false)]
        public List<string> SiteGroups { get; set; } = new List<string>();

        /// <summary>Kept in the root web's properties, where the data service reads it.</summary>
        public bool ShowAllAlerts
        {
            get
            {
                var web = SPContext.Current.Site.RootWeb;
                return web.AllProperties.ContainsKey(showAllAlertsPropName) && Convert.ToBoolean(web.AllProperties[showAllAlertsPropName]);
            }
            set
            {
                SPSecurity.RunWithElevatedPrivileges(delegate
                {
                    using (SPSite site = new SPSite(SPContext.Current.Site.ID))
                    {
                        site.RootWeb.AllProperties[showAllAlertsPropName] = value;
                        site.RootWeb.Update();
                    }
                });
            }
        }

        public override ToolPart[] GetToolParts()
        {
            return new ToolPart[] { new AlertSettingsToolPart(), new AlertAboutToolPart() };
        }

        protected override void CreateChildControls()
        {
            base.CreateChildControls();
            PriradorHelper.AddCurrentLocalizationToContext(Localization);
            EnsureLists();
            template = (AlertTemplateBase)Page.LoadControl("~/_controltemplates/Prirador.Alert/ConfigTemplate.ascx");
            template.ID = "ConfigTemplate";
            template.SiteGroups = SiteGroups;
            template.ShowAllAlerts = ShowAllAlerts;
            // The banner goes in while the template initializes, before its view state is loaded, as on every request.
            template.Init += delegate { PriradorHelper.CheckLicense(template, Localization, true); };
            Controls.Add(template);
            if (!Page.IsPostBack) template.SetDefaultVisibility();
        }

        /// <summary>Shows the subscription list again, as after loading.</summary>
        public void Refresh()
        {
            EnsureChildControls();
            template.Refresh();
        }

        private static void EnsureLists()
        {
            SPSecurity.RunWithElevatedPrivileges(delegate
            {
                using (SPSite site = new SPSite(SPContext.Current.Site.ID))
                {
                    SPWeb web = site.RootWeb;
                    if (!V1.RecHelper.IsCommListExists(web)) V1.CommunicationList.CreateCommunicationList(web);
                    if (!V1.RecHelper.IsConfigListExists(web)) V1.ConfigList.CreateConfigList(web);
                    if (!V1.RecHelper.IsPendingListExists(web)) V1.PendingList.CreatePendingList(web);
                }
            });
        }
    }
}
