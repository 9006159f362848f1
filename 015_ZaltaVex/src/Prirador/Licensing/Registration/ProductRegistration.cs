/*
 * Keeps a farm-wide product list, stored as XML in one farm property, in step with product XML
 * passed in. Adding merges in products whose SolutionName is not yet listed, and removing drops
 * those whose SolutionName matches. Both paths read the stored list, deserialize the incoming text
 * with the same serializer and write the whole list back. The incoming XML must therefore have the
 * same root collection shape as the stored XML. After an add, each newly listed product has its
 * trial check run through reflection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Xml.Serialization;
using Prirador.Licensing.Helpers;
using System.Reflection;
using Microsoft.SharePoint.Administration;

namespace Prirador.Licensing.Registration
{
    internal class ProductRegistration
    {
        internal void AddProducts(string productsXml)
        {
            // Null or empty input throws before the farm is read, so nothing is written.
            if (string.IsNullOrEmpty(productsXml))
            {
                throw new ArgumentNullException("productsXml");
            }

            var farmProducts = GetProductsFromFarm();
            PriradorProducts newProducts = GetProductsFromXml(productsXml);
            // Matching uses case-sensitive string Equals. For example, stored {A} plus incoming
            // {A, B} registers only B. Duplicate new names in the incoming XML are all added,
            // because the filter checks only the stored list.
            var newProductsToRegister = newProducts.Where(a => !farmProducts.Any(fp => fp.SolutionName.Equals(a.SolutionName))).ToList();
            // When nothing is new, the property is not rewritten and no trial checks run.
            if (newProductsToRegister.Any())
            {
                farmProducts.AddRange(newProductsToRegister);
                // The list is saved before the trial checks, so a failing check does not undo the
                // registration.
                SetFarmProducts(farmProducts);
                RegisterTrialLicenses(newProductsToRegister);
            }
        }

        private void RegisterTrialLicenses(IEnumerable<Product> newProducts)
        {
            foreach (var product in newProducts)
            {
                try
                {
                    // Only the first license feature is used. Its Assembly text is resolved as a
                    // type name, and the type needs a parameterless constructor and a no-argument
                    // CheckLicense. Any of these can throw: an empty feature list, an unresolved
                    // type or a failing check. Each such exception is caught, traced, and the loop
                    // moves on to the next product.
                    LicenseFeature feature = product.LicenseFeatures[0];
                    Type trialAssembly = Type.GetType(feature.Assembly);
                    object trialObj = Activator.CreateInstance(trialAssembly);
                    trialAssembly.InvokeMember("CheckLicense", BindingFlags.InvokeMethod,
                    null, trialObj, new object[] { });
                }
                catch (Exception ex)
                {
                    PriradorTraceProvider.WriteTrace("VLM: RegisterTrialLicenses failed " + ex.Message);
                }
            }
        }

        private void SetFarmProducts(PriradorProducts products)
        {
            if (products != null)
            {
                SPFarmUtility.AddSPFarmProperty("TORBEREL_LICENSED_PRODUCTS", ConvertProductsToXml(products));
            }
        }

        public PriradorProducts GetProductsFromFarm()
        {
            var productsXml = SPFarmUtility.GetSPFarmProperty("TORBEREL_LICENSED_PRODUCTS");
            // A missing or empty property yields an empty list, so the first add starts from
            // nothing.
            return string.IsNullOrEmpty(productsXml) ?
                new PriradorProducts() :
                GetProductsFromXml(productsXml);
        }

        private PriradorProducts GetProductsFromXml(string productsXml)
        {
            var serializer = new XmlSerializer(typeof(PriradorProducts));
            var reader = new System.IO.StringReader(productsXml);
            return (PriradorProducts)serializer.Deserialize(reader);
        }

        private string ConvertProductsToXml(PriradorProducts products)
        {
            var serializer = new XmlSerializer(typeof(PriradorProducts));
            var writer = new StringWriter();
            serializer.Serialize(writer, products);
            return writer.ToString();
        }

        internal void RemoveProducts(string productsXml)
        {
            if (string.IsNullOrEmpty(productsXml))
            {
                throw new ArgumentNullException("productsXml");
            }

            var farmProducts = GetProductsFromFarm();
            PriradorProducts removingProducts = GetProductsFromXml(productsXml);
            // Keeps the stored entries whose SolutionName matches none of the removed ones. The
            // list is rewritten even when nothing matched.
            var productsToSave = farmProducts.Where(fp => !removingProducts.Any(rp => rp.SolutionName.Equals(fp.SolutionName)));
            farmProducts = new PriradorProducts();
            farmProducts.AddRange(productsToSave);
            SetFarmProducts(farmProducts);
        }

        internal Product GetProduct(string solutionName)
        {
            // Returns null when no product matches. Each call re-reads and deserializes the farm
            // property.
            return GetProductsFromFarm().FirstOrDefault(p => p.SolutionName.Equals(solutionName));
        }
    }
}
