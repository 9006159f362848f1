/*
 * Defines the XML-serializable product registry model, whose list type serializes under a Products
 * root element.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Prirador.Licensing.Registration
{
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
        /// <summary>
        /// The registry loads this value with Type.GetType as the activator type.
        /// </summary>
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
