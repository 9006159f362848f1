/*
 * Converts objects to and from XML strings with XmlSerializer, passing the text through UTF-8
 * bytes in an in-memory stream in each direction.
 */
using System.Linq;
using System.IO;
using System.Xml;
using System.Text;
using System.Xml.Serialization;

namespace Prirador.Licensing.Helpers
{
	public static class CustomXmlSerializer
	{
		public static T DeserializeXmlToObject<T>(string xml)
		{
			using (MemoryStream memStm = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(xml)))
			{
				using (StreamReader sr = new StreamReader(memStm, Encoding.UTF8))
				{
					XmlSerializer xmlSzr = new XmlSerializer(typeof(T));
					return (T)xmlSzr.Deserialize(sr);
				}
			}
		}

		public static string SerializeObjectToXmlString<T>(T obj)
		{
			string xml = string.Empty;
			using (MemoryStream mem = new MemoryStream())
			{
				using (XmlWriter xmlwriter = XmlWriter.Create(mem))
				{
					// This uses the runtime type rather than T, so a derived instance is
					// serialized with its own members, and a null obj fails here.
					XmlSerializer xsSubmit = new XmlSerializer(obj.GetType());
					xsSubmit.Serialize(xmlwriter, obj);
					xml = UTF8Encoding.UTF8.GetString(mem.ToArray());
				}
			}
			return xml;
		}
	}
}
