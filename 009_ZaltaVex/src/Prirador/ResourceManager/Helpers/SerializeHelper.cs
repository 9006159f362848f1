/*
 * Converts objects to and from JSON with two serializers. DataContractJsonSerializer honours
 * DataContract and DataMember names, such as those on the model classes, and a shared
 * JavaScriptSerializer handles plain types. The DataContract pair checks its input first, and
 * Deserialize swallows parse errors and returns the type's default. The JavaScriptSerializer pair
 * lets exceptions through.
 */
using Microsoft.SharePoint;
using System;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Web.Script.Serialization;

namespace Prirador.ResourceManager.Helpers
{
    public static class SerializeHelper
    {
        /// <summary>
        /// Created lazily by SerializerJS and shared by all callers; MaxJsonLength is raised to
        /// Int32.MaxValue so the default length limit does not reject large payloads.
        /// </summary>
        private static JavaScriptSerializer jsSerializer;

        private static JavaScriptSerializer SerializerJS
        {
            get
            {
                if (jsSerializer == null) jsSerializer = new JavaScriptSerializer
                {
                    MaxJsonLength = Int32.MaxValue
                };
                return jsSerializer;
            }
        }

        /// <summary>
        /// Serializes object to JSON string
        /// </summary>
        public static string Serialize<T>(T o, DataContractJsonSerializerSettings settings = null)
        {
            // Null input throws ArgumentNullException, with ObjectToJSON as the parameter name,
            // before any serializer is built.
            Guard.RequireNotNull(o, "ObjectToJSON");
            string json = string.Empty;          
            DataContractJsonSerializer serializer = settings != null 
                                                    ? new DataContractJsonSerializer(typeof(T), settings)
                                                    : new DataContractJsonSerializer(typeof(T));
            using (var ms = new MemoryStream())
            {                
                serializer.WriteObject(ms, o);
                // The stream must be rewound after writing; otherwise the reader starts at the end
                // and returns an empty string.
                ms.Position = 0;
                using (StreamReader sr = new StreamReader(ms))
                {
                    json = sr.ReadToEnd();
                }
            }
            return json;
        }

        /// <summary>
        /// Deserializes JSON string into object
        /// </summary>
        public static T Deserialize<T>(string json, DataContractJsonSerializerSettings settings = null)
        {
            Guard.RequireNotEmpty(json, "JSON");
            T result;
            try
            {
                DataContractJsonSerializer serializer = settings != null
                                        ? new DataContractJsonSerializer(typeof(T), settings)
                                        : new DataContractJsonSerializer(typeof(T));
                // The JSON text is encoded as UTF-8 bytes, which is what
                // DataContractJsonSerializer reads by default.
                using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                {
                    result = (T)serializer.ReadObject(ms);
                }

                return result;
            }
            catch
            {
                // Malformed JSON or a type mismatch yields null for reference types, and 0 or
                // false for value types, so callers cannot tell bad input from a real default
                // value.
                return default(T);
            }
        }

        /// <summary>
        /// Serializes object to JSON string (JavaScriptSerializer, not in DataContract)
        /// </summary>
        public static string JSSerialize<T>(T o)
        {
            return SerializerJS.Serialize(o);
        }

        /// <summary>
        /// Deserializes JSON string into object (JavaScriptSerializer, not in DataContract)
        /// </summary>
        public static T JSDeserialize<T>(string json)
        {
            return SerializerJS.Deserialize<T>(json);        
        }

    }
}
