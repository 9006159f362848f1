/*
 * Describes the XML shape of a product catalogue: a Products root holding Product entries. Each
 * entry has plain string properties plus nested lists of license feature assemblies and component
 * names. The list types derive from List<T>, so XmlSerializer writes their items as repeated child
 * elements. Every type keeps a public parameterless constructor and read/write properties, which
 * the serializer needs.
 */
namespace Prirador.Licensing.Registration
{
    using System;
    using System.Xml.Serialization;
    using Prirador.Licensing.Helpers;
    using System.Web.Configuration;
    using System.Web;
    using System.Collections.Generic;

    /// <summary>
    /// Sets the document root element to Products, whatever the class is called.
    /// </summary>
    [System.Xml.Serialization.XmlRootAttribute(ElementName = "Products")]
    public class PriradorProducts : List<Product> { }

    /// <summary>
    /// All members are simple pass-through properties. Any element missing from the XML leaves its
    /// field null.
    /// </summary>
    public class Product
    {

        private string _Name;
        private string _SolutionName;
        private string _Description;
        private string _Type;
        private string _Version;
        private LicenseFeatures _LicenseFeatures;
        private Components _Components;

        public string Name { get { return _Name; } set { _Name = value; } }
        public string SolutionName { get { return _SolutionName; } set { _SolutionName = value; } }
        public string Description { get { return _Description; } set { _Description = value; } }
        public string Type { get { return _Type; } set { _Type = value; } }
        public string Version { get { return _Version; } set { _Version = value; } }
        public LicenseFeatures LicenseFeatures { get { return _LicenseFeatures; } set { _LicenseFeatures = value; } }
        public Components Components { get { return _Components; } set { _Components = value; } }
    }

    public class LicenseFeatures : List<LicenseFeature> { }

    public class LicenseFeature
    {
        private string _Assembly;
        public string Assembly { get { return _Assembly; } set { _Assembly = value; } }
    }

    public class Components : List<Component> { }

    public class Component
    {
        private string _Name;
        public string Name { get { return _Name; } set { _Name = value; } }
    }
}
