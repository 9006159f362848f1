/*
 * Keeps the list of registered licensed products as serialized XML in a single farm property. Each
 * operation loads the stored list, merges or filters it by SolutionName against a list parsed from
 * incoming XML, and writes the whole list back. RegisterProducts adds only products whose
 * SolutionName is not yet stored, then has each new product check its license through reflection.
 * UpdateProducts removes the products named in the incoming XML.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Prirador.Licensing.Helpers;

namespace Prirador.Licensing.Registration
{
    internal class ProductRegistrar
    {
        internal void RegisterProducts(string productsXml)
        {
            if (string.IsNullOrEmpty(productsXml))
            {
                throw new ArgumentNullException("productsXml");
            }
            var currentProducts = LoadLicensedProducts();
            var incomingProducts = DeserializeProductList(productsXml);
            // Matching uses exact, case-sensitive SolutionName equality; incoming products that
            // are already stored are ignored, so registering them again changes and saves nothing.
            var productsToUpdate = incomingProducts.Where(x => !currentProducts.Any(existing => existing.SolutionName.Equals(x.SolutionName))).ToList();
            if (productsToUpdate.Any())
            {
                currentProducts.AddRange(productsToUpdate);
                SetRegisteredProducts(currentProducts);
                // This runs after the list is saved, so a failing license check never undoes the
                // registration.
                RegisterTrialLicenses(productsToUpdate);
            }
        }

        private void RegisterTrialLicenses(IEnumerable<Product> productsToUpdate)
        {
            foreach (var prod in productsToUpdate)
            {
                try
                {
                    // The Assembly value of the first license feature is used as a type name for
                    // Type.GetType. An empty feature list, a type that cannot be resolved or a
                    // failing CheckLicense call is traced, and the loop moves on to the next
                    // product.
                    Type type = Type.GetType(prod.LicenseFeatures[0].Assembly);
                    var obj = Activator.CreateInstance(type);
                    type.InvokeMember("CheckLicense", System.Reflection.BindingFlags.InvokeMethod, null, obj, new object[] { });
                }
                catch (Exception ex)
                {
                    PriradorTraceProvider.WriteTrace2("VLM: RegisterTrialLicenses failed " + ex.Message);
                }
            }
        }

        private void SetRegisteredProducts(PriradorProducts productList)
        {
            if (productList != null)
            {
                SPFarmUtility.AddSPFarmProperty("TORBEREL_LICENSED_PRODUCTS", SerializeProductList(productList));
            }
        }

        public PriradorProducts LoadLicensedProducts()
        {
            string productsXml = SPFarmUtility.GetSPFarmProperty("TORBEREL_LICENSED_PRODUCTS");
            if (!string.IsNullOrEmpty(productsXml))
            {
                return DeserializeProductList(productsXml);
            }
            // When no value is stored, an empty list is returned, so the first registration starts
            // from nothing.
            return new PriradorProducts();
        }

        private PriradorProducts DeserializeProductList(string productsXml)
        {
            var ser = new XmlSerializer(typeof(PriradorProducts));
            var reader = new StringReader(productsXml);
            return (PriradorProducts)ser.Deserialize(reader);
        }

        private string SerializeProductList(PriradorProducts productList)
        {
            var ser = new XmlSerializer(typeof(PriradorProducts));
            var writer = new StringWriter();
            ser.Serialize(writer, productList);
            return writer.ToString();
        }

        internal void UpdateProducts(string productsXml)
        {
            if (string.IsNullOrEmpty(productsXml))
            {
                throw new ArgumentNullException("productsXml");
            }
            PriradorProducts currentProducts = LoadLicensedProducts();
            var productsToDelete = DeserializeProductList(productsXml);
            // This keeps the stored products whose SolutionName is absent from the incoming XML;
            // for example, stored A, B and C with incoming B leaves A and C.
            var productsToUpdate = currentProducts.Where(x => !productsToDelete.Any(deleted => deleted.SolutionName.Equals(x.SolutionName))).ToList();
            currentProducts = new PriradorProducts();
            currentProducts.AddRange(productsToUpdate);
            SetRegisteredProducts(currentProducts);
        }

        internal Product FindProduct(string solutionName)
        {
            var products = LoadLicensedProducts();
            // The result is null when no stored product has this exact SolutionName.
            return products.FirstOrDefault(x => x.SolutionName.Equals(solutionName));
        }
    }
}
