/*
 * Manages one server's subscription license. It fetches a Base64-encoded license from a web
 * service, stores it as a persisted property on an SPServer, and later validates the stored copy.
 * Both constructors resolve the server and derive a machine code from a Fingerprint of it. The
 * service receives that code with the serial number, and the license attributes must match both.
 * Save can validate strictly, while Validate() on the stored license allows 60 days of grace after
 * expiry.
 */
using System;
using System.Collections.Generic;
using System.Text;
using ZaltaVex.Licensing.v3;
using Microsoft.SharePoint.Administration;
using System.Xml.Linq;
using System.Xml;

namespace Rhino.Licensing
{
    using Prirador.Licensing.Helpers;

    internal class SubscriptionManager
    {
        /// <summary>
        /// An RSA public key in XML form, handed to every SubscriptionLicenseValidator built here
        /// for its base checks.
        /// </summary>
        private const string PublicKey = "<RSAKeyValue><Modulus>" +
                                         "pehnjE0xsRDwVQCXUOe8nFbfZrzwgfNcAtWKy4GcdHSdO+CLOjC11T1VVuspDCCOLJiNasTIano+" +
                                         "5+6v7JaBvZEdV0MMlepmln0kJQDqb7BXHRXOGRjNTDuVXji+VqOu5c/yBOGesDRk40LUmRjPQ03dpB" +
                                         "IgnqFp/94uBFRex1E=" + 
                                         "</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        private readonly string serialNumber;
        private readonly SPServer spServer;
        private readonly string machineCode;

        public SubscriptionManager(string serialNumer, string machineTrustedId)
        {
            if (string.IsNullOrEmpty(serialNumer))
            {
                throw new ArgumentNullException("Serial Number");
            }

            if (string.IsNullOrEmpty(machineTrustedId))
            {
                throw new ArgumentNullException("Machine code");
            }

            serialNumber = serialNumer;
            // machineTrustedId must be the string form of an SPServer Id in the local farm; a
            // malformed GUID or an unknown server throws.
            spServer = GetCurrentSPServer(machineTrustedId);

            var fingerPrint = new Fingerprint(spServer);
            // The machine code comes only from the resolved server, not from machineTrustedId
            // itself.
            machineCode = fingerPrint.Value;
        }

        public SubscriptionManager(string serialNumber, SPServer spServer)
        {
            if (string.IsNullOrEmpty(serialNumber))
            {
                throw new ArgumentNullException("Serial Number");
            }

            if (spServer == null)
            {
                throw new ArgumentNullException("SPServer");
            }

            this.serialNumber = serialNumber;
            this.spServer = spServer;

            var fingerPrint = new Fingerprint(spServer);
            machineCode = fingerPrint.Value;
        }

        /// <summary>
        /// Get subscription license for current SPServer and store it locally.
        /// If subscription is not found or expired throw an Exception.
        /// </summary>
        internal void RefreshSubscription()
        {
            // Refreshing stores whatever the service returns without a validator check. Only the
            // sentinel answers and text that is not Base64 are rejected.
            FetchAndStoreSubscription(false);
        }

        internal void FetchAndStoreSubscription(bool validate)
        {
            string subscriptionLicense = GetNewSubscriptionLicenseFromWS();
            SaveSubscriptionKey(subscriptionLicense, validate);
        }

        internal void StoreSubscriptionKey(string subscriptionLicense)
        {
            SaveSubscriptionKey(subscriptionLicense, false);
        }

        internal void SaveSubscriptionKey(string subscriptionLicense, bool validate)
        {
            if (string.IsNullOrEmpty(subscriptionLicense))
            {
                throw new ArgumentNullException("Subscription License");
            }
            // The service sends these exact strings instead of a license, and they are rejected
            // before any decoding.
            if (subscriptionLicense == "NOT FOUND" || subscriptionLicense == "EXPIRED")
                throw new LicenseNotFoundException("Your subscription is not found or expired.");

            // Decoding doubles as a format check: text that is not valid Base64 throws
            // FormatException here, before anything is stored.
            string subscriptionLicenseXml = GetXmlFromEncodedLicense(subscriptionLicense);

            if (validate)
                Validate(subscriptionLicenseXml, false);

            // The original Base64 string is stored, not the decoded XML, so every later read
            // decodes it again.
            PersistedStorage.CreateOrUpdateProperty(spServer, "PriradorSubscriptionKey", subscriptionLicense);
        }

        internal void Validate()
        {
            string storedLicense = GetStoredSubscriptionLicense();
            string subscriptionLicenseXml = GetXmlFromEncodedLicense(storedLicense);

            Validate(subscriptionLicenseXml, true);
        }

