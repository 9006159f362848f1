using System.Collections.Generic;

namespace Prirador.SharePoint.Alert.Templates
{
    /// <summary>
    /// Base of the tool parts' templates, written from its callers: AlertToolPartBase loads one by name, hands
    /// it the web part's properties and reads them back after Apply.
    /// </summary>
    public abstract class AlertToolPartTemplateBase : LicenseControlBase
    {
        public abstract IDictionary<string, object> Properties { get; }

        public abstract void LoadProperties(IDictionary<string, object> props);

        /// <summary>The web part's localization, from the tool part that holds the template.</summary>
        public string Localization
        {
            get { return Parent is AlertToolPartBase ? ((AlertToolPartBase)Parent).Localization : null; }
        }

        /// <summary>Fills the controls again from the properties loaded last (after Apply).</summary>
        public void EnsureControls()
        {
            CreateChildControls();
        }

        internal virtual void ResetView()
        {
        }
    }
}
