// Written from its callers (013's SPDActivityReciever; 039's PivotViewReceiver derives from it too): a feature
// receiver that adds its derived class's web.config entries to the feature's web application on activation
// and takes them out again on deactivation, as SharePoint web.config modifications owned by OwnerModif.
using System.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace Prirador.Sharepoint.Activities.Install
{
    public abstract class WebConfigModifier : SPFeatureReceiver
    {
        private SPWebApplication application;

        /// <summary>The owner name of this receiver's modifications.</summary>
        protected abstract string OwnerModif { get; }

        /// <summary>Adds the entries (AddNodeValue) and saves them (SaveWebConfig).</summary>
        protected abstract void AddConfigurationToWebConfig(SPWebApplication app);

        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            var app = WebApplicationOf(properties.Feature.Parent);
            if (app != null) AddConfigurationToWebConfig(app);
        }

        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
            var app = WebApplicationOf(properties.Feature.Parent);
            if (app == null) return;
            foreach (var modification in app.WebConfigModifications.Where(m => m.Owner == OwnerModif).ToList())
                app.WebConfigModifications.Remove(modification);
            SaveWebConfig(app);
        }

        /// <summary>Ensures the child node <paramref name="name"/> (an XPath) under <paramref name="path"/> holds <paramref name="value"/>.</summary>
        protected void AddNodeValue(string name, string path, string value)
        {
            var modification = new SPWebConfigModification(name, path)
            {
                Owner = OwnerModif,
                Sequence = 0,
                Type = SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode,
                Value = value
            };
            if (!application.WebConfigModifications.Contains(modification)) application.WebConfigModifications.Add(modification);
        }

        protected void SaveWebConfig(SPWebApplication app)
        {
            app.Update();
            app.WebService.ApplyWebConfigModifications();
        }

        private SPWebApplication WebApplicationOf(object parent)
        {
            application = parent as SPWebApplication ?? (parent is SPSite ? ((SPSite)parent).WebApplication : parent is SPWeb ? ((SPWeb)parent).Site.WebApplication : null);
            return application;
        }
    }
}
