/*
 * Typed view of a SubmitSm request with a single destination given by DestAddrTon, DestAddrNpi and
 * DestinationAddr. Each property maps to one entry in the inherited Parameters collection, which
 * checks every write against this command's parameter descriptions. The ShortMessage setter also
 * updates SmLength.
 */
using System;

namespace Prirador.Sharepoint.Activities.Net.Smpp
{
	/// <summary>
	/// Summary description for SubmitSm.
	/// </summary>
	public class SubmitSm : PduItem
	{
		public SubmitSm() : base(SmppCommandId.SubmitSm)
		{
		}

		public String ServiceType
		{
			get
			{
				// String getters pass null through, so an unset or null entry reads as null.
				return this.Parameters.GetString(SmppParameterId.ServiceType);
			}
			set
			{
				this.Parameters[SmppParameterId.ServiceType] = (object)value;
			}
		}
		public Byte SourceAddrTon
		{
			get
			{
				// Unboxing needs the stored value to be exactly a Byte; an absent or null entry
				// throws instead of giving 0.
				return this.Parameters.GetByte(SmppParameterId.SourceAddrTon);
			}
			set
			{
				this.Parameters[SmppParameterId.SourceAddrTon] = (object)value;
			}
		}
		public Byte SourceAddrNpi
		{
			get
			{
				return this.Parameters.GetByte(SmppParameterId.SourceAddrNpi);
			}
			set
			{
				this.Parameters[SmppParameterId.SourceAddrNpi] = (object)value;
			}
		}
		public String SourceAddr
		{
			get
			{
				return this.Parameters.GetString(SmppParameterId.SourceAddr);
			}
			set
			{
				this.Parameters[SmppParameterId.SourceAddr] = (object)value;
			}
		}
		public Byte DestAddrTon
		{
			get
			{
				return this.Parameters.GetByte(SmppParameterId.DestAddrTon);
			}
			set
			{
				this.Parameters[SmppParameterId.DestAddrTon] = (object)value;
			}
		}
		public Byte DestAddrNpi
		{
			get
			{
				return this.Parameters.GetByte(SmppParameterId.DestAddrNpi);
			}
			set
			{
				this.Parameters[SmppParameterId.DestAddrNpi] = (object)value;
			}
		}
		public String DestinationAddr
		{
			get
			{
				return this.Parameters.GetString(SmppParameterId.DestinationAddr);
			}
			set
			{
				// Written through the collection indexer, so the value passes OnValidate and
				// OnSet, and a null is refused if the command marks this parameter as header or
				// mandatory.
				this.Parameters[SmppParameterId.DestinationAddr] = (object)value;
			}
		}
		public Byte EsmClass
		{
			get
			{
				return this.Parameters.GetByte(SmppParameterId.EsmClass);
			}
			set
			{
				this.Parameters[SmppParameterId.EsmClass] = (object)value;
			}
		}
		public Byte ProtocolId
		{
			get
			{
				return this.Parameters.GetByte(SmppParameterId.ProtocolId);
			}
			set
			{
				this.Parameters[SmppParameterId.ProtocolId] = (object)value;
			}
		}
		public Byte PriorityFlag
		{
			get
			{
				return this.Parameters.GetByte(SmppParameterId.PriorityFlag);
			}
			set
			{
				this.Parameters[SmppParameterId.PriorityFlag] = (object)value;
			}
		}

		public String ScheduleDeliveryTime
		{
			get
			{
				return this.Parameters.GetString(SmppParameterId.ScheduleDeliveryTime);
			}
			set
			{
				this.Parameters[SmppParameterId.ScheduleDeliveryTime] = (object)value;
			}
		}
		public String ValidityPeriod
		{
			get
			{
				return this.Parameters.GetString(SmppParameterId.ValidityPeriod);
			}
			set
			{
				this.Parameters[SmppParameterId.ValidityPeriod] = (object)value;
			}
		}
		public Byte RegisteredDelivery
		{
			get
			{
				return this.Parameters.GetByte(SmppParameterId.RegisteredDelivery);
			}
			set
			{
				this.Parameters[SmppParameterId.RegisteredDelivery] = (object)value;
			}
		}
		public Byte ReplaceIfPresentFlag
		{
			get
			{
				return this.Parameters.GetByte(SmppParameterId.ReplaceIfPresentFlag);
			}
			set
			{
				this.Parameters[SmppParameterId.ReplaceIfPresentFlag] = (object)value;
			}
		}
		public Byte DataCoding
		{
			get
			{
				return this.Parameters.GetByte(SmppParameterId.DataCoding);
			}
			set
			{
				this.Parameters[SmppParameterId.DataCoding] = (object)value;
			}
		}
		public Byte SmDefaultMsgId
		{
			get
			{
				return this.Parameters.GetByte(SmppParameterId.SmDefaultMsgId);
			}
			set
			{
				this.Parameters[SmppParameterId.SmDefaultMsgId] = (object)value;
			}
		}
		public Byte SmLength
		{
			get
			{
				// Setting SmLength directly doesn't touch ShortMessage, and the next ShortMessage
				// set overwrites it.
				return this.Parameters.GetByte(SmppParameterId.SmLength);
			}
			set
			{
				this.Parameters[SmppParameterId.SmLength] = (object)value;
			}
		}
		public Byte[] ShortMessage
		{
			get
			{
				return this.Parameters.GetBytes(SmppParameterId.ShortMessage);
			}
			set
			{
				//update the value of SmLength parameter
				if(value != null && value.Length < 254)
				{
					// Example: a 140-byte message sets SmLength to 140, while null or a message of
					// 254 bytes or more sets 0. SmLength is written first, through its own
					// property.
					this.SmLength = (byte)value.Length;
				}
				else
				{
					this.SmLength = 0;
				}
				// If this store throws, SmLength has already been updated.
				this.Parameters[SmppParameterId.ShortMessage] = (object)value;
			}
		}
	}
}
