/*
 * Manages a farm server's subscription licence. It downloads a base64 licence from the activation
 * service using the serial number and a machine key derived from the server, checks it, and stores
 * the base64 text in a server property. Later calls load that stored key, decode it to XML and
 * validate it against the embedded RSA public key, with a 60-day grace after expiry for routine
 * validation. Strict date checks run only when FetchSubscriptionFromServer is called with
 * checkDate true; RefreshSubscription and StoreSubscriptionKey only check the XML signature.
 */
using System;
using System.Text;
using System.Xml;
using Microsoft.SharePoint.Administration;

namespace Rhino.Licensing
{
	internal class SubscriptionManager
	{
        /// <summary>
        /// RSA public key in XML form, handed to every ProductLicenseValidator built here to verify
        /// licence signatures.
        /// </summary>
        private const string SubscriptionPublicKey = "<RSAKeyValue><Modulus>pehnjE0xsRDwVQCXUOe8nFbfZrzwgfNcAtWKy4GcdHSdO+CLOjC11T1VVuspDCCOLJiNasTIano+5+6v7JaBvZEdV0MMlepmln0kJQDqb7BXHRXOGRjNTDuVXji+VqOu5c/yBOGesDRk40LUmRjPQ03dpBIgnqFp/94uBFRex1E=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        private string _serialNumber;
        private string _machineInfo;
        private SPServer _server = null;

        /// <summary>
        /// serverID must be the farm server's Guid as a string. A malformed value makes new Guid
        /// throw FormatException, and an unknown one throws from GetServerFromID.
        /// </summary>
        public SubscriptionManager(string serialNumber, string serverID)
        {
            if (String.IsNullOrEmpty(serialNumber))
                throw new ArgumentNullException("Serial Number");
            if (String.IsNullOrEmpty(serverID))
                throw new ArgumentNullException("Machine code");
            _serialNumber = serialNumber;
            _server = GetServerFromID(serverID);
            // The machine key is sent to the service as mn and later compared with the licence's
            // mc attribute.
            this._machineInfo = new ZaltaVex.Licensing.v3.ProfileScorer(this._server).ServerKey;

        }

        public SubscriptionManager(string serialNumber, SPServer server)
        {
            if (String.IsNullOrEmpty(serialNumber))
                throw new ArgumentNullException("Serial Number");
            if (server == null)
                throw new ArgumentNullException("SPServer");
            this._serialNumber = serialNumber;
            this._server = server;
            this._machineInfo = new ZaltaVex.Licensing.v3.ProfileScorer(this._server).ServerKey;
        }

        internal void RefreshSubscription()
        {
            this.FetchSubscriptionFromServer(false);
        }

        internal void FetchSubscriptionFromServer(bool checkDate)
        {
            string license = DownloadLicenseKey();
            SaveSubscriptionKey(license, checkDate);
        }

        internal void StoreSubscriptionKey(string subscriptionLicense)
        {
            SaveSubscriptionKey(subscriptionLicense, false);
        }

        /// <summary>
        /// The service's sentinel replies NOT FOUND and EXPIRED are rejected before decoding. The
        /// original base64 string, not the decoded XML, is what gets stored, and only after the
        /// chosen check passes.
        /// </summary>
        internal void SaveSubscriptionKey(string subscriptionLicense, bool checkDate)
        {
            if (String.IsNullOrEmpty(subscriptionLicense))
                throw new ArgumentNullException("Subscription License");
            if (subscriptionLicense == "NOT FOUND" || subscriptionLicense == "EXPIRED")
                throw new LicenseNotFoundException("Your subscription is not found or expired.");
            // Throws FormatException if the text is not valid base64.
            string decodedLicense = Base64Decode(subscriptionLicense);
            if (checkDate)
                this.Validate(decodedLicense, false);
            else if (!CheckLicenseXml(decodedLicense))
                throw new LicenseFileNotFoundException();
            Prirador.Licensing.Helpers.PersistedStorage.CreateOrUpdateProperty(_server, "PriradorSubscriptionKey", subscriptionLicense);
        }

        /// <summary>
        /// Проверяет наличие лицензии в хранилище и ее валидность
        /// </summary>
        internal void Validate()
        {
            // Uses the grace variant, so a licence that fails validation is still accepted within
            // 60 days after its expiration date.
            string decodedLicense = Base64Decode(LoadLicenseKey());
            this.Validate(decodedLicense, true);
        }

        internal static void RemoveSubscriptionByServerId(string serverID)
        {
            SPServer server = GetServerFromID(serverID);
            RemoveSubscriptionKey(server);
        }

