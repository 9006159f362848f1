/*
 * Defines an XML-serializable list of products and stores it as XML in a string property on the
 * local SharePoint farm. Registration loads that list and merges in the products from the supplied
 * XML whose SolutionName is not yet present. It saves the merged list, then creates an instance of
 * each new product's first license feature type and invokes its CheckLicense method.
 * RemoveProducts drops the supplied solution names and saves the rest, and FindProductBySolution
 * searches the stored list. Solution names are compared with case-sensitive Equals.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Prirador.Licensing.Helpers;

namespace Prirador.Licensing.Registration
{
    /// <summary>
    /// PriradorProducts represent list of products
    /// </summary>
    [XmlRoot(ElementName = "Products")]
    public class PriradorProducts : List<Product>
    {
        /// <summary>
        /// XmlSerializer needs a public parameterless constructor to create the list before adding
        /// the deserialized items.
        /// </summary>
        public PriradorProducts()
        {
        }
    }

    /// <summary>
    /// Product information
    /// </summary>
    public class Product
    {
        /// <summary>
        /// Name of the product
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Solution name of the product
        /// e.g PriradorCalendar
        /// </summary>
        public string SolutionName { get; set; }

        /// <summary>
        /// Description of the product
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Type of the product
        /// </summary>
        public string Type { get; set; }

        /// <summary>
        /// Version of the product
        /// </summary>
        public string Version { get; set; }

        /// <summary>
        /// License features of the product
        /// </summary>
        public LicenseFeatures LicenseFeatures { get; set; }

        /// <summary>
        /// Components of the product
        /// </summary>
        public Components Components { get; set; }
    }

    /// <summary>
    /// Represent list of features information
    /// </summary>
    public class LicenseFeatures : List<LicenseFeature>
    {
        public LicenseFeatures()
        {
        }
    }

    /// <summary>
    /// License feature information
    /// </summary>
    public class LicenseFeature
    {
        /// <summary>
        /// License assembly
        /// </summary>
        public string Assembly { get; set; }
    }

    /// <summary>
    /// List of Component entries serialized inside a Product.
    /// </summary>
    public class Components : List<Component>
    {
        public Components()
        {

        }
    }

    /// <summary>
    /// Component information
    /// </summary>
    public class Component
    {
        /// <summary>
        /// Component name as stored in the products XML.
        /// </summary>
        public string Name { get; set; }
    }

    /// <summary>
    /// Class to provide registration inforamtion about product
    /// </summary>
    class Registration
    {

        internal void RegisterTrialLicenses(string productsXml)
        {
            // Null or empty XML throws. Any incoming product whose SolutionName already exists is
            // skipped, so repeating a call with the same XML adds nothing and triggers no trial
            // licenses.
            if (string.IsNullOrEmpty(productsXml))
            {
                throw new System.ArgumentNullException(nameof(productsXml));
            }

            var existingProducts = this.LoadLicensedProducts();
            var toRegister = this.DeserealizePriradorProducts(productsXml).Where(x => !existingProducts.Any(t=> t.SolutionName.Equals(x.SolutionName))).ToList();
            if (toRegister.Any())
            {
                // The merged list is saved before the trial licenses are triggered, so the new
                // products stay registered even if CheckLicense fails for them.
                existingProducts.AddRange(toRegister);
                this.SetRegisteredProducts(existingProducts);
                this.SetTrialLicenses(toRegister);
            }
        }

        private void SetTrialLicenses(IEnumerable<Product> products)
        {
            foreach (var product in products)
            {
                try
                {
                    // Only the first LicenseFeature is used, and its Assembly string is passed to
                    // Type.GetType as a type name. An unresolved name, a missing feature list or a
                    // failing CheckLicense is traced, and the loop moves on to the next product.
                    var featureType = System.Type.GetType(product.LicenseFeatures[0].Assembly);
                    var instance = System.Activator.CreateInstance(featureType);
                    featureType.InvokeMember("CheckLicense",
                        System.Reflection.BindingFlags.InvokeMethod, null, instance, new object[] { });
                }
                catch (System.Exception ex)
                {
                    PriradorTraceProvider.WriteLicensingTrace($"VLM: RegisterTrialLicenses failed {ex.Message}");
                }
            }
        }

        private void SetRegisteredProducts(PriradorProducts products)
        {
            // A null list is ignored. Otherwise the whole list, serialized as XML, replaces the
            // farm property.
            if (products != null)
            {
                SPFarmUtility.AddSPFarmProperty(
                    "VIRTOSOFTWARE_LICENSED_PRODUCTS", SerializePriradorProducts(products));
            }
        }

        public PriradorProducts LoadLicensedProducts()
        {
            // A missing or empty farm property gives a new empty list rather than null.
            var products = SPFarmUtility.GetSPFarmProperty("VIRTOSOFTWARE_LICENSED_PRODUCTS");
            if (!string.IsNullOrEmpty(products))
            {
                return this.DeserealizePriradorProducts(products);
            }

            return new PriradorProducts();
        }


        private PriradorProducts DeserealizePriradorProducts(string productsXml)
        {
            // Reads a Products root element into the list. Malformed XML makes Deserialize throw.
            var productsSerializer = new XmlSerializer(typeof(PriradorProducts));
            var reader = new System.IO.StringReader(productsXml);
            return (PriradorProducts)productsSerializer.Deserialize(reader);
        }

        private string SerializePriradorProducts(PriradorProducts products)
        {
            var productsSerializer = new XmlSerializer(typeof(PriradorProducts));
            var writer = new System.IO.StringWriter();
            productsSerializer.Serialize(writer, products);
            return writer.ToString();
        }

        internal void RemoveProducts(string productsXml)
        {
            if (string.IsNullOrEmpty(productsXml))
            {
                throw new System.ArgumentNullException(nameof(productsXml));
            }
            var registered = LoadLicensedProducts();
            var toDeregister = DeserealizePriradorProducts(productsXml);

            // Keeps the registered products whose SolutionName matches no supplied product;
            // supplied entries that are not registered have no effect. Example: registered A, B
            // and C with supplied B and D saves A and C.
            var actRegistered = registered.Where(t => !toDeregister.Any(x => t.SolutionName.Equals(x.SolutionName))).ToList();
            // The result is copied into a new PriradorProducts because SetRegisteredProducts takes
            // that type rather than the List returned by ToList.
            var products = new PriradorProducts();
            products.AddRange(actRegistered);
            SetRegisteredProducts(products);
        }

        internal Product FindProductBySolution(string name)
        {
            var existingProducts = this.LoadLicensedProducts();
            // Returns the first stored product whose SolutionName equals the name exactly, or null
            // when there is none.
            return existingProducts.FirstOrDefault(t => t.SolutionName.Equals(name));
        }
    }
}
