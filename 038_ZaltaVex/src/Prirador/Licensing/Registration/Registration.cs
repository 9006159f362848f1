/*
 * Keeps the list of registered products as XML in a SharePoint farm property, adding and removing
 * products by solution name. RegisterProducts loads the stored list and appends incoming products
 * whose solution name is new. It then saves the whole list and invokes CheckLicense by reflection
 * for each newly added product. Every load rereads the farm property, so that property is the only
 * state shared between calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Prirador.Licensing.Helpers;

namespace Prirador.Licensing.Registration
{
    /// <summary>
    /// Serialized with the root element "Products"; each Product element carries its simple
    /// properties plus nested LicenseFeatures and Components lists.
    /// </summary>
    [XmlRoot(ElementName = "Products")]
    public class PriradorProducts: List<Product>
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

    public class LicenseFeatures :List<LicenseFeature>
    {
    }

    public class LicenseFeature
    {
        public string Assembly { get; set; }
    }

    public class Components : List<Component>
    {
    }

    public class Component
    {
        public string Name { get; set; }
    }

    internal class ProductRegistrar
    {
        internal void RegisterProducts(string productsXml)
        {
            if (string.IsNullOrEmpty(productsXml)) { throw new ArgumentNullException(nameof(productsXml)); }

            var licensedProducts = LoadLicensedProducts();
            var trialProducts = DeserializePriradorProductsList(productsXml);

            // Solution names are compared with case-sensitive Equals, and a stored product with a
            // null SolutionName makes this throw. Duplicates inside productsXml are not filtered,
            // so two incoming entries with the same new name are both added.
            var unlicensNotExistUpdatesFromFarm = (from product in trialProducts where !licensedProducts.Any(p => p.SolutionName.Equals(product.SolutionName)) select product).ToList();

            if (unlicensNotExistUpdatesFromFarm.Any())
            {
                licensedProducts.AddRange(unlicensNotExistUpdatesFromFarm);
                // The merged list is saved before the reflective calls, so a failing CheckLicense
                // never undoes the stored registration. When nothing is new, neither step runs.
                SaveLicensedProductsToFarm(licensedProducts);
                RegisterLicensesToCoreDll(unlicensNotExistUpdatesFromFarm);
            }
        }

        private void RegisterLicensesToCoreDll(IEnumerable<Product> licenses)
        {
            foreach (var license in licenses)
            {
                try
                {
                    // Only the first license feature is used. Its Assembly text goes to
                    // Type.GetType, and the type needs a public parameterless constructor and a
                    // CheckLicense method taking no arguments. A missing feature, an unresolvable
                    // type or a failing call is traced, and the loop moves on to the next product.
                    var licenseFeature = license.LicenseFeatures[0];
                    var myType = Type.GetType(licenseFeature.Assembly);
                    var instance = Activator.CreateInstance(myType);
                    myType.InvokeMember("CheckLicense", System.Reflection.BindingFlags.InvokeMethod, null, instance, new object[] { });
                }
                catch (Exception ex)
                {
                    PriradorTraceProvider.WriteTraceMessage("VLM: RegisterTrialLicenses failed " + ex.Message);
                }
            }
        }

        private void SaveLicensedProductsToFarm(PriradorProducts licensedProducts)
        {
            if (licensedProducts == null) return;
            SPFarmUtility.AddSPFarmProperty("TORBEREL_LICENSED_PRODUCTS", GetXmlFromProducts(licensedProducts));
        }

        public PriradorProducts LoadLicensedProducts()
        {
            // An empty or missing property yields an empty list rather than null.
            var productsXml = SPFarmUtility.GetSPFarmProperty("TORBEREL_LICENSED_PRODUCTS");
            if (!string.IsNullOrEmpty(productsXml))
            {
                return DeserializePriradorProductsList(productsXml);
            }
            else
            {
                return new PriradorProducts();
            }
        }

        private PriradorProducts DeserializePriradorProductsList(string xml)
        {
            var xmlSerializer = new XmlSerializer(typeof(PriradorProducts));
            StringReader rdr = new StringReader(xml);

            return (PriradorProducts)xmlSerializer.Deserialize(rdr);
        }

        private string GetXmlFromProducts(PriradorProducts products)
        {
            var xmlSerializer = new XmlSerializer(typeof(PriradorProducts));
            var writer = new StringWriter();
            xmlSerializer.Serialize(writer, products);

            return writer.ToString();
        }

        internal void RemoveProducts(string productsXml)
        {
            if (string.IsNullOrEmpty(productsXml)) { throw new ArgumentNullException(nameof(productsXml)); }

            var licensedProducts = LoadLicensedProducts();
            var removedProducts = DeserializePriradorProductsList(productsXml);

            var retainedProducts = from licensedProduct in licensedProducts where
                                   !removedProducts.Any(p => p.SolutionName.Equals(licensedProduct.SolutionName)) select licensedProduct;

            // The retained products are copied into a new list and saved even when nothing
            // matched, which rewrites the property unchanged.
            licensedProducts = new PriradorProducts();
            licensedProducts.AddRange(retainedProducts);
            SaveLicensedProductsToFarm(licensedProducts);
        }

        internal Product GetProductBySolutionName(string productName)
        {
            // Returns the first stored product whose solution name matches exactly, or null; the
            // farm property is reread on each call.
            return LoadLicensedProducts().FirstOrDefault(p => p.SolutionName.Equals(productName));
        }
    }
}
