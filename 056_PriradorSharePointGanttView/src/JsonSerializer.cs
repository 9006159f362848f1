/*
 * Converts objects to and from JSON text with DataContractJsonSerializer, writing and reading
 * through an in-memory stream.
 */
using System;
using System.Text;
using System.IO;
using System.Runtime.Serialization.Json;

namespace Prirador.SharePoint.GanttView
{
    static class JsonSerializer
    {
        public static string ToJson<T>(T obj)
        {
            // The serializer is built from the runtime type, so a derived object passed as its
            // base type is written with its own members; a null obj throws NullReferenceException
            // here.
            DataContractJsonSerializer jsonSerializer = new DataContractJsonSerializer(obj.GetType());

            using (MemoryStream memoryStream = new MemoryStream())
            {
                jsonSerializer.WriteObject(memoryStream, obj);
                byte[] jsonBytes = memoryStream.ToArray();
                string jsonString = Encoding.UTF8.GetString(jsonBytes, 0, jsonBytes.Length);
                memoryStream.Dispose();
                return jsonString;
            }
        }

        public static T FromJson<T>(string json)
        {
           // An instance is created only to learn its type and is then replaced by the
           // deserialized one, so T needs a public parameterless constructor.
           T obj = Activator.CreateInstance<T>();
           // The text is encoded as UTF-16 (Encoding.Unicode) before the reader sees it, whereas
           // ToJson decodes its output as UTF-8.
           using (MemoryStream memoryStream = new MemoryStream(Encoding.Unicode.GetBytes(json)))
           {
               DataContractJsonSerializer jsonSerializer = new DataContractJsonSerializer(obj.GetType());
               obj = (T)jsonSerializer.ReadObject(memoryStream);
               memoryStream.Close();
               memoryStream.Dispose();
               return obj;
           }
        }
    }
}
