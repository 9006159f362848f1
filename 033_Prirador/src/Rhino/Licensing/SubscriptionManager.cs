/*
 * Manages a server's subscription license: it fetches a signed license from the activation
 * service, stores it as a persisted property of a SharePoint server and validates the stored copy.
 * The license travels and is stored as base64 text and is decoded to XML only for checks. Those
 * checks go through SubscriptionLicenseValidator with the embedded public key, the serial number
 * and the server's machine code. Validate tolerates failures until 60 days after the license
 * expiration date, while a forced check on storing tolerates none. ActivationClient posts
 * form-encoded parameters to the service and returns the raw response body.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using System.Text;
using System.Net;
using Prirador.Licensing.Helpers;
using Microsoft.SharePoint.Administration;
using ZaltaVex.Licensing.v3;

namespace Rhino.Licensing
{
    internal class SubscriptionManager
    {
        /// <summary>
        /// RSA public key in XML form, passed to every validator created here to check the license
        /// signature.
        /// </summary>
        private const string PublicKey = "<RSAKeyValue><Modulus>pehnjE0xsRDwVQCXUOe8nFbfZrzwgfNcAtWKy4GcdHSdO+CLOjC11T1VVuspDCCOLJiNasTIano+5+6v7JaBvZEdV0MMlepmln0kJQDqb7BXHRXOGRjNTDuVXji+VqOu5c/yBOGesDRk40LUmRjPQ03dpBIgnqFp/94uBFRex1E=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        private string _serialNumber;
        private string _machineCode;
        private SPServer _server;

        /// <summary>
        /// The machineCode argument is taken as a server ID: it must parse as the GUID of a server
        /// in the local farm, and the machine code actually used comes from MachineCodeProvider for
        /// that server.
        /// </summary>
        public SubscriptionManager(string serial, string machineCode)
        {
            if (string.IsNullOrEmpty(serial))
                throw new ArgumentNullException("Serial Number");
            if (string.IsNullOrEmpty(machineCode))
                throw new ArgumentNullException("Machine code");

            _serialNumber = serial;
            _server = FindServer(machineCode);
            _machineCode = new MachineCodeProvider(_server).f_;

        }

        public SubscriptionManager(string serial, SPServer server)
        {
            if (string.IsNullOrEmpty(serial))
                throw new ArgumentNullException("Serial Number");
            if (server == null)
                throw new ArgumentNullException("SPServer");

            _serialNumber = serial;
            _server = server;
            _machineCode = new MachineCodeProvider(_server).f_;
        }

        /// <summary>
        /// Fetches without the forced check, so a newly received license is stored even if it would
        /// fail validation now.
        /// </summary>
        internal void RefreshSubscription()
        {
            FetchSubscription(false);
        }

        internal void FetchSubscription(bool forceCheck)
        {
            string license = RequestSubscriptionLicense();
            StoreSubscription(license, forceCheck);
        }

        internal void StoreSubscriptionKey(string license)
        {
            StoreSubscription(license, false);
        }

        internal void StoreSubscription(string license, bool forceCheck)
        {
            if (string.IsNullOrEmpty(license))
                throw new ArgumentNullException("Subscription License");
            // These two literal replies from the service mean there is no usable subscription, and
            // they are rejected before any decoding.
            if (license == "NOT FOUND" || license == "EXPIRED")
                throw new LicenseNotFoundException("Your subscription is not found or expired.");
            // Decoding runs even without forceCheck, so a value that is not valid base64 throws
            // FormatException and nothing is stored.
            var subLicense = DecodeLicense(license);

            if (forceCheck) Validate(subLicense, false);

            // The encoded form is what gets persisted; GetStoredSubscriptionKey returns it
            // encoded, and Validate decodes it again on read.
            PersistedStorage.CreateOrUpdateProperty(_server, "PriradorSubscriptionKey", license);
        }

        internal void Validate()
        {
            var license = DecodeLicense(GetStoredSubscriptionKey());
            Validate(license, true);
        }

        /// <summary>
        /// The argument is a server ID GUID string, resolved against the local farm before the key
        /// is removed.
        /// </summary>
        internal static void ClearSubscription(string server)
        {
            RemoveSubscriptionKey(FindServer(server));
        }

        internal static void RemoveSubscriptionKey(SPServer server)
        {
            if (server == null)
                throw new ArgumentNullException("SPServer");
            PersistedStorage.RemoveProperty(server, "PriradorSubscriptionKey");
        }


        /// <summary>
        /// Any failure, including a machine code or serial mismatch, is rethrown unless withDelay
        /// is set and the grace period has not run out.
        /// </summary>
        private void Validate(string license, bool withDelay)
        {
            var val = new SubscriptionLicenseValidator(PublicKey, license, _machineCode, _serialNumber);
            try
            {
                val.AssertValidLicense();
            }
            catch
            {
                if (withDelay)
                {
                    // The grace period is 60 days: if ExpirationDate was 10 days ago the
                    // difference is 10 days and the failure is swallowed, but at 70 days ago it is
                    // rethrown.
                    if ((DateTime.Now - val.ExpirationDate) > TimeSpan.FromDays(60))
                        throw;
                }
                else
                    throw;
            }
        }


        /// <summary>
        /// Checks only the license XML, through the validator's ᝣ method on a loaded document;
        /// malformed XML makes LoadXml throw XmlException rather than return false.
        /// </summary>
        private bool IsLicenseXmlValid(string licenseXml)
        {
            if (string.IsNullOrEmpty(licenseXml))
                throw new ArgumentNullException("Subscription license xml");
            var val = new SubscriptionLicenseValidator(PublicKey, licenseXml, _machineCode, _serialNumber);

            XmlDocument document = new XmlDocument();
            document.LoadXml(licenseXml);
            return val.ᝣ(document);
        }

        /// <summary>
        /// Despite the parameter name, the input is base64 text; its bytes are read as UTF-8 to
        /// give the license XML.
        /// </summary>
        private string DecodeLicense(string xml)
        {
            var base64EncodedBytes = Convert.FromBase64String(xml);
            return Encoding.UTF8.GetString(base64EncodedBytes);
        }
        /// <summary>
        /// Sends the serial number as "sn" and the machine code as "mn", then returns the text of
        /// the reply document's first node, either the base64 license or a status word that
        /// StoreSubscription checks.
        /// </summary>
        private string RequestSubscriptionLicense()
        {
            var parameters = new Dictionary<string, string>();
            parameters.Add("sn", _serialNumber);
            parameters.Add("mn", _machineCode);

            var response = ActivationClient.SendPostRequest("http://licensing-service.example/CheckSubscription.asmx", "GetSubscription", parameters);

            var xDoc = XDocument.Parse(response);
            var result = xDoc.FirstNode as XElement;

            return result.Value;
        }

        /// <summary>
        /// An absent or empty property becomes LicenseNotFoundException, so callers never try to
        /// decode an empty key.
        /// </summary>
        private string GetStoredSubscriptionKey()
        {
            var license = PersistedStorage.GetStringFromProperty(_server, "PriradorSubscriptionKey");
            if (string.IsNullOrEmpty(license))
            {
                throw new LicenseNotFoundException();
            }
            return license;
        }


        /// <summary>
        /// Linear scan of the local farm's servers by Id. A string that is not a GUID makes the
        /// Guid constructor throw FormatException, and no match throws a plain Exception.
        /// </summary>
        private static SPServer FindServer(string serverID)
        {
            if (string.IsNullOrEmpty(serverID))
                throw new ArgumentNullException("Server ID");

            SPServer server = null;
            var list = SPFarm.Local.Servers;
            var cachedId = new Guid(serverID);
            foreach (var item in list)
                if (item.Id.Equals(cachedId))
                {
                    server = item;
                    break;
                }
            if (server == null)
                throw new Exception("Server not found");
            return server;
        }

        /// <summary>
        /// Returns DateTime.MinValue when the stored license fails the XML check or its values
        /// cannot be loaded; a missing stored key still throws LicenseNotFoundException.
        /// </summary>
        internal DateTime GetExpirationDate()
        {
            DateTime date = DateTime.MinValue;

            var xml = GetStoredSubscriptionKey();
            var licenseXml = DecodeLicense(xml);
            if (IsLicenseXmlValid(licenseXml) == false)
                return date;

            var licenseValidator = new SubscriptionLicenseValidator(PublicKey, licenseXml, _machineCode, _serialNumber);
            if (licenseValidator.TryLoadingLicenseValuesFromValidatedXml())
                date = licenseValidator.ExpirationDate;

            return date;
        }
    }

    class ActivationClient
    {
        /// <summary>
        /// Posts to url + "/" + method, the ASMX way of addressing an operation. Any failure is
        /// rethrown as a plain Exception carrying only the original message.
        /// </summary>
        internal static string SendPostRequest(string url, string method, Dictionary<string, string> parameters)
        {
            try
            { 
                byte[] postData = BuildPostData(parameters);

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url + "/" + method);
                request.Method = "POST";
                request.KeepAlive = false; 
                request.ContentType = "application/x-www-form-urlencoded";
                request.ContentLength = postData.Length;
                // 30000 milliseconds, so a request that gets no reply is abandoned after 30
                // seconds.
                request.Timeout = 30000;

                string result = string.Empty;

                Stream stream = request.GetRequestStream();
                stream.Write(postData, 0, postData.Length);

                HttpWebResponse response = (HttpWebResponse)request.GetResponse();

                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                {
                    result = reader.ReadToEnd();
                }

                return result;
            }
            catch (Exception exc)
            {
                throw new Exception(exc.Message);
            }
        }

        /// <summary>
        /// Joins the pairs as key=value separated by '&amp;' with the values appended as given,
        /// then strips the trailing '&amp;': sn=A1 and mn=B2 give "sn=A1&amp;mn=B2". An empty
        /// dictionary makes Remove throw because the length is zero.
        /// </summary>
        private static byte[] BuildPostData(Dictionary<string, string> parameters)
        {
            var sb = new StringBuilder();
            foreach (var key in parameters.Keys)
            {
                sb.Append(key);
                sb.Append('=');
                sb.Append(parameters[key]);
                sb.Append('&');
            }
            sb.Remove(sb.Length - 1, 1);
            return new UTF8Encoding().GetBytes(sb.ToString());
        }

        /// <summary>
        /// True only when a GET to the service root returns 200 OK; any exception, including the
        /// one GetResponse throws for an error status, leaves the result false.
        /// </summary>
        internal static bool IsActivationServiceReachable()
        {
            bool internetConnection = false;

            try
            {

                var request = (HttpWebRequest)WebRequest.Create("http://licensing-service.example");
                var response = (HttpWebResponse)request.GetResponse();

                if (response.StatusCode == HttpStatusCode.OK)
                    internetConnection = true;
            }
            catch
            { }

            return internetConnection;
        }
    }
}
