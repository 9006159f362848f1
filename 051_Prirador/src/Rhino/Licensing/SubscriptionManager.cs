/*
 * Fetches, stores and checks a per-server subscription license. Each manager is bound to one farm
 * server and that server's machine code. TryGet posts the serial number and machine code to the
 * service, and SetSubscription stores the returned base64 text in the server's property bag under
 * a fixed key. Validate later reads that stored text back, decodes it to XML, and checks it with
 * the embedded public key and against the bound machine code and serial number. The stored text
 * stays encoded and is decoded on every read.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection.Emit;
using System.Text;
using System.Xml;

using ZaltaVex.Licensing.v3;

using Microsoft.SharePoint.Administration;

using System.Xml.Linq;
using Prirador.Licensing.Helpers;

namespace Rhino.Licensing
{
    class SubscriptionManager
    {
        private static readonly string SERVICE_URL = System.Configuration.ConfigurationManager.AppSettings["Prirador.LicenseServer"] ?? "http://127.0.0.1:8090/CheckSubscription.asmx";
        private const string GET_SUBSCRIPTION_METHOD = "GetSubscription";

        /// <summary>
        /// RSA public key in XML form, passed to every validator built here for checking license
        /// signatures.
        /// </summary>
        private const string publicKey = "<RSAKeyValue><Modulus>pehnjE0xsRDwVQCXUOe8nFbfZrzwgfNcAtWKy4GcdHSdO+CLOjC11T1VVuspDCCOLJiNasTIano+5+6v7JaBvZEdV0MMlepmln0kJQDqb7BXHRXOGRjNTDuVXji+VqOu5c/yBOGesDRk40LUmRjPQ03dpBIgnqFp/94uBFRex1E=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        #region Data members

        private string _serialNumber = string.Empty;
        private string _machineCode = string.Empty;
        private SPServer _currentServer;

        #endregion

        #region Public API

        /// <summary>
        /// The machineCode argument is used as a server id: it is parsed as a Guid to find the farm
        /// server, and the actual machine code then comes from DeployHelper for that server. An id
        /// with no matching farm server throws.
        /// </summary>
        public SubscriptionManager(string serialNumber, string machineCode)
        {
            if (string.IsNullOrEmpty(serialNumber)) throw new ArgumentNullException("Serial Number");
            if (string.IsNullOrEmpty(machineCode)) throw new ArgumentNullException("Machine code");

            _serialNumber = serialNumber;
            _currentServer = GetServerByServerId(machineCode);
            _machineCode = new DeployHelper(_currentServer).MachineCode;
        }

        /// <summary>
        /// Binds directly to the given server; the machine code still comes from DeployHelper, not
        /// from the caller.
        /// </summary>
        public SubscriptionManager(string serialNumber, SPServer spServer)
        {
            if (string.IsNullOrEmpty(serialNumber)) throw new ArgumentNullException("Serial Number");
            if (spServer == null) throw new ArgumentNullException("SPServer");

            _serialNumber = serialNumber;
            _currentServer = spServer;
            _machineCode = new DeployHelper(_currentServer).MachineCode;
        }

        internal void TryGet()
        {
            TryGet(false);
        }

        /// <summary>
        /// With instantValidation, the fetched license is validated without the grace period before
        /// it is stored, so a license that fails is never saved.
        /// </summary>
        internal void TryGet(bool instantValidation)
        {
            var subscriptionString = GetLicenseFromService();
            SetSubscription(subscriptionString, instantValidation);
        }

        internal void SetSubscription(string licenseLowCase)
        {
            SetSubscription(licenseLowCase, false);
        }

        /// <summary>
        /// The service replies "NOT FOUND" and "EXPIRED" are checked before decoding. Any other
        /// text must be base64, because it is decoded even when validation is skipped. A non-base64
        /// reply therefore throws FormatException, and nothing is stored.
        /// </summary>
        internal void SetSubscription(string licenseLowCase, bool instantValidation)
        {
            if (string.IsNullOrEmpty(licenseLowCase)) throw new ArgumentNullException("Subscription License");
            if (licenseLowCase == "NOT FOUND" || licenseLowCase == "EXPIRED")
            {
                throw new LicenseNotFoundException("Your subscription is not found or expired.");
            }

            string licenseCapitalCase = ConvertLicesneLowToCapitalCase(licenseLowCase);
            //first try validation
            if (instantValidation)
            {
                Validate(licenseCapitalCase, false);
            }

            //store lowcase license
            Prirador.Licensing.Helpers.PersistedStorage.CreateOrUpdateProperty(_currentServer, "PriradorSubscriptionKey", licenseLowCase);
        }

        /// <summary>
        /// Validates the stored license with the 60-day grace. It throws LicenseNotFoundException
        /// when nothing is stored for the server.
        /// </summary>
        internal void Validate()
        {
            var actualLicense = ConvertLicesneLowToCapitalCase(GetLicenseFromCurrentServer());
            Validate(actualLicense, true);
        }

        internal static void RemoveSubscriptionForServer(string serverId)
        {
            RemoveSubscriptionForServer(GetServerByServerId(serverId));
        }

        internal static void RemoveSubscriptionForServer(SPServer targetServer)
        {
            if (targetServer == null) throw new ArgumentNullException("SPServer");
            Prirador.Licensing.Helpers.PersistedStorage.RemoveProperty(targetServer, "PriradorSubscriptionKey");
        }

        #endregion

        #region Private members

        /// <summary>
        /// Any failure from AssertValidLicense is rethrown unless withDelay is set and the license
        /// expired no more than 60 days ago. The grace depends only on ExpirationDate, whatever the
        /// failure was. For example, a license that expired 30 days ago has its error swallowed,
        /// while one that expired 61 days ago rethrows.
        /// </summary>
        private void Validate(string license, bool withDelay)
        {
            var license_ = new ValidatedProductLicense(
                                                        publicKey,
                                                        license,
                                                        _machineCode,
                                                        _serialNumber);
            try
            {
                license_.AssertValidLicense();
            }
            catch                
            {
                if (withDelay)
                {
                    if (DateTime.Now - license_.ExpirationDate > TimeSpan.FromDays(60))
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

        /// <summary>
        /// Loads the decoded text into an XmlDocument and lets the validator try to read license
        /// values from it. Malformed text makes LoadXml throw instead of returning false.
        /// </summary>
        private bool IsValidXmlLicense(string licenseString)
        {
            if (string.IsNullOrEmpty(licenseString)) throw new ArgumentNullException("Subscription license xml");

            var license_ = new ValidatedProductLicense(
                                                        publicKey,
                                                        licenseString,
                                                        _machineCode,
                                                        _serialNumber);

            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(licenseString);
            return license_.TryLoadingLicenseValuesFromValidatedXml(xmlDoc);
        }

        /// <summary>
        /// Base64-decodes the stored text and reads the bytes as UTF-8, giving the license XML.
        /// </summary>
        private string ConvertLicesneLowToCapitalCase(string license)
        {
            var data = Convert.FromBase64String(license);
            return System.Text.Encoding.UTF8.GetString(data);
        }

        private string GetLicenseFromService()
        {
            var requestParameters = new Dictionary<string, string>
            {
                { "sn", _serialNumber },
                { "mn", _machineCode },
            };

            var serviceAnswer = ActivationClient.PostForm(SERVICE_URL, GET_SUBSCRIPTION_METHOD, requestParameters);

            // The license is the text of the answer's root element; an empty or non-XML answer
            // makes XDocument.Parse throw.
            return (XDocument.Parse(serviceAnswer).FirstNode as XElement).Value;
        }

        private string GetLicenseFromCurrentServer()
        {
            string result = Prirador.Licensing.Helpers.PersistedStorage.GetStringFromProperty(_currentServer, "PriradorSubscriptionKey");

            if (string.IsNullOrEmpty(result))
            {
                throw new LicenseNotFoundException();
            }

            return result;
        }

        /// <summary>
        /// Parses the id as a Guid, so a non-Guid string throws FormatException before the farm is
        /// searched. An id with no matching server throws a plain Exception.
        /// </summary>
        private static SPServer GetServerByServerId(string serverId)
        {
            if (string.IsNullOrEmpty(serverId)) throw new ArgumentNullException("Server ID");
            SPServer spSever = null;
            var servers = SPFarm.Local.Servers;

            Guid guidServer = new Guid(serverId);
            foreach (SPServer s in servers)
            {
                if (s.Id.Equals(guidServer))
                {
                    spSever = s;
                    break;
                }
            }

            if (spSever == null)
            {
                throw new Exception("Server not found");
            }

            return spSever;
        }

        /// <summary>
        /// Returns MinValue when the decoded license fails the XML check or its values cannot be
        /// loaded, but throws when nothing is stored. AssertValidLicense is not called here, so the
        /// date is returned without the mc and sn comparison.
        /// </summary>
        internal DateTime GetExpirationDate()
        {            
            DateTime expirationDate = DateTime.MinValue;

            string license = GetLicenseFromCurrentServer();
            string capitalCaseLicense = ConvertLicesneLowToCapitalCase(license);
            if (IsValidXmlLicense(capitalCaseLicense))
            {
                var license_ = new ValidatedProductLicense(
                                                        publicKey,
                                                        capitalCaseLicense,
                                                        _machineCode,
                                                        _serialNumber);

                if (license_.TryLoadingLicenseValuesFromValidatedXml())
                {
                    expirationDate = license_.ExpirationDate;
                } 
            }

            return expirationDate;
        }

        #endregion
    }
}
