/*
 * Holds contact name, organization and e-mail and converts them to and from an XML string through
 * CustomXmlSerializer, with ToString and FromString forming the round trip.
 */
using System;
using Prirador.Licensing.Helpers;

namespace Prirador.CA.WLM.Model
{
    public class ContactInfoModel
    {
        private string _name;
        private string _org;
        private string _email;
        
        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        public string Organization
        {
            get { return _org; }
            set { _org = value; }
        }

        public string EMail
        {
            get { return _email; }
            set { _email = value; }
        }

        internal string ToString()
        {
            string xmlStr = CustomXmlSerializer.SerializeObjectToXmlString<ContactInfoModel>(this);
            return xmlStr;
        }

        internal static ContactInfoModel FromString(string ContactInfoXML)
        {
            // Both null and empty input are rejected with ArgumentNullException, so callers must
            // check for a missing stored value before calling.
            if (string.IsNullOrEmpty(ContactInfoXML))
            {
                throw new ArgumentNullException("ContactInfoXML");
            }

            var contact = CustomXmlSerializer.DeserializeXmlToObject<ContactInfoModel>(ContactInfoXML);
            return contact;
        }
    }
}
