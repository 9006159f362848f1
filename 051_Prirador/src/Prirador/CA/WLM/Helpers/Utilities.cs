/*
 * Builds a cached table of subscription expiration dates for every product license stored on the
 * farm's servers. The cache update walks the registered products and every server. For each
 * license found in a server's property bag, it extracts the serial number, reads that server's
 * machine code and asks the activation service for the expiration date. Only entries for which the
 * service returns a parsable date are kept, and one fixed-name product is checked on every server
 * separately. The collected entries then replace the whole contents of the subscription list in
 * one pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Web;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Prirador.Licensing.Helpers;
using Prirador.Licensing.Registration;
using ZaltaVex.Licensing.v3;
using Rhino.Licensing;
using System.Xml;
using System.Xml.Linq;
using Prirador.CA.WLM.Model;
using ProductLicenseInfo = Prirador.CA.WLM.Model.ʤ;
using ProductCloudTypeEnum = Prirador.CA.WLM.Model.ʧ;

namespace Prirador.CA.WLM.Helpers
{
    class Utilities
    {
        /// <summary>
        /// The endpoint comes from the application setting when present, otherwise from a local
        /// default, and it is read once when the class is first used.
        /// </summary>
        private static readonly string SERVICE_URL = System.Configuration.ConfigurationManager.AppSettings["Prirador.LicenseServer"] ?? "http://127.0.0.1:8090/CheckSubscription.asmx";
        private const string GET_EXPIRATION_DATE_METHOD = "GetExpirationDate";

        #region Subscription logic

        /// <summary>
        /// Posts the serial number and machine code as form fields and reads the date from the text
        /// of the answer's root element. The argument checks run before any request is sent. An
        /// empty answer, or text that is not a parsable date, returns DateTime.MinValue, which
        /// callers treat as having no date.
        /// </summary>
        internal static DateTime GetSubscriptionExpirationDateFromActivationServer(string serialNumber, string machineCode)
        {
            Checker.TestArgumentStringNullOrEmpty(serialNumber, "Serial Number");
            Checker.TestArgumentStringNullOrEmpty(machineCode, "Machine Code");

            var parameters = new Dictionary<string, string>
            {
                { "sn", serialNumber },
                { "mn", machineCode },
            };

            var serviceAnswer = ActivationClient.PostForm(SERVICE_URL, GET_EXPIRATION_DATE_METHOD, parameters);

            DateTime expirationDate = DateTime.MinValue;
            if (!string.IsNullOrEmpty(serviceAnswer))
            {
                var expirationDateDocument = XDocument.Parse(serviceAnswer);
                string expirationTicksString = (expirationDateDocument.FirstNode as XElement).Value;
                try
                {
                    expirationDate = DateTime.Parse(expirationTicksString);
                }
                catch { }                    
            }            

            return expirationDate;
        }

        /// <summary>
        /// Rebuilds the cache from scratch, so an entry that no longer yields a date disappears.
        /// The nested loops call the service once per qualifying product per server. For example, 3
        /// qualifying products and 4 servers give 12 lookups, plus 4 more for the fixed-name
        /// product.
        /// </summary>
        internal static void UpdatePriradorProductInstallDateCache()
        {
            List<ProductLicenseInfo> extendedProducts = new List<ProductLicenseInfo>();

            ProductRegistration products = new ProductRegistration();
            var priradorProducts = products.GetProductsFromFarm();
            var spFarm = SPFarm.Local;
            var spServers = spFarm.Servers;
            foreach (Product product in priradorProducts)
            {                
                ExtendedProduct exProduct = new ExtendedProduct(product);
                // Only products with BCheckInPRC set are looked up. The GenerateProductName result
                // is passed on as the property-bag key that holds that product's license on each
                // server.
                if(exProduct.BCheckInPRC)
                {
                    string productSerialNumber = exProduct.GenerateProductName();
                    if(!string.IsNullOrEmpty(productSerialNumber))
                    {
                        foreach (SPServer spServer in spServers)
                        {
                            var extendedProduct = CreateNewExtendedProductFromSerialNumberAndServer(product.Name, productSerialNumber, spServer);
                            if(extendedProduct != null)
                            {
                                extendedProducts.Add(extendedProduct);
                            }
                        }                        
                    }                    
                }
            }

            // The fixed-name product is looked up on every server whether or not it appears in the
            // registered product list.
            foreach (SPServer spServer in spServers)
            {
                var extendedProduct = CreatePriradorOneCloudExtendedProductFromServer(spServer);
                if(extendedProduct != null)
                {
                    extendedProducts.Add(extendedProduct);
                }
            }                       

            using (var dbHelper = new SubscriptionListProvisioning(true))
            {
                // Clearing happens only after every service call has finished, so an exception
                // while collecting leaves the old items in place.
                dbHelper.ClearItems();
                foreach (var extendedProduct in extendedProducts)
                {
                    dbHelper.AddItem(extendedProduct);
                }
            }
        }

        /// <summary>
        /// Uses a fixed product name and a fixed property-bag key instead of a registered product.
        /// </summary>
        internal static ProductLicenseInfo CreatePriradorOneCloudExtendedProductFromServer(SPServer spServer)
        {
            return CreateNewExtendedProductFromSerialNumberAndServer("Prirador ONE", "TorbeRelEnterpriseLicense", spServer);
        }

        /// <summary>
        /// Returns null when no farm server has the given id; the id check runs before the farm is
        /// searched.
        /// </summary>
        internal static ProductLicenseInfo GetPriradorOneCloudExtendedProductFromServerById(Guid serverId)
        {
            ProductLicenseInfo ep = null;
            Checker.TestGuidNullOrEmpty(serverId, "SPServer ID");
            var spFarm = SPFarm.Local;
            var spServers = spFarm.Servers;
            foreach (SPServer spServer in spServers)
            {
                if (spServer.Id == serverId)
                {
                    ep = CreatePriradorOneCloudExtendedProductFromServer(spServer);
                    break;
                }
            }
            return ep;
        }

        /// <summary>
        /// Returns null unless four things hold: the server's property bag has a non-empty license
        /// under the given key, that license yields a serial number, DeployHelper supplies the
        /// server's machine code, and the service returns a date for that serial and machine.
        /// </summary>
        internal static ProductLicenseInfo CreateNewExtendedProductFromSerialNumberAndServer(string productName, string productLicenseSettingName, SPServer spServer)
        {
            ProductLicenseInfo extendedProduct = null;
            if (spServer.Properties.ContainsKey(productLicenseSettingName))
            {
                string licenseString = spServer.Properties[productLicenseSettingName] != null ? spServer.Properties[productLicenseSettingName].ToString() : string.Empty;
                if (!string.IsNullOrEmpty(licenseString))
                {
                    var serialNumber = GetSerialNumberFromLicenseString(licenseString);
                    if (!string.IsNullOrEmpty(serialNumber))
                    {
                        var deployHelper = new DeployHelper(spServer);
                        string serverMachineCode = deployHelper.MachineCode;

                        var extendProductFromLicense = CreateNewExtendedProductFromSerialNumberAndServerAndServerMachineCode(productName, spServer.Name, serverMachineCode, serialNumber);

                        if (extendProductFromLicense != null)
                        {
                            extendedProduct = extendProductFromLicense;
                        }
                    }
                }
            }

            return extendedProduct;
        }

        /// <summary>
        /// Copies the name, server and serial into ɐ, ɑ and ɒ and stores the service date in ɓ. The
        /// object is returned only when the date differs from MinValue, otherwise null. ɔ is set
        /// afterwards on the same object, so a returned entry still carries it; the value depends
        /// on whether productName equals the fixed product name.
        /// </summary>
        private static ProductLicenseInfo CreateNewExtendedProductFromSerialNumberAndServerAndServerMachineCode(string productName, string serverName, string serverMachineCode, string serialNumber)
        {
            Checker.TestArgumentStringNullOrEmpty(productName, "Product Name");
            Checker.TestArgumentStringNullOrEmpty(serverName, "Server Name");
            Checker.TestArgumentStringNullOrEmpty(serverMachineCode, "Machine Code");
            Checker.TestArgumentStringNullOrEmpty(serialNumber, "Serial Number");

            ProductLicenseInfo product = null;

            ProductLicenseInfo tmpProduct = new ProductLicenseInfo();
            tmpProduct.ɐ = productName;
            tmpProduct.ɑ = serverName;
            tmpProduct.ɒ = serialNumber;
            DateTime productInstallDate = GetSubscriptionExpirationDateFromActivationServer(tmpProduct.ɒ, serverMachineCode);
            if(productInstallDate != DateTime.MinValue)
            {
                tmpProduct.ɓ = productInstallDate;
                product = tmpProduct;
            }

            if (productName == "Prirador ONE")
            {
                tmpProduct.ɔ = ProductCloudTypeEnum.PriradorOne;
            }
            else
            {
                tmpProduct.ɔ = ProductCloudTypeEnum.Regular;
            }   
                     
            return product;
        }

        private static string GetSerialNumberFromLicenseString(string licenseString)
        {
            Checker.TestArgumentStringNullOrEmpty(licenseString, "License String");

            var qDoc = System.Xml.Linq.XDocument.Parse(licenseString);

            // Parses the license as XML and returns the text of the first Value element whose
            // markup contains the text serialnumber.
            return qDoc.Descendants("Value").Where(v => v.ToString().Contains("serialnumber")).FirstOrDefault().Value;
        }

        #endregion                
    }
}