        internal static void RemoveSubscriptionKey(SPServer server)
        {
            if (server == null)
                throw new ArgumentNullException("SPServer");
            Prirador.Licensing.Helpers.PersistedStorage.RemoveProperty(server, "PriradorSubscriptionKey");
        }

        #region Private methods
        /// <summary>
        /// With withDelay true, any failure from AssertValidLicense is swallowed unless now is more
        /// than 60 days past ExpirationDate, e.g. 30 days past passes and 61 days past rethrows.
        /// With withDelay false, every failure is rethrown.
        /// </summary>
        private void Validate(string license, bool withDelay)
        {
            ProductLicenseValidator validator = new ProductLicenseValidator(SubscriptionPublicKey,
             license, _machineInfo, _serialNumber);
            try
            {
                // Проверяет соответствие серийного номера и машинного кода
                validator.AssertValidLicense();
            }
            catch
            {
                if (withDelay)
                {
                    if (DateTime.Now - validator.ExpirationDate > TimeSpan.FromDays(60))
                        throw;
                }
                else
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Only verifies the XML signature and does not compare mc, sn or dates. Empty input throws
        /// ArgumentNullException.
        /// </summary>
        private bool CheckLicenseXml(string xmlData)
        {
            if (String.IsNullOrEmpty(xmlData))
                throw new ArgumentNullException("Subscription license xml");
            ProductLicenseValidator validator = new ProductLicenseValidator(SubscriptionPublicKey,
              xmlData, _machineInfo, _serialNumber);
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.LoadXml(xmlData);
            return validator.XmlSignatureIsValid(doc);
        }

        private string Base64Decode(string data)
        {
            var ed = Convert.FromBase64String(data);
            return Encoding.UTF8.GetString(ed);
        }

        /// <summary>
        /// Загружает ключ из сервиса лицензирования
        /// </summary>
        private string DownloadLicenseKey()
        {
            string activationServiceUrl = "http://activation.example/CheckSubscription.asmx";
            string activationServiceMethod = "GetSubscription";
            string responseString;
            System.Collections.Generic.Dictionary<string, string> parameters = new System.Collections.Generic.Dictionary<string, string>();
            parameters.Add("sn", _serialNumber);
            parameters.Add("mn", _machineInfo);
            responseString = ActivationClient.PostToService(activationServiceUrl, activationServiceMethod, parameters);
            // The key is the text of the response's first node read as an element, e.g. a reply
            // <string>abc</string> yields "abc".
            return (System.Xml.Linq.XDocument.Parse(responseString).FirstNode as System.Xml.Linq.XElement).Value;
        }

        private string LoadLicenseKey()
        {
            // An empty or missing stored key counts as no licence and throws
            // LicenseNotFoundException.
            string key = Prirador.Licensing.Helpers.PersistedStorage.GetStringFromProperty(_server, "PriradorSubscriptionKey");
            if (String.IsNullOrEmpty(key))
                throw new LicenseNotFoundException();
            return key;
        }

        /// <summary>
        /// Scans the local farm's servers for a matching Id; no match throws a plain Exception.
        /// </summary>
        private static SPServer GetServerFromID(string serverId)
        {
            if (String.IsNullOrEmpty(serverId))
                throw new ArgumentNullException("Server ID");
            SPServer computerName = null;
            SPServerCollection allServers = SPFarm.Local.Servers;
            Guid serverGuid = new Guid(serverId);
            foreach (SPServer server in allServers)
            {
                if (server.Id.Equals(serverGuid))
                {
                    computerName = server;
                    break;
                }

            }
            if (computerName == null)
                throw new System.Exception("Server not found");
            return computerName;
        }


        #endregion
        /// <summary>
        /// Returns DateTime.MinValue when the stored licence's signature fails or its values cannot
        /// be loaded; a missing stored key throws instead.
        /// </summary>
        internal DateTime GetSubscriptionExpiration()
        {
            DateTime result = DateTime.MinValue;
            string licenseXmlString = LoadLicenseKey();
            string licenseString = Base64Decode(licenseXmlString);
            if (CheckLicenseXml(licenseString))
            {
                ProductLicenseValidator licenseValidator =
                    new ProductLicenseValidator(SubscriptionPublicKey,
                        licenseString, _machineInfo, _serialNumber);
                if (licenseValidator.TryLoadingLicenseValuesFromValidatedXml())
                {
                    result = licenseValidator.ExpirationDate;
                }
            }
            return result;
        }

    }
}
