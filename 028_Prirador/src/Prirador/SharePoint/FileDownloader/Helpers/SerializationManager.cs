/*
 * Turns a data-contract object into JSON text: DataContractJsonSerializer writes into a memory
 * stream keyed to the declared type T, and the bytes are decoded as UTF-8.
 */
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;

namespace Prirador.SharePoint.FileDownloader.Helpers
{
    /// <summary>JSON of a data contract (defined nowhere; written from Fault.ToJson).</summary>
    internal static class SerializationManager
    {
        internal static string Serialize<T>(T value)
        {
            using (var stream = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(T)).WriteObject(stream, value);
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }
    }
}
