/*
 * Manages a per-server subscription license: it fetches an encoded license from an activation web
 * service, stores it as a persisted property on an SPServer, and later decodes and checks it.
 * SubscriptionManager binds an owner hash to a server and derives a machine code from that server.
 * It passes both to SubscriptionLicenseValidator, which adds two hash checks after the base
 * validation. ActivationClient carries the form-encoded POST requests. Refresh or
 * StoreSubscription saves a key first; Validate or GetExpirationDate reads it back later.
 */
using Microsoft.SharePoint.Administration;
using Rhino.Licensing;
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using ZaltaVex.Licensing.v3;
using System.Xml.Linq;
using Prirador.Licensing.Helpers;

namespace Rhino.Licensing
{
    /// <summary>
    /// A mismatch on either hash raises the same exception as a missing license file, so callers
    /// cannot tell the two apart.
    /// </summary>
    class SubscriptionLicenseValidator : AbstractLicenseValidator
    {
        private string _license;
        protected override string License
        {
            get { return _license; }
            set { _license = value; }
        }
        private string EmailValidationHash { get; set; }
        private string ServerValidationHash { get; set; }

        public SubscriptionLicenseValidator(string publicKey, string license, string eMailValidationHash, string serverValidationHash) : base(publicKey)
        {
            License = license;
            EmailValidationHash = eMailValidationHash;
            ServerValidationHash = serverValidationHash;
        }
        public override void AssertValidLicense()
        {
            base.AssertValidLicense();
            // SubscriptionManager passes the machine code as the first hash and the owner hash as
            // the second, so "mc" must equal the machine code and "sn" the owner hash; Equals
            // makes both comparisons exact and case-sensitive.
            if (!LicenseAttributes["mc"].Equals(EmailValidationHash))
            {
                throw new LicenseFileNotFoundException();
            }
            if (!LicenseAttributes["sn"].Equals(ServerValidationHash))
            {
                throw new LicenseFileNotFoundException();
            }
        }
    }

    class SubscriptionManager
    {
        private string _ownerEmailHash;
        private string _machineCode;
        private SPServer Machine { get; set; }

        public SubscriptionManager(string EmailHash, string MachineCode)
        {
            if (string.IsNullOrEmpty(EmailHash)) { throw new ArgumentNullException("Serial Number"); }
            if (string.IsNullOrEmpty(MachineCode)) { throw new ArgumentNullException("Machine code"); }
            
            _ownerEmailHash = EmailHash;
            Machine = GetSpServerById(MachineCode);
            // The machine code is derived from the resolved server, not from the argument, so the
            // id string only selects which server is used.
            _machineCode = new ValidationHelper(Machine).OfflineEncodedMachineCode;
        }

        public SubscriptionManager(string EmailHash, SPServer Machine)
        {
            if (string.IsNullOrEmpty(EmailHash)) { throw new ArgumentNullException("Serial Number"); }
            if (Machine == null) { throw new ArgumentNullException("SPServer"); }

            _ownerEmailHash = EmailHash;
            this.Machine = Machine;
            _machineCode = new ValidationHelper(this.Machine).OfflineEncodedMachineCode;
        }

        internal void Refresh()
        {
            // Stores the downloaded key without checking it.
            RefreshSubscription(false);
        }

        internal void RefreshSubscription(bool validateSubscrKey)
        {
            string license = GetSubscriptionLicense();
            // With validateSubscrKey true, a key that fails validation throws before anything is
            // stored.
            SaveSubscription(license, validateSubscrKey);
        }

        internal void StoreSubscription(string encodedLicense)
        {
            SaveSubscription(encodedLicense, false);
        }

        internal void SaveSubscription(string subscrLicenseKey, bool withDownloadKey)
        {
            if (string.IsNullOrEmpty(subscrLicenseKey)) { throw new ArgumentNullException("Subscription License"); }

            // These two replies from the service mean there is nothing to store.
            if (subscrLicenseKey == "NOT FOUND" || subscrLicenseKey == "EXPIRED")
                throw new LicenseNotFoundException("Your subscription is not found or expired.");

            // Decoding runs even when validation is skipped, so a key that is not valid Base64
            // throws FormatException and is never stored.
            string licenseXml = DecodeLicense(subscrLicenseKey);
            // Validation here allows no grace period, so an expired key is rejected at once.
            if(withDownloadKey)
                Validate(licenseXml, false);


            PersistedStorage.CreateOrUpdateProperty(Machine, "PriradorSubscriptionKey", subscrLicenseKey);
        }

