using System;

namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp.Ibb
{
    /// <summary>
    /// The 'open' element.
    /// </summary>
    public class Open : XmppElement
    {
        /// <summary>
        /// The name of the tag is 'open'.
        /// </summary>
        public const string TagName = "open";

        /// <summary>
        /// Initializes a new instance of the <see cref="Open"/> class.
        /// </summary>
        /// <param name="ownerDocument">The ownerDocument.</param>
        public Open(XmppDocument ownerDocument)
            : base("open", "http://jabber.org/protocol/ibb", ownerDocument) { }

        /// <summary>
        /// Gets or sets the stream session ID.
        /// </summary>
        /// <value>The stream session ID.</value>
        public string Sid
        {
            // Stream session ID carried in the sid attribute; no validation is applied on either
            // side.
            get { return this.GetAttribute("sid"); }
            set { this.SetAttribute("sid", value); }
        }

        /// <summary>
        /// Gets or sets the block size of the data used in the IBB connection.
        /// </summary>
        /// <value>The size of the block.</value>
        public int BlockSize
        {
            // The attribute value goes straight to int.Parse, so a missing or non-numeric
            // block-size throws here rather than yielding a default.
            get { return int.Parse(this.GetAttribute("block-size")); }
            set
            {
                // Zero passes this check; only negative sizes are refused before the attribute is
                // written.
                if (value < 0)
                    throw new ArgumentOutOfRangeException("block-size");
                this.SetAttribute("block-size", value.ToString());
            }
        }
    }
}
