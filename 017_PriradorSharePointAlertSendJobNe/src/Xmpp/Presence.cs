using System;

namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp
{
    /// <summary>
    /// The 'presence' element.
    /// </summary>
    public class Presence : Stanza
    {
        /// <summary>
        /// The tag name.
        /// </summary>
        public const string TagName = "presence";

        #region Constants
        /// <summary>
        /// Type value when the presence is unavailable.
        /// </summary>
        public const string UnavailableTypeName = "unavailable";

        /// <summary>
        /// Type value when the presence is requesting subscribe.
        /// </summary>
        public const string SubscribeTypeName = "subscribe";

        /// <summary>
        /// Type value when the presence confirm the subscribe.
        /// </summary>
        public const string SubscribedTypeName = "subscribed";

        /// <summary>
        /// Type value when the presence is requesting unsubscribe.
        /// </summary>
        public const string UnsubscribeTypeName = "unsubscribe";

        /// <summary>
        /// Type value when the presence confirm the unsubscribe.
        /// </summary>
        public const string UnsubscribedTypeName = "unsubscribed";

        /// <summary>
        /// Type value when the presence is probing.
        /// </summary>
        public const string ProbeTypeName = "probe";

        /// <summary>
        /// Type value when the presence was origined from an error.
        /// </summary>
        public const string ErrorTypeName = "error";

        /// <summary>
        /// Type value when the presence is invisible.
        /// </summary>
        public const string InvisibleTypeName = "invisible";

        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="Presence"/> class.
        /// </summary>
        /// <param name="ownerDocument">The ownerDocument.</param>
        public Presence(XmppDocument ownerDocument)
            : base(TagName, ownerDocument) { }

        /// <summary>
        /// Gets or sets the type of the presence.
        /// </summary>
        /// <value>The type of the presence.</value>
        public PresenceType PresenceType
        {
            get
            {
                // The type string is checked against the known presence type strings before it is
                // mapped to a presence type; when the check fails the result is Unavailable.
                if (XmppElementUtil.CanGetPresenceType(this.Type))
                    return XmppElementUtil.GetPresenceType(this.Type);
                else
                    return PresenceType.Unavailable;
            }
            set { this.Type = XmppElementUtil.GetString(value); }
        }

        /// <summary>
        /// Gets or sets the presence show.
        /// </summary>
        /// <value>The show.</value>
        public string Show
        {
            get { return this.GetChildNodeInnerText("show", this.NamespaceURI); }
            set { this.SetChildNodeInnerText("show", this.NamespaceURI, value); }
        }

        /// <summary>
        /// Gets or sets the status.
        /// </summary>
        /// <value>The status.</value>
        public string Status
        {
            get { return this.GetChildNodeInnerText("status", this.NamespaceURI); }
            set { this.SetChildNodeInnerText("status", this.NamespaceURI, value); }
        }

        /// <summary>
        /// Gets or sets the priority.
        /// </summary>
        /// <value>The priority.</value>
        public int Priority
        {
            get
            {
                string priority = this.GetChildNodeInnerText("priority", this.NamespaceURI);
                // A missing priority element reads as 0; non-numeric text throws in int.Parse.
                if (priority == null)
                    return 0;
                return int.Parse(priority);
            }
            set
            {
                // The range is a signed byte, -128 to 127; for example 200 throws before anything
                // is written.
                if ((value < -128) || (value > 127))
                    throw new ArgumentOutOfRangeException("value", value, "The value must be an integer between -128 and +127.");

                this.SetChildNodeInnerText("priority", this.NamespaceURI, value.ToString());
            }
        }
    }
}
