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

namespace Prirador.CA.WLM.Helpers
{
    class Utilities
    {
        private const string SERVICE_URL = "http://activation.vendor.example/CheckSubscription.asmx";
        private const string GET_EXPIRATION_DATE_METHOD = "GetExpirationDate";

        #region Subscription logic

        internal static DateTime GetSubscriptionExpirationDateFromActivationServer(string serialNumber, string machineCode)
        {
            Validator.ValidateArgumentNullOrEmpty(serialNumber, "Serial Number");
            Validator.ValidateArgumentNullOrEmpty(machineCode, "Machine Code");

            var parameters = new Dictionary<string, string>
            {
                { "sn", serialNumber },
                { "mn", machineCode },
            };

            var serviceAnswer = NET.SendRequest(SERVICE_URL, GET_EXPIRATION_DATE_METHOD, parameters);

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

        internal static void UpdatePriradorProductInstallDateCache()
        {
            List<ProductLicenseInfo> extendedProducts = new List<ProductLicenseInfo>();

            ProductStorage products = new ProductStorage();
            var priradorProducts = products.ReadFromObfuscatedBinaryStorage();
            var spFarm = SPFarm.Local;
            var spServers = spFarm.Servers;
            foreach (Product product in priradorProducts)
            {                
                ExtendedProduct exProduct = new ExtendedProduct(product);
                if(exProduct.HasSubscription)
                {
                    string productSerialNumber = exProduct.GetExistingSerialNumber();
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

            foreach (SPServer spServer in spServers)
            {
                var extendedProduct = CreatePriradorOneCloudExtendedProductFromServer(spServer);
                if(extendedProduct != null)
                {
                    extendedProducts.Add(extendedProduct);
                }
            }                       

            using (var dbHelper = new DbHelper(true))
            {
                dbHelper.DropAllLicenseInstallDates();
                foreach (var extendedProduct in extendedProducts)
                {
                    dbHelper.AddProductLicenseInstallDate(extendedProduct);
                }
            }
        }

        internal static ProductLicenseInfo CreatePriradorOneCloudExtendedProductFromServer(SPServer spServer)
        {
            return CreateNewExtendedProductFromSerialNumberAndServer("Prirador ONE", "TorbeRelEnterpriseLicense", spServer);
        }

        internal static ProductLicenseInfo GetPriradorOneCloudExtendedProductFromServerById(Guid serverId)
        {
            ProductLicenseInfo ep = null;
            Validator.ValidateArgumentNullOrEmpty(serverId, "SPServer ID");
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

        private static ProductLicenseInfo CreateNewExtendedProductFromSerialNumberAndServerAndServerMachineCode(string productName, string serverName, string serverMachineCode, string serialNumber)
        {
            Validator.ValidateArgumentNullOrEmpty(productName, "Product Name");
            Validator.ValidateArgumentNullOrEmpty(serverName, "Server Name");
            Validator.ValidateArgumentNullOrEmpty(serverMachineCode, "Machine Code");
            Validator.ValidateArgumentNullOrEmpty(serialNumber, "Serial Number");

            ProductLicenseInfo product = null;

            ProductLicenseInfo tmpProduct = new ProductLicenseInfo();
            tmpProduct.ProductName = productName;
            tmpProduct.ServerName = serverName;
            tmpProduct.SerialNumber = serialNumber;
            DateTime productInstallDate = GetSubscriptionExpirationDateFromActivationServer(tmpProduct.SerialNumber, serverMachineCode);
            if(productInstallDate != DateTime.MinValue)
            {
                tmpProduct.InstallDate = productInstallDate;
                product = tmpProduct;
            }

            if (productName == "Prirador ONE")
            {
                tmpProduct.ProductCloudType = ProductCloudTypeEnum.Cloud;
            }
            else
            {
                tmpProduct.ProductCloudType = ProductCloudTypeEnum.Legacy;
            }   
                     
            return product;
        }

        private static string GetSerialNumberFromLicenseString(string licenseString)
        {
            Validator.ValidateArgumentNullOrEmpty(licenseString, "License String");

            var qDoc = System.Xml.Linq.XDocument.Parse(licenseString);

            return qDoc.Descendants("Value").Where(v => v.ToString().Contains("serialnumber")).FirstOrDefault().Value;
        }

        #endregion                
    }
}
