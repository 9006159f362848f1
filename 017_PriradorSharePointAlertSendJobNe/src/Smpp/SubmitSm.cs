/*
 * Models the submit_sm request and its response as typed views over the inherited Parameters
 * collection keyed by SmppParameterId. Unlike SubmitMulti, it addresses a single destination
 * through DestAddrTon, DestAddrNpi and DestinationAddr. Each getter reads through a typed
 * Parameters getter or the indexer, and each setter writes through the indexer, so neither class
 * declares fields of its own. Setting ShortMessage also updates SmLength, and SubmitSmResp exposes
 * only MessageId.
 */
namespace Prirador.SharePoint.AlertSendJob.Net.Smpp
{
	/// <summary>
	/// Summary description for SubmitSm.
	/// </summary>
	public class SubmitSm : PduItem
	{
		/// <summary>
		/// Shares most parameter keys with SubmitMulti; the command id given to the base is the
		/// SubmitSm one.
		/// </summary>
		public SubmitSm()
			: base( SmppCommandId.SubmitSm )
		{
		}
		
		public string ServiceType
		{
			get
			{
				return Parameters.GetString( SmppParameterId.ServiceType );
			}
			set
			{
				Parameters[ SmppParameterId.ServiceType ] = value;
			}
		}

		public byte SourceAddrTon
		{
			get
			{
				return Parameters.GetByte( SmppParameterId.SourceAddrTon );
			}
			set
			{
				Parameters[ SmppParameterId.SourceAddrTon ] = value;
			}
		}

		public byte SourceAddrNpi
		{
			get
			{
				return Parameters.GetByte( SmppParameterId.SourceAddrNpi );
			}
			set
			{
				Parameters[ SmppParameterId.SourceAddrNpi ] = value;
			}
		}

		public string SourceAddr
		{
			get
			{
				return Parameters.GetString( SmppParameterId.SourceAddr );
			}
			set
			{
				Parameters[ SmppParameterId.SourceAddr ] = value;
			}
		}

		/// <summary>
		/// These three properties together form the one destination address, and each is stored
		/// under its own key.
		/// </summary>
		public byte DestAddrTon
		{
			get
			{
				return Parameters.GetByte( SmppParameterId.DestAddrTon );
			}
			set
			{
				Parameters[ SmppParameterId.DestAddrTon ] = value;
			}
		}

		public byte DestAddrNpi
		{
			get
			{
				return Parameters.GetByte( SmppParameterId.DestAddrNpi );
			}
			set
			{
				Parameters[ SmppParameterId.DestAddrNpi ] = value;
			}
		}

		public string DestinationAddr
		{
			get
			{
				return Parameters.GetString( SmppParameterId.DestinationAddr );
			}
			set
			{
				Parameters[ SmppParameterId.DestinationAddr ] = value;
			}
		}

		public byte EsmClass
		{
			get
			{
				return Parameters.GetByte( SmppParameterId.EsmClass );
			}
			set
			{
				Parameters[ SmppParameterId.EsmClass ] = value;
			}
		}

		public byte ProtocolId
		{
			get
			{
				return Parameters.GetByte( SmppParameterId.ProtocolId );
			}
			set
			{
				Parameters[ SmppParameterId.ProtocolId ] = value;
			}
		}

		public byte PriorityFlag
		{
			get
			{
				return Parameters.GetByte( SmppParameterId.PriorityFlag );
			}
			set
			{
				Parameters[ SmppParameterId.PriorityFlag ] = value;
			}
		}

		/// <summary>
		/// Both times are plain strings; nothing here parses or checks their format.
		/// </summary>
		public string ScheduleDeliveryTime
		{
			get
			{
				return Parameters.GetString( SmppParameterId.ScheduleDeliveryTime );
			}
			set
			{
				Parameters[ SmppParameterId.ScheduleDeliveryTime ] = value;
			}
		}

		public string ValidityPeriod
		{
			get
			{
				return Parameters.GetString( SmppParameterId.ValidityPeriod );
			}
			set
			{
				Parameters[ SmppParameterId.ValidityPeriod ] = value;
			}
		}

		public byte RegisteredDelivery
		{
			get
			{
				return Parameters.GetByte( SmppParameterId.RegisteredDelivery );
			}
			set
			{
				Parameters[ SmppParameterId.RegisteredDelivery ] = value;
			}
		}

		public byte ReplaceIfPresentFlag
		{
			get
			{
				return Parameters.GetByte( SmppParameterId.ReplaceIfPresentFlag );
			}
			set
			{
				Parameters[ SmppParameterId.ReplaceIfPresentFlag ] = value;
			}
		}

		public byte DataCoding
		{
			get
			{
				return Parameters.GetByte( SmppParameterId.DataCoding );
			}
			set
			{
				Parameters[ SmppParameterId.DataCoding ] = value;
			}
		}

		public byte SmDefaultMsgId
		{
			get
			{
				return Parameters.GetByte( SmppParameterId.SmDefaultMsgId );
			}
			set
			{
				Parameters[ SmppParameterId.SmDefaultMsgId ] = value;
			}
		}

		/// <summary>
		/// The ShortMessage setter overwrites this value, so a value written here earlier is lost
		/// once ShortMessage is assigned.
		/// </summary>
		public byte SmLength
		{
			get
			{
				return Parameters.GetByte( SmppParameterId.SmLength );
			}
			set
			{
				Parameters[ SmppParameterId.SmLength ] = value;
			}
		}

		public byte[] ShortMessage
		{
			get
			{
				return Parameters.GetBytes( SmppParameterId.ShortMessage );
			}
			// Worked example: a 140-byte array sets SmLength to 140 and a 253-byte array sets it
			// to 253, while a 254-byte array or null sets it to 0. The array is then stored as
			// given.
			set
			{
				// smpp protocol has limitation that one unsegmented short
				// messages can be only shorter than 254 bytes.
				if ( ( value != null ) && ( value.Length < 254 ) )
				{
					// sm_Length has to be set to the size of the short message.
					SmLength = (byte) value.Length;
				}
				else
				{
					// SmLength of zero must be used if there is a short message tlv
					// otherwise the protocol is not OK.
					SmLength = 0;
				}

				// Stored even when null or 254 bytes or longer; only SmLength reflects the size
				// check.
				Parameters[ SmppParameterId.ShortMessage ] = value;
			}
		}
	}

	/// <summary>
	/// Summary description for SubmitSmResp.
	/// </summary>
	public class SubmitSmResp : PduRespItem
	{
		/// <summary>
		/// Same pattern as the request, using the submit_sm response command id.
		/// </summary>
		public SubmitSmResp()
			: base( SmppCommandId.SubmitSmResp )
		{
		}
		
		/// <summary>
		/// Read with GetString and written through the indexer under MessageId.
		/// </summary>
		public string MessageId
		{
			get
			{
				return Parameters.GetString( SmppParameterId.MessageId );
			}
			set
			{
				Parameters[ SmppParameterId.MessageId ] = value;
			}
		}
	}
}
