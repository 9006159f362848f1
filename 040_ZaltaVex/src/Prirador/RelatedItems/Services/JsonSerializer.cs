/*
 * Wraps JavaScriptSerializer behind ISerializer, so field settings and form payloads share one
 * JSON format; each instance reuses a single serializer for all calls.
 */
using System.Web.Script.Serialization;

namespace Prirador.RelatedItems.Services
{
    internal class JsonSerializer : ISerializer
    {
        readonly JavaScriptSerializer _serializer;

        internal JsonSerializer()
        {
            _serializer = new JavaScriptSerializer();
        }

        public string Serialize<T>(T source)
        {
            return _serializer.Serialize(source);
        }

        public T Deserialize<T>(string source)
        {
            return _serializer.Deserialize<T>(source);
        }
    }
}
