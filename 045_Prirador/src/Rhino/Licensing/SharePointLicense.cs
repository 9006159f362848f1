/*
 * Manages a subscription license tied to one server of the local SharePoint farm. A license is
 * fetched from an activation web service for the serial number and the server's machine code, then
 * stored base64-encoded as a persisted property of that server. Later it is read back, decoded to
 * XML and checked by MachineLicenseValidator against the embedded public key. Validating the
 * stored license allows a 60-day grace period after expiry, while checking a newly fetched one is
 * strict.
 */
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Text;
using System.Xml;
using ZaltaVex.Licensing.Artwork;
using System.Xml.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using Microsoft.SharePoint.Administration;
using Prirador.Licensing.Helpers;

namespace Rhino.Licensing
{
    class SharePointLicense
    {
        /// <summary>
        /// RSA public key in XML form. It is passed as the modulus argument to every validator so
        /// that license signatures can be checked.
        /// </summary>
        private const string PublicKey = "<RSAKeyValue><Modulus>pehnjE0xsRDwVQCXUOe8nFbfZrzwgfNcAtWKy4GcdHSdO+CLOjC11T1VVuspDCCOLJiNasTIano+5+6v7JaBvZEdV0MMlepmln0kJQDqb7BXHRXOGRjNTDuVXji+VqOu5c/yBOGesDRk40LUmRjPQ03dpBIgnqFp/94uBFRex1E=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        private string _SerialNumber;
        private string _MachineCode;
        private SPServer _Server;

        /// <summary>
        /// Resolves the server from its GUID string and computes its machine code. An empty serial
        /// number or server ID throws ArgumentNullException.
        /// </summary>
        public SharePointLicense(string sn, string serverIdString)
        {
            if (string.IsNullOrEmpty(sn))
                throw new ArgumentNullException("Serial Number");
            if (string.IsNullOrEmpty(serverIdString))
                throw new ArgumentNullException("Machine code");

            _SerialNumber = sn;
            _Server = ValidateServerId(serverIdString);
            _MachineCode = new MachineLicenseInfo(_Server).MachineCode;
        }

        public SharePointLicense(string sn, SPServer ServerId)
        {
            if (string.IsNullOrEmpty(sn))
                throw new ArgumentNullException("Serial Number");
            if (ServerId == null)
                throw new ArgumentNullException("SPServer");

            _SerialNumber = sn;
            _Server = ServerId;
            _MachineCode = new MachineLicenseInfo(_Server).MachineCode;
        }

        internal void Refresh()
        {
            RefreshFromService(false);
        }

        /// <summary>
        /// The flag becomes StoreSubscriptionKey's checkIt argument, so true means the fetched
        /// license is strictly validated before it is stored.
        /// </summary>
        internal void RefreshFromService(bool withDelay)
        {
            string license = GetLicenseFromWS();
            StoreSubscriptionKey(license, withDelay);
        }

        internal void SetSubscriptionKey(string license)
        {
            StoreSubscriptionKey(license, false);
        }

        /// <summary>
        /// Order matters. Empty input and the service's sentinel replies are rejected first. The
        /// text is then base64-decoded, which throws on bad input, and optionally validated without
        /// grace. Only after that is it persisted, still in base64.
        /// </summary>
        internal void StoreSubscriptionKey(string license, bool checkIt)
        {
            if (string.IsNullOrEmpty(license))
                throw new ArgumentNullException("Subscription License");
            
            if (license == "NOT FOUND" || license == "EXPIRED")
                throw new LicenseNotFoundException("Your subscription is not found or expired.");

            string licenseXml = ConvertToXml(license);

            if (checkIt)
                Validate(licenseXml, false);

            PersistedStorage.CreateOrUpdateProperty(_Server, "PriradorSubscriptionKey", license);
        }

        internal void Validate()
        {
            string licenseXml = ConvertToXml(GetLicense());
            // Validates with the grace period, using the license stored for this server.
            Validate(licenseXml, true);
        }

        internal static void RemoveSubscriptionByServerId(string serverIdString)
        {
            SPServer spServer = ValidateServerId(serverIdString);
            RemoveSubscription(spServer);
        }

