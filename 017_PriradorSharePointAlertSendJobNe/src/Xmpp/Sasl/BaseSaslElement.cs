using System;
using System.Text;

namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp.Sasl
{
    /// <summary>
    /// Base class for SASL elements.
    /// </summary>
    public abstract class BaseSaslElement : XmppElement
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="BaseSaslElement"/> class.
        /// </summary>
        /// <param name="name">Name of the element.</param>
        /// <param name="saslNamespace">The SASL namespace.</param>
        /// <param name="ownerDocument">The ownerDocument.</param>
        protected BaseSaslElement(string name, string saslNamespace, XmppDocument ownerDocument) :
            base(name, saslNamespace, ownerDocument)
        { }

        /// <summary>
        /// Gets or sets the inner text base64.
        /// </summary>
        /// <value>The inner text base64.</value>
        public string Base64InnerText
        {
            get
            {
                // Throws FormatException if the text is not valid base64; check InnerTextIsBase64
                // first.
                byte[] bytes = Convert.FromBase64String(this.InnerText);
                return Encoding.UTF8.GetString(bytes, 0, bytes.Length);
            }
            set
            {
                // UTF-8 then base64; for example "a" becomes "YQ==".
                byte[] bytes = Encoding.UTF8.GetBytes(value);
                this.InnerText = Convert.ToBase64String(bytes, 0, bytes.Length);
            }
        }

        /// <summary>
        /// Gets a value indicating whether [inner text is base64].
        /// </summary>
        /// <value><c>true</c> if [inner text is base64]; otherwise, <c>false</c>.</value>
        public bool InnerTextIsBase64
        {
            get
            {
                try
                {
                    // The decoded bytes are thrown away; only whether decoding succeeds matters.
                    Convert.FromBase64String(this.InnerText);
                    return true;
                }
                catch
                {
                    return false;
                }
            }
        }
    }
}
