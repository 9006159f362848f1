using System;
using System.Web.Script.Serialization;

namespace Prirador.ResourceUtilization
{
    internal static class SerializationHelper
    {
        /// <summary>
        /// Perform a deep copy of the class.
        /// </summary>
        /// <typeparam name="T">The type of class being copied.</typeparam>
        /// <param name="source">The class instance to copy.</param>
        /// <returns>A copy of the class.</returns>
        public static T DeepCopy<T>(T source)
        {
            // Accepts only types marked [Serializable], although the copy itself goes through
            // JSON.
            if (!typeof(T).IsSerializable)
            {
                throw new ArgumentException("The type must be serializable.", "source");
            }

            // Don't serialize a null object, simply return the default for that object
            if (Object.ReferenceEquals(source, null))
            {
                return default(T);
            }
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            // Raised so large objects copy without hitting the default JSON length limit. Fields
            // and read-only properties are not copied and keep their defaults.
            serializer.MaxJsonLength = int.MaxValue;
            return serializer.Deserialize<T>(serializer.Serialize(source));
        }
    }
}
