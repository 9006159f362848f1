/*
 * Converts objects to JSON strings and back with DataContractJsonSerializer, building the
 * serializer from each object's runtime type.
 */
using System;
using System.Linq;
using System.Text;
using System.Runtime.Serialization.Json;
using System.IO;

namespace Prirador.SharePoint.ResourceUtilizationView
{
    internal static class JsonHelper
    {
        public static string ToJson<T>(T obj)
        {
            // Using GetType lets derived types serialize with their own members; a null object
            // throws here.
            DataContractJsonSerializer serializer = new DataContractJsonSerializer(obj.GetType());
            MemoryStream ms = new MemoryStream();
            serializer.WriteObject(ms, obj);
            byte[] data = ms.ToArray();
            string retVal = System.Text.Encoding.UTF8.GetString(data, 0, data.Length);
            ms.Dispose();
            return retVal;
        }
        public static T FromJson<T>(string json)
        {
            // The instance is created only so its type can configure the serializer, so T needs a
            // public parameterless constructor.
            T obj = Activator.CreateInstance<T>();
            // The string is turned into UTF-16 bytes before it is read.
            MemoryStream ms = new MemoryStream(Encoding.Unicode.GetBytes(json
));
            DataContractJsonSerializer serializer = new DataContractJsonSerializer(obj.GetType());
            obj = (T)serializer.ReadObject(ms);
            ms.Close();
            ms.Dispose();
            return obj;



        }
    }
}
