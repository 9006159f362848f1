/*
 * Fetches, stores and checks a signed subscription license for one server in the SharePoint farm.
 * Each instance binds a serial number to an SPServer and to the machine name that LicenseServer
 * reports for it. RefreshSubscription sends those two values to the activation service and gets
 * back a Base64 license, which StoreSubscription saves as a property on the server. Validate later
 * reads the property back, decodes it and checks the signature, machine and serial with
 * XmlLicenseValidator, allowing a grace period after expiry. GetExpirationDate and the static
 * removal helpers work on the same stored property.
 */
using System;
using System.Text;
using System.Xml;
using System.Collections.Generic;
using System.Xml.Linq;
using Microsoft.SharePoint.Administration;
using System.Security.Cryptography;
using ZaltaVex.Licensing.v3;
using Prirador.Licensing.Helpers;

namespace Rhino.Licensing
{
    class SubscriptionManager
    {
        /// <summary>
        /// Public key the license signature is verified against; a license signed with a different
        /// key fails AssertValidLicense.
        /// </summary>
        private const string SubscriptionPublicKey = "<RSAKeyValue><Modulus>pehnjE0xsRDwVQCXUOe8nFbfZrzwgfNcAtWKy4GcdHSdO+CLOjC11T1VVuspDCCOLJiNasTIano+5+6v7JaBvZEdV0MMlepmln0kJQDqb7BXHRXOGRjNTDuVXji+VqOu5c/yBOGesDRk40LUmRjPQ03dpBIgnqFp/94uBFRex1E=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
        /// <summary>
        /// Name of the server property that holds the Base64 license text; every write, read and
        /// removal goes through this name.
        /// </summary>
        private const string SubscriptionProperty = "PriradorSubscriptionKey";
        /// <summary>
        /// Number of days after ExpirationDate during which Validate() still accepts a license that
        /// fails its check.
        /// </summary>
        private const int SubscriptionDelayDays = 60;

        private string _serialNumber;
        private string _machineName;
        private SPServer _server;

        /// <summary>
        /// For a server identified by its id
        /// </summary>
        /// <param name="serialNumber">Prirador product serial number</param>
        /// <param name="machineCode">Id of the server in the farm</param>
        public SubscriptionManager(string serialNumber, string machineCode)
        {
            // Empty strings are rejected as well as null, and the argument given is a description
            // rather than a parameter name.
            if (String.IsNullOrEmpty(serialNumber))
                throw new ArgumentNullException("Serial Number");
            if (String.IsNullOrEmpty(machineCode))
                throw new ArgumentNullException("Machine code");

            _serialNumber = serialNumber;
            // find server in farm by its id
            _server = GetServerInFarm(machineCode);
            // get or generate machine name
            _machineName = (new LicenseServer(_server)).MachineName;
        }

        /// <summary>
        /// For already created server
        /// </summary>
        /// <param name="serialNumber">Prirador product serial number</param>
        /// <param name="machinecode">Server in the farm</param>
        public SubscriptionManager(string serialNumber, SPServer machinecode)
        {
            if (String.IsNullOrEmpty(serialNumber))
                throw new ArgumentNullException("Serial Number");
            if (machinecode == null)
                throw new ArgumentNullException("SPServer");
            _serialNumber = serialNumber;
            _server = machinecode;
            _machineName = (new LicenseServer(_server)).MachineName;
        }

        internal void FetchSubscription()
        {
            RefreshSubscription(false);
        }
        /// <summary>
        /// With validateOnly set to true, the fetched license is checked before it is saved; with
        /// false, it is saved without a check.
        /// </summary>
        internal void RefreshSubscription(bool validateOnly)
        {
            string license = GetSubscriptionLicenseFromPriradorServer();
            StoreSubscription(license, validateOnly);
        }
        internal void SaveSubscription(string license)
        {
            StoreSubscription(license, false);
        }
        internal void StoreSubscription(string license, bool validateOnly)
        {
            if (String.IsNullOrEmpty(license))
                throw new ArgumentNullException("Subscription License");

            // These two literal replies mean there is no usable subscription. Any other text is
            // treated as Base64, and a malformed value makes Convert throw FormatException before
            // anything is stored.
            if (license == "NOT FOUND" || license == "EXPIRED")
                throw new LicenseNotFoundException("Your subscription is not found or expired.");

            string subscriptionLicense;
            subscriptionLicense = Base64Decode(license);
            if (validateOnly)
                Validate(subscriptionLicense, false);
            // The encoded text is persisted, not the decoded XML, so every reader must decode it
            // again, as Validate and GetExpirationDate do.
            PersistedStorage.CreateOrUpdateProperty(_server, SubscriptionProperty, license);
        }

