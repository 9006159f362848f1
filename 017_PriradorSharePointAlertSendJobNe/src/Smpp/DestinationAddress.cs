using System;

namespace Prirador.SharePoint.AlertSendJob.Net.Smpp
{
	/// <summary>
	/// This class is used by <see cref="Smpp.SubmitSm"/> and <see cref="Smpp.SubmitMulti"/> classes.
	/// </summary>
	public class DestinationAddress
	{
		#region private
		/// <summary>
		/// Both indicators default to 0 until a constructor or setter changes them.
		/// </summary>
		private byte _TypeOfNumber = 0;
		private byte _NumberingPlanIndicator = 0;
		private string _Address			= string.Empty;
		private string _DlName			= string.Empty;
		/// <summary>
		/// A new object counts as an SME address unless a constructor picks another type.
		/// </summary>
		private DestinationAddressType _Type = DestinationAddressType.SMEAddress;
		#endregion

		#region public
		/// <summary>
		/// Initializes <b>DestinationAddress</b> object.
		/// 
		/// Uses <b>DestinationAddressType.SMEAddress</b>.
		/// </summary>
		public DestinationAddress()
		{
		}
		/// <summary>
		/// Initializes object with <b>Type</b> parameter.
		/// </summary>
		public DestinationAddress(DestinationAddressType type)
		{
			// Only the type is set; address, list name and indicators keep their defaults.
			_Type = type;
		}
		/// <param name="ton">Initializes object as SME Address.</param>
		public DestinationAddress(byte ton, byte npi, string address)
		{
			// Goes through the Type property, unlike the other constructors, which write the field
			// directly.
			this.Type				= DestinationAddressType.SMEAddress;
			this._TypeOfNumber			= ton;
			this._NumberingPlanIndicator	= npi;
			this._Address				= address;
		}
		/// <summary>
		/// Initializes object as <b>Distribution List</b> address  with specified <i>list name</i>.
		/// </summary>
		public DestinationAddress(string dlName)
		{
			// Only the type and list name are set; TON, NPI and address stay at their defaults.
			this._Type		= DestinationAddressType.DistributionListName;
			this._DlName	= dlName;
		}
		/// <summary>
		/// Specifies destination address type. This parameter defines what information will be 
		/// encoded when an <b>PDU</b> is constructed. 
		/// For example if <b>SmppAddressParameterValue.SMEAddress</b> 
		/// <i>dls_name</i> will not be encoded  
		/// to the <b>PDU</b>, just <i>dest_flag, dest_addr_ton, 
		/// dest_addr_npi, es_addr</i>.
		/// </summary>
		public DestinationAddressType Type
		{
			get 
			{
				return this._Type;
			}
			set
			{
				this._Type = value;
			}
		}
		/// <summary>
		/// Type of Number for destination.
		/// </summary>
		public byte DestAddrTon
		{
			get
			{
				return this._TypeOfNumber;
			}
			set
			{
				this._TypeOfNumber = value;
			}
		}
		/// <summary>
		/// Numbering Plan Indicator for destination.
		/// </summary>
		public byte DestAddrNpi
		{
			get
			{
				return this._NumberingPlanIndicator;
			}
			set
			{
				this._NumberingPlanIndicator = value;
			}
		}
		/// <summary>Destination address </summary>
		/// <remarks>
		/// <p> 
		/// This parameter is valid only when the 
		/// <see cref="DestinationAddress.Type"/> 
		/// is <see cref="DestinationAddressType.SMEAddress"/>.
		/// </p>
		/// </remarks>
		/// <value><b>dest_addr</b></value>
		public string DestAddr
		{
			get
			{
				return this._Address;
			}
			set
			{
				this._Address = value;
			}
		}
		/// <summary>
		/// Distribution lists names according to <see cref="DestinationAddress.Type"/>.
		/// This parameter is valid only when the <see cref="DestinationAddress.Type"/> is <see cref="DestinationAddressType.DistributionListName"/>.
		/// </summary>
		public string DlName
		{
			// The getter always returns an empty string and the setter ignores its value, so a
			// list name passed to the constructor is never read back here.
			get
			{
				return string.Empty;
			}
			set
			{
				
			}
		}
		#endregion
	} // DestinationAddress
} // Prirador.SharePoint.AlertSendJob.Net.Smpp