        /// <summary>
        /// Checks the stored key with the 60-day grace period; throws LicenseNotFoundException when
        /// no key is stored.
        /// </summary>
        internal void Validate()
        {
            string encodedLicense = RetrieveEncodedLicense();
            string licenseXml = DecodeLicense(encodedLicense);
            Validate(licenseXml, true);
        }

        internal static void RemoveSubscriptionForServerId(string id) {
            RemoveSubscription(GetSpServerById(id));

        }

        internal static void RemoveSubscription(SPServer server)
        {
            if (server == null) { throw new ArgumentNullException("SPServer"); }
            PersistedStorage.RemoveProperty(server, "PriradorSubscriptionKey");
        }

        private void Validate(string license, bool withDelay)
        {
            var validator = new SubscriptionLicenseValidator(
                "<RSAKeyValue><Modulus>pehnjE0xsRDwVQCXUOe8nFbfZrzwgfNcAtWKy4GcdHSdO+CLOjC11T1VVuspDCCOLJiNasTIano+5+6v7JaBvZEdV0MMlepmln0kJQDqb7BXHRXOGRjNTDuVXji+VqOu5c/yBOGesDRk40LUmRjPQ03dpBIgnqFp/94uBFRex1E=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>",
                license, _machineCode, _ownerEmailHash);
            try
            {
                validator.AssertValidLicense();

            }
            catch
            {
                // Only the stored-key path tolerates failure: the exception is swallowed while the
                // expiration date is no more than 60 days in the past. For example, a key that
                // expired 30 days ago passes silently, while one that expired 61 days ago
                // rethrows.
                if (withDelay)
                {
                    if (DateTime.Now - validator.ExpirationDate > TimeSpan.FromDays(60))
                    { throw; }
                }
                else  
                { 
                    throw;
                }
            }
        }

        private string DecodeLicense(string encodedLicense)
        {
            // Both stored and downloaded keys are Base64 text of UTF-8 license XML.
            byte[] base64Text = Convert.FromBase64String(encodedLicense);
            return Encoding.UTF8.GetString(base64Text);
        }

        private string GetSubscriptionLicense()
        {
            // Sends sn and mn as form fields to the GetSubscription operation; the reply is XML
            // whose first element's text is either the encoded key or one of the sentinel strings.
            var responsedDocument = XDocument.Parse(ActivationClient.PostRequest("http://activation.example/CheckSubscription.asmx",
                "GetSubscription", new Dictionary<string, string>
                            {
                                { "sn", _ownerEmailHash} ,
                                {"mn", _machineCode}
                            }));
            return (responsedDocument.FirstNode as XElement).Value;
        }
      
        private string RetrieveEncodedLicense()
        {
            string licese = PersistedStorage.GetStringFromProperty(Machine, "PriradorSubscriptionKey");
            if (string.IsNullOrEmpty(licese))
            {
                throw new LicenseNotFoundException();
            }
            return licese;
        }

        private bool IsValidLicense(string license)
        {
            if (string.IsNullOrEmpty(license)) { throw new ArgumentNullException("Subscription license xml"); }

            var validator = new SubscriptionLicenseValidator(
                "<RSAKeyValue><Modulus>pehnjE0xsRDwVQCXUOe8nFbfZrzwgfNcAtWKy4GcdHSdO+CLOjC11T1VVuspDCCOLJiNasTIano+5+6v7JaBvZEdV0MMlepmln0kJQDqb7BXHRXOGRjNTDuVXji+VqOu5c/yBOGesDRk40LUmRjPQ03dpBIgnqFp/94uBFRex1E=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>",
                license, _machineCode, _ownerEmailHash);
            // Returns the validator's verdict as a bool instead of throwing, but malformed XML
            // still throws from LoadXml.
            XmlDocument licDoc = new XmlDocument();
            licDoc.LoadXml(license);
            return validator.IsValid(licDoc);
        }

