/*
 * Describes a product catalogue for XmlSerializer: a Products root holds Product entries, each
 * with string fields plus two nested lists, one of license assembly names and one of component
 * names. The list classes derive from List<T>, so each serialises as a wrapper element with one
 * child per item.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
namespace Prirador.Licensing.Registration {
    /// <summary>
    /// Without XmlRoot the root element would take the class name PriradorProducts instead of
    /// Products.
    /// </summary>
    [XmlRoot( ElementName = "Products" )]
    public class PriradorProducts : List<Product> {

    }

    public class Product {
        private string _name;
        private string _solutionName;
        private string _description;
        private string _type;
        private string _version;
        private LicenseFeatures _licenseFeatures;
        private Components _components;

        public string Name {
            get { return _name; }
            set { _name = value; }
        }
        public string SolutionName {
            get { return _solutionName; }
            set { _solutionName = value; }
        }
        public string Description {
            get { return _description; }
            set { _description = value; }
        }
        public string Type {
            get { return _type; }
            set { _type = value; }
        }
        public string Version {
            get { return _version; }
            set { _version = value; }
        }
        /// <summary>
        /// The property and its type share a name, giving a LicenseFeatures element whose children
        /// are LicenseFeature elements; a null string property is left out of the XML.
        /// </summary>
        public LicenseFeatures LicenseFeatures {
            get { return _licenseFeatures; }
            set { _licenseFeatures = value; }
        }
        public Components Components {
            get { return _components; }
            set { _components = value; }
        }
    }

    public class LicenseFeatures : List<LicenseFeature> {
    }
    public class LicenseFeature {
        private string _assembly;
        public string Assembly {
            get { return _assembly; }
            set { _assembly = value; }
        }
    }
    public class Components : List<Component> {
    }
    public class Component {
        private string _name;
        public string Name {
            get { return _name; }
            set { _name = value; }
        }
    }
}
