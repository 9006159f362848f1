// Stand-in for the Rhino.Licensing library's AbstractLicenseValidator (no registry serves the library): it checks
// the licence XML's signature against the product's public key and reads its attributes, as the library does.
// No licence signed with the vendor's key exists here, so every licence is refused. Not Rhino.Licensing.
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace Rhino.Licensing
{
    public abstract class AbstractLicenseValidator
    {
        private readonly string publicKey;

        protected AbstractLicenseValidator(string publicKey) { this.publicKey = publicKey; }

        protected abstract string License { get; set; }
        public DateTime ExpirationDate { get; private set; }
        public IDictionary<string, string> LicenseAttributes { get; } = new Dictionary<string, string>();

        public virtual void AssertValidLicense()
        {
            if (!TryLoadingLicenseValuesFromValidatedXml()) throw new LicenseNotFoundException();
            if (DateTime.UtcNow > ExpirationDate) throw new LicenseExpiredException("Expiration Date : " + ExpirationDate);
        }

        public bool TryLoadingLicenseValuesFromValidatedXml()
        {
            var doc = new XmlDocument();
            try { doc.LoadXml(License); }
            catch (XmlException) { return false; }
            return TryLoadingLicenseValuesFromValidatedXml(doc);
        }

        public bool TryLoadingLicenseValuesFromValidatedXml(XmlDocument doc)
        {
            var signature = doc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl);
            if (signature.Count == 0) return false;
            var rsa = new RSACryptoServiceProvider();
            rsa.FromXmlString(publicKey);
            var signedXml = new SignedXml(doc);
            signedXml.LoadXml((XmlElement)signature[0]);
            if (!signedXml.CheckSignature(rsa)) return false;
            LicenseAttributes.Clear();
            foreach (XmlAttribute attribute in doc.DocumentElement.Attributes)
                LicenseAttributes[attribute.Name] = attribute.Value;
            ExpirationDate = XmlConvert.ToDateTime(doc.DocumentElement.GetAttribute("expiration"), XmlDateTimeSerializationMode.Utc);
            return true;
        }
    }
}
