/*
 * Data contract pairing a URL with a long size; ToJson returns whatever string the
 * ToJavaScriptString helper produces for it.
 */
using System.Runtime.Serialization;
using Prirador.SharePoint.FileDownloader.Helpers;

namespace Prirador.SharePoint.FileDownloader.Model
{
    [DataContract]
    public class AttachInfo
    {
        [DataMember]
        public string Url { get; set; }
        [DataMember]
        public long Size { get; set; }
        internal string ToJson()
        {
            return this.ToJavaScriptString();
        }
    }
}