        internal static void RemoveSubscription(SPServer spServer)
        {
            if (spServer == null)
                throw new ArgumentNullException("SPServer");

            PersistedStorage.RemoveProperty(spServer, "PriradorSubscriptionKey");
        }

        /// <summary>
        /// With withDelay, any failed assertion, not only expiry, is swallowed while the expiration
        /// date is at most 60 days in the past. For example, 30 days after expiry passes and 61
        /// days throws. Without withDelay, every failure is rethrown.
        /// </summary>
        private void Validate(string license, bool withDelay)
        {
            MachineLicenseValidator vaidator = new MachineLicenseValidator(PublicKey, license, _MachineCode, _SerialNumber);
            try
            {
                vaidator.AssertValidLicense();
            }
            catch
            {
                if (withDelay)
                {
                    if(DateTime.Now - vaidator.ExpirationDate > TimeSpan.FromDays(60)) // grace period
                        throw;
                }
                else
                    throw;
            }
        }

        /// <summary>
        /// Checks only the XML signature, not machine, serial or dates. Malformed XML makes LoadXml
        /// throw.
        /// </summary>
        private bool ValidateSubscriptionLicense(string subscriptionLicense)
        {
            if (string.IsNullOrEmpty(subscriptionLicense))
                throw new ArgumentNullException("Subscription license xml");

            MachineLicenseValidator validator = new MachineLicenseValidator(PublicKey, subscriptionLicense, _MachineCode, _SerialNumber);
    
            XmlDocument signatureDocument = new XmlDocument();
            signatureDocument.LoadXml(subscriptionLicense);

            return validator.validateSignature(signatureDocument);
        }

        private string ConvertToXml(string f)
        {
            byte[] bytes = Convert.FromBase64String(f);
            return Encoding.UTF8.GetString(bytes);
        }
        
        /// <summary>
        /// Posts the serial number and machine code and returns the text of the response's first
        /// node. StoreSubscriptionKey treats that text as a base64 license or as a NOT FOUND or
        /// EXPIRED reply.
        /// </summary>
        private string GetLicenseFromWS()
        {
            string URL = "http://activation.licensing-service.example/CheckSubscription.asmx";
            string methName = "GetSubscription";

            string XML;
            Dictionary<string, string> Params = new Dictionary<string, string>();
            Params.Add("sn", _SerialNumber);
            Params.Add("mn", _MachineCode);

            XML = Request.PostRequest(URL, methName, Params);

            return (XDocument.Parse(XML).FirstNode as XElement).Value;
        }

        private string GetLicense()
        {
            // An absent or empty property means no license is stored for this server.
            string key = PersistedStorage.GetStringFromProperty(_Server, "PriradorSubscriptionKey");

            if (string.IsNullOrEmpty(key))
                throw new LicenseNotFoundException();

            return key;
        }

        /// <summary>
        /// Parses the GUID, which throws FormatException on bad text. It then scans the farm's
        /// servers for a matching ID and throws when none matches.
        /// </summary>
        private static SPServer ValidateServerId(string serverIdString)
        {
            if (string.IsNullOrEmpty(serverIdString))
                throw new ArgumentNullException("Server ID");

            SPServer spServer = null;
            SPServerCollection SPServers = SPFarm.Local.Servers;


            Guid serverId = new Guid(serverIdString);

            foreach (SPServer server in SPServers)
            {
                if (server.Id.Equals(serverId))
                {
                    spServer = server;
                    break;
                }
            }

            if (spServer == null)
                throw new Exception("Server not found");

            return spServer;
        }

        /// <summary>
        /// Returns DateTime.MinValue when the signature does not verify or the license values
        /// cannot be loaded. Expiry, machine and serial are not checked, so an expired license
        /// still reports its date.
        /// </summary>
        internal DateTime GetExpirationDate()
        {
            DateTime expirationDate = DateTime.MinValue;
            string license = GetLicense();
            string licenseXml = ConvertToXml(license);

            if (ValidateSubscriptionLicense(licenseXml))
            {
                MachineLicenseValidator validator = new MachineLicenseValidator(PublicKey, licenseXml, _MachineCode, _SerialNumber);
                if (validator.TryLoadingLicenseValuesFromValidatedXml())
                    expirationDate = validator.ExpirationDate;
            }

            return expirationDate;
        }
    }
}
