/*
 * Models the submit_multi request and its response as typed views over the inherited Parameters
 * collection keyed by SmppParameterId. Each getter reads its value from Parameters through a typed
 * getter or the indexer, and each setter writes it back through the indexer, so SubmitMulti and
 * SubmitMultiResp declare no fields of their own. NumberOfDests and NoUnsuccess are derived from
 * array lengths rather than stored, and setting ShortMessage also rewrites SmLength. UnsuccessSme
 * is a plain holder for one failed destination's address fields.
 */
namespace Prirador.SharePoint.AlertSendJob.Net.Smpp
{
	/// <summary>
	/// Summary description for SubmitMulti.
	/// </summary>
	public class SubmitMulti : PduItem
	{
		public SubmitMulti()
			: base( SmppCommandId.SubmitMulti )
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
		/// Derived from DestAddresses rather than stored: null gives 0, and a three-entry array
		/// gives 3. There is no setter, so the count always follows the array.
		/// </summary>
		public byte NumberOfDests
		{
			get
			{
				if ( DestAddresses == null )
					return 0;
				else
					return (byte) DestAddresses.Length;
			}
		}
		
		/// <summary>
		/// All destinations live as one DestinationAddress array under SubMultiDestAddresses; the
		/// getter casts whatever object is stored under that key.
		/// </summary>
		public DestinationAddress[] DestAddresses
		{
			get
			{
				return (DestinationAddress[]) Parameters[ SmppParameterId.SubMultiDestAddresses ];
			}
			set
			{
				Parameters[ SmppParameterId.SubMultiDestAddresses ] = value;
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
		/// ScheduleDeliveryTime and ValidityPeriod are kept as strings, not dates; nothing here
		/// parses or checks their format.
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
			// Worked example: a 160-byte array sets SmLength to 160, while a 300-byte array or
			// null sets it to 0. SmLength is written first, then the array is stored unchanged.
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

				Parameters[ SmppParameterId.ShortMessage ] = value;
			}
		}
	}

	/// <summary>
	/// Summary description for SubmitMultiResp.
	/// </summary>
	public class SubmitMultiResp : PduRespItem
	{
		/// <summary>
		/// The response follows the same Parameters pattern, using the submit_multi response
		/// command id.
		/// </summary>
		public SubmitMultiResp()
			: base( SmppCommandId.SubmitMultiResp )
		{
		}
		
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
		
		/// <summary>
		/// Counted from UnsuccessSmes: null gives 0, otherwise the array length cast to byte.
		/// </summary>
		public byte NoUnsuccess
		{
			get
			{
				if ( UnsuccessSmes == null )
					return 0;
				else
					return (byte) UnsuccessSmes.Length;
			}
		}
		
		/// <summary>
		/// Failed destinations are stored as one UnsuccessSme array under
		/// SubMultiRespUnsuccessSmes.
		/// </summary>
		public UnsuccessSme[] UnsuccessSmes
		{
			get
			{
				return (UnsuccessSme[]) Parameters[ SmppParameterId.SubMultiRespUnsuccessSmes ];
			}
			set
			{
				Parameters[ SmppParameterId.SubMultiRespUnsuccessSmes ] = value;
			}
		}
	}

	/// <summary>
	/// The UnsuccessSme.
	/// </summary>
	public class UnsuccessSme
	{
		byte m_destAddrTon;
		byte m_destAddrNpi;
		/// <summary>
		/// DestAddr starts as an empty string rather than null.
		/// </summary>
		string m_destAddr = string.Empty;
		
		public UnsuccessSme(){}

		public byte DestAddrTon
		{
			get
			{
				return m_destAddrTon;
			}
			set
			{
				m_destAddrTon = value;
			}
		}

		public byte DestAddrNpi
		{
			get
			{
				return m_destAddrNpi;
			}
			set
			{
				m_destAddrNpi = value;
			}
		}

		public string DestAddr
		{
			get
			{
				return m_destAddr;
			}
			set
			{
				m_destAddr = value;
			}
		}

		public uint ErrorStatusCode
		{
			get
			{
				return 0;
			}
			set
			{
			}
		}
	}
}
