/*
 * Keeps the farm's list of licensed products as serialized XML in a single farm-level setting,
 * read and written through SPFarmUtility. Each public operation loads the stored list, compares it
 * with products parsed from caller-supplied XML by SolutionName using a case-sensitive match, and
 * writes the result back. Merging adds only unknown products, saves the combined list, and then
 * starts each new product's license check by reflection. Unregistering drops the stored products
 * that are named in the XML. Lookup finds a stored product by id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml.Serialization;
using System.IO;
using Prirador.Licensing.Helpers;
using Microsoft.SharePoint.Administration;
namespace Prirador.Licensing.Registration
{
    internal class LicenseRegistry
    {
        /// <summary>
        /// Example: stored {A}, incoming {A, B} gives filtered {B}, a saved list {A, B}, and
        /// activation for B only. When every incoming product is already stored, nothing is saved
        /// or activated.
        /// </summary>
        internal void MergeProducts(string productsXml)
        {
            // Both null and empty strings are rejected with ArgumentNullException.
            if (string.IsNullOrEmpty(productsXml))
                throw new ArgumentNullException("productsXml");

            PriradorProducts licensedProducts = LoadProducts();
            var productsFromXML = DeserializeProducts(productsXml);

            var filteredProducts = productsFromXML.Where(
                p => !licensedProducts.Any(s => s.SolutionName.Equals(p.SolutionName))).ToList();

            if (filteredProducts.Any())
            {
                licensedProducts.AddRange(filteredProducts);
                // The list is saved before activation runs, so a failing license check does not
                // undo the registration.
                SaveLicensedProducts(licensedProducts);
                RunProductActivation(filteredProducts);
            }
        }

        /// <summary>
        /// For each product, takes its first LicenseFeatures entry and resolves that entry's
        /// Assembly string as a type name. It creates an instance with the parameterless
        /// constructor and invokes a public CheckLicense method with no arguments. Any exception,
        /// such as an empty feature list or a type that does not resolve, is traced, and the loop
        /// moves on to the next product.
        /// </summary>
        private void RunProductActivation(IEnumerable<Product> products)
        {
            foreach (var product in products)
            { 
                try
                {
                    var feature = product.LicenseFeatures[0];

                    var agentType = Type.GetType(feature.Assembly);
                    var agentInstance = Activator.CreateInstance(agentType);
                    agentType.InvokeMember("CheckLicense", BindingFlags.InvokeMethod, null, agentInstance, new object[] {});
                }
                catch (Exception e)
                {
                    PriradorTraceProvider.WriteLicenseTrace("VLM: RegisterTrialLicenses failed " + e.Message);
                }
                
            }
        }

        private void SaveLicensedProducts(PriradorProducts licensedProducts)
        {
            // A null list is ignored, and the stored value is left unchanged.
            if (licensedProducts != null)
                SPFarmUtility.SetValue("TORBEREL_LICENSED_PRODUCTS", SerializeProducts(licensedProducts));
        }

        public PriradorProducts LoadProducts()
        {
            // A missing or empty setting yields a new empty collection instead of a parse error.
            var productsXml = SPFarmUtility.GetValue("TORBEREL_LICENSED_PRODUCTS");
            if (!string.IsNullOrEmpty(productsXml))
                return DeserializeProducts(productsXml);
            else
                return new PriradorProducts();
        }

        private PriradorProducts DeserializeProducts(string xml)
        {
            var serializer = new XmlSerializer(typeof(PriradorProducts));
            var str = new StringReader(xml);
            // XmlSerializer throws InvalidOperationException when the XML is malformed or does not
            // match PriradorProducts.
            return (PriradorProducts)serializer.Deserialize(str);
        }

        private string SerializeProducts(PriradorProducts products)
        {
            var serializer = new XmlSerializer(typeof(PriradorProducts));
            var sb = new StringWriter();
            serializer.Serialize(sb, products);
            return sb.ToString();
        }

        /// <summary>
        /// Example: stored {A, B, C}, incoming {B} saves {A, C}. The list is always written back,
        /// even when nothing matched, and no product-side call is made.
        /// </summary>
        internal void UnRegisterTrialLicenses(string productsXml)
        {
            if (string.IsNullOrEmpty(productsXml))
                throw new ArgumentNullException("productsXml"); 

            PriradorProducts licensedProducts = LoadProducts();
            var productsFromXML = DeserializeProducts(productsXml);

            var filteredProducts = licensedProducts.Where(
                p => !productsFromXML.Any(s => s.SolutionName.Equals(p.SolutionName)));

            var temp = new PriradorProducts();
            // The filter in the Where call is lazy and is evaluated only here, when the results
            // are copied into the new collection.
            temp.AddRange(filteredProducts);
            SaveLicensedProducts(temp);
        }

        internal Product FindProduct(string productId)
        {
            var products = LoadProducts();
            // Returns the first stored product whose SolutionName equals the id exactly, or null
            // when none matches.
            var product = products.FirstOrDefault(p => p.SolutionName.Equals(productId));
            return product;
        }
    }
}
