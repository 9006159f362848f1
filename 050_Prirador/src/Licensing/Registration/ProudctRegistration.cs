/*
 * Keeps the farm's list of registered products as XML in one farm property. AddProducts and
 * RemoveProducts read the stored list, merge or filter it against incoming XML by SolutionName,
 * and write the whole list back. Newly added products get a trial license check: their first
 * license feature's type is created by reflection and its CheckLicense method is invoked. Product,
 * LicenseFeatures and Components only define the XML shape that the serializer reads and writes.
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
    /// Serialized with root element "Products". This XML form is what is stored in the
    /// TORBEREL_LICENSED_PRODUCTS farm property.
    /// </summary>
    [XmlRoot(ElementName = "Products")]
    public class PriradorProducts : List<Product>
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

    public class LicenseFeatures : List<LicenseFeature>{}
    public class LicenseFeature
    {
        public string Assembly { get; set; }
    }

    public class Components : List<Component> { }
    public class Component
    {
        public string Name { get; set; }
    }

    internal class ProductRegistration
    {
        internal void AddProducts(string productsXml)
        {
            if (String.IsNullOrEmpty(productsXml))
            {
                throw new ArgumentNullException("productsXml");
            }

            PriradorProducts farmProducts = GetProductsFromFarm();
            PriradorProducts newProducts = GetProductsFromXml(productsXml);

            // Only products whose SolutionName is not already stored are added, so re-adding a
            // stored solution changes nothing even if its other fields differ. A stored product
            // with a null SolutionName makes Equals throw NullReferenceException.
            var addProducts = newProducts.Where(a => !farmProducts.Any(fp => fp.SolutionName.Equals(a.SolutionName))).ToList();
            if (addProducts.Any())
            {
                // The farm property is written before trial registration, so a failing activator
                // does not undo the added products.
                farmProducts.AddRange(addProducts);
                SetFarmProducts(farmProducts);
                RegisterTrialLicenses(addProducts);
            }
        }

        private void RegisterTrialLicenses(IEnumerable<Product> newProducts)
        {
            
            foreach (var product in newProducts)
            {
                try
                {
                    // Only the first license feature is used. A product without features, or a
                    // type that Type.GetType cannot find (it returns null, so CreateInstance
                    // throws), ends up in the catch; the failure is traced and the loop moves on.
                    var licenseFeature = product.LicenseFeatures[0];
                    Type t = Type.GetType(licenseFeature.Assembly);
                    object licenseActivator = Activator.CreateInstance(t);

                    t.InvokeMember("CheckLicense", System.Reflection.BindingFlags.InvokeMethod, null, licenseActivator, null); 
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
            // A missing or empty property yields an empty list, so callers can add to the result
            // directly.
            var priradorProducts = SPFarmUtility.GetSPFarmProperty("TORBEREL_LICENSED_PRODUCTS");
            if (!String.IsNullOrEmpty(priradorProducts))
            {
                return GetProductsFromXml(priradorProducts);
            }
            return new PriradorProducts();
        }

        private PriradorProducts GetProductsFromXml(string productsXml)
        {
            XmlSerializer ser = new XmlSerializer(typeof(PriradorProducts));

            StringReader reader = new StringReader(productsXml);

            return (PriradorProducts)ser.Deserialize(reader);
        }

        private string ConvertProductsToXml(PriradorProducts products)
        {
            XmlSerializer ser = new XmlSerializer(typeof(PriradorProducts));
            StringWriter writer = new StringWriter();
            ser.Serialize(writer, products);
            return writer.ToString();
        }

        internal void RemoveProducts(string productsXml)
        {
            if (String.IsNullOrEmpty(productsXml))
            {
                throw new ArgumentNullException("productsXml");
            }
            PriradorProducts farmProducts = GetProductsFromFarm();
            PriradorProducts removingProducts = GetProductsFromXml(productsXml);

            // Stored products whose SolutionName matches any product in the removal XML are
            // dropped. The survivors are copied into a new list that is written back even when
            // nothing matched.
            var filteredProducts = farmProducts.Where(fp => !removingProducts.Any(rp => rp.SolutionName.Equals(fp.SolutionName)));

            farmProducts = new PriradorProducts();
            farmProducts.AddRange(filteredProducts);

            SetFarmProducts(farmProducts);
        }

        internal Product GetProduct(string solutionName)
        {
            // Returns the first stored product with this solution name, or null.
            return GetProductsFromFarm().FirstOrDefault(p => p.SolutionName.Equals(solutionName));
        }
    }
}
