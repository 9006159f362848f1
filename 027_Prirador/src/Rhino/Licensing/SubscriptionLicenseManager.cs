/*
 * Obtains, stores and checks a subscription license for one SharePoint server. A manager is built
 * from a serial number and a server, and it derives a machine code from the server.
 * RefreshSubscription asks the activation service for a base64 license for that pair and stores it
 * as a property of the server. Validate later reads the stored key back and checks it against the
 * embedded public key, the machine code and the serial number, and it tolerates failures for 60
 * days after the expiration date.
 */
using System;
using System.Data.OleDb;
using System.Linq;
using System.Xml;
using System.Security.Cryptography;
using System.Collections.Generic;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Prirador.Licensing.Helpers;
using Prirador.SharePoint;
using System.Xml.Linq;
using System.Text;
using System.Runtime.InteropServices;

namespace Rhino.Licensing
{
    class SubscriptionLicenseManager
    {
        private string serialNumber;
        private string machineCode;
        private SPServer server;
        /// <summary>
        /// SubscriptionLicenseManager constructor
        /// </summary>
        /// <param name="serialNumber">Serial number of subscription plan</param>
        /// <param name="serverId">Unique identifier of SharePoint server</param>
        public SubscriptionLicenseManager(string serialNumber, string serverId)
        {
            if (string.IsNullOrEmpty(serialNumber))
            {
                throw new ArgumentNullException("Serial Number");
            }
            if (string.IsNullOrEmpty(serverId))
            {
                throw new ArgumentNullException("Machine code");
            }

            this.serialNumber = serialNumber;
            // The server ID must be the GUID of a server in the local farm; FindServer throws
            // otherwise.
            this.server = FindServer(serverId);
            // The machine code is read from ServerLicenseInfo for the resolved server. It is sent
            // to the activation service and compared with the license's mc attribute.
            this.machineCode = new ZaltaVex.Licensing.v3.ServerLicenseInfo(this.server).dai;
        }
        public SubscriptionLicenseManager(string serialNumber, SPServer server)
        {
            if (string.IsNullOrEmpty(serialNumber))
            {
                throw new ArgumentNullException("Serial Number");
            }
            if (server == null)
            {
                throw new ArgumentNullException("SPServer");
            }
            this.serialNumber = serialNumber;
            this.server = server;
            this.machineCode = new ZaltaVex.Licensing.v3.ServerLicenseInfo(this.server).dai;
        }
        internal void RefreshSubscription()
        {
            this.RefreshSubscription(false);
        }
        internal void RefreshSubscription(bool force)
        {
            // The key is saved as the service returns it. force decides whether it is validated
            // before saving, and without force a key that decodes but fails validation is still
            // stored.
            var subscriptionLicense = this.RequestSubscriptionKey();
            this.SaveValidatedSubscriptionKey(subscriptionLicense, force);
        }
        internal void SaveSubscriptionKey(string subscriptionLicense)
        {
            // Saves without signature or attribute checks, though the key must still decode as
            // base64.
            SaveValidatedSubscriptionKey(subscriptionLicense, false);
        }
        /// <summary>
        /// Updates subcription license  
        /// </summary>
        /// <param name="subscriptionLicense">Subscription license provided by customer</param>
        /// <param name="validate">Indicates whatever validate license or not</param>
        internal void SaveValidatedSubscriptionKey(string subscriptionLicense, bool validate)
        {
            if (string.IsNullOrEmpty(subscriptionLicense))
            {
                throw new ArgumentNullException("Subscription License");
            }
            // These two values are treated as failure replies rather than license data and raise
            // LicenseNotFoundException.
            if (subscriptionLicense == "NOT FOUND" || subscriptionLicense == "EXPIRED")
            {
                throw new LicenseNotFoundException("Your subscription is not found or expired.");
            }
            // Decoding runs even when validate is false, so text that is not valid base64 throws
            // FormatException and is never stored.
            string subscriptionLicenseXml = this.DecodeBase64(subscriptionLicense);
            if (validate)
            {
                // Validation here has no grace period, so an expired key is rejected before it can
                // replace the stored one.
                this.Validate(subscriptionLicenseXml, false);
            }
            // The base64 text is stored, not the decoded XML.
            PersistedStorage.CreateOrUpdateProperty(this.server, "PriradorSubscriptionKey", subscriptionLicense);
        }
        internal void Validate()
        {
            // Throws LicenseNotFoundException when no key is stored for this server.
            string license = this.DecodeBase64(this.GetStoredSubscriptionKey());
            this.Validate(license, true);
        }
        /// <summary>
        /// Remove the license from subscription storage 
        /// </summary>
        internal static void RemoveSubscriptionByServerId(string serverId)
        {
            var server = FindServer(serverId);
            RemoveSubscription(server);
        }
        /// <summary>
        /// Remove the license from subscription storage 
        /// </summary>
        internal static void RemoveSubscription(SPServer server)
        {
            if (server == null)
            {
                throw new ArgumentNullException("SPServer");
            }
            PersistedStorage.RemoveProperty(server, "PriradorSubscriptionKey");
        }
        private void Validate(string license, bool withDelay)
        {
            // The validator checks the license XML against the embedded RSA public key, this
            // manager's machine code and its serial number.
            SubscriptionLicenseValidator license2 = new SubscriptionLicenseValidator("<RSAKeyValue><Modulus>pehnjE0xsRDwVQCXUOe8nFbfZrzwgfNcAtWKy4GcdHSdO+CLOjC11T1VVuspDCCOLJiNasTIano+5+6v7JaBvZEdV0MMlepmln0kJQDqb7BXHRXOGRjNTDuVXji+VqOu5c/yBOGesDRk40LUmRjPQ03dpBIgnqFp/94uBFRex1E=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>", license, this.machineCode, this.serialNumber);
            try
            {
                license2.AssertValidLicense();
            }
            catch
            {
                // With the grace period, any validation failure is swallowed while the current
                // time is less than 60 days past ExpirationDate. For example, 30 days after expiry
                // passes and 61 days rethrows. Without it, every failure is rethrown.
                if (withDelay)
                {
                    if (DateTime.Now - license2.ExpirationDate > TimeSpan.FromDays(60))
                    {
                        throw;
                    }
                }
                else
                {
                    throw;
                }
            }
        }
        private bool HasValidSignature(string subscriptionLicenseXml)
        {
            if (string.IsNullOrEmpty(subscriptionLicenseXml))
            {
                throw new ArgumentNullException("Subscription license xml");
            }

            // The XML is parsed, which throws XmlException on malformed text, and the validator's
            // bym result on that document is returned as the signature check.
            var license = new SubscriptionLicenseValidator("<RSAKeyValue><Modulus>pehnjE0xsRDwVQCXUOe8nFbfZrzwgfNcAtWKy4GcdHSdO+CLOjC11T1VVuspDCCOLJiNasTIano+5+6v7JaBvZEdV0MMlepmln0kJQDqb7BXHRXOGRjNTDuVXji+VqOu5c/yBOGesDRk40LUmRjPQ03dpBIgnqFp/94uBFRex1E=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>", subscriptionLicenseXml, this.machineCode, this.serialNumber);

            var document = new XmlDocument();
            document.LoadXml(subscriptionLicenseXml);
            return license.bym(document);
        }
        private string DecodeBase64(string subscriptionLicene)
        {
            var bytes = Convert.FromBase64String(subscriptionLicene);
            return Encoding.UTF8.GetString(bytes);
        }
        private string RequestSubscriptionKey()
        {
            var activationUrl = "http://activation.licensing.example/CheckSubscription.asmx";
            var serviceMethodName = "GetSubscription";
            var requestParameters = new Dictionary<string, string>
            {
                {"sn", this.serialNumber},
                {"mn", this.machineCode}
            };
            var responseResult = ActivationClient.PostFormData(activationUrl, serviceMethodName, requestParameters);
            // The response must be XML whose first node is an element, and that element's text
            // content is returned as the subscription key.
            var xElement = (XDocument.Parse(responseResult).FirstNode as XElement);

            return xElement.Value;
        }
        private string GetStoredSubscriptionKey()
        {
            string subscriptionLicense = PersistedStorage.GetStringFromProperty(this.server, "PriradorSubscriptionKey");
            if (string.IsNullOrEmpty(subscriptionLicense))
            {
                throw new LicenseNotFoundException();
            }
            return subscriptionLicense;
        }
        private static SPServer FindServer(string serverId)
        {
            if (string.IsNullOrEmpty(serverId))
            {
                throw new ArgumentNullException("Server ID");
            }

            SPServer server = null;
            SPServerCollection currentFarmServers = SPFarm.Local.Servers;
            // serverId must parse as a GUID, and a malformed value throws FormatException. An ID
            // with no matching farm server throws a plain Exception after the scan.
            var serverGuid = new Guid(serverId);

            foreach (SPServer current in currentFarmServers)
            {
                if (current.Id.Equals(serverGuid))
                {
                    server = current;
                    break;
                }
            }

            if (server == null)
            {
                throw new Exception("Server not found");
            }
            return server;
        }
        /// <summary>
        /// Get subscription plan expiration date. If subscription plan isn't found then return [DateTime.MinValue] value
        /// </summary>
        internal DateTime GetExpirationDate()
        {
            // MinValue is returned only when the signature check fails or the values cannot be
            // loaded. With no stored key, GetStoredSubscriptionKey throws LicenseNotFoundException
            // instead.
            var result = DateTime.MinValue;
            var subscriptionLicense = GetStoredSubscriptionKey();
            var subscriptionLicenseXml = this.DecodeBase64(subscriptionLicense);

            if (this.HasValidSignature(subscriptionLicenseXml))
            {
                var licenseValidator = new SubscriptionLicenseValidator("<RSAKeyValue><Modulus>pehnjE0xsRDwVQCXUOe8nFbfZrzwgfNcAtWKy4GcdHSdO+CLOjC11T1VVuspDCCOLJiNasTIano+5+6v7JaBvZEdV0MMlepmln0kJQDqb7BXHRXOGRjNTDuVXji+VqOu5c/yBOGesDRk40LUmRjPQ03dpBIgnqFp/94uBFRex1E=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>", subscriptionLicenseXml, machineCode, serialNumber);
                if (licenseValidator.TryLoadingLicenseValuesFromValidatedXml())
                {
                    result = licenseValidator.ExpirationDate;
                }
            }
            return result;
        }
    }
}