        internal void Validate()
        {
            // Throws LicenseNotFoundException when nothing is stored, before any signature check
            // runs.
            string license = Base64Decode( GetStoredSubscriptionLicense() );
            Validate(license, true);
        }
        internal static void RemoveSubscriptionForServer(string serverId)
        {
            // serverId must be a GUID string; GetServerInFarm throws FormatException when it
            // cannot be parsed.
            SPServer spServer = GetServerInFarm(serverId);
            RemoveSubscription(spServer);
        }

        /// <summary>
        /// After the property is removed, Validate() and GetExpirationDate throw
        /// LicenseNotFoundException until a new license is stored.
        /// </summary>
        internal static void RemoveSubscription(SPServer server)
        {
            if (server == null)
                throw new ArgumentNullException("SPServer");
            PersistedStorage.RemoveProperty(server, SubscriptionProperty);
        }
        /// <summary>
        /// Validates the license and throws if the license is invalid / mismatch / expired.
        /// </summary>
        private void Validate(string license, bool withDelay)
        {
            // Besides the base class's signature check, the validator compares the license's mc
            // attribute with _machineName and its sn attribute with _serialNumber.
            var subscriptionLic = new XmlLicenseValidator(SubscriptionPublicKey, license, _machineName, _serialNumber);
            try
            {
                subscriptionLic.AssertValidLicense();
            }
            catch
            {
                // With the delay, a failure is swallowed while fewer than 60 days have passed
                // since ExpirationDate. For example, a license that expired 10 days ago passes,
                // and one that expired 61 days ago rethrows.
                if (withDelay)
                {
                    //Check if delay exits then allow for delay days then throw exception.
                    if ((DateTime.Now - subscriptionLic.ExpirationDate) > TimeSpan.FromDays(SubscriptionDelayDays))
                        throw;
                }
                else
                    throw;
            }
        }
        private bool ValidateSubscriptionLicenseXml(string licenseXml)
        {
            if (String.IsNullOrEmpty(licenseXml))
                throw new ArgumentNullException("Subscription license xml");
            var validator = new XmlLicenseValidator(SubscriptionPublicKey, licenseXml,
                                                        _machineName, _serialNumber);
            // Load the license into XML document
            var doc = new XmlDocument();
            // Malformed XML makes LoadXml throw XmlException before ValidateLicense runs.
            doc.LoadXml(licenseXml);
            return validator.ValidateLicense(doc);
        }

        private string Base64Decode(string licenseText)
        {
            // Invalid Base64 throws FormatException; the decoded bytes are read as UTF-8 text.
            byte[] bytes = Convert.FromBase64String(licenseText);
            return Encoding.UTF8.GetString(bytes);
        }

        private string GetSubscriptionLicenseFromPriradorServer()
        {
            string url = "http://activation.vendor.example/CheckSubscription.asmx";
            string method = "GetSubscription";
            string result;
            var postData = new Dictionary<string, string>();
            postData.Add("sn", _serialNumber);
            postData.Add("mn", _machineName);
            result = ActivationClient.PostToService(url, method, postData);
            // The reply is parsed as XML, and the text of its first node, taken as an element, is
            // returned: either the Base64 license or a status word such as NOT FOUND.
            return ((XDocument.Parse(result).FirstNode as XElement).Value);
        }
        private string GetStoredSubscriptionLicense()
        {
            string subscription = PersistedStorage.GetStringFromProperty(_server, SubscriptionProperty);
            if (String.IsNullOrEmpty(subscription))
                throw new LicenseNotFoundException();
            return subscription;
        }

        private static SPServer GetServerInFarm(string serverId)
        {
            if (String.IsNullOrEmpty(serverId))
                throw new ArgumentNullException("Server ID");
            SPServer retSpServer = null;
            // Searches the local farm's servers one by one by Id; an unknown GUID ends in a plain
            // Exception.
            SPServerCollection servers = SPFarm.Local.Servers;
            var serverGuid = new Guid(serverId);
            foreach (SPServer item in servers)
            {
                if (item.Id.Equals(serverGuid))
                {
                    retSpServer = item;
                    break;
                }
            }
            if (retSpServer == null)
                throw new Exception("Server not found");
            return retSpServer;
        }
        internal DateTime GetExpirationDate()
        {
            // MinValue is returned when the signature check or loading the license values fails. A
            // missing stored license throws LicenseNotFoundException instead.
            DateTime expDate = DateTime.MinValue;
            var license = GetStoredSubscriptionLicense();
            var subscriptionlicense = Base64Decode(license);
            if (ValidateSubscriptionLicenseXml(subscriptionlicense))
            {
                // Load the license into XML document
                var subscriptionvalidator = new XmlLicenseValidator(SubscriptionPublicKey,
                                                                       subscriptionlicense,
                                                                       _machineName, _serialNumber);
                if (subscriptionvalidator.TryLoadingLicenseValuesFromValidatedXml())
                    expDate = subscriptionvalidator.ExpirationDate;
            }
            return expDate;
        }
    }

}
