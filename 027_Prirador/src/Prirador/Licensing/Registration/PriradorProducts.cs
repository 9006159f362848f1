/*
 * Keeps the list of registered products as XML in one SharePoint farm property. PriradorProducts,
 * Product and the nested list classes define the XML shape. ProductRegistry loads that list,
 * merges in or removes products matched by SolutionName, and writes the whole list back. For each
 * newly added product it then creates the type named by the first license feature and calls its
 * CheckLicense method through reflection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using System.IO;
using Prirador.Licensing.Helpers;
using System.Reflection;

namespace Prirador.Licensing.Registration
{
    /// <summary>
    /// Items of this list are written as "Product" elements, the serializer's default name for the
    /// element type.
    /// </summary>
    [XmlRoot("Products")]
    public class PriradorProducts : List<Product>
    {
    }

    public class Product
    {
        private String _name;
        private String _solutionName;
        private String _description;
        private String _type;
        private String _version;

        private LicenseFeatures _licenseFeatures;
        private Components _components;

        public String Name
        {
            get
            {
                return _name;
            }
            set
            {
                _name = value;
            }
        }

        public String SolutionName
        {
            get
            {
                return _solutionName;
            }
            set
            {
                _solutionName = value;
            }
        }

        public String Description
        {
            get
            {
                return _description;
            }
            set
            {
                _description = value;
            }
        }

        public String Type
        {
            get
            {
                return _type;
            }
            set
            {
                _type = value;
            }
        }

        public String Version
        {
            get
            {
                return _version;
            }
            set
            {
                _version = value;
            }
        }

        public LicenseFeatures LicenseFeatures
        {
            get
            {
                return _licenseFeatures;
            }
            set
            {
                _licenseFeatures = value;
            }
        }

        public Components Components
        {
            get
            {
                return _components;
            }
            set
            {
                _components = value;
            }
        }
    }

    /// <summary>
    /// Only the first entry is used, by RegisterTrialLicenses; an empty list makes that product's
    /// registration fail.
    /// </summary>
    public class LicenseFeatures : List<LicenseFeature>
    {
    }

    public class LicenseFeature
    {
        /// <summary>
        /// Holds a type name passed to Type.GetType; a name with no assembly part resolves only in
        /// the calling assembly or the core library.
        /// </summary>
        private String _assembly;

        public String Assembly
        {
            get
            {
                return _assembly;
            }
            set
            {
                _assembly = value;
            }
        }
    }

    public class Components : List<Component>
    {
    }

    public class Component
    {
        private String _name;

        public String Name
        {
            get
            {
                return _name;
            }
            set
            {
                _name = value;
            }
        }
    }

    /// <summary>
    /// Holds no state: each call reads the farm property again, and each change writes the full
    /// list back.
    /// </summary>
    class ProductRegistry
    {
        /// <summary>
        /// Incoming products whose SolutionName already exists are dropped, using a case-sensitive
        /// Equals. Duplicates within the incoming XML itself are kept. Nothing is written when
        /// every product is already known. The farm property is saved before trial registration
        /// runs.
        /// </summary>
        internal void RegisterProducts(String productsXml)
        {
            if (String.IsNullOrEmpty(productsXml))
                throw new ArgumentNullException("productsXml");

            var currentProducts = LoadLicensedProducts();

            var newProducts = GetPriradorProductsFromXml(productsXml).Where(x => !currentProducts.Any(y => y.SolutionName.Equals(x.SolutionName))).ToList();

            if (newProducts.Any())
            {
                currentProducts.AddRange(newProducts);

                AddLicensesToSPFarm(currentProducts);

                RegisterTrialLicenses(newProducts);
            }
        }

        private void RegisterTrialLicenses(IEnumerable<Product> productList)
        {
            // Each product has its own try block, so one failure does not stop the rest.
            foreach (var product in productList)
            {
                try
                {
                    // An empty feature list throws here, and an unresolved type gives null, which
                    // CreateInstance rejects; both are traced by message only.
                    var licFeature = product.LicenseFeatures[0];

                    Type type = Type.GetType(licFeature.Assembly);

                    Object oj = Activator.CreateInstance(type);

                    // The type needs a public parameterless constructor and a public instance
                    // CheckLicense method with no parameters.
                    type.InvokeMember("CheckLicense", BindingFlags.InvokeMethod, null, oj, null);
                }
                catch (Exception ee)
                {
                    PriradorTraceProvider.TraceData("VLM: RegisterTrialLicenses failed " + ee.Message);
                }
            }
        }

        private void AddLicensesToSPFarm(PriradorProducts productList)
        {
            if (productList != null)
            {
                // Replaces the whole property with the serialized list; a null list writes
                // nothing.
                SPFarmUtility.AddSPFarmProperty("VIRTOSOFTWARE_LICENSED_PRODUCTS", GetXmlFromPriradorProducts(productList));
            }
        }

        public PriradorProducts LoadLicensedProducts()
        {
            String outXml = SPFarmUtility.GetSPFarmProperty("VIRTOSOFTWARE_LICENSED_PRODUCTS");
            // A missing or empty property yields an empty list, so the first registration starts
            // from nothing.
            if (!String.IsNullOrEmpty(outXml))
            {
                return GetPriradorProductsFromXml(outXml);
            }

            return new PriradorProducts();
        }

        private PriradorProducts GetPriradorProductsFromXml(String licensedProductsXml)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(PriradorProducts));
            StringReader stringReader = new StringReader(licensedProductsXml);

            return (PriradorProducts)serializer.Deserialize(stringReader);
        }

        private String GetXmlFromPriradorProducts(PriradorProducts priradorProducts)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(PriradorProducts));
            StringWriter stringWriter = new StringWriter();

            serializer.Serialize(stringWriter, priradorProducts);

            return stringWriter.ToString();
        }

        internal void UnregisterProducts(string productsXml)
        {
            if (String.IsNullOrEmpty(productsXml))
                throw new ArgumentNullException("productsXml");

            var currentProducts = LoadLicensedProducts();

            var productsToRemove = GetPriradorProductsFromXml(productsXml);

            // Where keeps a reference to the list loaded above, so reassigning currentProducts
            // next does not change what AddRange enumerates.
            var newProducts = currentProducts.Where(x => !productsToRemove.Any(y => y.SolutionName.Equals(x.SolutionName)));

            currentProducts = new PriradorProducts();

            currentProducts.AddRange(newProducts);

            // The list is written back even when no product matched.
            AddLicensesToSPFarm(currentProducts);
        }

        internal Product FindProductBySolution(String solutionName)
        {
            // Returns the first product with this exact SolutionName, or null; every call reloads
            // the farm property.
            return LoadLicensedProducts().FirstOrDefault(x => x.SolutionName.Equals(solutionName));
        }
    }
}
