using System;
using System.Xml;
using System.Collections;

namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp.VCardTemp
{
	/// <summary>
	/// Implements 'vCard' element.
	/// </summary>
	public class VCard : XmppElement
	{
		/// <summary>
		/// The name of the element represented by the class.
		/// </summary>
		public const string TagName = "vCard";

		/// <summary>
		/// Initializes a new instance of the VCard class.
		/// </summary>
		public VCard(XmppDocument c) : base(VCard.TagName, "vcard-temp", c)
		{
		}

		/// <summary>
		/// Gets or sets the JABBERID element of the vCard.
		/// </summary>
		public String JabberId
		{
			get { return GetChildNodeInnerText("JABBERID", "vcard-temp"); }
			set { SetChildNodeInnerText("JABBERID", "vcard-temp", value);}
		}

		/// <summary>
		/// Gets or sets the FN element of the vCard.
		/// </summary>
		public String FullName
		{
			get { return GetChildNodeInnerText("FN", "vcard-temp"); }
			set { SetChildNodeInnerText("FN", "vcard-temp", value);}
		}

		/// <summary>
		/// Gets the Name element of the vCard.
		/// </summary>
		public Name NameInfo
		{
			// The cast assumes the N child was created as a Name node; the result can be null when
			// no N element is present.
			get { return (Name)SelectChildNode("N", "vcard-temp"); }
		}

		/// <summary>
		/// Gets or sets the NICKNAME element of the vCard.
		/// </summary>
		public String NickName
		{
			get { return GetChildNodeInnerText("NICKNAME", "vcard-temp"); }
			set { SetChildNodeInnerText("NICKNAME", "vcard-temp", value);}
		}

		/// <summary>
		/// Gets or sets the URL element of the vCard.
		/// </summary>
		public String Url
		{
			get { return GetChildNodeInnerText("URL", "vcard-temp"); }
			set { SetChildNodeInnerText("URL", "vcard-temp", value);}
		}

		/// <summary>
		/// Gets or sets the BDAY element of the vCard.
		/// </summary>
		public DateTime Birthday
		{
			get 
			{ 
				string nodeValue = GetChildNodeInnerText("BDAY", "vcard-temp");
				// A missing BDAY element reads as DateTime.MinValue, which the setter turns back
				// into removing the element.
				if (nodeValue == null)
					return DateTime.MinValue;
				// DateTime.Parse uses the current culture and throws FormatException on text it
				// cannot read, so a malformed BDAY from the remote party fails here.
				return DateTime.Parse(nodeValue);
			}
			set 
			{
				// DateTime.MinValue is the "no birthday" marker; it clears the element instead of
				// writing "0001-01-01".
				if (value == DateTime.MinValue)
					SetChildNodeInnerText("BDAY", "vcard-temp", null);
				else
					SetChildNodeInnerText("BDAY", "vcard-temp", value.ToString("yyyy-MM-dd"));
			}
		}

        /// <summary>
        /// Gets the ORG element of the vCard.
        /// </summary>
        public Organization Organization
        {
            get { return (Organization)SelectChildNode("ORG", "vcard-temp"); }
        }

		/// <summary>
		/// Gets or sets the TITLE element of the vCard.
		/// </summary>
		public String Title
		{
			get { return GetChildNodeInnerText("TITLE", "vcard-temp"); }
			set { SetChildNodeInnerText("TITLE", "vcard-temp", value);}
		}

		/// <summary>
		/// Gets or sets the ROLE element of the vCard.
		/// </summary>
		public String Role
		{
			get { return GetChildNodeInnerText("ROLE", "vcard-temp"); }
			set { SetChildNodeInnerText("ROLE", "vcard-temp", value);}
		}

		/// <summary>
		/// Gets all the TEL elements of the vCard.
		/// </summary>
		public Telephone[] Telephones
		{
			get 
			{ 
				ArrayList tels = new ArrayList(5);
				foreach (XmlNode node in ChildNodes)
					if (node is Telephone)
						tels.Add(node); 

				// Returns an empty array, never null, when the card has no TEL children; only
				// direct children are scanned.
				return (Telephone[])tels.ToArray(typeof(Telephone));
			}
		}

		/// <summary>
		/// Gets all the ADR elements of the vCard.
		/// </summary>
		public Address[] Addresses
		{
			get 
			{ 
				ArrayList addrs = new ArrayList(5);
				foreach (XmlNode node in ChildNodes)
					if (node is Address)
						addrs.Add(node); 

				return (Address[])addrs.ToArray(typeof(Address));
			}
		}

		/// <summary>
		/// Gets all the EMAIL elements of the vCard.
		/// </summary>
		public EMail[] EMails
		{
			get 
			{ 
				ArrayList emails = new ArrayList(5);
				foreach (XmlNode node in ChildNodes)
					if (node is EMail)
						emails.Add(node); 

				return (EMail[])emails.ToArray(typeof(EMail));
			}
		}

		/// <summary>
		/// Gets or sets the DESC element of the vCard.
		/// </summary>
		public String Description
		{
			get { return GetChildNodeInnerText("DESC", "vcard-temp"); }
			set { SetChildNodeInnerText("DESC", "vcard-temp", value);}
		}

        /// <summary>
		/// Gets or sets the GENDER element of the vCard.
		/// </summary>
		public String Gender
		{
			get { return GetChildNodeInnerText("GENDER", "vcard-temp"); }
			set { SetChildNodeInnerText("GENDER", "vcard-temp", value);}
		}

		/// <summary>
		/// Gets the PHOTO element of the vCard.
		/// </summary>
		public Photo Photo
		{
			get { return (Photo)SelectChildNode("PHOTO", "vcard-temp"); }
		}
	}
}
