/*
 * Defines the object shape XmlSerializer maps onto the products XML. A Products root holds Product
 * entries with descriptive fields and nested lists of license feature assemblies and component
 * names.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Prirador.Licensing.Registration
{
    /// <summary>
    /// XmlRoot renames the root to Products. Items are written as Product elements because
    /// XmlSerializer names list items after their type.
    /// </summary>
    [XmlRoot(ElementName = "Products")]
    public class PriradorProducts:List<Product>
    {
    }

    /// <summary>
    /// Each public read/write property maps to a child element of the same name. A missing element
    /// leaves its property null.
    /// </summary>
    public class Product
    {
        private string name;
        private string solutionName;
        private string description;
        private string type;
        private string version;
        private LicenseFeatures licenseFeatures;
        private Components components;

        

        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        public string SolutionName
        {
            get { return solutionName; }
            set { solutionName = value; }
        }

        public string Description
        {
            get { return description; }
            set { description = value; }
        }

        public string Type
        {
            get { return type; }
            set { type = value; }
        }

        public string Version
        {
            get { return version; }
            set { version = value; }
        }

        public LicenseFeatures LicenseFeatures
        {
            get { return licenseFeatures; }
            set { licenseFeatures = value; }
        }

        public Components Components
        {
            get { return components; }
            set { components = value; }
        }
    }

    /// <summary>
    /// Serializes as a LicenseFeatures element containing LicenseFeature items, each holding an
    /// Assembly element.
    /// </summary>
    public class LicenseFeatures: List<LicenseFeature>
    { }

    public class LicenseFeature
    {
        private string assembly;

        public string Assembly
        {
            get { return assembly; }
            set { assembly = value; }
        }

    }

    /// <summary>
    /// Serializes as a Components element containing Component items, each holding a Name element.
    /// </summary>
    public class Components : List<Component>
    { }

    public class Component
    {
        private string name;

        public string Name
        {
            get { return name; }
            set { name = value; }
        }
    }
}
