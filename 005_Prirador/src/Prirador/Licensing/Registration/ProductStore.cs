/*
 * Keeps the registry of licensed products as serialized XML in one farm property. Adding merges in
 * products whose SolutionName is new, and removing filters out the named ones. Each operation
 * loads the whole list, changes it in memory and writes it back. Newly added products then get a
 * licence check through reflection.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using ZaltaVex.Licensing.v3;
using System.IO;
using System.Linq;

namespace Prirador.Licensing.Registration
{
    class ProductStore
    {
        internal void AddProducts(string productsXml)
        {
            if (string.IsNullOrEmpty(productsXml))
                throw new ArgumentNullException("productsXml");

            PriradorProducts properties = LoadProducts();
            PriradorProducts productsToAdd = Deserialize(productsXml);
            // Only products whose SolutionName is not already stored are inserted: with A stored
            // and A and B supplied, only B is added. Duplicates within productsXml itself are not
            // filtered, and a stored or incoming null SolutionName throws.
            var toInsert = productsToAdd.Where(x => !properties.Any(p => p.SolutionName.Equals(x.SolutionName))).ToList();
            if (toInsert.Any())
            {
                properties.AddRange(toInsert);
                SetProperty(properties);
                // Runs after the property has been saved, so a failing check cannot prevent the
                // product from being recorded.
                RegisterTrialLicenses(toInsert);
            }
        }
        private void RegisterTrialLicenses(IEnumerable<Product> licFeature)
        {
            foreach (var product in licFeature)
            {
                try
                {
                    // Only the first feature is used; a product with no features throws here, and
                    // like any failure in this block it is traced and the loop moves to the next
                    // product.
                    var feature = product.LicenseFeatures[0];
                    Type modelType = Type.GetType(feature.Assembly);
                    object activator = Activator.CreateInstance(modelType);
                    // Creates the type with its public parameterless constructor and calls a
                    // public instance method named CheckLicense with no arguments.
                    modelType.InvokeMember("CheckLicense", System.Reflection.BindingFlags.InvokeMethod, null, activator, new object[]{});
                }
                catch (Exception ex)
                {
                    Helpers.PriradorTraceProvider.WriteLicensingTrace("VLM: RegisterTrialLicenses failed " + ex.Message);
                }
            }
        }
        private void SetProperty(PriradorProducts properties)
        {
            if (properties != null)
                Prirador.Licensing.Helpers.SPFarmUtility.AddSPFarmProperty("VIRTOSOFTWARE_LICENSED_PRODUCTS", this.Serialize(properties));
        }

        public PriradorProducts LoadProducts()
        {
            // A missing or empty property yields an empty list rather than null.
            string xml = Prirador.Licensing.Helpers.SPFarmUtility.GetSPFarmProperty("VIRTOSOFTWARE_LICENSED_PRODUCTS");
            if (!string.IsNullOrEmpty(xml))
                return this.Deserialize(xml);
            return new PriradorProducts();
        }

        private PriradorProducts Deserialize(string productsXml)
        {
            XmlSerializer x = new XmlSerializer(typeof(PriradorProducts));
            StringReader reader = new StringReader(productsXml);
            return ((PriradorProducts)(x.Deserialize(reader)));
        }

        private string Serialize(PriradorProducts properties)
        {
            var x = new XmlSerializer(typeof(PriradorProducts));
            var stream = new StringWriter();
            x.Serialize(stream, properties);
            return stream.ToString();
        }

        internal void RemoveProducts(string productsXml)
        {
            if (string.IsNullOrEmpty(productsXml))
                throw new ArgumentNullException("productsXml"); 

            PriradorProducts allProduct = LoadProducts();
            PriradorProducts productsToAdd = Deserialize(productsXml);
            // Keeps the stored products whose SolutionName does not appear in productsXml: with A,
            // B and C stored and B supplied, A and C remain. The property is rewritten even when
            // nothing was removed.
            var toInsert = allProduct.Where(x => !productsToAdd.Any(p => p.SolutionName.Equals(x.SolutionName))).ToList();
            allProduct = new PriradorProducts();
            allProduct.AddRange(toInsert);
            SetProperty(allProduct);
        }

        internal Product FindProduct(string productID)
        {
            // Matches SolutionName exactly and case-sensitively, reloading the list from the farm
            // property on each call; returns null when nothing matches.
            return this.LoadProducts().FirstOrDefault(x => x.SolutionName.Equals(productID));
        }
    }
}