        private static SPServer GetSpServerById(string serverId) {
            if (string.IsNullOrEmpty(serverId)) { throw new ArgumentNullException("Server ID"); }
            
            SPServer foundServer = null;
            // A string that is not a GUID throws FormatException here, and an unknown id throws a
            // plain Exception after the loop.
            Guid id = new Guid(serverId);
            foreach (SPServer server in SPFarm.Local.Servers)
            { if (server.Id.Equals(id))
                {
                    foundServer = server;
                    break;
                }
            }
            if (foundServer == null) { throw new Exception("Server not found"); }
            return foundServer;
        }

        #region Custom methods

        internal DateTime GetExpirationDate()
        {
            // The result stays DateTime.MinValue when the stored license fails IsValidLicense or
            // its values cannot be loaded; a missing stored key throws instead.
            DateTime date = DateTime.MinValue;
            string subscrKey = RetrieveEncodedLicense();
            var licenseXml = DecodeLicense(subscrKey);

            if (IsValidLicense(licenseXml))
            {

                var validator = new SubscriptionLicenseValidator(
                 "<RSAKeyValue><Modulus>pehnjE0xsRDwVQCXUOe8nFbfZrzwgfNcAtWKy4GcdHSdO+CLOjC11T1VVuspDCCOLJiNasTIano+5+6v7JaBvZEdV0MMlepmln0kJQDqb7BXHRXOGRjNTDuVXji+VqOu5c/yBOGesDRk40LUmRjPQ03dpBIgnqFp/94uBFRex1E=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>",
                 licenseXml, _machineCode, _ownerEmailHash);
                if (validator.TryLoadingLicenseValuesFromValidatedXml())
                {
                    date = validator.ExpirationDate;
                }
            }

            return date;

        }
        #endregion

    }

    class ActivationClient
    {
        static internal string PostRequest(string path, string functionName, Dictionary<string, string> args)
        {
            string result = string.Empty;

            try
            {
                byte[] data = EncodeRequestData(args);

                // The operation name is appended as a path segment, for example
                // CheckSubscription.asmx/GetSubscription.
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(path + "/" + functionName);
                request.Method = "POST";
                request.KeepAlive = false;

                request.ContentType = "application/x-www-form-urlencoded";
                request.ContentLength = data.Length;

                // 30000 milliseconds gives the request a 30-second limit.
                request.Timeout = 30000;

                string Result;

                Stream newStream = request.GetRequestStream();
                newStream.Write(data, 0, data.Length);

                using (var sr = new StreamReader(((HttpWebResponse)request.GetResponse()).GetResponseStream()))
                {
                    Result = sr.ReadToEnd();
                }
                result = Result;

            }
            catch (Exception ex)
            {
                // Every failure, including timeouts and HTTP error responses, is rethrown as a
                // plain Exception carrying only the message, so the original exception type is
                // lost.
                throw new Exception(ex.Message);
            }
            return result;

        }

        private static byte[] EncodeRequestData(Dictionary<string, string> args)
        {
            StringBuilder postData = new StringBuilder();
            // Builds "name=value&" pairs in dictionary order and appends values exactly as given;
            // args must not be empty, because trimming the final '&' from an empty builder would
            // throw.
            foreach (string argName in args.Keys)
            {
                postData.Append(argName);
                postData.Append('=');
                postData.Append(args[argName]);
                postData.Append('&');
            }

            //Remove last '&'
            postData.Remove(postData.Length - 1, 1);

            UTF8Encoding encoding = new UTF8Encoding();
            byte[] data = encoding.GetBytes(postData.ToString()); 
            return data;

        }

        static internal bool CanReachActivationServer()
        {
            bool result = false;
            try
            {
                // Any status other than 200, or any exception, leaves the result false.
                HttpWebRequest http = (HttpWebRequest)WebRequest.Create("http://activation.example");
                HttpWebResponse response = (HttpWebResponse)http.GetResponse();

                if (response.StatusCode == HttpStatusCode.OK)
                {
                    result = true;
                }
            }
            catch { }
            return result;
        }

    }
    
    
}
