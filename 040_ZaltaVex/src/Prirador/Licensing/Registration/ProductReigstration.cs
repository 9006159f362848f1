/*
 * Keeps the farm's catalog of licensed products as XML in one farm property. The XML-serializable
 * types below mirror the catalog's document shape. AddProducts deserializes the incoming XML and
 * keeps only entries whose SolutionName is not already stored. It saves the merged list, then
 * triggers a license check for each new product through reflection. RemoveProducts writes back the
 * stored list minus the matching solutions, and GetProduct looks one up by solution name.
 */
namespace Prirador.Licensing.Registration
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using System.Xml.Serialization;
    using System.IO;
    using Helpers;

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

    public class LicenseFeatures : List<LicenseFeature>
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

    /// <summary>
    /// Handles products registration in the farm.
    /// </summary>
    internal class ProductRegistration
    {
        internal void AddProducts(string productsXml)
        {
            if (string.IsNullOrEmpty(productsXml))
            {
                throw new ArgumentNullException("productsXml");
            }

            PriradorProducts farmProducts = this.GetProductsFromFarm();
            // Matching is by SolutionName with case-sensitive Equals. Duplicates inside the
            // incoming XML itself are not filtered.
            var newProducts = this.GetProductsFromXml(productsXml).Where(a => !farmProducts.Any(fp => fp.SolutionName.Equals(a.SolutionName))).ToList();

            if (newProducts.Any())
            {
                farmProducts.AddRange(newProducts);
                // The catalog is saved before trial licenses are triggered, so a failed license
                // check does not undo the registration.
                this.SetFarmProducts(farmProducts);
                this.RegisterTrialLicenses(newProducts);
            }
        }

        private void RegisterTrialLicenses(IEnumerable<Product> newProducts)
        {
            foreach (var product in newProducts)
            {
                try
                {
                    // Uses only the first LicenseFeature's Assembly value as an assembly-qualified
                    // type name. An unknown name makes Type.GetType return null and CreateInstance
                    // throw. That error is caught and traced, and the remaining products are still
                    // processed.
                    Type licenseType = Type.GetType(product.LicenseFeatures[0].Assembly);
                    var licenseTypeInstance = Activator.CreateInstance(licenseType);
                    licenseType.InvokeMember("CheckLicense", BindingFlags.InvokeMethod, null, licenseTypeInstance, null);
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
                // A null list is never written, so the stored value is left as it was.
                SPFarmUtility.AddSPFarmProperty("VIRTOSOFTWARE_LICENSED_PRODUCTS", this.ConvertProductsToXml(products));
            }
        }

        public PriradorProducts GetProductsFromFarm()
        {
            var productsXml = SPFarmUtility.GetSPFarmProperty("VIRTOSOFTWARE_LICENSED_PRODUCTS");
            // A missing or empty property yields an empty catalog rather than null.
            if (!string.IsNullOrEmpty(productsXml))
            {
                return this.GetProductsFromXml(productsXml);
            }
            return new PriradorProducts();
        }

        private PriradorProducts GetProductsFromXml(string productsXml)
        {
            XmlSerializer x = new XmlSerializer(typeof(PriradorProducts));
            StringReader p = new StringReader(productsXml);
            return (PriradorProducts)x.Deserialize(p);
        }

        private string ConvertProductsToXml(PriradorProducts products)
        {
            XmlSerializer x = new XmlSerializer(typeof(PriradorProducts));
            StringWriter p = new StringWriter();
            x.Serialize(p, products);
            return p.ToString();
        }

        internal void RemoveProducts(string productsXml)
        {
            if (string.IsNullOrEmpty(productsXml))
            {
                throw new ArgumentNullException("productsXml");
            }
            PriradorProducts vp = this.GetProductsFromFarm();
            PriradorProducts removingProducts = this.GetProductsFromXml(productsXml);
            // Keeps the stored products whose SolutionName matches none of those being removed.
            // Names in the removal XML that are not stored have no effect.
            var a = (from fp in vp
                     where !(from rp in removingProducts
                             where rp.SolutionName.Equals(fp.SolutionName)
                             select rp).Any()
                     select fp);
            vp = new PriradorProducts();
            vp.AddRange(a);
            this.SetFarmProducts(vp);
        }

        internal Product GetProduct(string solutionName)
        {
            // Returns null when no stored product has that solution name.
            return this.GetProductsFromFarm().FirstOrDefault(p => p.SolutionName.Equals(solutionName));
        }
    }
}
