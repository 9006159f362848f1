/*
 * Converts objects to and from JSON with two serializers: DataContractJsonSerializer through a
 * memory stream for Serialize and Deserialize, and one shared JavaScriptSerializer for the JS
 * variants. Serialize throws on a null object, while Deserialize throws only on null or empty text
 * and turns any parsing failure into default(T).
 */
using System;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Web.Script.Serialization;

namespace Prirador.KanbanTaskManager.Helpers
{
    public static class SerializeHelper
    {
        private static JavaScriptSerializer _jsSerializer;
        private static JavaScriptSerializer jsSerializer
        {
            get
            {
                // Created on first use and reused afterwards; MaxJsonLength is raised to
                // Int32.MaxValue so that large payloads are not rejected by the default limit.
                if (_jsSerializer == null)
                {
                    _jsSerializer = new JavaScriptSerializer { MaxJsonLength = Int32.MaxValue };
                }
                return _jsSerializer;
            }
        }

        public static string Serialize<T>(T o, DataContractJsonSerializerSettings settings = null)
        {
            Guard.ThrowIfNull(o, "ObjectToJSON");

            DataContractJsonSerializer serializer = settings == null ?
                                    new DataContractJsonSerializer(typeof(T)) :
                                    new DataContractJsonSerializer(typeof(T), settings);
            string jsonText = string.Empty;
            using (MemoryStream stream = new MemoryStream())
            {
                serializer.WriteObject(stream, o);
                // The writer leaves the stream at its end, so it must be rewound to 0 or ReadToEnd
                // would return an empty string.
                stream.Position = 0;
                using (StreamReader sr = new StreamReader(stream))
                {
                    jsonText = sr.ReadToEnd();
                }
            }
            return jsonText;
        }

        public static T Deserialize<T>(string json, DataContractJsonSerializerSettings settings = null)
        {
            Guard.ThrowIfNullOrEmpty(json, "JSON");
            try
            {
                DataContractJsonSerializer deserializer = settings == null ?
                                    new DataContractJsonSerializer(typeof(T)) :
                                    new DataContractJsonSerializer(typeof(T), settings);

                T result;
                using (MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                {
                    result = (T)deserializer.ReadObject(stream);
                }
                return result;
            }
            catch (Exception)
            {
                // Malformed JSON or a type mismatch yields null for reference types, so callers
                // get no exception and must handle that value themselves.
                return default(T);
            }
        }

        public static string JSSerialize<T>(T o)
        {
            return jsSerializer.Serialize(o);
        }

        public static T JSDeserialize<T>(string json)
        {
            return jsSerializer.Deserialize<T>(json);
        }
    }
}
