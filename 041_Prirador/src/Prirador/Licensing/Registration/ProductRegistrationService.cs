/*
 * Keeps the farm-wide list of installed products as XML in one farm setting, adding or removing
 * the products described by incoming XML and matching them by SolutionName. RegisterProducts adds
 * only products not already listed, saves the merged list, and then starts each new product's
 * license check by reflection. LoadProducts returns an empty list when the setting is unset or
 * empty. Each change reads the whole list through LoadProducts and writes the whole list back
 * through SetInstalledProducts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Xml.Serialization;
using Microsoft.SharePoint.Administration;
using Prirador.Licensing.Helpers;
namespace Prirador.Licensing.Registration
{
    class ProductRegistrationService
    {
        internal void RegisterProducts(string productsXml)
        {
            if (string.IsNullOrEmpty(productsXml)) throw new ArgumentNullException("productsXml");
            var installedProducts = LoadProducts();
            var productsNeedInstall = GetSerializeObject(productsXml);
            // SolutionName is matched with case-sensitive Equals. If the incoming XML repeats a
            // name that is not yet installed, both copies are added.
            var products = productsNeedInstall.Where(x => !installedProducts.Any(y => y.SolutionName.Equals(x.SolutionName))).ToList();
            if (products.Any())
            {
                installedProducts.AddRange(products);
                SetInstalledProducts(installedProducts);
                // The list is saved before the license checks run, so a product whose check fails
                // stays registered; check failures are only traced.
                RegisterTrialLicense(products);
            }
        }

        private void RegisterTrialLicense(IEnumerable<Product> products)
        {
            foreach (var product in products)
            {
                try
                {
                    // The first license feature's Assembly value is used as a type name. That type
                    // is created with its parameterless constructor and its CheckLicense method is
                    // invoked with no arguments. Any failure, including an empty LicenseFeatures
                    // list or a type that cannot be resolved, is traced and the loop moves on to
                    // the next product.
                    var licFeature = product.LicenseFeatures[0];
                    var type = System.Type.GetType(licFeature.Assembly);
                    var licenseCheckService = System.Activator.CreateInstance(type);
                    type.InvokeMember("CheckLicense", System.Reflection.BindingFlags.InvokeMethod, null, licenseCheckService, new object[] { });
                }
                catch (Exception ex)
                {
                    PriradorTraceProvider.TraceToDeveloper("VLM: RegisterTrialLicenses failed " + ex.Message);
                }
            }
        }

        private void SetInstalledProducts(PriradorProducts products)
        {
            if (products != null)
            {
                SPFarmUtility.SetFarmSetting("TORBEREL_LICENSED_PRODUCTS", Serialize(products));
            }
        }

        public PriradorProducts LoadProducts()
        {
            string propertyValue = SPFarmUtility.GetFarmSetting("TORBEREL_LICENSED_PRODUCTS");
            if (!string.IsNullOrEmpty(propertyValue))
            {
                return GetSerializeObject(propertyValue);
            }

            return new PriradorProducts();
        }

        private PriradorProducts GetSerializeObject(string xmlString)
        {
            var serializer = new XmlSerializer(typeof(PriradorProducts));
            StringReader reader = new StringReader(xmlString);
            return serializer.Deserialize(reader) as PriradorProducts;
        }

        private string Serialize(PriradorProducts money)
        {
            var serializer = new XmlSerializer(typeof(PriradorProducts));
            StringWriter outStream = new StringWriter();
            serializer.Serialize(outStream, money);
            return outStream.ToString(); 
        }

        internal void RemoveProducts(string productsXml)
        {
            if (string.IsNullOrEmpty(productsXml)) throw new ArgumentNullException("productsXml");
            var installedProducts = LoadProducts();
            var productsNeedToRemove = GetSerializeObject(productsXml);
            // Keeps the installed products whose SolutionName does not appear in the incoming XML,
            // and writes the result back even when nothing was removed.
            var products = installedProducts.Where(x => !productsNeedToRemove.Any(y => y.SolutionName.Equals(x.SolutionName)));
            PriradorProducts reservedProducts = new PriradorProducts();
            reservedProducts.AddRange(products);
            SetInstalledProducts(reservedProducts);
        }

        internal Product FindProduct(string productName)
        {
            // Reloads the farm setting on every call and returns null when no SolutionName matches
            // exactly.
            return LoadProducts().FirstOrDefault(x => x.SolutionName.Equals(productName));
        }
    }
}
