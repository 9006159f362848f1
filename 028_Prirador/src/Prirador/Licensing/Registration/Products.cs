/*
 * Object model for an XML product list whose root element is Products. Each Product holds plain
 * text fields and two nested lists: license features, each naming an assembly, and components,
 * each naming a component. Every collection subclasses List<T>, so XmlSerializer reads and writes
 * its items as repeated child elements. All members are public read/write properties with implicit
 * parameterless constructors, which XmlSerializer needs in order to build and fill the objects.
 */
using System.Collections.Generic;

namespace Prirador.Licensing.Registration
{
    using System.Xml.Serialization;

    /// <summary>
    /// XmlRoot makes the root element Products instead of the class name PriradorProducts, so
    /// documents with a Products root deserialize into this type.
    /// </summary>
    [XmlRoot(ElementName="Products")]
    public class PriradorProducts : List<Product>
    {
    }

    public class Product
    {
        private string _Name;
        private string _SolutionName;
        private string _Description;
        private string _Type;
        private string _Version;
        /// <summary>
        /// Both nested lists start as null; nothing creates them unless they are assigned, so code
        /// that walks a Product must handle null here.
        /// </summary>
        private LicenseFeatures _LicenseFeatures;
        private Components _Components;

        public string Name
        {
            get { return this._Name; }
            set { this._Name = value; }
        }
        public string SolutionName
        {
            get { return this._SolutionName; }
            set { this._SolutionName = value; }
        }
        public string Description
        {
            get { return this._Description; }
            set { this._Description = value; }
        }
        public string Type
        {
            get { return this._Type; }
            set { this._Type = value; }
        }
        public string Version
        {
            get { return this._Version; }
            set { this._Version = value; }
        }
        public LicenseFeatures LicenseFeatures
        {
            get { return this._LicenseFeatures; }
            set { this._LicenseFeatures = value; }
        }
        public Components Components
        {
            get { return this._Components; }
            set { this._Components = value; }
        }

    }
    /// <summary>
    /// An empty subclass is used to give the list its own element name when serialized.
    /// </summary>
    public class LicenseFeatures : List<LicenseFeature>
    {
    }

    public class LicenseFeature
    {
        /// <summary>
        /// Holds the assembly name text as stored; nothing here checks or loads it.
        /// </summary>
        private string _Assembly;

        public string Assembly
        {
            get { return this._Assembly; }
            set { this._Assembly = value; }
        }
    }

    /// <summary>
    /// As with LicenseFeatures, an empty subclass serializes as a named list of Component entries.
    /// </summary>
    public class Components : List<Component>
    {
    }

    public class Component
    {
        private string _Name;
        public string Name
        {
            get { return this._Name; }
            set { this._Name = value; }
        }
       
    }
}
