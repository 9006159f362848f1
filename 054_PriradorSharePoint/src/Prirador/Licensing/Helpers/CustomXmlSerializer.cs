/*
 * Converts objects to and from XML strings with XmlSerializer, using UTF-8 bytes in both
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
		public static T DeserializeXmlToObject<T>(string xml)
		{
			using (MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(xml)))
			using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
			{
				// The serializer is built for T, so the XML must match T's mapping or Deserialize
				// throws.
				XmlSerializer xmlSerializer = new XmlSerializer(typeof(T));

				return (T)xmlSerializer.Deserialize(reader);
			}
		}

		public static string SerializeObjectToXmlString<T>(T obj)
		{
			string xmlString = string.Empty;

			using (MemoryStream stream = new MemoryStream())
			using (XmlWriter writer = XmlWriter.Create(stream))
			{
				// Uses the runtime type rather than T, so a derived instance keeps its own
				// members; a null obj throws here.
				XmlSerializer xmlSerializer = new XmlSerializer(obj.GetType());
				xmlSerializer.Serialize(writer, obj);

				xmlString = Encoding.UTF8.GetString(stream.ToArray());
			}

			return xmlString;
		}
	}
}
