using System.Collections.Generic;

namespace Prirador.SharePoint.Alert.Templates
{
    /// <summary>
    /// Base of the web part's template (ConfigTemplate), written from its callers: the settings the web part
    /// hands it and the views it switches between.
    /// </summary>
    public abstract class AlertTemplateBase : LicenseControlBase
    {
        /// <summary>Site groups whose members may create subscriptions besides site administrators.</summary>
        public List<string> SiteGroups { get; set; }

        /// <summary>Whether every user sees all subscriptions, not only their own.</summary>
        public bool ShowAllAlerts { get; set; }

        public abstract void SetDefaultVisibility();

        public abstract void Refresh();
    }
}
