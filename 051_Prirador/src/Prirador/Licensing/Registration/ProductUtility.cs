/*
 * Keeps the licensed-product registry as one XML-serialized product collection in a farm property.
 * RegisterProducts appends products whose solution names are not stored yet and then runs each new
 * product's license check by reflection. UpdateLicensedStatus removes the incoming solution names
 * from the stored collection, and GetLicensedProducts and GetProduct read it back. Every change
 * rewrites the whole property.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Serialization;
using Prirador.Licensing.Helpers;

namespace Prirador.Licensing.Registration
{
    internal class ProductUtility
    {
        private const string LicensedProductsPropertyName = "TORBEREL_LICENSED_PRODUCTS";

        internal void RegisterProducts(string productsXml)
        {

            if (string.IsNullOrEmpty(productsXml))
            {
                throw new ArgumentNullException("productsXml");
            }

            PriradorProducts licensedProducts = GetLicensedProducts();
            // Duplicates are filtered only against stored names: stored A with incoming A and B
            // registers just B, while a name repeated within productsXml is added twice.
            var newProductsForRegistration = ParseToProductList(productsXml).Where(p => !licensedProducts.Any(l => l.SolutionName.Equals(p.SolutionName))).ToList();

            //Register trial
            if (newProductsForRegistration.Any())
            {
                licensedProducts.AddRange(newProductsForRegistration);
                UpdateFarmProperties(licensedProducts);
                // Runs after the farm property is saved, so products stay recorded even when their
                // license checks fail.
                RegisterTrialLicense(newProductsForRegistration);
            }
        }

        private void RegisterTrialLicense(IEnumerable<Product> productsXml)
        {
            foreach (Product p in productsXml)
            {
                try
                {
                    // LicenseFeatures[0].Assembly is treated as an assembly-qualified type name;
                    // an unresolved name makes Type.GetType return null, and the resulting
                    // exception is only traced, like any CheckLicense failure.
                    Type type = Type.GetType(p.LicenseFeatures[0].Assembly);
                    object product = Activator.CreateInstance(type);
                    type.InvokeMember("CheckLicense", BindingFlags.InvokeMethod, null, product, new object[] { });
                }
                catch (Exception ex)
                {
                    PriradorTraceProvider.TraceToDeveloper("VLM: RegisterTrialLicenses failed " + ex.Message);
                }
            }
        }

        private void UpdateFarmProperties(PriradorProducts PriradorProduct)
        {
            if (PriradorProduct != null)
            {
                SPFarmUtility.AddSPFarmProperty(LicensedProductsPropertyName, Serialize(PriradorProduct));
            }
        }

        public PriradorProducts GetLicensedProducts()
        {

            // A missing or empty property yields an empty collection rather than null.
            var licensedProductsXml = SPFarmUtility.GetSPFarmProperty(LicensedProductsPropertyName);
            if (!string.IsNullOrEmpty(licensedProductsXml))
            {
                return ParseToProductList(licensedProductsXml);
            }

            return new PriradorProducts();
        }

        private PriradorProducts ParseToProductList(string productsXml)
        {
            XmlSerializer ser = new XmlSerializer(typeof(PriradorProducts));
            StringReader sr = new StringReader(productsXml);
            return (PriradorProducts)ser.Deserialize(sr);
        }

        private string Serialize(PriradorProducts priradorProduct)
        {
            XmlSerializer ser = new XmlSerializer(typeof(PriradorProducts));
            // StringWriter makes the XML declaration say utf-16; ParseToProductList reads through
            // a StringReader, so the round trip still works.
            StringWriter sw = new StringWriter();
            ser.Serialize(sw, priradorProduct);
            return sw.ToString();
        }

        internal void UpdateLicensedStatus(string productsXml)
        {
            if (string.IsNullOrEmpty(productsXml))
            {
                throw new ArgumentNullException("productsXml");
            }

            PriradorProducts licensedProducts = GetLicensedProducts();
            var incomingProducts = ParseToProductList(productsXml);
            // Keeps stored products whose names are absent from productsXml: stored A, B, C with
            // incoming B leaves A and C, which then replace the farm property.
            var LicensedProducts = licensedProducts.Where(p => !incomingProducts.Any(l => l.SolutionName.Equals(p.SolutionName)));

            var mergedListOfProducts = new PriradorProducts();
            mergedListOfProducts.AddRange(LicensedProducts);

            UpdateFarmProperties(mergedListOfProducts);
        }

        internal Product GetProduct(string solutionName)
        {
            // Returns the first stored product whose solution name is exactly equal,
            // case-sensitively, or null when none matches.
            return GetLicensedProducts().FirstOrDefault(p => p.SolutionName.Equals(solutionName));
        }
    }
}
