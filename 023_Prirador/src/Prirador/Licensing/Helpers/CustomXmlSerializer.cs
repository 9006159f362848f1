/*
 * Converts objects to and from XML text with XmlSerializer. Deserialize reads the input string as
 * UTF-8 bytes, and Serialize2 decodes the bytes written to an in-memory stream as UTF-8.
 */
using System.Linq;
using System.Text;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace Prirador.Licensing.Helpers
{
	public static class CustomXmlSerializer
	{
		internal static T Deserialize<T>(string input)
		{
			using (var ms = new StreamReader(new MemoryStream(Encoding.UTF8.GetBytes(input)), Encoding.UTF8))
			{
				var ser = new XmlSerializer(typeof(T));
				return (T)ser.Deserialize(ms);
			}
		}

		internal static string Serialize2<T>(T ObjectToSerialize)
		{
			string serializedObject = string.Empty;
			using (var stringWriter = new MemoryStream())
			using (var xw = XmlWriter.Create(stringWriter))
			{
				// The serializer uses the runtime type rather than T, so a derived instance is
				// written with its own members, and a null argument throws here.
				var xs = new XmlSerializer(ObjectToSerialize.GetType());
				xs.Serialize(xw, ObjectToSerialize);
				serializedObject = Encoding.UTF8.GetString(stringWriter.ToArray());
			}
			return serializedObject;
		}
	}
}
