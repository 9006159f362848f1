namespace Mediachase.BusinessFoundation.Data
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Xml;
	using System.Xml.Serialization;
	using System.Text;

	/// <summary>
	/// Reading turns off external resolving; writing always uses UTF-8 bytes.
	/// </summary>
	public static class McXmlSerializer
	{
		/// <summary>
		/// Creates a reader that does not resolve external entities.
		/// </summary>
		/// <param name="stream">The stream.</param>
		/// <returns></returns>
		private static XmlReader CreateReader(Stream stream)
		{
			XmlReaderSettings settings = new XmlReaderSettings();
			// With no resolver, external entities and DTDs are never fetched while reading.
			settings.XmlResolver = null;
			return XmlReader.Create(stream, settings);
		}

		private static readonly Dictionary<string, XmlSerializer> _extraTypesSerializers = new Dictionary<string, XmlSerializer>();
		private static readonly object _extraTypesLock = new object();

		/// <summary>
		/// Returns a shared serializer for the type and extra types, creating it once.
		/// </summary>
		private static XmlSerializer GetSerializer(Type type, Type[] extraTypes)
		{
			StringBuilder key = new StringBuilder(type == null ? string.Empty : type.AssemblyQualifiedName);
			if (extraTypes != null)
				foreach (Type extraType in extraTypes)
					key.Append('|').Append(extraType == null ? string.Empty : extraType.AssemblyQualifiedName);
			string keyText = key.ToString();
			lock (_extraTypesLock)
			{
				XmlSerializer xs;
				if (!_extraTypesSerializers.TryGetValue(keyText, out xs))
				{
					xs = new XmlSerializer(type, extraTypes);
					_extraTypesSerializers.Add(keyText, xs);
				}
				return xs;
			}
		}

		#region GetObject
		/// <summary>
		/// Gets the object.
		/// </summary>
		/// <param name="type">The type.</param>
		/// <param name="value">The value.</param>
		/// <returns></returns>
		public static object GetObject(Type type, string value)
		{
			// Null or empty input gives null instead of a parse error.
			if (string.IsNullOrEmpty(value))
				return null;

			XmlSerializer xs = new XmlSerializer(type);
			using (MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(value)))
				return xs.Deserialize(CreateReader(ms));
		}

		/// <summary>
		/// Gets the object.
		/// </summary>
		/// <param name="type">The type.</param>
		/// <param name="value">The value.</param>
		/// <returns></returns>
		public static object GetObject(Type type, string value, params Type[] extraTypes)
		{
			if (string.IsNullOrEmpty(value))
				return null;

			XmlSerializer xs = GetSerializer(type, extraTypes);
			using (MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(value)))
				return xs.Deserialize(CreateReader(ms));
		}

		/// <summary>
		/// Gets the object.
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <param name="value">The value.</param>
		/// <returns></returns>
		public static T GetObject<T>(string value)
		{
			// Empty input gives default(T): null for classes, zero for value types.
			if (string.IsNullOrEmpty(value))
				return default(T);

			XmlSerializer xs = new XmlSerializer(typeof(T));
			using (MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(value)))
				return (T)xs.Deserialize(CreateReader(ms));
		}

		/// <summary>
		/// GetObject<TXmlSer , T>
		/// </summary>
		/// <typeparam name="TXmlSer"></typeparam>
		/// <typeparam name="T"></typeparam>
		/// <param name="value"></param>
		/// <returns></returns>
		public static T GetObject<TXmlSer , T>(string value) where TXmlSer :  XmlSerializer, new()
		{
			if (string.IsNullOrEmpty(value))
				return default(T);

			// A custom XmlSerializer subclass with a parameterless constructor fixes the type on
			// its own.
			TXmlSer xs = new TXmlSer();
			using (MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(value)))
				return (T)xs.Deserialize(CreateReader(ms));
		} 
		#endregion

		/// <summary>
		/// Gets the object.
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <param name="value">The value.</param>
		/// <returns></returns>
		public static T GetObject<T>(string value, params Type[] extraTypes)
		{
			if (string.IsNullOrEmpty(value))
				return default(T);

			XmlSerializer xs = GetSerializer(typeof(T), extraTypes);
			using (MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(value)))
				return (T)xs.Deserialize(CreateReader(ms));
		}

		/// <summary>
		/// Gets the object from file.
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <param name="path">The path.</param>
		/// <returns></returns>
		public static T GetObjectFromFile<T>(string path)
		{
			// An empty path gives default(T); a missing file makes File.OpenRead throw.
			if (string.IsNullOrEmpty(path))
				return default(T);

			XmlSerializer xs = new XmlSerializer(typeof(T));
			using (FileStream fs = File.OpenRead(path))
				return (T)xs.Deserialize(CreateReader(fs));
		}

		/// <summary>
		/// Gets the object from file.
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <param name="path">The path.</param>
		/// <param name="extraTypes">extra Types</param>
		/// <returns></returns>
		public static T GetObjectFromFile<T>(string path, params Type[] extraTypes)
		{
			if (string.IsNullOrEmpty(path))
				return default(T);

			XmlSerializer xs = GetSerializer(typeof(T), extraTypes);
			using (FileStream fs = File.OpenRead(path))
				return (T)xs.Deserialize(CreateReader(fs));
		}

		#region GetString
		/// <summary>
		/// Gets the string.
		/// </summary>
		/// <param name="type">The type.</param>
		/// <param name="value">The value.</param>
		/// <returns></returns>
		public static string GetString(Type type, object value)
		{
			// Null serializes to the empty string, which GetObject reads back as null.
			if (value == null)
				return string.Empty;

			XmlSerializer xs = new XmlSerializer(type);
			using (MemoryStream ms = new MemoryStream())
			{
				xs.Serialize(ms, value);
				// GetBuffer may be longer than the data, so only Length bytes are decoded; the
				// result keeps the UTF-8 byte order mark.
				return Encoding.UTF8.GetString(ms.GetBuffer(), 0, (int)ms.Length);
			}
		}

		/// <summary>
		/// Gets the string.
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <param name="value">The value.</param>
		/// <returns></returns>
		public static string GetString<T>(T value)
		{
			if (value == null)
				return string.Empty;

			XmlSerializer xs = new XmlSerializer(typeof(T));
			using (MemoryStream ms = new MemoryStream())
			{
				xs.Serialize(ms, value);
				return Encoding.UTF8.GetString(ms.GetBuffer(), 0, (int)ms.Length);
			}
		}

		/// <summary>
		/// Gets the string.
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <param name="value">The value.</param>
		/// <returns></returns>
		public static string GetString<T>(T value, params Type[] extraTypes)
		{
			if (value == null)
				return string.Empty;

			XmlSerializer xs = GetSerializer(typeof(T), extraTypes);
			using (MemoryStream ms = new MemoryStream())
			{
				xs.Serialize(ms, value);
				return Encoding.UTF8.GetString(ms.GetBuffer(), 0, (int)ms.Length);
			}
		}

		/// <summary>
		/// GetString<TXmlSer , T>
		/// </summary>
		/// <typeparam name="TXmlSer"></typeparam>
		/// <typeparam name="T"></typeparam>
		/// <param name="value"></param>
		/// <returns></returns>
		public static string GetString<TXmlSer, T>(T value) where TXmlSer : XmlSerializer, new()
		{
			if (value == null)
				return string.Empty;

			TXmlSer xs = new TXmlSer();
			using (MemoryStream ms = new MemoryStream())
			{
				xs.Serialize(ms, value);
				return Encoding.UTF8.GetString(ms.GetBuffer(), 0, (int)ms.Length);
			}
		} 
		#endregion

		/// <summary>
		/// Saves the object to file.
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <param name="path">The path.</param>
		/// <param name="value">The value.</param>
		public static void SaveObjectToFile<T>(string path, T value)
		{
			if (value == null)
				throw new ArgumentNullException("value");

			XmlSerializer xs = new XmlSerializer(typeof(T));
			// FileMode.Create cuts an existing file, so a failed write leaves it partly written.
			using (FileStream fs = new FileStream(path, FileMode.Create, FileAccess.Write))
			{
				xs.Serialize(fs, value);
				fs.Flush();
			}
		}

		/// <summary>
		/// SaveObjectToFile
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <param name="path">The path.</param>
		/// <param name="value">object value</param>
		/// <param name="extraTypes">Type[] extraTypes</param>
		public static void SaveObjectToFile<T>(string path, T value, params Type[] extraTypes)
		{
			if (value == null)
				throw new ArgumentNullException("value");

			XmlSerializer xs = GetSerializer(typeof(T), extraTypes);
			using (FileStream fs = new FileStream(path, FileMode.Create, FileAccess.Write))
			{
				xs.Serialize(fs, value);
				fs.Flush();
			}
		}
	}
}
