// Stand-in for the SharePoint members Bulk File Delete (027) calls: a web's UI version and catalogs, a folder's
// delete, a feature definition's element manifests (read from its Feature.xml as SharePoint does), and a menu
// item's click script. In memory, as the rest of this stand-in. Not SharePoint.
namespace Microsoft.SharePoint
{
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Xml;

    public partial class SPWeb
    {
        /// <summary>The web's user interface version: 15 (SharePoint 2013).</summary>
        public int UIVersion { get; set; } = 15;

        /// <summary>The catalog of this template (the Web Part Gallery ...), made on first use as SharePoint's always exists.</summary>
        public SPList GetCatalog(SPListTemplateType typeCatalog)
        {
            return Lists.FirstOrDefault(l => l.BaseTemplate == typeCatalog) ?? Lists[Lists.Add(typeCatalog.ToString(), "", typeCatalog)];
        }
    }

    public partial class SPFolder
    {
        /// <summary>Deletes the folder's item and the folder items below it.</summary>
        public void Delete()
        {
            foreach (var item in ParentList.Items.Where(i => i.Folder != null && (i.Folder.Url == Url || i.Folder.Url.StartsWith(Url + "/"))).ToList())
                item.Delete();
        }
    }

    public partial class SPFeatureDefinition
    {
        /// <summary>The elements of the feature's element manifests (Feature.xml ElementManifest Location under RootDirectory).</summary>
        public SPElementDefinitionCollection GetElementDefinitions(CultureInfo culture)
        {
            var result = new SPElementDefinitionCollection();
            var featureXml = RootDirectory == null ? null : Path.Combine(RootDirectory, "Feature.xml");
            if (featureXml == null || !File.Exists(featureXml)) return result;
            var feature = new XmlDocument();
            feature.Load(featureXml);
            foreach (XmlElement manifest in feature.GetElementsByTagName("ElementManifest"))
            {
                var elements = new XmlDocument();
                elements.Load(Path.Combine(RootDirectory, manifest.GetAttribute("Location")));
                foreach (XmlNode node in elements.DocumentElement.ChildNodes)
                    if (node is XmlElement) result.Add(new SPElementDefinition { XmlDefinition = node, ElementType = node.Name });
            }
            return result;
        }
    }

    public class SPElementDefinition
    {
        public XmlNode XmlDefinition { get; internal set; }
        public string ElementType { get; internal set; }
    }

    public class SPElementDefinitionCollection : List<SPElementDefinition> { }
}

namespace Microsoft.SharePoint.WebControls
{
    public partial class MenuItemTemplate
    {
        public string ClientOnClickScript { get; set; }
    }
}
