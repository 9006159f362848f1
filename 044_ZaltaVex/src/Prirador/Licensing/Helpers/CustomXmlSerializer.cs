/*
 * Converts objects to and from XML text with XmlSerializer, using UTF-8 byte buffers in both
 * directions.
 */
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace Prirador.Licensing.Helpers
{
    public static class CustomXmlSerializer
    {
        /// <summary>
        /// The serializer is built for the requested type T, so the input's root element must match
        /// T's XML root. Malformed or mismatched XML makes Deserialize throw.
        /// </summary>
        internal static T Deserialize<T>(string input) 
        {
           using (MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(input)))
            {
               using (StreamReader sr = new StreamReader(ms, Encoding.UTF8))
               {
                   XmlSerializer sz = new XmlSerializer(typeof(T));
                   return (T)sz.Deserialize(sr);
               }
            }
           
        }

        internal static string Serialize<T>(T ObjectToSerialize) 
        {
            string serialized = string.Empty;
            using (MemoryStream ms = new MemoryStream())
            {
                using (XmlWriter writer = XmlWriter.Create(ms))
                {
                    // Uses the argument's runtime type rather than T, so a derived object is
                    // written with its own layout. A null argument throws here.
                    XmlSerializer szer = new XmlSerializer(ObjectToSerialize.GetType());
                    szer.Serialize(writer, ObjectToSerialize);
                    serialized = UTF8Encoding.UTF8.GetString(ms.ToArray());
                    
                }
            }

            return serialized;
        }
    }
}
