/*
 * Packs and unpacks a one-byte indicator. Bit 7 says whether the indication is active, and bits
 * 0–1 give the message Type. The byte constructor ignores bits 2–6, and GetByte rebuilds the byte
 * from the two properties.
 */
using System;

namespace Prirador.Sharepoint.Activities.Net.Smpp.Optional
{
	public class MsMsgWaitFacilities
	{
		public enum Indication : byte
		{
			Inactive = 0x00,
			Active = 0x01,
		}

		public enum Type : byte
		{
			VoicemailMessageWaiting = 0x00,
			FaxMessageWaiting = 0x01,
			ElectronicMailMessageWaiting = 0x02,
			OtherMessageWaiting = 0x03
		}

		public MsMsgWaitFacilities(byte value)
		{
			// For example, 0x82 gives Active and ElectronicMailMessageWaiting, and GetByte returns
			// 0x82.
			this.indicator = ((value & 0x80) > 0) ? Indication.Active : Indication.Inactive;
			this.typeOfMessage = (Type)(byte)(value & 0x03);
		}

		public MsMsgWaitFacilities(Indication indicator, Type type)
		{
			this.indicator =indicator;
			this.typeOfMessage = type;
		}

		public Indication Indicator
		{
			get
			{
				return indicator;
			}
			set
			{
				indicator = value;
			}
		}

		public Type TypeOfMessage
		{
			get
			{
				return typeOfMessage;
			}
			set
			{
				typeOfMessage = value;
			}
		}

		public byte GetByte()
		{
			return (byte)(((Indicator == Indication.Active) ? 1 : 0) << 7 | (byte)TypeOfMessage);
		}

		#region properties
		#endregion
		#region methods
		#endregion
		#region fields

		/// <summary>
		/// Both constructors overwrite this Active default.
		/// </summary>
		Indication indicator = Indication.Active;
		Type typeOfMessage;
 
		#endregion
	}
}
