using System;

namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp.Ibb
{
	/// <summary>
	/// Summary description for Data.
	/// </summary>
	public class Data : XmppElement
	{
	public const string TagName = "data";

	/// <summary>
	/// </summary>
	public Data(XmppDocument ownerDocument) : base("data", "http://jabber.org/protocol/ibb", ownerDocument)
	{}

	/// <summary>
	/// The Sid property represents the sid attribute of data element.
	/// </summary>  
	public string Sid
	{
	get
	{
	return GetAttribute("sid");
	}
	set
	{
	SetAttribute("sid", value);
	}
	}

	/// <summary>
	/// The Seq property represents the seq attribute of data element.
	/// </summary>  
	public int Seq
	{
	get
	{
	// Throws FormatException when seq is absent, because GetAttribute then returns an empty
	// string.
	return int.Parse(GetAttribute("seq"));
	}
	set
	{
	// The accepted range is 0 to 65535, so 65536 or -1 throws.
	if (value < 0 || value > 65535) 
	throw new ArgumentOutOfRangeException("seq");
	SetAttribute("seq", value.ToString());
	}
	}
	}
}
