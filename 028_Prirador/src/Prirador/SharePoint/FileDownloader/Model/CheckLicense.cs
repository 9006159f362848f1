/*
 * Data contract carrying a boolean Status and a Message string, serialized under those exact
 * member names.
 */
using System.Runtime.Serialization;

namespace Prirador.SharePoint.FileDownloader.Model
{
    [DataContract]
    public class CheckLicense
    {
        #region Properties

        [DataMember(Name = "Status")]
        public bool Status { get; set; }

        [DataMember(Name = "Message")]
        public string Message { get; set; }

        #endregion
    }
}
