/*
 * Keeps the list of registered products as XML in a single farm property, written and read through
 * XmlSerializer on PriradorProducts. Registering reloads the list and appends the incoming
 * products whose SolutionName is not already stored. It then writes the whole list back and tries
 * a licence check for each newly added product. Removing reloads the list, drops the entries whose
 * SolutionName appears in the incoming XML and writes the rest back. No state is kept between
 * calls; each one starts from the stored property.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Serialization;
using Microsoft.SharePoint.Administration;
using Prirador.Licensing.Helpers;

namespace Prirador.Licensing.Registration
{
    /// <summary>
    /// The root element is "Products". Each item is a Product whose public settable properties
    /// XmlSerializer maps to child elements.
    /// </summary>
    [XmlRoot(ElementName = "Products")]
    public class PriradorProducts : List<Product> { }
    public class Product
    {
        private string name;
        private string solutionName;
        private string description;
        private string type;
        private string version;
        private LicenseFeatures licenseFeatures;

        public string Name { get { return name; } set { name = value; } }

        public string SolutionName { get { return solutionName; } set { solutionName = value; } }

        public string Description { get { return description; } set { description = value; } }

        public string Type { get { return type; } set { type = value; } }
        public string Version { get { return version; } set { version = value; } }
        public LicenseFeatures LicenseFeatures { get { return licenseFeatures; } set { licenseFeatures = value; } }
        private Components components;
        public Components Components { get { return components; } set { components = value; } }
    }
    public class LicenseFeatures : List<LicenseFeature> { }
    public class LicenseFeature
    {
        private string assembly;

        public string Assembly { get { return assembly; } set { assembly = value; } }
    }
    public class Components : List<Component> { }
    public class Component
    {
        private string name;

        public string Name { get { return name; } set { name = value; } }
    }
    internal class ProductRegistry
    {

        #region Public methods

        /// <summary>
        /// Incoming products are checked only against those already stored, not against each other.
        /// With stored A and incoming A and B, only B is added. When nothing is new, neither the
        /// property nor any licence is touched.
        /// </summary>
        internal void RegisterProducts(string productsXml)
        {
            if (string.IsNullOrEmpty(productsXml)) { throw new ArgumentNullException("productsXml"); }
            var products = LoadProducts();

            var newProducts = DeserializePriradorProductsXml(productsXml).Where(p => !products.Any(product => product.SolutionName.Equals(p.SolutionName))).ToList();
            if (newProducts.Any())
            {
                products.AddRange(newProducts);
                ReplaceRegistrationFile(products);
                // Licence checks run only after the updated list has been stored.
                InstallLicenses(newProducts);
            }
        }

        /// <summary>
        /// For each product, it resolves the type named by its first LicenseFeature's Assembly
        /// string and creates an instance with the parameterless constructor. It then invokes a
        /// method named CheckLicense with no arguments. Any failure, such as no features, an
        /// unresolvable type name or an exception from CheckLicense, is traced and the loop moves
        /// on to the next product.
        /// </summary>
        private void InstallLicenses(IEnumerable<Product> products)
        {
            foreach (var product in products)
            {
                try
                {
                    var type = Type.GetType(product.LicenseFeatures[0].Assembly);
                    var activator = Activator.CreateInstance(type);
                    type.InvokeMember("CheckLicense",
                    BindingFlags.InvokeMethod,
                    null,
                    activator,
                    new object[] { });
                }
                catch (Exception e)
                {
                    PriradorTraceProvider.WriteToTrace("VLM: RegisterTrialLicenses failed " + e.Message);                   
                }
            }
        }

        /// <summary>
        /// Overwrites the whole stored list; a null list leaves the property untouched.
        /// </summary>
        private void ReplaceRegistrationFile(PriradorProducts products)
        {
            if (products == null) return;
            SPFarmUtility.AddSPFarmProperty("VIRTOSOFTWARE_LICENSED_PRODUCTS", SerializePriradorProductsXml(products));
        }

        public PriradorProducts LoadProducts()
        {
            var productsXml = SPFarmUtility.GetSPFarmProperty("VIRTOSOFTWARE_LICENSED_PRODUCTS");
            // A missing or empty property yields an empty list, so callers can append to it
            // straight away.
            return !String.IsNullOrEmpty(productsXml) ? DeserializePriradorProductsXml(productsXml) : new PriradorProducts();
        }

        private PriradorProducts DeserializePriradorProductsXml(string productsXml)
        {
            var serializer = new XmlSerializer(typeof(PriradorProducts));
            using (var reader = new StringReader(productsXml))
            {
                return (PriradorProducts)serializer.Deserialize(reader);
            }
        }

        private string SerializePriradorProductsXml(PriradorProducts products)
        {
            var serializer = new XmlSerializer(typeof(PriradorProducts));
            using (var writer = new StringWriter())
            {
                serializer.Serialize(writer, products);
                return writer.ToString();
            }
        }

        /// <summary>
        /// Keeps the stored products whose SolutionName matches none of the incoming ones. With
        /// stored A, B, C and incoming B, the result is A, C. The list is written back even when
        /// nothing was removed.
        /// </summary>
        internal void RemoveProducts(string productsXml)
        {
            if (String.IsNullOrEmpty(productsXml))
                throw new ArgumentNullException("productsXml");

            var products = LoadProducts();
            var incomingProducts = DeserializePriradorProductsXml(productsXml);
            var products1 =
                products.Where(product => !incomingProducts.Any(p => p.SolutionName.Equals(product.SolutionName)));
            products = new PriradorProducts();
            products.AddRange(products1);
            ReplaceRegistrationFile(products);
        }

        /// <summary>
        /// Returns the first stored product whose SolutionName matches exactly and
        /// case-sensitively, or null; it rereads the farm property on each call.
        /// </summary>
        internal Product FindProduct(string solutionName)
        {
            return this.LoadProducts().FirstOrDefault(product => product.SolutionName.Equals(solutionName));
        }

        #endregion
    }
}
