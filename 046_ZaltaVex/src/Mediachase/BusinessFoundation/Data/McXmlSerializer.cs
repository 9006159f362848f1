using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Text;

namespace Mediachase.BusinessFoundation.Data {
	/// <summary>
	/// This is a special XML Serializer class for serializing objects in an XML string
	/// and deserialize back the object instances
	/// </summary>
	public static class McXmlSerializer {

		private static readonly Dictionary<string, XmlSerializer> _extraTypesSerializers = new Dictionary<string, XmlSerializer>();

		/// <summary>
		/// Returns a shared serializer for the type and extra types, creating it once.
		/// </summary>
		private static XmlSerializer GetSerializer(Type type, Type[] extraTypes) {
			StringBuilder key = new StringBuilder(type == null ? string.Empty : type.AssemblyQualifiedName);
			if (extraTypes != null)
				foreach (Type extraType in extraTypes)
					key.Append('|').Append(extraType == null ? string.Empty : extraType.AssemblyQualifiedName);
			lock (_extraTypesSerializers) {
				XmlSerializer xs;
				if (!_extraTypesSerializers.TryGetValue(key.ToString(), out xs)) {
					xs = new XmlSerializer(type, extraTypes);
					_extraTypesSerializers.Add(key.ToString(), xs);
				}
				return xs;
			}
		}

		/// <summary>
		/// Deserialize the Xml string into an object instance
		/// </summary>
		/// <param name="type">The type to try casting the result to.</param>
		/// <param name="value">The XML Serialization string</param>
		/// <returns>The deserialized instance</returns>
		public static object GetObject(Type type, string value) {
			// A null or empty string yields null instead of an XML parse exception.
			if (string.IsNullOrEmpty(value))
				return null;

			// A new serializer is built for each call.
			XmlSerializer bizObjXmlSerializer = new XmlSerializer(type);
			// The string is encoded as UTF-8 bytes before parsing. An encoding declared inside the
			// XML is applied by the reader to those bytes.
			using (MemoryStream readStream = new MemoryStream(UTF8Encoding.UTF8.GetBytes(value))) {
				return bizObjXmlSerializer.Deserialize(readStream);
			}
		}

		/// <summary>
		/// Deserialize the Xml string into an object instance
		/// </summary>
		/// <param name="type">The type to try casting the result to.</param>
		/// <param name="value">The XML Serialization string</param>
		/// <returns>The deserialized instance</returns>
		public static object GetObject(Type type, string value, params Type[] extraTypes) {
			// extraTypes lets the serializer resolve derived types that appear in the XML.
			if (string.IsNullOrEmpty(value))
				return null;

			XmlSerializer bizObjXmlSerializer = GetSerializer(type, extraTypes);
			using (MemoryStream readStream = new MemoryStream(UTF8Encoding.UTF8.GetBytes(value))) {
				return bizObjXmlSerializer.Deserialize(readStream);
			}
		}

		/// <summary>
		/// Deserialize the XML string into an object instance
		/// </summary>
		/// <typeparam name="T">The type to determine which serializer to create</typeparam>
		/// <param name="value">The XML Serialization string</param>
		/// <returns>The deserialized instance of type T.</returns>
		public static T GetObject<T>(string value) {
			// Empty input returns default(T): null for reference types, zero for value types.
			if (string.IsNullOrEmpty(value))
				return default(T);

			XmlSerializer bizObjXmlSerializer = new XmlSerializer(typeof(T));
			using (MemoryStream readStream = new MemoryStream(UTF8Encoding.UTF8.GetBytes(value))) {
				// The cast throws if the root element deserializes to a type that is not T.
				return (T)bizObjXmlSerializer.Deserialize(readStream);
			}
		}

		/// <summary>
		/// Deserialize the XML string into an object instance
		/// </summary>
		/// <typeparam name="TXmlSer">The serializer type to use</typeparam>
		/// <typeparam name="T">The return type of the deserialized object, mainly for casting</typeparam>
		/// <param name="value">The XML Serialization string</param>
		/// <returns>The deserialized instance of type T.</returns>
		public static T GetObject<TXmlSer, T>(string value)
			where TXmlSer : XmlSerializer, new() {
			if (string.IsNullOrEmpty(value))
				return default(T);

			TXmlSer bizObjXmlSerializer = new TXmlSer();
			using (MemoryStream readStream = new MemoryStream(UTF8Encoding.UTF8.GetBytes(value))) {
				// The caller's serializer subclass decides the root type. T only casts the result.
				return (T)bizObjXmlSerializer.Deserialize(readStream);
			}
		}

		/// <summary>
		/// Deserialize the Xml string into an object instance
		/// </summary>
		/// <typeparam name="T">The type to determine which serializer to create</typeparam>
		/// <param name="value">The XML Serialization string</param>
		/// <returns>The deserialized instance</returns>
		public static T GetObject<T>(string value, params Type[] extraTypes) {
			if (string.IsNullOrEmpty(value))
				return default(T);

			XmlSerializer bizObjXmlSerializer = GetSerializer(typeof(T), extraTypes);
			using (MemoryStream readStream = new MemoryStream(UTF8Encoding.UTF8.GetBytes(value))) {
				return (T)bizObjXmlSerializer.Deserialize(readStream);
			}
		}

		/// <summary>
		/// Deserialize the Xml file into an object instance
		/// </summary>
		/// <typeparam name="T">The type to determine which serializer to create</typeparam>
		/// <param name="path">The path to the XML Serialization file</param>
		/// <returns>The deserialized instance</returns>
		public static T GetObjectFromFile<T>(string path) {
			// A null or empty path returns default(T). A missing file still throws from
			// File.OpenRead.
			if (string.IsNullOrEmpty(path))
				return default(T);

			XmlSerializer bizObjXmlSerializer = new XmlSerializer(typeof(T));
			using (FileStream readStream = File.OpenRead(path)) {
				return (T)bizObjXmlSerializer.Deserialize(readStream);
			}
		}

