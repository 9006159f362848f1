/*
 * Typed view of a SubmitMulti request. Each property reads or writes one entry in the Parameters
 * collection inherited from PduItem, so every write is checked there against this command's
 * parameter descriptions. Destinations are held as one DestinationAddress array, from which
 * NumberOfDests is derived, and setting ShortMessage also rewrites SmLength.
 */
using System;

namespace Prirador.Sharepoint.Activities.Net.Smpp
{
	/// <summary>
	/// Summary description for SubmitMulti.
	/// </summary>
	public class SubmitMulti : PduItem
	{
		public SubmitMulti() : base(SmppCommandId.SubmitMulti)
		{
		}

		public String ServiceType
		{
			get
			{
				return base.Parameters.GetString(SmppParameterId.ServiceType);
			}
			set
			{
				base.Parameters[SmppParameterId.ServiceType] = (object)value;
			}
		}
		public Byte SourceAddrTon
		{
			get
			{
				// Unboxes the stored value, so if no Byte is stored under this key the read throws
				// instead of returning 0.
				return base.Parameters.GetByte(SmppParameterId.SourceAddrTon);
			}
			set
			{
				// The collection compares the runtime type exactly with the declared DataType, so
				// the value must still be a Byte after boxing.
				base.Parameters[SmppParameterId.SourceAddrTon] = (object)value;
			}
		}
		public Byte SourceAddrNpi
		{
			get
			{
				return base.Parameters.GetByte(SmppParameterId.SourceAddrNpi);
			}
			set
			{
				base.Parameters[SmppParameterId.SourceAddrNpi] = (object)value;
			}
		}
		public String SourceAddr
		{
			get
			{
				return base.Parameters.GetString(SmppParameterId.SourceAddr);
			}
			set
			{
				base.Parameters[SmppParameterId.SourceAddr] = (object)value;
			}
		}
		/// <summary>
		/// Computed only, with no setter: a null DestAddresses counts as 0, otherwise the array
		/// length is used.
		/// </summary>
		public Byte NumberOfDests
		{
			get
			{
				if(this.DestAddresses == null)
				{
					return 0;
				}
				// In unchecked arithmetic the cast keeps only the low eight bits, so 300
				// destinations would report 44.
				return (Byte)this.DestAddresses.Length;
			}
		}
		public DestinationAddress[] DestAddresses
		{
			get
			{
				// Direct cast, so a missing or null entry reads as null.
				return (DestinationAddress[])base.Parameters[SmppParameterId.SubMultiDestAddresses];
			}
			set
			{
				base.Parameters[SmppParameterId.SubMultiDestAddresses] = (object)value;
			}
		}
		public Byte EsmClass
		{
			get
			{
				return base.Parameters.GetByte(SmppParameterId.EsmClass);
			}
			set
			{
				base.Parameters[SmppParameterId.EsmClass] = (object)value;
			}
		}
		public Byte ProtocolId
		{
			get
			{
				return base.Parameters.GetByte(SmppParameterId.ProtocolId);
			}
			set
			{
				base.Parameters[SmppParameterId.ProtocolId] = (object)value;
			}
		}
		public Byte PriorityFlag
		{
			get
			{
				return base.Parameters.GetByte(SmppParameterId.PriorityFlag);
			}
			set
			{
				base.Parameters[SmppParameterId.PriorityFlag] = (object)value;
			}
		}

		public String ScheduleDeliveryTime
		{
			get
			{
				return base.Parameters.GetString(SmppParameterId.ScheduleDeliveryTime);
			}
			set
			{
				base.Parameters[SmppParameterId.ScheduleDeliveryTime] = (object)value;
			}
		}
		public String ValidityPeriod
		{
			get
			{
				return base.Parameters.GetString(SmppParameterId.ValidityPeriod);
			}
			set
			{
				base.Parameters[SmppParameterId.ValidityPeriod] = (object)value;
			}
		}
		public Byte RegisteredDelivery
		{
			get
			{
				return base.Parameters.GetByte(SmppParameterId.RegisteredDelivery);
			}
			set
			{
				base.Parameters[SmppParameterId.RegisteredDelivery] = (object)value;
			}
		}
		public Byte ReplaceIfPresentFlag
		{
			get
			{
				return base.Parameters.GetByte(SmppParameterId.ReplaceIfPresentFlag);
			}
			set
			{
				base.Parameters[SmppParameterId.ReplaceIfPresentFlag] = (object)value;
			}
		}
		public Byte DataCoding
		{
			get
			{
				return base.Parameters.GetByte(SmppParameterId.DataCoding);
			}
			set
			{
				base.Parameters[SmppParameterId.DataCoding] = (object)value;
			}
		}
		public Byte SmDefaultMsgId
		{
			get
			{
				return base.Parameters.GetByte(SmppParameterId.SmDefaultMsgId);
			}
			set
			{
				base.Parameters[SmppParameterId.SmDefaultMsgId] = (object)value;
			}
		}
		public Byte SmLength
		{
			get
			{
				return base.Parameters.GetByte(SmppParameterId.SmLength);
			}
			set
			{
				base.Parameters[SmppParameterId.SmLength] = (object)value;
			}
		}
		public Byte[] ShortMessage
		{
			get
			{
				return base.Parameters.GetBytes(SmppParameterId.ShortMessage);
			}
			set
			{
				//update the value of SmLength parameter
				if(value != null && value.Length < 254)
				{
					// SmLength is updated before the message is stored: a 160-byte message sets
					// 160, while null or a message of 254 bytes or more sets 0.
					this.SmLength = (byte)value.Length;
				}
				else
				{
					this.SmLength = 0;
				}
				// Stored after SmLength, so if this write is refused the SmLength change stays in
				// place.
				base.Parameters[SmppParameterId.ShortMessage] = (object)value;
			}
		}
	}
}
