/*
 * Shapes for XmlSerializer to read and write the products catalog: a Products list of Product
 * entries. Each entry carries names, a description, a type, a version, a list of license-feature
 * assemblies and a list of components.
 */
using System.Xml.Serialization;
using System.Collections.Generic;

namespace Prirador.Licensing.Registration
{
    /// <summary>
    /// XmlRoot names the root element Products instead of the class name PriradorProducts, and each
    /// item is written as a Product element.
    /// </summary>
    [XmlRoot(ElementName = "Products")]
    public class PriradorProducts : List<Product>
    {
      
    }

    /// <summary>
    /// Only the public properties are serialized, each as a child element named after the property;
    /// the private fields only back them.
    /// </summary>
    public class Product
    {
        string name;
        string solutionname;
        string description;
        string type;
        string version;
        LicenseFeatures licenseFeatures;
        Components components;

        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        public string SolutionName
        {
            get { return solutionname; }
            set { solutionname = value; }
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
      /// As a property of Product, this serializes as a LicenseFeatures element holding
      /// LicenseFeature children, each with an Assembly element.
      /// </summary>
      public class LicenseFeatures : List<LicenseFeature>
      {
      }

      public class LicenseFeature
      {
          string assembly;
  
          public string Assembly
          {
              get { return assembly; }
              set { assembly = value; }
          }        
      }

      public class Components : List<Component>
      {
      }

    public class Component
    {
        string name;
        
        public string Name
        {
            get { return name; }
            set { name = value; }
        }
    }
}
