/*
 * Wraps XmlSerializer to turn objects into UTF-8 XML strings or files and back. Variants that take
 * extra types get their serializer from a process-wide cache keyed by type names and guarded by a
 * lock. The others build a new XmlSerializer on each call, or an instance of a given XmlSerializer
 * subclass. Readers return null or default(T) for a null or empty input. String writers return an
 * empty string for a null value, while file writers throw.
 */
using System;
using System.Collections.Generic;
using Microsoft.SharePoint.Utilities;
using System.IO;
using System.Text;
using System.Xml.Serialization;
using System.Web.Services;
using System.Security.Permissions;

namespace Prirador.SharePoint.FileDeleter
{
    internal static class XmlSerializationHelper
    {
        /// <summary>
        /// Shared by all threads; every lookup and insert goes through serializerCacheLock, because
        /// Dictionary does not support concurrent writers.
        /// </summary>
        private static readonly Dictionary<string, XmlSerializer> serializerCache = new Dictionary<string, XmlSerializer>();
        private static readonly object serializerCacheLock = new object();

        /// <summary>
        /// An XmlSerializer built with extra types generates a dynamic assembly on each
        /// construction that the framework does not reuse, so one instance per type combination is
        /// kept.
        /// </summary>
        private static XmlSerializer GetSerializer(Type type, Type[] extraTypes)
        {
            // For type Foo with extra types Bar and Baz, the key is Foo's assembly-qualified name
            // followed by "|" and each extra name in order. The same types in another order get a
            // second entry, and a null type adds an empty segment.
            StringBuilder key = new StringBuilder(type == null ? string.Empty : type.AssemblyQualifiedName);
            if (extraTypes != null)
                foreach (Type t in extraTypes)
                    key.Append('|').Append(t == null ? string.Empty : t.AssemblyQualifiedName);
            // Lookup and insert share one lock, so two threads can't both add the same key, which
            // would make Dictionary.Add throw.
            lock (serializerCacheLock)
            {
                XmlSerializer s;
                if (!serializerCache.TryGetValue(key.ToString(), out s))
                {
                    s = new XmlSerializer(type, extraTypes);
                    serializerCache.Add(key.ToString(), s);
                }
                return s;
            }
        }
        public static object DeserializeXml(Type type, string xmlString)
        {
            if (string.IsNullOrEmpty(xmlString))
                return null;
            XmlSerializer s = new XmlSerializer(type);
            using (MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(xmlString)))
            {
                // Deserialize throws InvalidOperationException when the XML doesn't fit the type.
                return s.Deserialize(stream);
            }
        }

