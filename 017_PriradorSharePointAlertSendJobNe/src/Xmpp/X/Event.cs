/*
 * Wraps a jabber:x:event element in which each message event is a flag, represented by the
 * presence of an empty child element. The four boolean properties read and write those children
 * one by one. MessageEventType folds them into one flags value and splits a value back out, so
 * both views always agree. Id holds the id child's text.
 */
using System;

namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp.X
{
	#region Event

	/// <summary>
	/// Implements Message Events (XEP-0022).
	/// </summary>
	/// <remarks>http://www.xmpp.org/extensions/xep-0022.html</remarks>
	public class Event : XmppElement
	{
		#region Fields

		public new const string TagName = "x";

		#endregion

		#region Constructors

		public Event(XmppDocument doc) :
			base("x", "jabber:x:event", doc)
		{
		}

		#endregion

		#region Properties

		public MessageEventType MessageEventType
		{
			get
			{
				// Builds the flags from the children. For example, offline and composing children
				// present give Offline | Composing, and no children give None.
				MessageEventType evt = MessageEventType.None;
				if (Offline)
				{
					evt |= MessageEventType.Offline;
				}
				if (Delivered)
				{
					evt |= MessageEventType.Delivered;
				}
				if (Displayed)
				{
					evt |= MessageEventType.Displayed;
				}
				if (Composing)
				{
					evt |= MessageEventType.Composing;
				}

				return evt;
			}
			set
			{
				// Every flag is written, so children for bits missing from the value are cleared.
				// For example, setting Delivered alone clears any existing offline, displayed or
				// composing child.
				Offline = ((value & MessageEventType.Offline) != 0);
				Delivered = ((value & MessageEventType.Delivered) != 0);
				Displayed = ((value & MessageEventType.Displayed) != 0);
				Composing = ((value & MessageEventType.Composing) != 0);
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
				// Only presence counts: an empty child reads as true, and the getter returns false
				// only when the text lookup yields null.
				return (GetChildNodeInnerText("offline", "jabber:x:event") != null);
			}
			set
			{
				if (value)
				{
					// True writes an empty child, and false passes null. The null is relied on to
					// clear the child so the getter reads false again.
					SetChildNodeInnerText("offline", "jabber:x:event", String.Empty);
				}
				else
				{
					SetChildNodeInnerText("offline", "jabber:x:event", null);
				}
			}
		}

		public bool Delivered
		{
			get
			{
				return (GetChildNodeInnerText("delivered", "jabber:x:event") != null);
			}
			set
			{
				if (value)
				{
					SetChildNodeInnerText("delivered", "jabber:x:event", String.Empty);
				}
				else
				{
					SetChildNodeInnerText("delivered", "jabber:x:event", null);
				}
			}
		}

		public bool Displayed
		{
			get
			{
				return (GetChildNodeInnerText("displayed", "jabber:x:event") != null);
			}
			set
			{
				if (value)
				{
					SetChildNodeInnerText("displayed", "jabber:x:event", String.Empty);
				}
				else
				{
					SetChildNodeInnerText("displayed", "jabber:x:event", null);
				}
			}
		}

		public bool Composing
		{
			get
			{
				return (GetChildNodeInnerText("composing", "jabber:x:event") != null);
			}

			set
			{
				if (value)
				{
					SetChildNodeInnerText("composing", "jabber:x:event", String.Empty);
				}
				else
				{
					SetChildNodeInnerText("composing", "jabber:x:event", null);
				}
			}
		}

		#endregion
	}

	#endregion
}
