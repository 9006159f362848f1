/*
 * Turns objects into XML text and back with XmlSerializer, either in memory or through a file. The
 * file methods only wrap the string ones and read or write the whole file at once.
 */
using System.IO;
using System.Xml.Serialization;

namespace Prirador.SharePoint.ListFormDesigner.XmlTools
{
    /// <summary>
    /// Loads and saves an object as XML with XmlSerializer (written from FormDocument's calls).
    /// </summary>
    public static class Serializer
    {
        public static T LoadFromString<T>(string xml)
        {
            using (var reader = new StringReader(xml))
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
        }

        public static T LoadFromFile<T>(string file)
        {
            return LoadFromString<T>(File.ReadAllText(file));
        }

        public static string GetString<T>(T value)
        {
            using (var writer = new StringWriter())
            {
                // Serializing into a StringWriter puts encoding="utf-16" in the XML declaration.
                new XmlSerializer(typeof(T)).Serialize(writer, value);
                return writer.ToString();
            }
        }

        public static void SaveToFile<T>(string file, T value)
        {
            File.WriteAllText(file, GetString(value));
        }
    }
}
