/*
 * Installs and removes a pivot view feature that expects its parent to be an SPSite, using the
 * WebConfigModifier base. AddConfigurationToWebConfig adds eleven web.config entries through
 * AddNodeValue and then calls SaveWebConfig. Five handler types of this assembly are mapped to the
 * .cxml, .dzc and .dzi paths and to two tile .jpg path patterns, in both system.web/httpHandlers
 * and system.webServer/handlers, plus one ScriptResource.axd entry. On activation and on
 * deactivation, the receiver deletes the web application's job definitions named
 * PriradorPivotCacheSettingsJobId. Deactivation also tries to delete the web part gallery items
 * whose names match this feature's File elements.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Workflow;
using Microsoft.SharePoint.Administration;
using System.Xml;
using System.Reflection;
using Prirador.SharePoint.PivotView;
using Prirador.Sharepoint.Activities.Install;
using System.Globalization;

namespace Prirador.SharePoint.PivotView.Install
{
    /// <summary>
    /// This class handles events raised during feature activation and deactivation.
    /// </summary>
    public class PivotViewReceiver : WebConfigModifier
    {
        /// <summary>
        /// Fixed owner string that this receiver supplies to the WebConfigModifier base.
        /// </summary>
        protected override string OwnerModif
        {
            get { return "Prirador.SharePoint.PivotView"; }
        }

        protected override void AddConfigurationToWebConfig(SPWebApplication app)
        {
            // Each handler string is the type's full name, a comma, then the executing assembly's
            // full display name, giving an assembly-qualified type name that ASP.NET resolves to
            // this exact assembly.
            String assemblyname = System.Reflection.Assembly.GetExecutingAssembly().GetName().FullName;
            String cxmlHandler = typeof(CxmlHandler).FullName + "," + assemblyname;
            String dzcHandler = typeof(DzcHandler).FullName + "," + assemblyname;
            String dziHandler = typeof(DziHandler).FullName + "," + assemblyname;
            String deepzoomHandler = typeof(DeepZoomImageHandler).FullName + "," + assemblyname;
            String imagetileHandler = typeof(ImageTileHandler).FullName + "," + assemblyname;

            // The first argument selects an add element by its type attribute, the second names
            // the parent section and the third is the markup of the entry.
            AddNodeValue(String.Format("add[@type='{0}']", cxmlHandler), "configuration/system.web/httpHandlers",
                           String.Format("<add path=\"*.cxml\" verb=\"GET\"  type=\"{0}\" />", cxmlHandler));
            AddNodeValue(String.Format("add[@type='{0}']", dzcHandler), "configuration/system.web/httpHandlers",
                           String.Format("<add path=\"*.dzc\" verb=\"GET\"  type=\"{0}\" />", dzcHandler));
            AddNodeValue(String.Format("add[@type='{0}']", dziHandler), "configuration/system.web/httpHandlers",
                           String.Format("<add path=\"*.dzi\" verb=\"GET\"  type=\"{0}\" />", dziHandler));
            AddNodeValue(String.Format("add[@type='{0}']", deepzoomHandler), "configuration/system.web/httpHandlers",
                           String.Format("<add path=\"*/dzi/*_files/*/*_*.jpg\" verb=\"GET\"  type=\"{0}\" />", deepzoomHandler));
            AddNodeValue(String.Format("add[@type='{0}']", imagetileHandler), "configuration/system.web/httpHandlers",
                           String.Format("<add path=\"*_files/*/*_*.jpg\" verb=\"GET\"  type=\"{0}\" />", imagetileHandler));

            // The same five handlers are repeated for the IIS integrated pipeline section, where
            // each add element also needs a unique name, given here as PriradorPivot_*.
            AddNodeValue(String.Format("add[@type='{0}']", cxmlHandler), "configuration/system.webServer/handlers",
                           String.Format("<add name=\"PriradorPivot_CXML\" path=\"*.cxml\" verb=\"GET\"  type=\"{0}\" />", cxmlHandler));
            AddNodeValue(String.Format("add[@type='{0}']", dzcHandler), "configuration/system.webServer/handlers",
                           String.Format("<add name=\"PriradorPivot_DZC\" path=\"*.dzc\" verb=\"GET\"  type=\"{0}\" />", dzcHandler));
            AddNodeValue(String.Format("add[@type='{0}']", dziHandler), "configuration/system.webServer/handlers",
                           String.Format("<add name=\"PriradorPivot_DZI\" path=\"*.dzi\" verb=\"GET\"  type=\"{0}\" />", dziHandler));
            AddNodeValue(String.Format("add[@type='{0}']", deepzoomHandler), "configuration/system.webServer/handlers",
                           String.Format("<add name=\"PriradorPivot_DeepZoomImage\" path=\"*/dzi/*_files/*/*_*.jpg\" verb=\"GET\"  type=\"{0}\" />", deepzoomHandler));
            AddNodeValue(String.Format("add[@type='{0}']", imagetileHandler), "configuration/system.webServer/handlers",
                           String.Format("<add name=\"PriradorPivot_ImageTile\"  path=\"*_files/*/*_*.jpg\" verb=\"GET\"  type=\"{0}\" />", imagetileHandler));

            // This entry is selected by its path attribute rather than by its type.
            AddNodeValue(String.Format("add[@path='{0}']", "ScriptResource.axd"), "configuration/system.web/httpHandlers",
                           "<add verb=\"GET,HEAD\" path=\"ScriptResource.axd\" type=\"System.Web.Handlers.ScriptResourceHandler, System.Web.Extensions, Version=3.5.0.0, Culture=neutral, PublicKeyToken=31BF3856AD364E35\" validate=\"false\"/>");

            // Called once, after all eleven entries have been added.
            SaveWebConfig(app);
        }

        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            base.FeatureActivated(properties);
            // The parent is read with as, so a parent that is not an SPSite leaves site null.
            SPSite site = properties.Feature.Parent as SPSite;
            foreach (SPJobDefinition def in site.WebApplication.JobDefinitions)
            {
                // The name comparison is exact and case-sensitive, and each matching definition is
                // deleted.
                if (def.Name == "PriradorPivotCacheSettingsJobId")
                    def.Delete();
            }
        }

        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
            // Failures during gallery cleanup are swallowed, so the job removal and base
            // deactivation below still run.
            try
            {
                DeleteGalleryFiles(properties);
            }
            catch
            {
            }

            SPSite site = properties.Feature.Parent as SPSite;
            foreach (SPJobDefinition def in site.WebApplication.JobDefinitions)
            {
                if (def.Name == "PriradorPivotCacheSettingsJobId")
                    def.Delete();
            }
            // Here the base runs last, after the cleanup, whereas FeatureActivated calls the base
            // first.
            base.FeatureDeactivating(properties);
        }

        private static void DeleteGalleryFiles(SPFeatureReceiverProperties properties)
        {
            // Does nothing unless the feature's parent is an SPSite.
            if (properties.Feature.Parent is SPSite)
            {
                SPSite site = (SPSite)properties.Feature.Parent;
                List<string> fileList = new List<string>();
                // Reads the feature's element manifests for the current culture and takes the Url
                // attribute of each top-level File node; for example, a File with
                // Url="Pivot.webpart" adds "Pivot.webpart".
                SPElementDefinitionCollection cele = properties.Definition.GetElementDefinitions(CultureInfo.CurrentCulture);
                foreach (SPElementDefinition element in cele)
                {
                    foreach (XmlElement node in element.XmlDefinition.ChildNodes)
                    {
                        if (node.Name.Equals("File"))
                        {
                            fileList.Add(node.Attributes["Url"].Value);
                        }
                    }
                }
                // Catalog items are matched by bare file name only.
                SPList catalog = site.RootWeb.GetCatalog(SPListTemplateType.WebPartCatalog);
                {
                    // Matches are gathered first and deleted in a second loop, so the
                    // catalog.Items collection is not changed while it is being enumerated.
                    List<SPListItem> list = new List<SPListItem>();
                    foreach (SPListItem item in catalog.Items)
                    {
                        if (fileList.Contains(item.File.Name))
                            list.Add(item);
                    }
                    foreach (SPListItem item in list)
                        item.Delete();
                }
            }
        }
    }
}
