/*
 * Manages a signed subscription license stored per SharePoint server. The key is fetched by
 * posting the serial number and machine code to an activation web service, checked against an
 * embedded RSA public key and against that same serial number and machine code, and saved as a
 * base64 property on the SPServer. Later checks read the stored key back and tolerate a failed
 * check for up to 60 days past the expiration date, while a newly saved key must pass strictly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.Web;
using System.Net;
using Microsoft.SharePoint.Administration;
using Prirador.Licensing.Helpers;
using ZaltaVex.Licensing.v3;

namespace Rhino.Licensing
{
    /// <summary>
    /// Checks a license string against a public key through the base class, then requires its mc
    /// and sn attributes to equal the machine code and serial number given to the constructor.
    /// </summary>
    internal class SignedLicenseValidator : AbstractLicenseValidator
    {
        private string license;
        protected override string License
        {
            get
            {
                return license;
            }
            set
            {
                license = value;
            }
        }

        string MachineCode { get; set; }
        string SerialNumber { get; set; }

        public SignedLicenseValidator(string publicKey, string license, string machineCode, string serialnumber)
            : base(publicKey)
        {
            License = license;
            MachineCode = machineCode;
            SerialNumber = serialnumber;
        }

        /// <summary>
        /// The base check runs first and throws on its own failures; only after it passes are mc
        /// and sn compared. A mismatch in either one throws LicenseFileNotFoundException.
        /// </summary>
        public override void AssertValidLicense()
        {
            base.AssertValidLicense();

            if (!LicenseAttributes["mc"].Equals(MachineCode))
            {
                throw new LicenseFileNotFoundException();
            }
            if (!LicenseAttributes["sn"].Equals(SerialNumber))
            {
                throw new LicenseFileNotFoundException();
            }
        }

    }

    /// <summary>
    /// Binds a serial number to one SPServer and to the machine code taken from ServerLicenseInfo
    /// for that server. Every instance method reads or writes the value stored under
    /// PriradorSubscriptionKey on that server.
    /// </summary>
    internal class SubscriptionManager
    {
        string serialNumber;
        string machineCode;

        SPServer updateEntry;

        /// <summary>
        /// serverID must be a Guid string. An empty value throws here, and an id that matches no
        /// server in the farm throws from GetSPServerById.
        /// </summary>
        public SubscriptionManager(string serialNumber, string serverID)
        {
            if (string.IsNullOrEmpty(serialNumber))
                throw new ArgumentNullException("Serial Number");

            if (string.IsNullOrEmpty(serverID))
                throw new ArgumentNullException("Machine code");

            this.serialNumber = serialNumber;
            this.updateEntry = GetSPServerById(serverID);
            this.machineCode = new ServerLicenseInfo(this.updateEntry).MachineCode;
        }

        public SubscriptionManager(string serialNumber, SPServer updateEntry)
        {
            if (string.IsNullOrEmpty(serialNumber))
                throw new ArgumentNullException("Serial Number");

            if (updateEntry == null)
                throw new ArgumentNullException("SPServer");

            this.serialNumber = serialNumber;
            this.updateEntry = updateEntry;
            this.machineCode = new ServerLicenseInfo(this.updateEntry).MachineCode;
        }

        #region Static Part

        /// <summary>
        /// Removal only deletes the stored property; no validation or network call is made.
        /// </summary>
        internal static void RemoveSubscriptionForServer(string serverId)
        {
            SPServer updateEntry = GetSPServerById(serverId);

            RemoveSubscription(updateEntry);
        }

        internal static void RemoveSubscription(SPServer updateEntry)
        {
            if (updateEntry == null)
                throw new ArgumentNullException("SPServer");

            PersistedStorage.RemoveProperty(updateEntry, "PriradorSubscriptionKey");
        }

        #endregion

        internal void RefreshSubscription()
        {
            FetchAndStoreSubscription(false);
        }

        /// <summary>
        /// Fetches a key from the service and stores it only if it passes the strict check in
        /// SaveSubscriptionKey. If either step throws, the previously stored key is left unchanged.
        /// </summary>
        internal void FetchAndStoreSubscription(bool withDelay)
        {
            string newSubscriptionKey = GetSubscriptionKey();

            SaveSubscriptionKey(newSubscriptionKey, withDelay);
        }


        /// <summary>
        /// Creates or Renews new subscription
        /// </summary>
        /// <param name="newSubscriptionKey">Base-64 encoded string</param>
        internal void SaveSubscription(string newSubscriptionKey)
        {
            SaveSubscriptionKey(newSubscriptionKey, false);
        }

        internal void SaveSubscriptionKey(string newSubscriptionKey, bool withDelay)
        {
            if (string.IsNullOrEmpty(newSubscriptionKey))
                throw new ArgumentNullException("Subscription License");

            // These two literal values are treated as no usable key and raise
            // LicenseNotFoundException before any base64 decoding is attempted.
            if (newSubscriptionKey == "NOT FOUND" || newSubscriptionKey == "EXPIRED")
            {
                throw new Rhino.Licensing.LicenseNotFoundException("Your subscription is not found or expired.");
            }
            else
            {
                string license = Base64ToString(newSubscriptionKey);

                // The decoded XML is validated strictly, so an expired or mismatched key throws
                // and nothing is written. What gets stored is the original base64 text, not the
                // decoded XML.
                this.Validate(license, false);

                PersistedStorage.CreateOrUpdateProperty(updateEntry, "PriradorSubscriptionKey", newSubscriptionKey);
            }
        }

        /// <summary>
        /// Checks the stored key with the grace period applied. If no key is stored, the read
        /// throws LicenseNotFoundException.
        /// </summary>
        internal void Validate()
        {
            string subscriptionKey = GetSubscriptionKeyFromCurrentSubscription();
            string license = Base64ToString(subscriptionKey);
            Validate(license, true);
        }

        /// <summary>
        /// With withDelay false, every failure is rethrown. With withDelay true, a failure is
        /// swallowed while the time since ExpirationDate is at most 60 days. For example, a license
        /// that expired 30 days ago passes, and one 61 days past rethrows the original exception.
        /// </summary>
        void Validate(string license, bool withDelay)
        {
            string pubKey = "<RSAKeyValue><Modulus>pehnjE0xsRDwVQCXUOe8nFbfZrzwgfNcAtWKy4GcdHSdO+CLOjC11T1VVuspDCCOLJiNasTIano+5+6v7JaBvZEdV0MMlepmln0kJQDqb7BXHRXOGRjNTDuVXji+VqOu5c/yBOGesDRk40LUmRjPQ03dpBIgnqFp/94uBFRex1E=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
            SignedLicenseValidator vlw = new SignedLicenseValidator(pubKey, license, this.machineCode, this.serialNumber);
            try
            {
                vlw.AssertValidLicense();
            }
            catch
            {
                if (withDelay)
                {
                    if ((DateTime.Now - vlw.ExpirationDate) > TimeSpan.FromDays(60))
                        throw;
                }
                else
                    throw;
            }
        }

        /// <summary>
        /// Verifies only the XML signature through VerifyNode; the mc and sn comparison in
        /// AssertValidLicense is not done here.
        /// </summary>
        bool ValidateSubscriptionKey(string subscriptionXml)
        {
            if (string.IsNullOrEmpty(subscriptionXml))
                throw new ArgumentNullException("Subscription license xml");

            string pubKey = "<RSAKeyValue><Modulus>pehnjE0xsRDwVQCXUOe8nFbfZrzwgfNcAtWKy4GcdHSdO+CLOjC11T1VVuspDCCOLJiNasTIano+5+6v7JaBvZEdV0MMlepmln0kJQDqb7BXHRXOGRjNTDuVXji+VqOu5c/yBOGesDRk40LUmRjPQ03dpBIgnqFp/94uBFRex1E=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
            SignedLicenseValidator vlw = new SignedLicenseValidator(pubKey, subscriptionXml, this.machineCode, this.serialNumber);

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(subscriptionXml);

            return vlw.VerifyNode(doc);
        }

        /// <summary>
        /// Expects base64 of UTF-8 text; input that is not valid base64 throws FormatException.
        /// </summary>
        string Base64ToString(string code64)
        {
            Byte[] code64Array = Convert.FromBase64String(code64);
            return System.Text.Encoding.UTF8.GetString(code64Array);
        }

        /// <summary>
        /// Getting Prirador Subscription Key from Prirador Server
        /// </summary>
        /// <returns>Base64 encoded subscription key</returns>
        string GetSubscriptionKey()
        {
            const string serviceUrl = "http://activation.example/CheckSubscription.asmx";

            const string method = "GetSubscription";

            // The reply is parsed as XML and the text of its first node is returned, so a reply
            // that is not XML throws from XDocument.Parse.
            string response;

            // Set up the parameters to be POSTed
            Dictionary<string, string> postParams = new Dictionary<string, string>();
            postParams.Add("sn", serialNumber);
            postParams.Add("mn", machineCode);

            // Do the POST to the web server
            response = ActivationService.PostToService(serviceUrl, method, postParams);

            // Get the value of the response node
            XDocument xmlResponse = XDocument.Parse(response);

            // Return the value of the response node
            return (xmlResponse.FirstNode as XElement).Value;
        }

        /// <summary>
        /// Getting stored prirador Subscription Key
        /// </summary>
        /// <returns>Base64 encoded subscription key</returns>
        string GetSubscriptionKeyFromCurrentSubscription()
        {
            // A null or empty value means no subscription and raises LicenseNotFoundException.
            string key = PersistedStorage.GetStringFromProperty(updateEntry, "PriradorSubscriptionKey");

            if (string.IsNullOrEmpty(key))
                throw new Rhino.Licensing.LicenseNotFoundException();

            return key;
        }

        static SPServer GetSPServerById(string serverId)
        {
            if (string.IsNullOrEmpty(serverId))
                throw new ArgumentNullException("Server ID");

            SPServer updateEntry = null;

            SPServerCollection lstServers = SPFarm.Local.Servers;

            // The id must parse as a Guid, or the constructor throws FormatException. The farm's
            // servers are scanned in order, and if none matches a plain Exception is thrown.
            Guid upgradeServerID = new Guid(serverId);

            foreach (SPServer server in lstServers)
            {
                if (server.Id.Equals(upgradeServerID))
                {
                    updateEntry = server;
                    break;
                }
            }

            if (updateEntry == null)
                throw new Exception("Server not found");

            return updateEntry;
        }

        /// <summary>
        /// Returns DateTime.MinValue when the stored key's signature fails VerifyNode or its values
        /// cannot be loaded; a missing stored key still throws. The date is read through
        /// TryLoadingLicenseValuesFromValidatedXml, and AssertValidLicense is not called on this
        /// path.
        /// </summary>
        internal DateTime GetExpirationDate()
        {
            DateTime dtLicenseDate = DateTime.MinValue;

            // Get needed values
            string subscriptionKey = GetSubscriptionKeyFromCurrentSubscription();
            string license = Base64ToString(subscriptionKey);

            // Validate
            if (this.ValidateSubscriptionKey(license))
            {
                string pubKey = "<RSAKeyValue><Modulus>pehnjE0xsRDwVQCXUOe8nFbfZrzwgfNcAtWKy4GcdHSdO+CLOjC11T1VVuspDCCOLJiNasTIano+5+6v7JaBvZEdV0MMlepmln0kJQDqb7BXHRXOGRjNTDuVXji+VqOu5c/yBOGesDRk40LUmRjPQ03dpBIgnqFp/94uBFRex1E=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

                SignedLicenseValidator vlw = new SignedLicenseValidator(pubKey, license, this.machineCode, this.serialNumber);

                if (vlw.TryLoadingLicenseValuesFromValidatedXml())
                    dtLicenseDate = vlw.ExpirationDate;
            }

            return dtLicenseDate;
        }
    }

    /// <summary>
    /// Sends form-encoded POST requests and a reachability probe over HTTP.
    /// </summary>
    internal class ActivationService
    {
        /// <summary>
        /// Any failure is rethrown as a plain Exception that carries only the message, so the
        /// original type and stack are lost. This includes the 30-second timeout and error status
        /// codes, which GetResponse raises as WebException.
        /// </summary>
        internal static string PostToService(string serviceUrl, string method, Dictionary<string, string> postParams)
        {
            try
            {
                // Build parameters and turn into a byte array and build our POST request
                Byte[] postBytes = GetBytes(postParams);

                // Setting up the request and web response
                string actionUrl = serviceUrl + "/" + method;
                HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(actionUrl);

                webRequest.Method = "POST";
                webRequest.KeepAlive = false;
                webRequest.ContentType = "application/x-www-form-urlencoded";
                // ContentLength must equal the number of bytes written to the request stream
                // below, or the request fails.
                webRequest.ContentLength = postBytes.Length;
                webRequest.Timeout = 30000;

                HttpWebResponse webResponse = null;
                string response = string.Empty;

                // Setup the request
                System.IO.Stream requestStream = webRequest.GetRequestStream();

                // Send the POST through the wire
                requestStream.Write(postBytes, 0, postBytes.Length);

                // Get the response from the POST
                webResponse = (HttpWebResponse)webRequest.GetResponse();

                // Read the response
                using (System.IO.StreamReader streamReader = new System.IO.StreamReader(webResponse.GetResponseStream()))
                {
                    response = streamReader.ReadToEnd();
                }

                return response;
            }
            catch (Exception exc)
            {
                throw new Exception(exc.Message);
            }
        }

        /// <summary>
        /// Joins the pairs as key=value separated by &amp;. For example, sn=A1 and mn=B2 give
        /// "sn=A1&amp;mn=B2" once the trailing &amp; is trimmed. An empty dictionary makes that
        /// trim remove at index -1, which throws.
        /// </summary>
        static byte[] GetBytes(Dictionary<string, string> postParams)
        {
            StringBuilder postBuffer = new StringBuilder();

            foreach (string key in postParams.Keys)
            {
                postBuffer.Append(key);
                postBuffer.Append('=');
                postBuffer.Append(postParams[key]);
                postBuffer.Append('&');
            }

            // Remove the last ampersand
            postBuffer.Remove(postBuffer.Length - 1, 1);

            // We now have something like a=b&c=d&...
            UTF8Encoding encoding = new UTF8Encoding();
            return encoding.GetBytes(postBuffer.ToString());
        }

        /// <summary>
        /// Returns true only when a GET to the service root answers 200. Any exception, including
        /// other status codes raised by GetResponse, yields false.
        /// </summary>
        internal static bool CanReachActivationServer()
        {
            bool isConnected = false;
            try
            {
                const string serviceUrl = "http://activation.example";

                HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(serviceUrl);

                HttpWebResponse webResponse = (HttpWebResponse)webRequest.GetResponse();
                if (webResponse.StatusCode == HttpStatusCode.OK)
                    isConnected = true;
            }
            catch
            {
            }

            return isConnected;
        }
    }
}
