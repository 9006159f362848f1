namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp
{
    /// <summary>
    /// The 'iq' element.
    /// </summary>
    public class Iq : Stanza
    {
        /// <summary>
        /// The 'iq' tag name.
        /// </summary>
        public const string TagName = "iq";

        /// <summary>
        /// Initializes a new instance of the <see cref="Iq"/> class.
        /// </summary>
        /// <param name="ownerDocument">The ownerDocument.</param>
        public Iq(XmppDocument ownerDocument) : base(TagName, ownerDocument) { }
    }
}
