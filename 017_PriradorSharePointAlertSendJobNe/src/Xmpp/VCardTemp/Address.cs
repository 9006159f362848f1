/*
 * A vCard ADR element in the vcard-temp namespace, whose properties read and write its child
 * elements. WORK, HOME and PREF are marker children whose presence, not their text, carries the
 * meaning. The remaining properties map straight to the text of the EXTADR, STREET, LOCALITY,
 * REGION, PCODE and CTRY children through the base element's child-text helpers.
 */
using System;
using System.Xml;

namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp.VCardTemp
{
	/// <summary>
	/// 
	/// </summary>
	public class Address : XmppElement
	{
		/// <summary>
		/// 
		/// </summary>
		public const string TagName = "ADR";


		/// <summary>
		/// 
		/// </summary>
		/// <param name="doc"></param>
		public Address(XmppDocument doc)
			: base(TagName, "vcard-temp", doc)
		{
		}


		/// <summary>
		/// 
		/// </summary>
		public AddressType Type
		{
			// Builds the flags from every vcard-temp child named WORK or HOME. Other children are
			// ignored, and when neither is present the result is AddressType.None.
			get
			{
				AddressType type = AddressType.None;

				foreach (XmlNode node in ChildNodes)
				{
					if (node.NamespaceURI == "vcard-temp")
					{
						switch (node.Name)
						{
							case "WORK":
								type |= AddressType.Work;
								break;
							case "HOME":
								type |= AddressType.Home;
								break;
						}
					}
				}

				return type;
			}
			// Walks the children from the end, so a child removed during the walk does not shift
			// the ones still to visit. Each existing WORK or HOME child gets empty text if its
			// flag is wanted and null otherwise, and that flag is then cleared from value.
			set
			{
				for (int i = ChildNodes.Count - 1; i >= 0; i--)
				{
					XmlNode node = ChildNodes[i];
					if (node.NamespaceURI == "vcard-temp")
					{
						switch (node.Name)
						{
							case "WORK":
								if ((value & AddressType.Work) != 0)
								{
									SetChildNodeInnerText("WORK", "vcard-temp", string.Empty);
								}
								else
								{
									SetChildNodeInnerText("WORK", "vcard-temp", null);
								}

								value = value & ~AddressType.Work;
								break;
							case "HOME":
								if ((value & AddressType.Home) != 0)
								{
									SetChildNodeInnerText("HOME", "vcard-temp", string.Empty);
								}
								else
								{
									SetChildNodeInnerText("HOME", "vcard-temp", null);
								}

								value = value & ~AddressType.Home;
								break;
						}
					}
				}

				// Only flags with no existing child remain at this point, and they are added now.
				// For example, with value Home and only a WORK child, WORK is written as null,
				// Home survives the loop, and a HOME child is created here.
				if ((value & AddressType.Work) != 0)
				{
					SetChildNodeInnerText("WORK", "vcard-temp", string.Empty);
				}

				if ((value & AddressType.Home) != 0)
				{
					SetChildNodeInnerText("HOME", "vcard-temp", string.Empty);
				}
			}
		}


		/// <summary>
		/// 
		/// </summary>
		public AddressType Location
		{
			get
			{
				// Keeps only the Home and Work bits of Type.
				AddressType type = Type & (AddressType.Home | AddressType.Work);

				return type;
			}
			set
			{
				// Makes two writes: the first clears both location children, and the second adds
				// the ones in value. Setting Work on a HOME address therefore leaves only WORK.
				Type = Type & ~(AddressType.Home | AddressType.Work);
				Type = Type | value;
			}
		}


		/// <summary>
		/// 
		/// </summary>
		public bool IsPrefered
		{
			get
			{
				// True when a PREF child exists, whatever its text; setting true writes empty text
				// and setting false writes null.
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
		public string ExtraAddress
		{
			get
			{
				// Returns whatever GetChildNodeInnerText gives for EXTADR; IsPrefered treats a
				// null result from that helper as an absent child.
				return GetChildNodeInnerText("EXTADR", "vcard-temp");
			}
			set
			{
				SetChildNodeInnerText("EXTADR", "vcard-temp", value);
			}
		}


		/// <summary>
		/// 
		/// </summary>
		public string Street
		{
			get
			{
				return GetChildNodeInnerText("STREET", "vcard-temp");
			}
			set
			{
				SetChildNodeInnerText("STREET", "vcard-temp", value);
			}
		}


		/// <summary>
		/// 
		/// </summary>
		public string Locality
		{
			get
			{
				return GetChildNodeInnerText("LOCALITY", "vcard-temp");
			}
			set
			{
				SetChildNodeInnerText("LOCALITY", "vcard-temp", value);
			}
		}


		/// <summary>
		/// 
		/// </summary>
		public string Region
		{
			get
			{
				return GetChildNodeInnerText("REGION", "vcard-temp");
			}
			set
			{
				SetChildNodeInnerText("REGION", "vcard-temp", value);
			}
		}


		/// <summary>
		/// 
		/// </summary>
		public string PostalCode
		{
			get
			{
				return GetChildNodeInnerText("PCODE", "vcard-temp");
			}
			set
			{
				SetChildNodeInnerText("PCODE", "vcard-temp", value);
			}
		}


		/// <summary>
		/// 
		/// </summary>
		public string Country
		{
			get
			{
				return GetChildNodeInnerText("CTRY", "vcard-temp");
			}
			set
			{
				SetChildNodeInnerText("CTRY", "vcard-temp", value);
			}
		}
	}
}
