/*
 * Defines the XmlSerializer shapes for the list of licensed products. A Products root holds
 * Product entries; each entry has descriptive strings, a list of licence features that name a type
 * to load, and a list of components. ProductStore identifies products by SolutionName and loads
 * the type named by the first feature's Assembly value.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Prirador.Licensing.Registration
{
    #region Products

    /// <summary>
    /// XmlRoot makes the root element Products, with each list item written as a Product element.
    /// </summary>
    [XmlRoot(ElementName = "Products")]
    public class PriradorProducts : List<Product>
    {
    }

    public class Product
    {
        private string _name;
        private string _productName;
        private string _description;
        private string _type;
        private string _version;
        private LicenseFeatures _licenseFeatures;
        private Components _components;

        
        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        public string SolutionName
        {
            // Backed by _productName; the XML element is named SolutionName because no attribute
            // renames it, and ProductStore compares products by this value.
            get { return _productName; }
            set { _productName = value; }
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
            get { return _licenseFeatures; }
            set { _licenseFeatures = value; }
        }

        public Components Components
        {
            get { return _components; }
            set { _components = value; }
        }
    }

    public class LicenseFeatures : List<LicenseFeature>
    {
    }

    public class LicenseFeature
    {
        private string _validationAssemblyName;
        /// <summary>
        /// Holds a type name that RegisterTrialLicenses passes to Type.GetType, so it needs to be
        /// assembly-qualified unless the type lives in the calling assembly or mscorlib.
        /// </summary>
        public string Assembly
        {
            get { return _validationAssemblyName; }
            set { _validationAssemblyName = value; }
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
    #endregion
}
