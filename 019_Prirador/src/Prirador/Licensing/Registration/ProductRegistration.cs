using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web;
using System.Xml.Serialization;
using Prirador.Licensing.Helpers;

namespace Prirador.Licensing.Registration
{
    /// <summary>
    /// Class to be used for product registration
    /// </summary>
    public class ProductRegistration
    {
        /// <summary>
        /// Only new products would be registered and return them
        /// </summary>
        /// <param name="productsXml"></param>
        public void AddProducts(string productsXml)
        {
            if (string.IsNullOrEmpty(productsXml))
            {
                throw new ArgumentNullException("productsXml");
            }

            PriradorProducts farmProducts = GetProductsFromFarm();
            PriradorProducts products = GetProductsFromXml(productsXml);

            // ToList fixes the set before farmProducts grows. A lazy query would check
            // farmProducts again after AddRange and find nothing new. Names are compared
            // case-sensitively, and duplicates within productsXml itself are not filtered.
            IEnumerable<Product> newProducts = products.Where(a => !farmProducts.Any(fp => fp.SolutionName.Equals(a.SolutionName))).ToList();

            // The farm property is written only when something is new, and trial licensing runs
            // after that save.
            if (newProducts.Any())
            {
                farmProducts.AddRange(newProducts);
                this.SetFarmProducts(farmProducts);

                RegisterTrialLicenses(newProducts);
            }
        }

        /// <summary>
        /// Call the license check for the new products
        /// </summary>
        /// <param name="newProducts"></param>
        private void RegisterTrialLicenses(IEnumerable<Product> newProducts)
        {
            foreach (Product product in newProducts)
            {
                try
                {
                    LicenseFeature feature = product.LicenseFeatures[0];
                    var pluginType = Type.GetType(feature.Assembly);
                    var plugin = Activator.CreateInstance(pluginType);
                    pluginType.InvokeMember("CheckLicense", BindingFlags.InvokeMethod, null, plugin, new object[0]);    
                }
                catch (Exception ex)
                {
                    PriradorTraceProvider.WriteLicensingTrace("VLM: RegisterTrialLicenses failed " + ex.Message);    
                }
                
            }
        }

        /// <summary>
        /// Stores the products in the SP Farm props
        /// </summary>
        /// <param name="products"></param>
        private void SetFarmProducts(PriradorProducts products)
        {
            if (products != null)
            {
                // The whole collection is stored as XML under one farm property, replacing the
                // previous value. Add, remove and read all use this same key.
                SPFarmUtility.AddSPFarmProperty("TORBEREL_LICENSED_PRODUCTS", ConvertProductsToXml(products));
            }
        }

        /// <summary>
        /// Reads the current products from the SP Farm props
        /// </summary>
        /// <returns></returns>
        public PriradorProducts GetProductsFromFarm()
        {
            // Get existing registred products
            string productsXml = SPFarmUtility.GetSPFarmProperty("TORBEREL_LICENSED_PRODUCTS");

            // A missing or empty property gives an empty collection.
            if (!string.IsNullOrEmpty(productsXml))
                return this.GetProductsFromXml(productsXml);

            return new PriradorProducts();
        }

        /// <summary>
        /// Convert the products xml to product collections
        /// </summary>
        /// <param name="productsXml"></param>
        /// <returns></returns>
        private PriradorProducts GetProductsFromXml(string productsXml)
        {
            XmlSerializer xSerializer = new XmlSerializer(typeof(PriradorProducts));
            StringReader sReader = new StringReader(productsXml);
            // XmlSerializer throws InvalidOperationException for malformed XML.
            PriradorProducts products = (PriradorProducts)xSerializer.Deserialize(sReader);
            return products;
        }

        /// <summary>
        /// Convert products collection to the products xml string
        /// </summary>
        /// <param name="products"></param>
        /// <returns></returns>
        private string ConvertProductsToXml(PriradorProducts products)
        {
            XmlSerializer xSerializer = new XmlSerializer(typeof(PriradorProducts));
            StringWriter sWriter = new StringWriter();
            xSerializer.Serialize(sWriter, products);
            return sWriter.ToString();
        }

        /// <summary>
        /// remove products from the list
        /// </summary>
        /// <param name="productsXml"></param>
        public void RemoveProducts(string productsXml)
        {
            if (string.IsNullOrEmpty(productsXml))
            {
                throw new ArgumentNullException("productsXml");
            }

            PriradorProducts farmProducts = GetProductsFromFarm();
            PriradorProducts removingProducts = GetProductsFromXml(productsXml);

            // The query still reads the old collection. farmProducts points to a fresh one before
            // AddRange, so the source is not changed while it is enumerated. Unknown names are
            // ignored, and the property is rewritten even when nothing matched.
            IEnumerable<Product> reducedProducts = farmProducts.Where(fp => !removingProducts.Any(rp => rp.SolutionName.Equals(fp.SolutionName)));

            farmProducts = new PriradorProducts();
            farmProducts.AddRange(reducedProducts);

            this.SetFarmProducts(farmProducts);
        }

        public Product GetProduct(string solutionName)
        {
            // Returns null when no product matches, and reads the farm property on every call.
            return GetProductsFromFarm().FirstOrDefault(p => p.SolutionName.Equals(solutionName));
        }

    }
}
