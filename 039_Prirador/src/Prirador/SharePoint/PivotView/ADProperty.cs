/*
 * Describes the Active Directory user attributes the pivot view can work with. Each ADProperty
 * pairs a readable Label with the LDAP attribute Name and an ADPropertyTypeEnum value.
 * ADProperyCollection.Properties holds the fixed catalogue of these entries. Every entry is typed
 * String except accountExpires, which is Date, so code that reads Type can treat that one
 * attribute differently.
 */
using System.Collections.Generic;

namespace Prirador.SharePoint.PivotView
{
    /// <summary>
    /// A plain mutable holder. The constructor sends all three values through the property setters,
    /// and nothing checks for null or empty strings, so any pair of label and attribute name is
    /// accepted.
    /// </summary>
    public class ADProperty
    {
        string label;
        /// <summary>
        /// The LDAP attribute name exactly as listed in the catalogue below, for example
        /// "givenName", or "l" for the city.
        /// </summary>
        string name;
        ADPropertyTypeEnum type;

        public string Label
        {
            get { return label; }
            set { label = value; }
        }

        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        public ADPropertyTypeEnum Type
        {
            get { return type; }
            set { type = value; }
        }

        public ADProperty(string label, string name, ADPropertyTypeEnum propertyType)
        {
            this.Label = label;
            this.Name = name;
            this.Type = propertyType;
        }
    }

    public static class ADProperyCollection
    {
        /// <summary>
        /// One list instance, built when the class is first used and shared by every caller.
        /// Because the field is public and the list is mutable, entries added or removed anywhere
        /// are seen everywhere. Labels are unique within the list, and so are attribute names, so
        /// either can serve as a lookup key. The "Other ..." entries, such as otherTelephone, are
        /// multi-valued attributes in the directory schema but are still typed String here.
        /// </summary>
        public static List<ADProperty> Properties = new List<ADProperty>()
            {
                new ADProperty("Name","cn",ADPropertyTypeEnum.String),
                new ADProperty("First name","givenName",ADPropertyTypeEnum.String),
                new ADProperty("Initials","initials",ADPropertyTypeEnum.String),
                new ADProperty("Last name","sn",ADPropertyTypeEnum.String),
                new ADProperty("Display name","displayName",ADPropertyTypeEnum.String),
                new ADProperty("Description","description",ADPropertyTypeEnum.String),  
                new ADProperty("Office","physicalDeliveryOfficeName",ADPropertyTypeEnum.String),
                new ADProperty("Telephone number","telephoneNumber",ADPropertyTypeEnum.String),
                new ADProperty("Other Telephone numbers","otherTelephone",ADPropertyTypeEnum.String),
                new ADProperty("E-mail","mail",ADPropertyTypeEnum.String),
                new ADProperty("Web page","wWWHomePage",ADPropertyTypeEnum.String),
                new ADProperty("Other Web pages","url",ADPropertyTypeEnum.String),
                new ADProperty("Street","streetAddress",ADPropertyTypeEnum.String),
                new ADProperty("P.O. Box","postOfficeBox",ADPropertyTypeEnum.String),
                new ADProperty("City","l",ADPropertyTypeEnum.String),
                new ADProperty("State/province","st",ADPropertyTypeEnum.String),
                new ADProperty("Zip/Postal Code","postalCode",ADPropertyTypeEnum.String),   
                new ADProperty("User logon name","userPrincipalName",ADPropertyTypeEnum.String),
                new ADProperty("pre-Windows 2000 logon name","sAMAccountName",ADPropertyTypeEnum.String), 
                new ADProperty("Account expires end of (date)","accountExpires",ADPropertyTypeEnum.Date), 
                new ADProperty("Home","homePhone",ADPropertyTypeEnum.String),
                new ADProperty("Other Home phone numbers","otherHomePhone",ADPropertyTypeEnum.String), 
                new ADProperty("Pager","pager",ADPropertyTypeEnum.String),
                new ADProperty("Other Pager numbers","otherPager",ADPropertyTypeEnum.String), 
                new ADProperty("Mobile","mobile",ADPropertyTypeEnum.String),
                new ADProperty("Other Mobile numbers","otherMobile",ADPropertyTypeEnum.String), 
                new ADProperty("Fax","facsimileTelephoneNumber",ADPropertyTypeEnum.String),
                new ADProperty("Other Fax numbers","otherFacsimileTelephoneNumber",ADPropertyTypeEnum.String),
                new ADProperty("IP phone","ipPhone",ADPropertyTypeEnum.String),
                new ADProperty("Other IP phone numbers","otherIpPhone",ADPropertyTypeEnum.String),
                new ADProperty("Notes","info",ADPropertyTypeEnum.String),                
                new ADProperty("Title","title",ADPropertyTypeEnum.String),
                new ADProperty("Department","department",ADPropertyTypeEnum.String), 
                new ADProperty("Company","company",ADPropertyTypeEnum.String)                
            };

    }
}
