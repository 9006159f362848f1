using System;
using System.IO;
using System.Text;
using System.Windows;
using System.Runtime.Serialization.Json;

namespace Prirador.ResourceUtilization.View
{
    /// <summary>
    /// Class contain a little set a tools 
    /// </summary>
    internal static class JsonHelper
    {
        /// <summary>
        /// Serialyze object to string
        /// </summary>
        /// <typeparam name="T">The type of object which will be serialize</typeparam>
        /// <param name="value">Exemplare of object which will be serialize</param>
        /// <returns>String which contain JSON </returns>
        public static string Serialize<T>(T value)
        {
            // Create instance of DataContractJsonSerializer with object type as input
            DataContractJsonSerializer dataContractJsonSerializer = 
                new DataContractJsonSerializer(value.GetType());
            // The serializer uses the runtime type of value, not T, so a derived object is written
            // with its own contract. A null value throws when GetType is called.
            MemoryStream memoryStream = new MemoryStream();

            // Start serialization and save in stream
            dataContractJsonSerializer.WriteObject(memoryStream, value);

            // Save data from stream to string
            byte[] jsonArray = memoryStream.ToArray();
            // The serializer writes UTF-8, so the bytes are decoded with the same encoding.
            var result = Encoding.UTF8.GetString(jsonArray, 0, jsonArray.Length);

            // Close stream and return string
            memoryStream.Dispose();
            // The stream is disposed only after the bytes are copied out, and it is not disposed
            // if WriteObject throws.
            return result;
        }

        /// <summary>
        /// Desirialaze JSON
        /// </summary>
        /// <typeparam name="T">Type of object which will be desirealize</typeparam>
        /// <param name="json">String which contain JSON</param>
        /// <returns>Desirealuzing object</returns>
        public static T Deserialize<T>(string json)
        {
            // Create result object
            T serializeingObj = Activator.CreateInstance<T>();

            // Create stream from JSON string
            MemoryStream memoryStream = new MemoryStream(Encoding.Unicode.GetBytes(json));
            
            // Create instacnce of DataContractJsonSerilizer with type of serializing object as input
            DataContractJsonSerializer dataContractJsonSerializer = 
                new DataContractJsonSerializer(serializeingObj.GetType());
            
            // Desirelize JSON by serializer and stream, save in result object
            serializeingObj = (T)dataContractJsonSerializer.ReadObject(memoryStream);
            
            // Clode stream and return sesirelizate object
            memoryStream.Close();
            // T must have a public parameterless constructor, because an instance is created only
            // to get its type. Deserialize reads UTF-16 bytes from Encoding.Unicode, which differs
            // from the UTF-8 that Serialize writes.
            memoryStream.Dispose();
            // The returned object comes from ReadObject, and the instance created earlier is
            // discarded.
            return serializeingObj;
        }
    }
}
