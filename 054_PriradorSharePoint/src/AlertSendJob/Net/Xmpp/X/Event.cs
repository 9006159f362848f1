/*
 * Models the x element of the jabber:x:event namespace, where each event kind is flagged by
 * whether its empty child element is present. MessageEventType folds the four boolean properties
 * into one flag value, and its setter spreads a flag value back over them.
 */
using System;

namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp.X
{
    public class Event : XmppElement
    {
        public const string TagName = "x";

        public Event(XmppDocument doc)
            : base(Event.TagName, "jabber:x:event", doc)
        {
        }

        public MessageEventType MessageEventType
        {
            get
            {
                // Starts from None and ORs in one bit per child that is present. With only offline
                // and composing present, the result is Offline | Composing.
                MessageEventType type = MessageEventType.None;

                // Each check adds an independent bit, so their order does not matter.
                if (this.Offline)
                {
                    type |= MessageEventType.Offline;
                }

                if (this.Delivered)
                {
                    type |= MessageEventType.Delivered;
                }

                if (this.Displayed)
                {
                    type |= MessageEventType.Displayed;
                }

                if (this.Composing)
                {
                    type |= MessageEventType.Composing;
                }

                return type;
            }

            set
            {
                // All four flags are written, so any bit missing from value removes its child
                // element. Setting Delivered alone clears offline, displayed and composing.
                this.Offline = (value & MessageEventType.Offline) != 0;
                this.Delivered = (value & MessageEventType.Delivered) != 0;
                this.Displayed = (value & MessageEventType.Displayed) != 0;
                this.Composing = (value & MessageEventType.Composing) != 0;
            }
        }

        public string Id
        {
            get
            {
                return GetChildNodeInnerText("id", "jabber:x:event");
            }

            set
            {
                SetChildNodeInnerText("id", "jabber:x:event", value);
            }
        }

        public bool Offline
        {
            get
            {
                // Presence is read as a non-null text from GetChildNodeInnerText, which matches
                // the setter writing an empty string for true and null for false.
                return this.GetChildNodeInnerText("offline", "jabber:x:event") != null;
            }

            set
            {
                // The element carries no text: an empty string marks it present and null is passed
                // for false. Delivered, Displayed and Composing follow the same pattern.
                if (value)
                {
                    this.SetChildNodeInnerText("offline", "jabber:x:event", String.Empty);
                }
                else
                {
                    this.SetChildNodeInnerText("offline", "jabber:x:event", null);
                }
            }
        }

        public bool Delivered
        {
            get
            {
                return this.GetChildNodeInnerText("delivered", "jabber:x:event") != null;
            }

            set
            {
                if (value)
                {
                    this.SetChildNodeInnerText("delivered", "jabber:x:event", String.Empty);
                }
                else
                {
                    this.SetChildNodeInnerText("delivered", "jabber:x:event", null);
                }
            }
        }

        public bool Displayed
        {
            get
            {
                return this.GetChildNodeInnerText("displayed", "jabber:x:event") != null;
            }

            set
            {
                if (value)
                {
                    this.SetChildNodeInnerText("displayed", "jabber:x:event", String.Empty);
                }
                else
                {
                    this.SetChildNodeInnerText("displayed", "jabber:x:event", null);
                }
            }
        }

        public bool Composing
        {
            get
            {
                return this.GetChildNodeInnerText("composing", "jabber:x:event") != null;
            }

            set
            {
                if (value)
                {
                    this.SetChildNodeInnerText("composing", "jabber:x:event", String.Empty);
                }
                else
                {
                    this.SetChildNodeInnerText("composing", "jabber:x:event", null);
                }
            }
        }
    }
}
