/*
 * Reads and writes the flags of a vcard-temp EMAIL element as empty child tags. Type maps the
 * WORK, HOME, INTERNET and X400 children to EmailType bits. IsPrefered stands for a PREF child,
 * and UserId for the text of a USERID child. Every access goes through the base element's
 * GetChildNodeInnerText and SetChildNodeInnerText, so the XML children are the only state and
 * nothing is kept on the object itself.
 */
using System;
using System.Xml;

namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp.VCardTemp
{
	/// <summary>
	/// 
	/// </summary>
	public class EMail : XmppElement
	{
		/// <summary>
		/// 
		/// </summary>
		public const string TagName = "EMAIL";


		/// <summary>
		/// 
		/// </summary>
		/// <param name="doc"></param>
		public EMail(XmppDocument doc)
			: base(TagName, "vcard-temp", doc)
		{
		}


		/// <summary>
		/// 
		/// </summary>
		public EmailType Type
		{
			get
			{
				// Starts from None, so an element with no flag children, or only children in
				// another namespace, reads as None; a duplicated tag just ORs the same bit again.
				EmailType type = EmailType.None;

				foreach (XmlNode node in ChildNodes)
				{
					if (node.NamespaceURI == "vcard-temp")
					{
						switch (node.Name)
						{
							case "WORK":
								type |= EmailType.Work;
								break;
							case "HOME":
								type |= EmailType.Home;
								break;
							case "INTERNET":
								type |= EmailType.Internet;
								break;
							case "X400":
								type |= EmailType.X400;
								break;
						}
					}
				}

				return type;
			}
			set
			{
				// Walks the children from the end so an index stays valid if a call below changes
				// the child list. Each known tag gets empty text when its bit is set and null when
				// it is clear, and its bit is then removed from value.
				for (int i = ChildNodes.Count - 1; i >= 0; i--)
				{
					XmlNode node = ChildNodes[i];
					if (node.NamespaceURI == "vcard-temp")
					{
						switch (node.Name)
						{
							case "WORK":
								if ((value & EmailType.Work) != 0)
								{
									SetChildNodeInnerText("WORK", "vcard-temp", string.Empty);
								}
								else
								{
									SetChildNodeInnerText("WORK", "vcard-temp", null);
								}

								value = value & ~EmailType.Work;
								break;
							case "HOME":
								if ((value & EmailType.Home) != 0)
								{
									SetChildNodeInnerText("HOME", "vcard-temp", string.Empty);
								}
								else
								{
									SetChildNodeInnerText("HOME", "vcard-temp", null);
								}

								value = value & ~EmailType.Home;
								break;
							case "INTERNET":
								if ((value & EmailType.Internet) != 0)
								{
									SetChildNodeInnerText("INTERNET", "vcard-temp", string.Empty);
								}
								else
								{
									SetChildNodeInnerText("INTERNET", "vcard-temp", null);
								}

								value = value & ~EmailType.Internet;
								break;
							case "X400":
								if ((value & EmailType.X400) != 0)
								{
									SetChildNodeInnerText("X400", "vcard-temp", string.Empty);
								}
								else
								{
									SetChildNodeInnerText("X400", "vcard-temp", null);
								}

								value = value & ~EmailType.X400;
								break;
						}
					}
				}

				// Only bits that had no existing child tag are left in value here, so these calls
				// add the missing tags. Example: with children WORK and HOME and value
				// Home|Internet, WORK gets null, HOME gets empty text, and INTERNET is written
				// here.
				if ((value & EmailType.Work) != 0)
				{
					SetChildNodeInnerText("WORK", "vcard-temp", string.Empty);
				}

				if ((value & EmailType.Home) != 0)
				{
					SetChildNodeInnerText("HOME", "vcard-temp", string.Empty);
				}

				if ((value & EmailType.Internet) != 0)
				{
					SetChildNodeInnerText("INTERNET", "vcard-temp", string.Empty);
				}

				if ((value & EmailType.X400) != 0)
				{
					SetChildNodeInnerText("X400", "vcard-temp", string.Empty);
				}
			}
		}


		/// <summary>
		/// 
		/// </summary>
		public bool IsPrefered
		{
			get
			{
				// Presence is what counts: an empty PREF child gives true, and only a null inner
				// text gives false.
				return (GetChildNodeInnerText("PREF", "vcard-temp") != null);
			}
			set
			{
				if (value == true)
				{
					SetChildNodeInnerText("PREF", "vcard-temp", string.Empty);
				}
				else
				{
					SetChildNodeInnerText("PREF", "vcard-temp", null);
				}
			}
		}


		/// <summary>
		/// 
		/// </summary>
		public string UserId
		{
			get
			{
				return GetChildNodeInnerText("USERID", "vcard-temp");
			}
			set
			{
				SetChildNodeInnerText("USERID", "vcard-temp", value);
			}
		}
	}
}
