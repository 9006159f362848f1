/*
 * Converts configuration values to and from strings according to a given type. Strings pass
 * through unchanged, Type values use the assembly-qualified name and enums use their member names.
 * A fixed set of primitives uses ToString and Parse, and every other type falls back to
 * XmlSerializer. A null value in either direction yields null, and XML errors are rethrown wrapped
 * in an exception with a generic message.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Globalization;

namespace Prirador.SharePoint.BulkCheckIn.Configuration
{
	public class ConfigSettingSerializer
	{
		public string Serialize(Type type, object value)
		{
			return ConfigSettingSerializer_SerializeEvent(type, value);
		}

		public object Deserialize(Type type, string value)
		{
			return ConfigSettingSerializer_DeserializeEvent(type, value);
		}

		private string ConfigSettingSerializer_SerializeEvent(Type t, object o)
		{
			if (o == null)
			{
				return null;
			}
			string result = null;

			if (typeof(string) == t)
			{
				result = o as string;
			}
			else if (typeof(Type) == t)
			{
				result = ((Type)o).AssemblyQualifiedName;
			}
			else if (t.IsEnum)
			{
				result = o.ToString();
			}
			else
			{
				result = SimpleTypesSerialize(t, o);
			}

			// Still null for non-primitive types and for primitives outside the fixed list, such
			// as long or short; both are then written as XML.
			if (result == null)
			{
				using (StringWriter sw = new StringWriter(CultureInfo.InvariantCulture))
				{
					try
					{
						XmlSerializer xs = new XmlSerializer(t);
						xs.Serialize(sw, o);
						result = sw.ToString();
					}
					catch (Exception ex)
					{
						Exception exception = new Exception("Error on serializing configuration data", ex);
						throw exception;
					}
				}
			}

			return result;
		}

		private object ConfigSettingSerializer_DeserializeEvent(Type t, string str)
		{
			object result = null;

			if (str == null)
			{
				return null;
			}

			if (typeof(string) == t)
			{
				result = str;
			}
			else if (typeof(Type) == t)
			{
				result = Type.GetType(str);
			}
			else if (t.IsEnum)
			{
				// Enum.Parse throws on a name that is not a member of the enum, and that exception
				// reaches the caller unwrapped.
				result = Enum.Parse(t, str);
			}

			if (result == null)
			{
				result = SimpleTypesParse(t, str);
			}

			if (result == null)
			{
				using (StringReader sr = new StringReader(str))
				{
					try
					{
						XmlSerializer xs = new XmlSerializer(t);
						// The reader rejects DTDs and uses no resolver, so a document that
						// declares a DTD makes Deserialize throw, and that error is wrapped below.
						XmlReaderSettings settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
						using (XmlReader reader = XmlReader.Create(sr, settings))
						{
							result = xs.Deserialize(reader);
						}
					}
					catch (Exception ex)
					{
						Exception exception = new Exception("Error on deserializing configuration data", ex);
						throw exception;
					}
				}
			}

			return result;
		}

		private static string SimpleTypesSerialize(Type t, object o)
		{
			string result = null;
			if (t.IsPrimitive)
			{
				// Only these types are converted with ToString; long, ulong, short, ushort and the
				// other primitives return null and go to XML.
				if (typeof(bool) == t
				|| typeof(byte) == t
				|| typeof(sbyte) == t
				|| typeof(char) == t
				|| typeof(double) == t
				|| typeof(float) == t
				|| typeof(int) == t
				|| typeof(uint) == t
				|| typeof(float) == t)
				{
					result = o.ToString();
				}
			}

			return result;
		}

		private static object SimpleTypesParse(Type t, string str)
		{
			object result = null;
			if (t.IsPrimitive)
			{
				// A string that does not parse, for example "abc" for int, throws FormatException
				// straight to the caller, unlike the wrapped XML errors.
				if (typeof(bool) == t)
				{
					result = bool.Parse(str);
				}
				if (typeof(byte) == t)
				{
					result = byte.Parse(str);
				}
				if (typeof(sbyte) == t)
				{
					result = sbyte.Parse(str);
				}
				if (typeof(double) == t)
				{
					result = double.Parse(str);
				}
				if (typeof(char) == t)
				{
					result = char.Parse(str);
				}
				if (typeof(float) == t)
				{
					result = float.Parse(str);
				}
				if (typeof(int) == t)
				{
					result = int.Parse(str);
				}
				if (typeof(uint) == t)
				{
					result = uint.Parse(str);
				}
				if (typeof(float) == t)
				{
					result = float.Parse(str);
				}

			}
			return result;
		}
	}
}
