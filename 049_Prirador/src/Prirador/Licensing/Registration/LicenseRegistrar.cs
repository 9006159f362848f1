/*
 * Keeps the list of licensed products as XML in a single farm property, and merges in or removes
 * products described by an incoming XML document, matched by SolutionName. RegisterNewProducts and
 * RemoveProducts each load the stored list through LoadLicensedProducts, compare it with the
 * deserialized input, and write the whole list back through SaveRegisteredProducts. For newly
 * added products, a license check is then invoked by reflection. FindProduct reads the same stored
 * list. Both directions of the XML conversion use an XmlSerializer for PriradorProducts, so the
 * stored property and the incoming string share one format.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Prirador.Licensing.Helpers;

namespace Prirador.Licensing.Registration
{
    internal class LicenseRegistrar
    {
        /// <summary>
        ///     Registers the products.
        /// </summary>
        internal void RegisterNewProducts(string productsXml)
        {
            // An empty string is rejected the same way as null, both with ArgumentNullException.
            if (String.IsNullOrEmpty(productsXml))
            {
                throw new ArgumentNullException("productsXml");
            }

            var allRegisteredProducts = LoadLicensedProducts();

            var toolShellProducts = DeserializeProducts(productsXml);

            // Keeps only incoming products whose SolutionName matches no stored product, using
            // case-sensitive string.Equals; already registered products are left untouched rather
            // than updated.
            var newProducts =
                toolShellProducts.Where(par => !allRegisteredProducts.Any(p => p.SolutionName.Equals(par.SolutionName)))
                                 .ToList();

            // Register new products in the farm properties
            if (newProducts.Any())
            {
                // Saving and license checks happen only when something new arrived, so repeating
                // the same registration writes nothing.
                allRegisteredProducts.AddRange(newProducts);
                SaveRegisteredProducts(allRegisteredProducts);
                // License checks run after the save, so a failing check cannot prevent the product
                // from being registered.
                CheckTrialLicenses(newProducts);
            }
        }

        /// <summary>
        /// For each product, takes the first LicenseFeatures entry, resolves its Assembly value as
        /// a type name with Type.GetType, creates an instance with the parameterless constructor
        /// and calls its CheckLicense method with no arguments.
        /// </summary>
        private static void CheckTrialLicenses(IEnumerable<Product> newProducts)
        {
            foreach (var prod in newProducts)
            {
                try
                {
                    var features = prod.LicenseFeatures[0];
                    var selType = System.Type.GetType(features.Assembly);
                    var selInstance = Activator.CreateInstance(selType);
                    selType.InvokeMember(
                        "CheckLicense",
                        System.Reflection.BindingFlags.InvokeMethod,
                        null,
                        selInstance,
                        new object[] { }
                        );
                }
                catch (Exception ex)
                {
                    // Any failure, including an empty LicenseFeatures list, a type name that
                    // resolves to null or an exception thrown by CheckLicense, is only traced, and
                    // the loop continues with the next product.
                    PriradorTraceProvider.SafeTrace("VLM: RegisterTrialLicenses failed " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Save registered products
        /// </summary>
        /// <param name="allProducts"></param>
        private void SaveRegisteredProducts(PriradorProducts allProducts)
        {
            // A null list is ignored, so the stored property keeps its previous value.
            if (allProducts != null)
            {
                // The whole list is written each time, replacing the previous value of the
                // property.
                SPFarmUtility.AddSPFarmProperty("TORBEREL_LICENSED_PRODUCTS", SerializeProducts(allProducts));
            }
        }

        /// <summary>
        /// Loads registered products
        /// </summary>
        public PriradorProducts LoadLicensedProducts()
        {
            var property = SPFarmUtility.GetSPFarmProperty("TORBEREL_LICENSED_PRODUCTS");

            // A missing or empty property yields an empty collection instead of null, so callers
            // can add to it or query it directly.
            if (!string.IsNullOrEmpty(property))
            {
                return DeserializeProducts(property);
            }

            return new PriradorProducts();
        }

        /// <summary>
        /// Deserialize PriradorProducts
        /// </summary>
        /// <returns></returns>
        private PriradorProducts DeserializeProducts(string productsXml)
        {
            var serializer = new XmlSerializer(typeof (PriradorProducts));
            var reader = new StringReader(productsXml);
            // Malformed XML makes Deserialize throw InvalidOperationException, which no method
            // here catches.
            return (PriradorProducts)serializer.Deserialize(reader);
        }

        /// <summary>
        /// Serialize PriradorProducts
        /// </summary>
        /// <returns></returns>
        private string SerializeProducts(PriradorProducts products)
        {
            var serializer = new XmlSerializer(typeof (PriradorProducts));
            var sw = new StringWriter();
            serializer.Serialize(sw, products);
            return sw.ToString();
        }

        /// <summary>
        /// Remove the given products from the registered products
        /// </summary>
        internal void RemoveProducts(string productsXml)
        {
            if (String.IsNullOrEmpty(productsXml))
            {
                throw new ArgumentNullException("productsXml");
            }

            var allRegisteredProducts = LoadLicensedProducts();
            var toolShellProducts = DeserializeProducts(productsXml);

            // Where received the loaded collection as its argument, so reassigning
            // allRegisteredProducts next does not change the source. The filter runs lazily while
            // AddRange enumerates it. Example: stored A, B, C and input B leave A, C.
            var remainingProducts = allRegisteredProducts.Where(
                    par => !toolShellProducts.Any(
                        p => p.SolutionName.Equals(par.SolutionName)));
            allRegisteredProducts = new PriradorProducts();
            allRegisteredProducts.AddRange(remainingProducts);
            // Unlike RegisterNewProducts, this always saves, even when nothing matched.
            SaveRegisteredProducts(allRegisteredProducts);
        }

        /// <summary>
        /// Get first registered product
        /// </summary>
        internal Product FindProduct(string solutionName)
        {
            // Returns null when no stored product has that SolutionName; each call reloads and
            // deserializes the property.
            return LoadLicensedProducts().FirstOrDefault(x => x.SolutionName.Equals(solutionName));
        }
    }
}
