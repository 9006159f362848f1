using System;


namespace Prirador.SharePoint.AlertSendJob.Net.Smpp.Optional
{
	/// <summary>
	/// Packs the message-waiting indicator into bit 7 and the message type into bits 0 and 1 of one
	/// byte.
	/// </summary>
	public class MsMsgWaitFacilities
	{
		/// <summary>
		/// Indication of the status of a particular message associated with a given mailbox 
		/// ({False|Inactive|Off|0} as appropriate). When used with the Additional Status Info 
		/// Text TLV, this will make it possible for the receiving MS to present additional proprietary 
		/// status information around voicemail (or other) service to a Subscriber.
		/// </summary>
		public enum Indication : byte
		{
			Inactive = 0,
			Active = 1
		}

		/// <summary>
		///  Indication of message type according to 3GPP 23.040
		/// </summary>
		public enum Type : byte
		{
			VoicemailMessageWaiting = 0,
			FaxMessageWaiting = 1,
			ElectronicMailMessageWaiting = 2,
			OtherMessageWaiting	= 3
		}

		/// <summary>
		/// Defaults are used only if neither constructor sets the fields; both constructors
		/// overwrite them.
		/// </summary>
		private MsMsgWaitFacilities.Type _messages_type  = MsMsgWaitFacilities.Type.VoicemailMessageWaiting;
		private MsMsgWaitFacilities.Indication _indication = MsMsgWaitFacilities.Indication.Active;

		/// <summary>
		/// Decodes designated byte value to indicator and message type
		/// </summary>
		/// <param name="b">byte containing decoded values</param>
		public MsMsgWaitFacilities(byte b)
		{
			// Any byte with bit 7 set means Active; bits 2 to 6 are ignored.
			this._indication  = (b & 0x80) > 0 ? MsMsgWaitFacilities.Indication.Active : MsMsgWaitFacilities.Indication.Inactive;
			// For example, 0x81 gives Active with FaxMessageWaiting.
			this._messages_type	 = (MsMsgWaitFacilities.Type)(b & 0x03);
		}
		/// <summary>
		/// Initializes indication and message type
		/// </summary>
		/// <param name="indication">indication</param>
		/// <param name="messageType">message type</param>
		public MsMsgWaitFacilities(MsMsgWaitFacilities.Indication indication, MsMsgWaitFacilities.Type messageType)
		{
			this._indication  = indication;
			this._messages_type	 = messageType;
		}

		/// <summary>
		/// Indicator
		/// </summary>
		public MsMsgWaitFacilities.Indication Indicator
		{
			get { return this._indication; }
			set { this._indication = value; }
		}
		/// <summary>
		/// Type of message
		/// </summary>
		public MsMsgWaitFacilities.Type TypeOfMessage
		{
			get { return this._messages_type; }
			set { this._messages_type = value; }
		}
		/// <summary>
		/// Encodes indication and message type to byte.
		/// </summary>
		public byte GetByte()
		{
			// Indication goes to bit 7 and the type to the low bits. Active with type 3 encodes as
			// 0x83.
			return (byte)(((this.Indicator == MsMsgWaitFacilities.Indication.Active ? (byte)0x01 : (byte)0x00) << 7) | ((byte)this.TypeOfMessage));
		}
	}
}
