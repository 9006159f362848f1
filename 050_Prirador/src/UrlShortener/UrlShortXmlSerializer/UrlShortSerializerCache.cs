/*
 * Hands out XmlSerializer instances from one shared XmlSerializerFactory, and constructs a
 * serializer directly if the factory returns null.
 */
using System;
using System.Xml.Serialization;

namespace Prirador.UrlShortener.UrlShortXmlSerializer
{
    internal static class UrlShortSerializerCache
    {
        static XmlSerializerFactory serializerFactory = new XmlSerializerFactory();
        internal static XmlSerializer GetSerializer(Type type)
        {
            return serializerFactory.CreateSerializer(type) ?? new XmlSerializer(type);
        }
    }
}
