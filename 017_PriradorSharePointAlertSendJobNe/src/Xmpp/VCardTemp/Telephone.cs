/*
 * Maps a vcard-temp TEL element to a number and a set of TelephoneType flags, each flag kept as an
 * empty child tag in the same namespace. Type is the one place that reads and writes the flag
 * tags. Location is built on top of Type, reading and rewriting only the Home and Work bits
 * through two full Type assignments. The child nodes are the only state, so every get scans them
 * again and every set rewrites them.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp.VCardTemp
{
	/// <summary>
	/// 
	/// </summary>
	public class Telephone : XmppElement
	{
		/// <summary>
		/// 
		/// </summary>
		public const string TagName = "TEL";


		/// <summary>
		/// 
		/// </summary>
		/// <param name="doc"></param>
		public Telephone(XmppDocument doc)
			: base(TagName, "vcard-temp", doc)
		{
		}


		/// <summary>
		/// 
		/// </summary>
		public string Number
		{
			get
			{
				// Returns whatever GetChildNodeInnerText gives for NUMBER; the setter passes its
				// value straight through, null included.
				return GetChildNodeInnerText("NUMBER", "vcard-temp");
			}
			set
			{
				SetChildNodeInnerText("NUMBER", "vcard-temp", value);
			}
		}


		/// <summary>
		/// 
		/// </summary>
		public TelephoneType Location
		{
			get
			{
				// Masks out everything but the location bits: Work|Voice|Cell reads as Work, and a
				// number with neither tag reads as None.
				TelephoneType t = Type & (TelephoneType.Home | TelephoneType.Work);

				return t;
			}
			set
			{
				// Each assignment runs the whole Type setter. Example: with Type Work|Voice and
				// value Home, Type is Voice after this line and Voice|Home after the next. The
				// value is ORed in whole, so any non-location bits in it are set as well.
				Type = Type & ~(TelephoneType.Home | TelephoneType.Work);
				Type = Type | value;
			}
		}


		/// <summary>
		/// 
		/// </summary>
		public TelephoneType Type
		{
			get
			{
				// None when no known tag in the vcard-temp namespace is present; unknown tags and
				// tags of other namespaces are skipped.
				TelephoneType type = TelephoneType.None;

				foreach (XmlNode node in ChildNodes)
				{
					if (node.NamespaceURI == "vcard-temp")
					{
						switch (node.Name)
						{
							case "HOME":
								type |= TelephoneType.Home;
								break;
							case "WORK":
								type |= TelephoneType.Work;
								break;
							// The BDS tag is the one read into the Bbs flag, and the setter writes
							// Bbs back under the same tag name.
							case "BDS":
								type |= TelephoneType.Bbs;
								break;
							case "CELL":
								type |= TelephoneType.Cell;
								break;
							case "FAX":
								type |= TelephoneType.Fax;
								break;
							case "ISDN":
								type |= TelephoneType.Isdn;
								break;
							case "MODEM":
								type |= TelephoneType.Modem;
								break;
							case "MSG":
								type |= TelephoneType.Msg;
								break;
							case "PAGER":
								type |= TelephoneType.Pager;
								break;
							case "PCS":
								type |= TelephoneType.Pcs;
								break;
							// PREF is one more Type bit here, while the EMail element exposes its
							// PREF child as a separate bool.
							case "PREF":
								type |= TelephoneType.Pref;
								break;
							case "VIDEO":
								type |= TelephoneType.Video;
								break;
							case "VOICE":
								type |= TelephoneType.Voice;
								break;
						}
					}
				}

				return type;
			}
			set
			{
				// Copies the children first, so the loop does not enumerate the live ChildNodes
				// while the calls below may change them.
				List<XmlNode> nodes = new List<XmlNode>();
				foreach (XmlNode child in ChildNodes)
				{
					nodes.Add(child);
				}

				foreach (XmlNode node in nodes)
				{
					if (node.NamespaceURI == "vcard-temp")
					{
						switch (node.Name)
						{
							// For every known tag found, the tag gets empty text when its bit is
							// in value and null when it is not. The bit is then cleared from
							// value, so the tail of the method does not write it a second time.
							case "WORK":
								if ((value & TelephoneType.Work) != 0)
								{
									SetChildNodeInnerText("WORK", "vcard-temp", string.Empty);
								}
								else
								{
									SetChildNodeInnerText("WORK", "vcard-temp", null);
								}

								value = value & ~TelephoneType.Work;
								break;
							case "HOME":
								if ((value & TelephoneType.Home) != 0)
								{
									SetChildNodeInnerText("HOME", "vcard-temp", string.Empty);
								}
								else
								{
									SetChildNodeInnerText("HOME", "vcard-temp", null);
								}

								value = value & ~TelephoneType.Home;
								break;
							case "BDS":
								if ((value & TelephoneType.Bbs) != 0)
								{
									SetChildNodeInnerText("BDS", "vcard-temp", string.Empty);
								}
								else
								{
									SetChildNodeInnerText("BDS", "vcard-temp", null);
								}

								value = value & ~TelephoneType.Bbs;
								break;
							case "CELL":
								if ((value & TelephoneType.Cell) != 0)
								{
									SetChildNodeInnerText("CELL", "vcard-temp", string.Empty);
								}
								else
								{
									SetChildNodeInnerText("CELL", "vcard-temp", null);
								}

								value = value & ~TelephoneType.Cell;
								break;
							case "FAX":
								if ((value & TelephoneType.Fax) != 0)
								{
									SetChildNodeInnerText("FAX", "vcard-temp", string.Empty);
								}
								else
								{
									SetChildNodeInnerText("FAX", "vcard-temp", null);
								}

								value = value & ~TelephoneType.Fax;
								break;
							case "ISDN":
								if ((value & TelephoneType.Isdn) != 0)
								{
									SetChildNodeInnerText("ISDN", "vcard-temp", string.Empty);
								}
								else
								{
									SetChildNodeInnerText("ISDN", "vcard-temp", null);
								}

								value = value & ~TelephoneType.Isdn;
								break;
							case "MODEM":
								if ((value & TelephoneType.Modem) != 0)
								{
									SetChildNodeInnerText("MODEM", "vcard-temp", string.Empty);
								}
								else
								{
									SetChildNodeInnerText("MODEM", "vcard-temp", null);
								}

								value = value & ~TelephoneType.Modem;
								break;
							case "MSG":
								if ((value & TelephoneType.Msg) != 0)
								{
									SetChildNodeInnerText("MSG", "vcard-temp", string.Empty);
								}
								else
								{
									SetChildNodeInnerText("MSG", "vcard-temp", null);
								}

								value = value & ~TelephoneType.Msg;
								break;
							case "PAGER":
								if ((value & TelephoneType.Pager) != 0)
								{
									SetChildNodeInnerText("PAGER", "vcard-temp", string.Empty);
								}
								else
								{
									SetChildNodeInnerText("PAGER", "vcard-temp", null);
								}

								value = value & ~TelephoneType.Pager;
								break;
							case "PCS":
								if ((value & TelephoneType.Pcs) != 0)
								{
									SetChildNodeInnerText("PCS", "vcard-temp", string.Empty);
								}
								else
								{
									SetChildNodeInnerText("PCS", "vcard-temp", null);
								}

								value = value & ~TelephoneType.Pcs;
								break;
							case "PREF":
								if ((value & TelephoneType.Pref) != 0)
								{
									SetChildNodeInnerText("PREF", "vcard-temp", string.Empty);
								}
								else
								{
									SetChildNodeInnerText("PREF", "vcard-temp", null);
								}

								value = value & ~TelephoneType.Pref;
								break;
							case "VIDEO":
								if ((value & TelephoneType.Video) != 0)
								{
									SetChildNodeInnerText("VIDEO", "vcard-temp", string.Empty);
								}
								else
								{
									SetChildNodeInnerText("VIDEO", "vcard-temp", null);
								}

								value = value & ~TelephoneType.Video;
								break;
							case "VOICE":
								if ((value & TelephoneType.Voice) != 0)
								{
									SetChildNodeInnerText("VOICE", "vcard-temp", string.Empty);
								}
								else
								{
									SetChildNodeInnerText("VOICE", "vcard-temp", null);
								}

								value = value & ~TelephoneType.Voice;
								break;
						}
					}
				}

				// Only bits that had no child tag remain, so these calls add the new tags.
				// Example: with existing CELL and FAX and value Cell|Voice, CELL is set, FAX gets
				// null, and VOICE is added here.
				if ((value & TelephoneType.Work) != 0)
				{
					SetChildNodeInnerText("WORK", "vcard-temp", string.Empty);
				}

				if ((value & TelephoneType.Home) != 0)
				{
					SetChildNodeInnerText("HOME", "vcard-temp", string.Empty);
				}

				if ((value & TelephoneType.Bbs) != 0)
				{
					SetChildNodeInnerText("BDS", "vcard-temp", string.Empty);
				}

				if ((value & TelephoneType.Cell) != 0)
				{
					SetChildNodeInnerText("CELL", "vcard-temp", string.Empty);
				}

				if ((value & TelephoneType.Fax) != 0)
				{
					SetChildNodeInnerText("FAX", "vcard-temp", string.Empty);
				}

				if ((value & TelephoneType.Isdn) != 0)
				{
					SetChildNodeInnerText("ISDN", "vcard-temp", string.Empty);
				}

				if ((value & TelephoneType.Modem) != 0)
				{
					SetChildNodeInnerText("MODEM", "vcard-temp", string.Empty);
				}

				if ((value & TelephoneType.Msg) != 0)
				{
					SetChildNodeInnerText("MSG", "vcard-temp", string.Empty);
				}

				if ((value & TelephoneType.Pager) != 0)
				{
					SetChildNodeInnerText("PAGER", "vcard-temp", string.Empty);
				}

				if ((value & TelephoneType.Pcs) != 0)
				{
					SetChildNodeInnerText("PCS", "vcard-temp", string.Empty);
				}

				if ((value & TelephoneType.Pref) != 0)
				{
					SetChildNodeInnerText("PREF", "vcard-temp", string.Empty);
				}

				if ((value & TelephoneType.Video) != 0)
				{
					SetChildNodeInnerText("VIDEO", "vcard-temp", string.Empty);
				}

				if ((value & TelephoneType.Voice) != 0)
				{
					SetChildNodeInnerText("VOICE", "vcard-temp", string.Empty);
				}
			}
		}
	}
}
