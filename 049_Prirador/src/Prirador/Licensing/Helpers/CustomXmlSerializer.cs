/*
 * Converts objects to and from XML text with XmlSerializer, passing through UTF-8 byte streams in
 * both directions. Reading rejects DTDs and resolves no external resources.
 */
using ZaltaVex.Licensing.v3;
using ZaltaVex.Licensing.v3.Setup;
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
			T result;
			using (MemoryStream memoryStream = new MemoryStream(Encoding.UTF8.GetBytes(xml)))
			{
				using (StreamReader textReader = new StreamReader(memoryStream, Encoding.UTF8))
				{
					XmlReaderSettings settings = new XmlReaderSettings();
					// Prohibit makes any DOCTYPE in the input throw instead of being expanded, and
					// the null resolver stops external entities or schemas from being fetched.
					settings.DtdProcessing = DtdProcessing.Prohibit;
					settings.XmlResolver = null;
					using (XmlReader xmlReader = XmlReader.Create(textReader, settings))
					{
						XmlSerializer xmlSerializer = new XmlSerializer(typeof(T));
						result = (T)((object)xmlSerializer.Deserialize(xmlReader));
					}
				}
			}
			return result;
		}

		public static string SerializeObjectToXmlString<T>(T obj)
		{
			string text = string.Empty;
			using (MemoryStream memoryStream = new MemoryStream())
			{
				using (XmlWriter xmlWriter = XmlWriter.Create(memoryStream))
				{
					// Uses the runtime type rather than T, so a derived object is serialized with
					// its own members.
					XmlSerializer xmlSerializer = new XmlSerializer(obj.GetType());
					xmlSerializer.Serialize(xmlWriter, obj);
					text = Encoding.UTF8.GetString(memoryStream.ToArray());
				}
			}
			return text;
		}
	}
}