		/// <summary>
		/// Deserialize the Xml file into an object instance
		/// </summary>
		/// <typeparam name="T">The type to determine which serializer to create</typeparam>
		/// <param name="path">The path to the XML Serialization file</param>
		/// <returns>The deserialized instance</returns>
		public static T GetObjectFromFile<T>(string path, params Type[] extraTypes) {
			if (string.IsNullOrEmpty(path))
				return default(T);

			XmlSerializer bizObjXmlSerializer = GetSerializer(typeof(T), extraTypes);
			using (FileStream readStream = File.OpenRead(path)) {
				return (T)bizObjXmlSerializer.Deserialize(readStream);
			}
		}


		/// <summary>
		/// Serialize the object into an XML string
		/// </summary>
		/// <param name="type">The type.</param>
		/// <param name="value">The value to Serialze.</param>
		/// <returns>The XML string representing the Object</returns>
		public static string GetString(Type type, object value) {
			// Null serializes to an empty string, and GetObject turns that back into null, so the
			// pair round-trips null.
			if (value == null)
				return string.Empty;

			// serialize it instead
			XmlSerializer bizObjXmlSerializer = new XmlSerializer(type);

			using (MemoryStream writeMemStream = new MemoryStream()) {
				bizObjXmlSerializer.Serialize(writeMemStream, value);
				// GetBuffer returns the whole internal array, which can be longer than the data.
				// Only Length bytes are decoded, so no trailing zero bytes appear.
				return UTF8Encoding.UTF8.GetString(writeMemStream.GetBuffer(), 0, (int)writeMemStream.Length);
			}
		}

		/// <summary>
		/// Serializer the object into an XML string
		/// </summary>
		/// <typeparam name="T">The value type</typeparam>
		/// <param name="value">The value to serialize.</param>
		/// <returns>The XML string representing the Object</returns>
		public static string GetString<T>(T value) {
			// For value types T, value is never null, so this check only affects references and
			// nullables.
			if (value == null)
				return string.Empty;

			// serialize it instead
			XmlSerializer bizObjXmlSerializer = new XmlSerializer(typeof(T));

			using (MemoryStream writeMemStream = new MemoryStream()) {
				bizObjXmlSerializer.Serialize(writeMemStream, value);
				return UTF8Encoding.UTF8.GetString(writeMemStream.GetBuffer(), 0, (int)writeMemStream.Length);
			}
		}

		/// <summary>
		/// Serializer the object into an XML string
		/// </summary>
		/// <typeparam name="T">The value type</typeparam>
		/// <param name="value">The value to serialize.</param>
		/// <returns>The XML string representing the Object</returns>
		public static string GetString<T>(T value, params Type[] extraTypes) {
			if (value == null)
				return string.Empty;

			// serialize it instead
			XmlSerializer bizObjXmlSerializer = GetSerializer(typeof(T), extraTypes);

			using (MemoryStream writeMemStream = new MemoryStream()) {
				bizObjXmlSerializer.Serialize(writeMemStream, value);
				return UTF8Encoding.UTF8.GetString(writeMemStream.GetBuffer(), 0, (int)writeMemStream.Length);
			}
		}

		/// <summary>
		/// Serializer the object into an XML string
		/// </summary>
		/// <typeparam name="TXmlSer">The serializer type to use</typeparam>
		/// <typeparam name="T">The type of the value to serialize</typeparam>
		/// <param name="value">The object being serialized</param>
		/// <returns>The serialized XML string that represents the object</returns>
		public static string GetString<TXmlSer, T>(T value)
			where TXmlSer : XmlSerializer, new() {
			if (value == null)
				return string.Empty;

			TXmlSer bizObjXmlSerializer = new TXmlSer();
			using (MemoryStream writeMemStream = new MemoryStream()) {
				bizObjXmlSerializer.Serialize(writeMemStream, value);
				return UTF8Encoding.UTF8.GetString(writeMemStream.GetBuffer(), 0, (int)writeMemStream.Length);
			}
		}

		/// <summary>
		/// Serialize the object into an XML file
		/// </summary>
		/// <typeparam name="T">The value type</typeparam>
		/// <param name="path">The full path to the XML file.</param>
		/// <param name="value">The value to serialize.</param>
		public static void SaveObjectToFile<T>(string path, T value) {
			// Unlike GetString, null is rejected here, because writing an empty file could not be
			// read back.
			if (value == null)
				throw new ArgumentNullException("value");

			XmlSerializer bizObjXmlSerializer = new XmlSerializer(typeof(T));
			// FileMode.Create truncates any existing file at path.
			using (FileStream fs = new FileStream(path, FileMode.Create, FileAccess.Write)) {
				bizObjXmlSerializer.Serialize(fs, value);
				fs.Flush();
			}
		}

		/// <summary>
		/// Serialize the object into an XML file
		/// </summary>
		/// <typeparam name="T">The value type</typeparam>
		/// <param name="path">The full path to the XML file.</param>
		/// <param name="value">The value to serialize.</param>
		public static void SaveObjectToFile<T>(string path, T value, params Type[] extraTypes) {
			if (value == null)
				throw new ArgumentNullException("value");

			XmlSerializer bizObjXmlSerializer = GetSerializer(typeof(T), extraTypes);
			using (FileStream fs = new FileStream(path, FileMode.Create, FileAccess.Write)) {
				bizObjXmlSerializer.Serialize(fs, value);
				fs.Flush();
			}
		}
	}
}
