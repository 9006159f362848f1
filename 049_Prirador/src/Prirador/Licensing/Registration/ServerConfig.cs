/*
 * Defines the object shape that XmlSerializer maps to and from a Products XML document: a list of
 * products, each with descriptive text fields, a list of license feature assemblies and a list of
 * component names. The collection classes derive from List, so each serializes as repeated child
 * elements, and the public read/write properties become child elements named after them.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Prirador.Licensing.Registration
{
    /// <summary>
    /// Root type to pass to XmlSerializer; XmlRoot names the root element Products instead of the
    /// class name.
    /// </summary>
    [XmlRoot(ElementName = "Products")]
    public class PriradorProducts : List<Product>
    {
    }

    public class Product
    {
        private string _name;
        private string _solutionName;
        private string _description;
        private string _type;
        private string _version;
        private LicenseFeatures _LicenseFeatures;
        private Components _Components;

        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }
        public string SolutionName
        {
            get { return _solutionName; }
            set { _solutionName = value; }
        }
        public string Description
        {
            get { return _description; }
            set { _description = value; }
        }
        public string Type
        {
            get { return _type; }
            set { _type = value; }
        }
        public string Version
        {
            get { return _version; }
            set { _version = value; }
        }
        public LicenseFeatures LicenseFeatures
        {
            get { return _LicenseFeatures; }
            set { _LicenseFeatures = value; }
        }
        public Components Components
        {
            get { return _Components; }
            set { _Components = value; }
        }
    }

    /// <summary>
    /// Each item carries only an assembly string; nothing here loads or checks it.
    /// </summary>
    public class LicenseFeatures : List<LicenseFeature>
    {
    }

    public class LicenseFeature
    {
        private string _assembly;

        public string Assembly
        {
            get { return _assembly; }
            set { _assembly = value; }
        }
    }

    public class Components : List<Component>
    {
    }

    public class Component
    {
        private string _name;

        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }
    }
}
