/*
 * Holds one message destination in one of two forms. The first is an address made of ton, npi and
 * an address string, marked with the SMEAddress type. The second is a distribution list name,
 * marked with DistributionListName. Unlike the PDU classes, it keeps plain fields instead of a
 * Parameters collection.
 */
using System;

namespace Prirador.Sharepoint.Activities.Net.Smpp
{
	public class DestinationAddress
	{
		#region Constructors and Destructor

		/// <summary>
		/// Keeps the field defaults: SMEAddress type, zero ton and npi, and an empty address.
		/// </summary>
		public DestinationAddress()
		{
		}

		public DestinationAddress( DestinationAddressType type )
		{
			this._type = type;
		}

		public DestinationAddress( byte ton, byte npi, string addr )
		{
			this.Type = DestinationAddressType.SMEAddress;
			this._destAddrTon = ton;
			this._destAddrNpi = npi;
			this._destAddr = addr;
		}

		/// <summary>
		/// Stores the list name in _dlName and switches the type, while the address fields keep
		/// their empty defaults.
		/// </summary>
		public DestinationAddress( string dlName )
		{
			this._type = DestinationAddressType.DistributionListName;
			this._dlName = dlName;
		}
		#endregion

		#region Properties

		public DestinationAddressType Type
		{
			get { return _type; }
			set { _type = value; }
		}

		public byte DestAddrTon
		{
			get { return _destAddrTon; }
			set { _destAddrTon = value; }
		}
		
		public byte DestAddrNpi
		{
			get { return _destAddrNpi; }
			set { _destAddrNpi = value; }
		}

		public string DestAddr
		{
			get { return _destAddr; }
			set { _destAddr = value; }
		}

		public string DlName
		{
			get { return string.Empty; }
			set { }
		}

		#endregion

		#region Methods

		#endregion

		#region Fields

		private DestinationAddressType	_type		= DestinationAddressType.SMEAddress; 
		private byte		_destAddrTon	= (byte)0;
		private byte		_destAddrNpi	= (byte)0;
		private string		_destAddr		= string.Empty;
		private string		_dlName			= string.Empty;

		#endregion
	}
}