        public static object DeserializeXmlWithTypes(Type type, string xmlString, params Type[] extraTypes)
        {
            if (string.IsNullOrEmpty(xmlString))
                return null;
            XmlSerializer s = GetSerializer(type, extraTypes);
            using (MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(xmlString)))
            {
                return s.Deserialize(stream);
            }
        }

        public static T DeserializeXmlAs<T>(string xmlString)
        {
            if (string.IsNullOrEmpty(xmlString))
                return default(T);
            XmlSerializer s = new XmlSerializer(typeof(T));
            using (MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(xmlString)))
            {
                return (T)s.Deserialize(stream);
            }
        }

        /// <summary>
        /// T0 must be an XmlSerializer subclass with a parameterless constructor; the result is
        /// cast to T1, so a different type throws InvalidCastException.
        /// </summary>
        public static T1 DeserializeWithSerializer<T0, T1>(string xmlString) where T0 : System.Xml.Serialization.XmlSerializer, new()
        {
            if (string.IsNullOrEmpty(xmlString))
                return default(T1);

            T0 s = new T0();
            using (MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(xmlString)))
            {
                return (T1)s.Deserialize(stream);
            }
        }

        /// <summary>
        /// Uses the cached serializer, so repeated calls with the same extra types reuse one
        /// instance.
        /// </summary>
        public static T DeserializeXmlAsWithTypes<T>(string xmlString, params Type[] extraTypes)
        {
            if (string.IsNullOrEmpty(xmlString))
                return default(T);
            XmlSerializer s = GetSerializer(typeof(T), extraTypes);
            using (MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(xmlString)))
            {
                return (T)s.Deserialize(stream);
            }
        }

        /// <summary>
        /// An empty path returns default(T); a path to a missing file makes File.OpenRead throw.
        /// </summary>
        public static T DeserializeFileAs<T>(string xmlFile)
        {
            if (string.IsNullOrEmpty(xmlFile))
                return default(T);
            XmlSerializer s = new XmlSerializer(typeof(T));
            using (FileStream stream = File.OpenRead(xmlFile))
            {
                return (T)s.Deserialize(stream);
            }
        }

        public static T DeserializeFileAsWithTypes<T>(string xmlFile, params Type[] extraTypes)
        {
            if (string.IsNullOrEmpty(xmlFile))
                return default(T);
            XmlSerializer s = GetSerializer(typeof(T), extraTypes);
            using (FileStream stream = File.OpenRead(xmlFile))
            {
                return (T)s.Deserialize(stream);
            }
        }

        public static string SerializeXml(Type type, object value)
        {
            if (value == null)
                return string.Empty;
            XmlSerializer s = new XmlSerializer(type);
            using (MemoryStream stream = new MemoryStream())
            {
                s.Serialize(stream, value);
                // GetBuffer returns the whole internal buffer, which can be longer than the
                // written data, so only the first Length bytes are decoded.
                return Encoding.UTF8.GetString(stream.GetBuffer(), 0, (int)stream.Length);
            }
        }

        public static string SerializeXmlOf<T>(T value)
        {
            if (value == null)
                return string.Empty;
            XmlSerializer serilaizer = new XmlSerializer(typeof(T));
            using (MemoryStream stream = new MemoryStream())
            {
                serilaizer.Serialize(stream, value);
                return Encoding.UTF8.GetString(stream.GetBuffer(), 0, (int)stream.Length);
            }
        }

        public static string SerializeXmlOfWithTypes<T>(T value, params Type[] extraTypes)
        {
            if (value == null)
                return string.Empty;
            XmlSerializer s = GetSerializer(typeof(T), extraTypes);
            using (MemoryStream stream = new MemoryStream())
            {
                s.Serialize(stream, value);
                return Encoding.UTF8.GetString(stream.GetBuffer(), 0, (int)stream.Length);
            }
        }
        /// <summary>
        /// Same empty-string rule for null as the other string writers, using a new instance of the
        /// serializer subclass T0.
        /// </summary>
        public static string SerializeWithSerializerOf<T0, T1>(T1 value) where T0 : System.Xml.Serialization.XmlSerializer, new()
        {
            if (value == null)
                return string.Empty;

            T0 s = new T0();
            using (MemoryStream stream = new MemoryStream())
            {
                s.Serialize(stream, value);
                return Encoding.UTF8.GetString(stream.GetBuffer(), 0, (int)stream.Length);
            }
        }

        /// <summary>
        /// Unlike the string writers, a null value throws ArgumentNullException; FileMode.Create
        /// overwrites an existing file.
        /// </summary>
        public static void SerializeToFile<T>(string xmlFile, T value)
        {
            if (value == null)
            {
                throw new ArgumentNullException("value");
            }
            XmlSerializer serilaizer = new XmlSerializer(typeof(T));
            using (FileStream fStream = new FileStream(xmlFile, FileMode.Create, FileAccess.Write))
            {
                serilaizer.Serialize(fStream, value);
                fStream.Flush();
            }
        }

        /// <summary>
        /// Same as SerializeToFile, but takes the serializer from the cache keyed by T and the
        /// extra types.
        /// </summary>
        public static void SerializeToFileWithTypes<T>(string xmlFile, T value, params Type[] extraTypes)
        {
            if (value == null)
            {
                throw new ArgumentNullException("value");
            }
            XmlSerializer serilaizer = GetSerializer(typeof(T), extraTypes);
            using (FileStream fStream = new FileStream(xmlFile, FileMode.Create, FileAccess.Write))
            {
                serilaizer.Serialize(fStream, value);
                fStream.Flush();
            }
        }
    }
}