        /// <summary>
        /// It removes the subscription license, which is stored in SPPersistedObject, for the given SPServer.
        /// </summary>
        internal static void RemoveSubscriptionByServerId(string serverID)
        {
            var server = GetCurrentSPServer(serverID);

            RemoveSubscriptionFromServer(server);
        }

        internal static void RemoveSubscriptionFromServer(SPServer spServer)
        {
            if (spServer == null)
            {
                throw new ArgumentNullException("SPServer");
            }

            PersistedStorage.RemoveProperty(spServer, "PriradorSubscriptionKey");
        }

        private void Validate(string license, bool withDelay)
        {
            var serverLicenser = new SubscriptionLicenseValidator(PublicKey, license, machineCode, serialNumber);
            
            try
            {
                serverLicenser.AssertValidLicense();
            }
            catch
            {
                // Any failure of the assertion is swallowed while the current time is at most 60
                // days past ExpirationDate. A license that expired 30 days ago passes, and one
                // that expired 61 days ago rethrows. Without the delay flag, every failure is
                // rethrown.
                if (withDelay)
                {
                    if (DateTime.Now - serverLicenser.ExpirationDate > TimeSpan.FromDays(60))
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

        private bool IsSubscriptionValid(string subscriptionLicense)
        {
            if (string.IsNullOrEmpty(subscriptionLicense))
            {
                throw new ArgumentNullException("Subscription license xml");
            }

            var serverLicenser = new SubscriptionLicenseValidator(PublicKey, subscriptionLicense, machineCode, serialNumber);

            var doc = new XmlDocument();
            doc.LoadXml(subscriptionLicense);
            // The validator is used only for VerifyXmlLicense on the parsed document; malformed
            // XML throws from LoadXml first.
            return serverLicenser.VerifyXmlLicense(doc);
        }

        private string GetXmlFromEncodedLicense(string encoded)
        {
            byte[] xmlBytes = Convert.FromBase64String(encoded);

            // The license arrives as Base64 of UTF-8 XML, so this reverses both steps.
            return System.Text.Encoding.UTF8.GetString(xmlBytes);
        }

        private string GetNewSubscriptionLicenseFromWS()
        {
            var responseXml = ActivationWebClient.PostToWebService("http://subscriptions.example/CheckSubscription.asmx",
                                                    "GetSubscription",
                                                    new Dictionary<string, string> { { "sn", serialNumber }, { "mn", machineCode } });

            // The text of the response's first top-level element is the Base64 license, returned
            // without further checks.
            var xelement = XDocument.Parse(responseXml).FirstNode as XElement;
            return xelement.Value;
        }

        private string GetStoredSubscriptionLicense()
        {
            string value = PersistedStorage.GetStringFromProperty(spServer, "PriradorSubscriptionKey");

            if (string.IsNullOrEmpty(value))
            {
                throw new LicenseNotFoundException();
            }

            return value;
        }

        private static SPServer GetCurrentSPServer(string serverGUID)
        {
            if (string.IsNullOrEmpty(serverGUID))
            {
                throw new ArgumentNullException("Server ID");
            }

            SPServer server = null;
            SPServerCollection servers = SPFarm.Local.Servers;
            // Parsing throws FormatException for a string that is not a GUID. The farm's servers
            // are then searched one by one for a matching Id.
            Guid currentGUID = new Guid(serverGUID);
            foreach (SPServer s in servers)
            {
                if (s.Id.Equals(currentGUID))
                {
                    server = s;
                    break;
                }
            }

            //server not found
            if (server == null)
            {
                throw new Exception("Server not found");
            }
            
            return server;
        }

        internal DateTime GetExpirationDate()
        {
            // DateTime.MinValue is returned when the stored license fails VerifyXmlLicense or its
            // values cannot be loaded.
            DateTime removeDate = DateTime.MinValue;

            // A missing stored key throws LicenseNotFoundException rather than yielding MinValue.
            var xmlString = GetStoredSubscriptionLicense();
            var subscriptionLicenseXml = GetXmlFromEncodedLicense(xmlString);

            if (IsSubscriptionValid(subscriptionLicenseXml))
            {
                var verifier = new SubscriptionLicenseValidator(PublicKey, subscriptionLicenseXml, machineCode, serialNumber);
                if (verifier.TryLoadingLicenseValuesFromValidatedXml())
                    removeDate = verifier.ExpirationDate;
            }
            return removeDate;
        }
    }
}
