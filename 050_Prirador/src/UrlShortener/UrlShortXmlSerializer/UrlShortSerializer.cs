using System;
using System.IO;

namespace Prirador.UrlShortener.UrlShortXmlSerializer
{
    /// <summary>
    /// XML text of an object and back, through the cached serializer of its type.
    /// </summary>
    internal class UrlShortSerializer
    {
        internal string Serialize(Type type, object value)
        {
            var writer = new StringWriter();
            UrlShortSerializerCache.GetSerializer(type).Serialize(writer, value);
            return writer.ToString();
        }

        internal object Deserialize(Type type, string value)
        {
            return UrlShortSerializerCache.GetSerializer(type).Deserialize(new StringReader(value));
        }
    }
}
