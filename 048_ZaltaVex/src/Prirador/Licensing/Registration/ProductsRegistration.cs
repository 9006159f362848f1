/*
 * Types for XML-serializing a product catalog: a root Products list of Product entries, each with
 * descriptive strings plus lists of license feature assemblies and components.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Prirador.Licensing.Registration
{
    /// <summary>
    /// XmlRoot renames the root element to Products, and each Product becomes a child item of the
    /// list.
    /// </summary>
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

    public class Components : List<Component> { }
    public class Component
    {
        public string Name { get; set; }
    }
}
