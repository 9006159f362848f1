/*
 * Data classes for an XML product list read and written by XmlSerializer: a "Products" root holds
 * Product entries, each listing license feature assemblies and component names.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Prirador.Licensing.Registration
{
    /// <summary>
    /// Deriving from List&lt;Product&gt; makes the serializer treat the root element's children as
    /// the list items.
    /// </summary>
    [XmlRoot(ElementName = "Products")]
    public class PriradorProducts:List<Product>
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

    public class LicenseFeatures:List<LicenseFeature>
    {
    }
    
    public class LicenseFeature
    {
        public string Assembly { get; set; }
    }

    public class Components:List<Component>
    {
    }

    public class Component
    {
        public string Name { get; set; }
    }
}
