/*
 * Wraps a jabber:x:event element whose event kinds are marked by the presence of empty child
 * elements. Each boolean property reads one child and writes one child. MessageEventType combines
 * those four booleans into a flags value and splits a flags value back into them. Presence is
 * judged by GetChildNodeInnerText returning non-null, so any text inside a marker child still
 * counts as set.
 */
namespace Prirador.Sharepoint.Activities.Net.Xmpp.X
{
	// http://xmpp.org/extensions/xep-0022.html#usecases
	public class Event : XmppElement
	{
		public const string TagName = "x";

		public Event(XmppDocument xmppDocument)
			: base("x", "jabber:x:event", xmppDocument)
		{}

		public MessageEventType MessageEventType
		{
			get
			{
				// Starts from None and ORs in one flag per marker child that is present. For
				// example, with offline and composing children present, the result is Offline |
				// Composing.
				MessageEventType messageEventType = MessageEventType.None;

				if (Offline)
					messageEventType |= MessageEventType.Offline;

				if (Delivered)
					messageEventType |= MessageEventType.Delivered;

				if (Displayed)
					messageEventType |= MessageEventType.Displayed;

				if (Composing)
					messageEventType |= MessageEventType.Composing;

				return messageEventType;
			}
			set
			{
				// Each flag is tested on its own, so every one of the four children is written on
				// every set. Passing None clears all four, and bits outside these four flags are
				// ignored.
				Offline = ((value & MessageEventType.Offline) != 0);
				Delivered = ((value & MessageEventType.Delivered) != 0);
				Displayed = ((value & MessageEventType.Displayed) != 0);
				Composing = ((value & MessageEventType.Composing) != 0);
			}
		}

		public string Id
		{
			get { return GetChildNodeInnerText("id", "jabber:x:event"); }
			set { SetChildNodeInnerText("id", "jabber:x:event", value); }
		}

		public bool Offline
		{
			get { return (GetChildNodeInnerText("offline", "jabber:x:event") != null); }
			set
			{
				// True writes an empty text child, which the getter sees as present. False passes
				// null to SetChildNodeInnerText; the getter then reports false as long as that
				// call leaves no readable child behind.
				if (value)
					SetChildNodeInnerText("offline", "jabber:x:event", string.Empty);
				else
					SetChildNodeInnerText("offline", "jabber:x:event", null);
			}
		}

		public bool Delivered
		{
			get { return (GetChildNodeInnerText("delivered", "jabber:x:event") != null); }
			set
			{
				if (value)
					SetChildNodeInnerText("delivered", "jabber:x:event", string.Empty);
				else
					SetChildNodeInnerText("delivered", "jabber:x:event", null);
			}
		}

		public bool Displayed
		{
			get { return (GetChildNodeInnerText("displayed", "jabber:x:event") != null); }
			set
			{
				if (value)
					SetChildNodeInnerText("displayed", "jabber:x:event", string.Empty);
				else
					SetChildNodeInnerText("displayed", "jabber:x:event", null);
			}
		}

		public bool Composing
		{
			get { return (GetChildNodeInnerText("composing", "jabber:x:event") != null); }
			set
			{
				if (value)
					SetChildNodeInnerText("composing", "jabber:x:event", string.Empty);
				else
					SetChildNodeInnerText("composing", "jabber:x:event", null);
			}
		}
	}
}
