/*
 * Top-level JSON report with farm id, client contact, SharePoint version, farm activation flag and
 * product list, serialized by ToJSON into a UTF-8 string.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Prirador.Licensing.Helpers;
using System.IO;
using System.Text;
using System.Runtime.Serialization.Json;

namespace Prirador.CA.WLM.Reports
{
    [DataContract]
    [KnownType(typeof(Product))]
    public class ProductsReport
    {
        public ProductsReport()
        {
            // Products starts as an empty list so callers can Add to it at once; SharePoint
            // defaults to "2013".
            this.Products = new List<Product>();
            this.SharePoint = "2013";
        }

        [DataMember]
        public string FarmID { get; set; }

        [DataMember]
        public string ClientEmail { get; set; }

        [DataMember]
        public string ClientCompany { get; set; }

        [DataMember]
        public string ClientName { get; set; }

        [DataMember]
        public string SharePoint { get; set; }

        [DataMember]
        public bool isPriradorONE { get; set; }

        [DataMember]
        public List<Product> Products { get; set; }

        public string ToJSON()
        {
            var serializer = new DataContractJsonSerializer(this.GetType());
            string retVal;

            using (var ms = new MemoryStream())
            {
                // Writes the whole object graph, Products included, into the stream; the bytes are
                // then decoded as UTF-8, the serializer's default encoding.
                serializer.WriteObject(ms, this);
                retVal = Encoding.UTF8.GetString(ms.ToArray());
            }

            return retVal;
        }
    }
}
