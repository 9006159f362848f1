/*
 * Describes a product catalogue for XmlSerializer: the root element Products holds Product
 * entries, each carrying descriptive strings plus a list of license feature assemblies and a list
 * of component names. All types are plain lists or auto-properties, so the XML shape follows their
 * names.
 */
namespace Prirador.Licensing.Registration
{
    using System.Collections.Generic;
    using System.Xml.Serialization;

    [XmlRoot(ElementName = "Products")]
    public class PriradorProducts : List<Product>
    {
    }

    public class Product
    {
        public string Name { get; set; }

        public string SolutionName { get; set; }

        public string Description { get; set; }

        public string Type { get; set; }

        public string Version { get; set; }

        public LicenseFeatures LicenseFeatures { get; set; }

        public Components Components { get; set; }
    }

    public class LicenseFeatures : List<LicenseFeature>
    {
    }

    public class LicenseFeature
    {
        public string Assembly { get; set; }
    }

    public class Components : List<Component>
    {
    }

    public class Component
    {
        public string Name { get; set; }
    }
}
