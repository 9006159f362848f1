using System;

namespace Prirador.SharePoint.FileUploader.Controls
{
    /// <summary>The URL check PropertyWindow calls before OK (written from that call; 042 builds this control without it).</summary>
    public partial class UrlPropertyControl
    {
        /// <summary>Throws when the value's URL ("url, description") is not an absolute URL.</summary>
        public void ValidateURL(object value)
        {
            new Uri(new SPFieldUrlValue((string)value).Url, UriKind.Absolute);
        }
    }
}
