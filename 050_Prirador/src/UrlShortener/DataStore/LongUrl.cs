/*
 * Holds a long URL as a web application URL plus a relative path, and round-trips it through text
 * with UrlShortSerializer. ToObject returns null when the deserialized object is not a LongUrl,
 * because of the as cast.
 */
using System;
using Prirador.UrlShortener.UrlShortXmlSerializer;

namespace Prirador.UrlShortener.DataStore
{
    [Serializable]
    public class LongUrl
    {
        public string RelativeUrl { get; set; }
        public string WebApplicationUrl { get; set; }

        internal string ToXml()
        {
            var serializer = new UrlShortSerializer();
            return serializer.Serialize(GetType(), this);
        }
        internal static LongUrl ToObject(string value)
        {
            var serializer = new UrlShortSerializer();           
            return serializer.Deserialize(typeof(LongUrl), value) as LongUrl;
        }
    }
}
