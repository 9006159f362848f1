/*
 * Builds two lookup tables describing an SMPP protocol: one maps each SmppParameterId to a
 * SmppParameterInfo giving its kind (command header, mandatory or optional), its .NET value type
 * and, for strings and byte arrays, two extra arguments; the other maps each SmppCommandId to a
 * SmppCommandInfo listing the connection states it is allowed in and the parameter descriptors it
 * carries. The constructor fills the parameter table first and then builds every command entry by
 * looking descriptors up in that table, so the order of those two loads matters. Callers use the
 * shared Current instance or their own instance and read entries with GetParameterInfromation and
 * GetCommandInfromation. Nothing in the class changes the tables after the constructor returns.
 */
using System;
using System.Collections;

namespace Prirador.SharePoint.AlertSendJob.Net.Smpp
{
	/// <summary>
	/// Class for get smpp protocol infromation.
	/// </summary>
	public class SmppMetaManager
	{
		/// <summary>
		/// Holds the instance handed out by Current; it stays null until Current is first read, and
		/// it is protected so derived classes can reach it too.
		/// </summary>
		protected static SmppMetaManager _current;

		/// <summary>
		/// Starts as Smpp34 but is always overwritten by the public constructor before anything
		/// reads it, because every constructor path goes through that constructor.
		/// </summary>
		SmppProtocolVersion version = SmppProtocolVersion.Smpp34;
		/// <summary>
		/// Maps each SmppCommandId (boxed as its enum value) to its SmppCommandInfo; filled only by
		/// LoadSmmpCommandInfo.
		/// </summary>
		Hashtable commandHash = new Hashtable();
		/// <summary>
		/// Maps each SmppParameterId (boxed as its enum value) to its SmppParameterInfo; filled
		/// only by LoadSmmpParametrInfo and read again while the command table is built.
		/// </summary>
		Hashtable parameterHash = new Hashtable();

		/// <summary>
		/// Builds a separate, fully loaded instance for the given version; it does not touch or
		/// replace the shared instance that Current returns.
		/// </summary>
		public SmppMetaManager(SmppProtocolVersion version)
		{
			// The field initializers above have already run here, so both Hashtables exist and are
			// empty before they are filled.
			this.version = version;
			// Must stay the last step so the tables are filled only once per instance; running the
			// load again on the same instance would throw ArgumentException, because Hashtable.Add
			// rejects a key that is already present.
			LoadMetaInfromation();
		}

		/// <summary>
		/// Chains to the public constructor with Smpp34, so the default instance goes through the
		/// same loading path as any other; Current uses this constructor.
		/// </summary>
		protected SmppMetaManager() : this(SmppProtocolVersion.Smpp34)
		{
		}

		/// <summary>
		/// Fills both lookup tables for this instance; the constructor calls it once, and the order
		/// of the two calls inside is required.
		/// </summary>
		protected void LoadMetaInfromation()
		{
			// Parameters are loaded first because every command entry is built from descriptors
			// read out of parameterHash.
			LoadSmmpParametrInfo();
			// If this ran before the parameter load, each parameterHash lookup inside it would
			// yield null and every command would be built with null descriptors, with no error
			// raised here.
			LoadSmmpCommandInfo();
		}

		/// <summary>
		/// Gets SmmpMetaManager instance.
		/// </summary>
		public static SmppMetaManager Current
		{
			// The instance is created lazily, so its tables are built on the first read of Current
			// and not when the type is loaded.
			get
			{
				// Example: on the first read _current is null, so a Smpp34 instance is built and
				// both tables are loaded; on every later read the same object is returned without
				// rebuilding anything.
				if(_current == null)
				{
					// Uses the protected parameterless constructor, so the shared instance always
					// reports Smpp34 unless a derived class assigns _current itself.
					_current = new SmppMetaManager();
				}
				// Every caller of Current gets this one object, so they all see the same two
				// tables.
				return _current;
			}
		}

		/// <summary>
		/// Gets protocol version.
		/// </summary>
		public SmppProtocolVersion Version
		{
			// Reports only the value given to the constructor; the loading methods below build the
			// same tables whatever that value is.
			get	{ return version; }
		}


		/// <summary>
		/// Looks up the descriptor stored for parameterId by LoadSmmpParametrInfo.
		/// </summary>
		public SmppParameterInfo GetParameterInfromation(SmppParameterId parameterId)
		{
			// The Hashtable indexer yields null for an id that was never added, and it does not
			// throw in that case, so callers must be ready for a missing entry.
			return (SmppParameterInfo) parameterHash[parameterId];
		}

		/// <summary>
		/// Looks up the descriptor stored for commandId by LoadSmmpCommandInfo; for example,
		/// SubmitSmResp gives the entry built with BoundTX | BoundTRX, false, the four header
		/// descriptors, MessageId and DeliverRoute.
		/// </summary>
		public SmppCommandInfo GetCommandInfromation(SmppCommandId commandId)
		{
			// As with parameters, an id with no entry makes the indexer yield null and not an
			// exception.
			return (SmppCommandInfo) commandHash[commandId];
		}



		/// <summary>
		/// Adds one descriptor per parameter id; the insertion order within this method does not
		/// matter for lookups, but each id may be added only once, because a repeated id makes
		/// Hashtable.Add throw ArgumentException and stops the constructor.
		/// </summary>
		protected void LoadSmmpParametrInfo()
		{
			#region Add parameters

			// Two SmppParameterInfo constructor forms are used: every string or byte[] entry
			// passes a number and a flag after the type, while every byte, ushort or uint entry
			// passes only id, kind and type.
			parameterHash.Add(SmppParameterId.FinalDate, new SmppParameterInfo(SmppParameterId.FinalDate, SmppParameterType.Mandatory, typeof(string), 17, true));
			// A single byte with the three-argument form, like the other fixed-width numeric
			// entries.
			parameterHash.Add(SmppParameterId.ErrorCode, new SmppParameterInfo(SmppParameterId.ErrorCode, SmppParameterType.Mandatory, typeof(byte)));

			// The four CommandHeader entries are the only ones of that kind, each a uint, and
			// LoadSmmpCommandInfo puts them first in every command in the same order:
			// CommandLength, CommandId, CommandStatus, SequenceNumber.
			parameterHash.Add(SmppParameterId.CommandLength, new SmppParameterInfo(SmppParameterId.CommandLength, SmppParameterType.CommandHeader, typeof(uint)));
			// Shared header descriptor; each command entry reads this same key from the table.
			parameterHash.Add(SmppParameterId.CommandId, new SmppParameterInfo(SmppParameterId.CommandId, SmppParameterType.CommandHeader, typeof(uint)));
			// Header descriptor typed uint like the other three header fields.
			parameterHash.Add(SmppParameterId.CommandStatus, new SmppParameterInfo(SmppParameterId.CommandStatus, SmppParameterType.CommandHeader, typeof(uint)));
			// Last of the four header descriptors, and the last header argument in every command
			// entry.
			parameterHash.Add(SmppParameterId.SequenceNumber, new SmppParameterInfo(SmppParameterId.SequenceNumber, SmppParameterType.CommandHeader, typeof(uint)));

			// The first of the login strings; SystemId is also read by BindReceiverResp,
			// BindTransmitterResp, BindTransceiverResp and Outbind as well as the three bind
			// requests.
			parameterHash.Add(SmppParameterId.SystemId, new SmppParameterInfo(SmppParameterId.SystemId, SmppParameterType.Mandatory, typeof(string), 16, true));
			// Password appears only in the three bind requests and in Outbind.
			parameterHash.Add(SmppParameterId.Password, new SmppParameterInfo(SmppParameterId.Password, SmppParameterType.Mandatory, typeof(string), 9, true));
			// SystemType is used only by the three bind requests.
			parameterHash.Add(SmppParameterId.SystemType, new SmppParameterInfo(SmppParameterId.SystemType, SmppParameterType.Mandatory, typeof(string), 13, true));

			// InterfaceVersion is a mandatory byte sent in the bind requests; the responses list
			// SCInterfaceVersion from the optional group instead.
			parameterHash.Add(SmppParameterId.InterfaceVersion, new SmppParameterInfo(SmppParameterId.InterfaceVersion, SmppParameterType.Mandatory, typeof(byte)));
			// AddrTon and AddrNpi are used by the bind requests, while the Source, Dest and Esme
			// variants below belong to message and alert commands.
			parameterHash.Add(SmppParameterId.AddrTon, new SmppParameterInfo(SmppParameterId.AddrTon, SmppParameterType.Mandatory, typeof(byte)));
			// Read by QuerySm, SubmitSm, DeliverSm, ReplaceSm, CancelSm, SubmitMulti,
			// AlertNotification and DataSm.
			parameterHash.Add(SmppParameterId.SourceAddrTon, new SmppParameterInfo(SmppParameterId.SourceAddrTon, SmppParameterType.Mandatory, typeof(byte)));
			// Destination form of the byte value, read together with DestAddrNpi and
			// DestinationAddr.
			parameterHash.Add(SmppParameterId.DestAddrTon, new SmppParameterInfo(SmppParameterId.DestAddrTon, SmppParameterType.Mandatory, typeof(byte)));
			// Used only by AlertNotification, together with EsmeAddrNpi and EsmeAddr.
			parameterHash.Add(SmppParameterId.EsmeAddrTon, new SmppParameterInfo(SmppParameterId.EsmeAddrTon, SmppParameterType.Mandatory, typeof(byte)));

			// Bind-request companion of AddrTon, one byte wide.
			parameterHash.Add(SmppParameterId.AddrNpi, new SmppParameterInfo(SmppParameterId.AddrNpi, SmppParameterType.Mandatory, typeof(byte)));
			// Paired with SourceAddrTon wherever a source address is listed.
			parameterHash.Add(SmppParameterId.SourceAddrNpi, new SmppParameterInfo(SmppParameterId.SourceAddrNpi, SmppParameterType.Mandatory, typeof(byte)));
			// Paired with DestAddrTon wherever a destination address is listed.
			parameterHash.Add(SmppParameterId.DestAddrNpi, new SmppParameterInfo(SmppParameterId.DestAddrNpi, SmppParameterType.Mandatory, typeof(byte)));
			// Paired with EsmeAddrTon, used only in AlertNotification.
			parameterHash.Add(SmppParameterId.EsmeAddrNpi, new SmppParameterInfo(SmppParameterId.EsmeAddrNpi, SmppParameterType.Mandatory, typeof(byte)));

			// Address strings take different numbers as their fourth argument: 41 here, 21 for
			// SourceAddr, 32 for DestinationAddr and 65 for EsmeAddr, so the source and
			// destination entries are not interchangeable.
			parameterHash.Add(SmppParameterId.AddressRange, new SmppParameterInfo(SmppParameterId.AddressRange, SmppParameterType.Mandatory, typeof(string), 41, true));
			// Same number, 21, as DlName below.
			parameterHash.Add(SmppParameterId.SourceAddr, new SmppParameterInfo(SmppParameterId.SourceAddr, SmppParameterType.Mandatory, typeof(string), 21, true));
			// Gets 32, which differs from the 21 given to SourceAddr.
			parameterHash.Add(SmppParameterId.DestinationAddr, new SmppParameterInfo(SmppParameterId.DestinationAddr, SmppParameterType.Mandatory, typeof(string), 32, true));
			// Gets 65, the same number as MessageId, ReceiptedMessageId, CallbackNumAtag and
			// DeliverRoute.
			parameterHash.Add(SmppParameterId.EsmeAddr, new SmppParameterInfo(SmppParameterId.EsmeAddr, SmppParameterType.Mandatory, typeof(string), 65, true));
			// The smallest string entry here, with 6 as its fourth argument.
			parameterHash.Add(SmppParameterId.ServiceType, new SmppParameterInfo(SmppParameterId.ServiceType, SmppParameterType.Mandatory, typeof(string), 6, true));

			// The block from EsmClass to ShortMessage is read in this same sequence by SubmitSm
			// and DeliverSm.
			parameterHash.Add(SmppParameterId.EsmClass, new SmppParameterInfo(SmppParameterId.EsmClass, SmppParameterType.Mandatory, typeof(byte)));
			// One byte; read by SubmitSm, DeliverSm and SubmitMulti but not by DataSm.
			parameterHash.Add(SmppParameterId.ProtocolId, new SmppParameterInfo(SmppParameterId.ProtocolId, SmppParameterType.Mandatory, typeof(byte)));
			// One byte, in the same commands as ProtocolId.
			parameterHash.Add(SmppParameterId.PriorityFlag, new SmppParameterInfo(SmppParameterId.PriorityFlag, SmppParameterType.Mandatory, typeof(byte)));
			// One of only four entries whose final flag is false; the others are ValidityPeriod,
			// NetworkErrorCode and AlertOnMessageDelivery.
			parameterHash.Add(SmppParameterId.ScheduleDeliveryTime, new SmppParameterInfo(SmppParameterId.ScheduleDeliveryTime, SmppParameterType.Mandatory, typeof(string), 17, false));
			// Same arguments as ScheduleDeliveryTime, 17 and false, so the two entries differ only
			// by id.
			parameterHash.Add(SmppParameterId.ValidityPeriod, new SmppParameterInfo(SmppParameterId.ValidityPeriod, SmppParameterType.Mandatory, typeof(string), 17, false));
			// One byte, also read by DataSm and ReplaceSm.
			parameterHash.Add(SmppParameterId.RegisteredDelivery, new SmppParameterInfo(SmppParameterId.RegisteredDelivery, SmppParameterType.Mandatory, typeof(byte)));
			// One byte; ReplaceSm does not list it though it lists the fields around it.
			parameterHash.Add(SmppParameterId.ReplaceIfPresentFlag, new SmppParameterInfo(SmppParameterId.ReplaceIfPresentFlag, SmppParameterType.Mandatory, typeof(byte)));
			// One byte, also read by DataSm.
			parameterHash.Add(SmppParameterId.DataCoding, new SmppParameterInfo(SmppParameterId.DataCoding, SmppParameterType.Mandatory, typeof(byte)));
			// One byte, read by ReplaceSm as well as the submit and deliver commands.
			parameterHash.Add(SmppParameterId.SmDefaultMsgId, new SmppParameterInfo(SmppParameterId.SmDefaultMsgId, SmppParameterType.Mandatory, typeof(byte)));
			// A byte-typed mandatory field, listed straight before ShortMessage in every command
			// that carries both.
			parameterHash.Add(SmppParameterId.SmLength, new SmppParameterInfo(SmppParameterId.SmLength, SmppParameterType.Mandatory, typeof(byte)));
			// The only mandatory byte[] entry, with 254 as its fourth argument; larger content has
			// the separate optional MessagePayload entry with 0xffff.
			parameterHash.Add(SmppParameterId.ShortMessage, new SmppParameterInfo(SmppParameterId.ShortMessage, SmppParameterType.Mandatory, typeof(byte[]), 254, true));

			// Read by QuerySm, QuerySmResp, SubmitSmResp, DeliverSmResp, ReplaceSm, CancelSm,
			// SubmitMultiResp and DataSmResp.
			parameterHash.Add(SmppParameterId.MessageId, new SmppParameterInfo(SmppParameterId.MessageId, SmppParameterType.Mandatory, typeof(string), 65, true));

			// Used by SubmitMulti, where it sits between SourceAddr and EsmClass.
			parameterHash.Add(SmppParameterId.NumberOfDests, new SmppParameterInfo(SmppParameterId.NumberOfDests, SmppParameterType.Mandatory, typeof(byte)));
			parameterHash.Add(SmppParameterId.DestFlag, new SmppParameterInfo(SmppParameterId.DestFlag, SmppParameterType.Mandatory, typeof(byte)));
			// Used by SubmitMultiResp after MessageId.
			parameterHash.Add(SmppParameterId.NoUnsuccess, new SmppParameterInfo(SmppParameterId.NoUnsuccess, SmppParameterType.Mandatory, typeof(byte)));
			// A string entry with 21, the same number as SourceAddr.
			parameterHash.Add(SmppParameterId.DlName, new SmppParameterInfo(SmppParameterId.DlName, SmppParameterType.Mandatory, typeof(string), 21, true));

			// Read only by QuerySmResp, between FinalDate and ErrorCode.
			parameterHash.Add(SmppParameterId.MessageState, new SmppParameterInfo(SmppParameterId.MessageState, SmppParameterType.Mandatory, typeof(byte)));

			// From here to ItsSessionInfo every entry is of the Optional kind; DeliverRoute at the
			// end is Optional as well.
			parameterHash.Add(SmppParameterId.DestAddrSubunit, new SmppParameterInfo(SmppParameterId.DestAddrSubunit, SmppParameterType.Optional, typeof(byte)));
			parameterHash.Add(SmppParameterId.DestNetworkType, new SmppParameterInfo(SmppParameterId.DestNetworkType, SmppParameterType.Optional, typeof(byte)));
			parameterHash.Add(SmppParameterId.DestBearerType, new SmppParameterInfo(SmppParameterId.DestBearerType, SmppParameterType.Optional, typeof(byte)));
			// One of several ushort entries, with SourceTelematicsId, UserMessageReference,
			// SourcePort, DestinationPort, SarMsgRefNum, SmsSignal and ItsSessionInfo.
			parameterHash.Add(SmppParameterId.DestTelematicsId, new SmppParameterInfo(SmppParameterId.DestTelematicsId, SmppParameterType.Optional, typeof(ushort)));
			parameterHash.Add(SmppParameterId.SourceAddrSubunit, new SmppParameterInfo(SmppParameterId.SourceAddrSubunit, SmppParameterType.Optional, typeof(byte)));
			parameterHash.Add(SmppParameterId.SourceNetworkType, new SmppParameterInfo(SmppParameterId.SourceNetworkType, SmppParameterType.Optional, typeof(byte)));
			parameterHash.Add(SmppParameterId.SourceBearerType, new SmppParameterInfo(SmppParameterId.SourceBearerType, SmppParameterType.Optional, typeof(byte)));
			// The source form of DestTelematicsId; DataSm is the only command that lists either
			// one.
			parameterHash.Add(SmppParameterId.SourceTelematicsId, new SmppParameterInfo(SmppParameterId.SourceTelematicsId, SmppParameterType.Optional, typeof(ushort)));
			// The only uint among the optional entries; the header fields are the other uint
			// entries.
			parameterHash.Add(SmppParameterId.QosTimeToLive, new SmppParameterInfo(SmppParameterId.QosTimeToLive, SmppParameterType.Optional, typeof(uint)));
			parameterHash.Add(SmppParameterId.PayloadType, new SmppParameterInfo(SmppParameterId.PayloadType, SmppParameterType.Optional, typeof(byte)));
			// The largest string number here, 256; read only by DataSmResp.
			parameterHash.Add(SmppParameterId.AdditionalStatusInfoText, new SmppParameterInfo(SmppParameterId.AdditionalStatusInfoText, SmppParameterType.Optional, typeof(string), 256, true));
			// A string with 65, read by DeliverSm and DataSm.
			parameterHash.Add(SmppParameterId.ReceiptedMessageId, new SmppParameterInfo(SmppParameterId.ReceiptedMessageId, SmppParameterType.Optional, typeof(string), 65, true));
			parameterHash.Add(SmppParameterId.MsMsgWaitFacilities, new SmppParameterInfo(SmppParameterId.MsMsgWaitFacilities, SmppParameterType.Optional, typeof(byte)));
			parameterHash.Add(SmppParameterId.PrivacyIndicator, new SmppParameterInfo(SmppParameterId.PrivacyIndicator, SmppParameterType.Optional, typeof(byte)));
			// SourceSubaddress and DestSubaddress are byte[] entries with identical arguments, 23
			// and true.
			parameterHash.Add(SmppParameterId.SourceSubaddress, new SmppParameterInfo(SmppParameterId.SourceSubaddress, SmppParameterType.Optional, typeof(byte[]), 23, true));
			// Same arguments as SourceSubaddress; only the id tells them apart.
			parameterHash.Add(SmppParameterId.DestSubaddress, new SmppParameterInfo(SmppParameterId.DestSubaddress, SmppParameterType.Optional, typeof(byte[]), 23, true));
			// A ushort, listed by SubmitSm, DeliverSm, SubmitMulti and DataSm.
			parameterHash.Add(SmppParameterId.UserMessageReference, new SmppParameterInfo(SmppParameterId.UserMessageReference, SmppParameterType.Optional, typeof(ushort)));
			parameterHash.Add(SmppParameterId.UserResponseCode, new SmppParameterInfo(SmppParameterId.UserResponseCode, SmppParameterType.Optional, typeof(byte)));
			parameterHash.Add(SmppParameterId.SourcePort, new SmppParameterInfo(SmppParameterId.SourcePort, SmppParameterType.Optional, typeof(ushort)));
			parameterHash.Add(SmppParameterId.DestinationPort, new SmppParameterInfo(SmppParameterId.DestinationPort, SmppParameterType.Optional, typeof(ushort)));
			// SarMsgRefNum is a ushort while SarTotalSegments and SarSegmentSeqnum below are
			// bytes; the three are listed together in SubmitSm, DeliverSm, SubmitMulti and DataSm.
			parameterHash.Add(SmppParameterId.SarMsgRefNum, new SmppParameterInfo(SmppParameterId.SarMsgRefNum, SmppParameterType.Optional, typeof(ushort)));
			parameterHash.Add(SmppParameterId.LanguageIndicator, new SmppParameterInfo(SmppParameterId.LanguageIndicator, SmppParameterType.Optional, typeof(byte)));
			parameterHash.Add(SmppParameterId.SarTotalSegments, new SmppParameterInfo(SmppParameterId.SarTotalSegments, SmppParameterType.Optional, typeof(byte)));
			parameterHash.Add(SmppParameterId.SarSegmentSeqnum, new SmppParameterInfo(SmppParameterId.SarSegmentSeqnum, SmppParameterType.Optional, typeof(byte)));
			// Listed by the three bind responses in place of the mandatory InterfaceVersion.
			parameterHash.Add(SmppParameterId.SCInterfaceVersion, new SmppParameterInfo(SmppParameterId.SCInterfaceVersion, SmppParameterType.Optional, typeof(byte)));
			parameterHash.Add(SmppParameterId.CallbackNumPresInd, new SmppParameterInfo(SmppParameterId.CallbackNumPresInd, SmppParameterType.Optional, typeof(byte)));
			// A byte[] with 65, read by SubmitSm, SubmitMulti and DataSm.
			parameterHash.Add(SmppParameterId.CallbackNumAtag, new SmppParameterInfo(SmppParameterId.CallbackNumAtag, SmppParameterType.Optional, typeof(byte[]), 65, true));
			parameterHash.Add(SmppParameterId.NumberOfMessages, new SmppParameterInfo(SmppParameterId.NumberOfMessages, SmppParameterType.Optional, typeof(byte)));
			// A byte[] with 19; DataSm lists CallbackNumAtag but not this entry.
			parameterHash.Add(SmppParameterId.CallbackNum, new SmppParameterInfo(SmppParameterId.CallbackNum, SmppParameterType.Optional, typeof(byte[]), 19, true));
			// One byte, read only by DataSmResp.
			parameterHash.Add(SmppParameterId.DpfResult, new SmppParameterInfo(SmppParameterId.DpfResult, SmppParameterType.Optional, typeof(byte)));
			// One byte, read only by DataSm.
			parameterHash.Add(SmppParameterId.SetDpf, new SmppParameterInfo(SmppParameterId.SetDpf, SmppParameterType.Optional, typeof(byte)));
			// One byte, read only by AlertNotification.
			parameterHash.Add(SmppParameterId.MsAvailabilityStatus, new SmppParameterInfo(SmppParameterId.MsAvailabilityStatus, SmppParameterType.Optional, typeof(byte)));
			// A byte[] with 3 and a false flag, the only byte[] entry with false; read by
			// DeliverSm, DataSm and DataSmResp.
			parameterHash.Add(SmppParameterId.NetworkErrorCode, new SmppParameterInfo(SmppParameterId.NetworkErrorCode, SmppParameterType.Optional, typeof(byte[]), 3, false));
			// 0xffff is 65535, the largest value a ushort can hold, and by far the largest number
			// given to any entry.
			parameterHash.Add(SmppParameterId.MessagePayload, new SmppParameterInfo(SmppParameterId.MessagePayload, SmppParameterType.Optional, typeof(byte[]), 0xffff, true));
			// One byte, read only by DataSmResp.
			parameterHash.Add(SmppParameterId.DeliveryFailureReason, new SmppParameterInfo(SmppParameterId.DeliveryFailureReason, SmppParameterType.Optional, typeof(byte)));
			parameterHash.Add(SmppParameterId.MoreMessagesToSend, new SmppParameterInfo(SmppParameterId.MoreMessagesToSend, SmppParameterType.Optional, typeof(byte)));
			parameterHash.Add(SmppParameterId.MessageStateOp, new SmppParameterInfo(SmppParameterId.MessageStateOp, SmppParameterType.Optional, typeof(byte)));
			parameterHash.Add(SmppParameterId.UssdServiceOp, new SmppParameterInfo(SmppParameterId.UssdServiceOp, SmppParameterType.Optional, typeof(byte)));
			parameterHash.Add(SmppParameterId.DisplayTime, new SmppParameterInfo(SmppParameterId.DisplayTime, SmppParameterType.Optional, typeof(byte)));
			parameterHash.Add(SmppParameterId.SmsSignal, new SmppParameterInfo(SmppParameterId.SmsSignal, SmppParameterType.Optional, typeof(ushort)));
			parameterHash.Add(SmppParameterId.MsValidity, new SmppParameterInfo(SmppParameterId.MsValidity, SmppParameterType.Optional, typeof(byte)));
			// The only entry with a null type, passed with 0 and false, so any code that reads
			// this descriptor's type must handle null; SubmitSm, SubmitMulti and DataSm include
			// it.
			parameterHash.Add(SmppParameterId.AlertOnMessageDelivery, new SmppParameterInfo(SmppParameterId.AlertOnMessageDelivery, SmppParameterType.Optional, null, 0, false));
			// One byte, listed by SubmitSm and DataSm next to ItsSessionInfo.
			parameterHash.Add(SmppParameterId.ItsReplyType, new SmppParameterInfo(SmppParameterId.ItsReplyType, SmppParameterType.Optional, typeof(byte)));
			parameterHash.Add(SmppParameterId.ItsSessionInfo, new SmppParameterInfo(SmppParameterId.ItsSessionInfo, SmppParameterType.Optional, typeof(ushort)));

			// Every command entry built in LoadSmmpCommandInfo ends with this descriptor, so
			// changing its key or removing it affects all commands.
			parameterHash.Add(SmppParameterId.DeliverRoute, new SmppParameterInfo(SmppParameterId.DeliverRoute, SmppParameterType.Optional, typeof(string), 65, true));


			#endregion
		}

		/// <summary>
		/// Adds one SmppCommandInfo per command id, each built from the command id, a set of
		/// SmppConnectionState flags combined with |, an optional false flag, and descriptors read
		/// out of parameterHash, which must already be loaded. GenericNack, Outbind,
		/// AlertNotification and every response command pass false; the other commands use the
		/// overload without it. Bind requests and Outbind allow only Open, ReplaceSm and its
		/// response only BoundTX, the submit commands BoundTX or BoundTRX, QuerySm the three bound
		/// states, and most others all four. A repeated command id makes Hashtable.Add throw.
		/// </summary>
		protected void LoadSmmpCommandInfo()
		{
			#region Add commands

			// GenericNack
			commandHash.Add(SmppCommandId.GenericNack, 
				new SmppCommandInfo(
				SmppCommandId.GenericNack, 
				(SmppConnectionState.Open | SmppConnectionState.BoundTX | SmppConnectionState.BoundRX | SmppConnectionState.BoundTRX),
				false,
				(SmppParameterInfo) parameterHash[ SmppParameterId.CommandLength ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.CommandId ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.CommandStatus ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.SequenceNumber ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.DeliverRoute ]
				));


			// BindReceiver
			commandHash.Add(SmppCommandId.BindReceiver, 
				new SmppCommandInfo(SmppCommandId.BindReceiver, SmppConnectionState.Open,
				(SmppParameterInfo) parameterHash[ SmppParameterId.CommandLength ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.CommandId ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.CommandStatus ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.SequenceNumber ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.SystemId ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.Password ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.SystemType ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.InterfaceVersion ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.AddrTon ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.AddrNpi ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.AddressRange ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.DeliverRoute ]
				));

			// BindReceiverResp
			commandHash.Add(SmppCommandId.BindReceiverResp, 
				new SmppCommandInfo(SmppCommandId.BindReceiverResp, 
				SmppConnectionState.Open, false,
				(SmppParameterInfo) parameterHash[ SmppParameterId.CommandLength ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.CommandId ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.CommandStatus ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.SequenceNumber ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.SystemId ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.SCInterfaceVersion ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.DeliverRoute ]
				));


			// BindTransmitter
			commandHash.Add(SmppCommandId.BindTransmitter, 
				new SmppCommandInfo(SmppCommandId.BindTransmitter, SmppConnectionState.Open,
				(SmppParameterInfo) parameterHash[ SmppParameterId.CommandLength ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.CommandId ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.CommandStatus ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.SequenceNumber ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.SystemId ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.Password ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.SystemType ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.InterfaceVersion ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.AddrTon ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.AddrNpi ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.AddressRange ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.DeliverRoute ]
				));

			// BindTransmitterResp
			commandHash.Add(SmppCommandId.BindTransmitterResp, 
				new SmppCommandInfo(SmppCommandId.BindTransmitterResp, 
				SmppConnectionState.Open, false,
				(SmppParameterInfo) parameterHash[ SmppParameterId.CommandLength ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.CommandId ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.CommandStatus ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.SequenceNumber ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.SystemId ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.SCInterfaceVersion ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.DeliverRoute ]
				));


			// QuerySm
			commandHash.Add(SmppCommandId.QuerySm, 
				new SmppCommandInfo(SmppCommandId.QuerySm, 
				SmppConnectionState.BoundTX | SmppConnectionState.BoundRX | SmppConnectionState.BoundTRX,
				(SmppParameterInfo) parameterHash[ SmppParameterId.CommandLength ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.CommandId ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.CommandStatus ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.SequenceNumber ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.MessageId ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.SourceAddrTon ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.SourceAddrNpi ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.SourceAddr ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.DeliverRoute ]
				));

			// QuerySmResp
			commandHash.Add(SmppCommandId.QuerySmResp, 
				new SmppCommandInfo(SmppCommandId.QuerySmResp, 
				(SmppConnectionState.BoundTX | SmppConnectionState.BoundRX | SmppConnectionState.BoundTRX), false,
				(SmppParameterInfo) parameterHash[ SmppParameterId.CommandLength ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.CommandId ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.CommandStatus ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.SequenceNumber ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.MessageId ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.FinalDate ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.MessageState ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.ErrorCode ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.DeliverRoute ]
				));

			// SubmitSm
			commandHash.Add(SmppCommandId.SubmitSm, 
				new SmppCommandInfo(
				SmppCommandId.SubmitSm, 
				SmppConnectionState.BoundTX | SmppConnectionState.BoundTRX,
				(SmppParameterInfo) parameterHash[ SmppParameterId.CommandLength ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.CommandId ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.CommandStatus ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.SequenceNumber ],

				(SmppParameterInfo) parameterHash[ SmppParameterId.ServiceType ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.SourceAddrTon ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.SourceAddrNpi ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.SourceAddr ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.DestAddrTon ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.DestAddrNpi ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.DestinationAddr ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.EsmClass ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.ProtocolId ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.PriorityFlag ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.ScheduleDeliveryTime ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.ValidityPeriod ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.RegisteredDelivery ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.ReplaceIfPresentFlag ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.DataCoding ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.SmDefaultMsgId ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.SmLength ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.ShortMessage ],

				(SmppParameterInfo) parameterHash[ SmppParameterId.UserMessageReference ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.SourcePort ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.SourceAddrSubunit ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.DestinationPort ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.DestAddrSubunit ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.SarMsgRefNum ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.SarTotalSegments ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.SarSegmentSeqnum ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.MoreMessagesToSend ],

				(SmppParameterInfo) parameterHash[ SmppParameterId.PayloadType ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.MessagePayload ],

				(SmppParameterInfo) parameterHash[ SmppParameterId.PrivacyIndicator ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.CallbackNum ],				
				(SmppParameterInfo) parameterHash[ SmppParameterId.CallbackNumPresInd ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.CallbackNumAtag ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.SourceSubaddress ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.DestSubaddress ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.UserResponseCode ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.DisplayTime ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.SmsSignal ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.MsValidity ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.MsMsgWaitFacilities ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.NumberOfMessages ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.AlertOnMessageDelivery ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.LanguageIndicator ],

				(SmppParameterInfo) parameterHash[ SmppParameterId.ItsReplyType ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.ItsSessionInfo ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.UssdServiceOp ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.DeliverRoute ]
				));

			// SubmitSmResp
			commandHash.Add(SmppCommandId.SubmitSmResp, 
				new SmppCommandInfo(SmppCommandId.SubmitSmResp, 
				(SmppConnectionState.BoundTX | SmppConnectionState.BoundTRX), false,
				(SmppParameterInfo) parameterHash[ SmppParameterId.CommandLength ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.CommandId ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.CommandStatus ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.SequenceNumber ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.MessageId ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.DeliverRoute ]
				));

			// DeliverSm
			commandHash.Add(SmppCommandId.DeliverSm, 
				new SmppCommandInfo(SmppCommandId.DeliverSm, 
				SmppConnectionState.Open | SmppConnectionState.BoundTX | SmppConnectionState.BoundRX | SmppConnectionState.BoundTRX,

				(SmppParameterInfo) parameterHash[ SmppParameterId.CommandLength ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.CommandId ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.CommandStatus ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.SequenceNumber ],

				(SmppParameterInfo) parameterHash[ SmppParameterId.ServiceType ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.SourceAddrTon ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.SourceAddrNpi ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.SourceAddr ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.DestAddrTon ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.DestAddrNpi ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.DestinationAddr ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.EsmClass ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.ProtocolId ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.PriorityFlag ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.ScheduleDeliveryTime ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.ValidityPeriod ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.RegisteredDelivery ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.ReplaceIfPresentFlag ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.DataCoding ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.SmDefaultMsgId ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.SmLength ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.ShortMessage ],

				(SmppParameterInfo) parameterHash[ SmppParameterId.UserMessageReference ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.SourcePort ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.DestinationPort ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.SarMsgRefNum ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.SarTotalSegments ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.SarSegmentSeqnum ],

				(SmppParameterInfo) parameterHash[ SmppParameterId.UserResponseCode ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.PrivacyIndicator ],
				
				(SmppParameterInfo) parameterHash[ SmppParameterId.PayloadType ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.MessagePayload ],
				
				
				(SmppParameterInfo) parameterHash[ SmppParameterId.CallbackNum ],

				(SmppParameterInfo) parameterHash[ SmppParameterId.SourceSubaddress ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.DestSubaddress ],

				(SmppParameterInfo) parameterHash[ SmppParameterId.LanguageIndicator ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.ItsSessionInfo ],

				(SmppParameterInfo) parameterHash[ SmppParameterId.NetworkErrorCode ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.MessageStateOp ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.ReceiptedMessageId ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.DeliverRoute ]
				));

			// DeliverSmResp
			commandHash.Add(SmppCommandId.DeliverSmResp, 
				new SmppCommandInfo(SmppCommandId.DeliverSmResp, 
				(SmppConnectionState.Open | SmppConnectionState.BoundTX | SmppConnectionState.BoundRX | SmppConnectionState.BoundTRX),false,
				(SmppParameterInfo) parameterHash[ SmppParameterId.CommandLength ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.CommandId ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.CommandStatus ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.SequenceNumber ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.MessageId ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.DeliverRoute ]
				));


			// Unbind
			commandHash.Add(SmppCommandId.Unbind, 
				new SmppCommandInfo(
				SmppCommandId.Unbind, 
				(SmppConnectionState.Open | SmppConnectionState.BoundTX | SmppConnectionState.BoundRX | SmppConnectionState.BoundTRX),
				(SmppParameterInfo) parameterHash[ SmppParameterId.CommandLength ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.CommandId ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.CommandStatus ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.SequenceNumber ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.DeliverRoute ]
				));
			
			// UnbindResp
			commandHash.Add(SmppCommandId.UnbindResp, 
				new SmppCommandInfo(SmppCommandId.UnbindResp, 
				(SmppConnectionState.Open | SmppConnectionState.BoundTX | SmppConnectionState.BoundRX | SmppConnectionState.BoundTRX),false,
				(SmppParameterInfo) parameterHash[ SmppParameterId.CommandLength ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.CommandId ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.CommandStatus ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.SequenceNumber ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.DeliverRoute ]
				));

			// ReplaceSm
			commandHash.Add(SmppCommandId.ReplaceSm, 
				new SmppCommandInfo(SmppCommandId.ReplaceSm, 
				SmppConnectionState.BoundTX,
				(SmppParameterInfo) parameterHash[ SmppParameterId.CommandLength ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.CommandId ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.CommandStatus ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.SequenceNumber ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.MessageId ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.SourceAddrTon ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.SourceAddrNpi ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.SourceAddr ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.ScheduleDeliveryTime ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.ValidityPeriod ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.RegisteredDelivery ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.SmDefaultMsgId ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.SmLength ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.ShortMessage ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.DeliverRoute ]
				));

			// ReplaceSmResp
			commandHash.Add(SmppCommandId.ReplaceSmResp, 
				new SmppCommandInfo(SmppCommandId.ReplaceSmResp, 
				SmppConnectionState.BoundTX, false,
				(SmppParameterInfo) parameterHash[ SmppParameterId.CommandLength ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.CommandId ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.CommandStatus ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.SequenceNumber ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.DeliverRoute ]
				));

			// CancelSm
			commandHash.Add(SmppCommandId.CancelSm, 
				new SmppCommandInfo(SmppCommandId.CancelSm, 
				SmppConnectionState.Open | SmppConnectionState.BoundTX | SmppConnectionState.BoundRX | SmppConnectionState.BoundTRX,
				(SmppParameterInfo) parameterHash[ SmppParameterId.CommandLength ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.CommandId ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.CommandStatus ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.SequenceNumber ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.ServiceType ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.MessageId ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.SourceAddrTon ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.SourceAddrNpi ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.SourceAddr ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.DestAddrTon ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.DestAddrNpi ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.DestinationAddr ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.DeliverRoute ]
				));

			// CancelSmResp
			commandHash.Add(SmppCommandId.CancelSmResp, 
				new SmppCommandInfo(SmppCommandId.CancelSmResp, 
				SmppConnectionState.Open | SmppConnectionState.BoundTX | SmppConnectionState.BoundRX | SmppConnectionState.BoundTRX, false,
				(SmppParameterInfo) parameterHash[ SmppParameterId.CommandLength ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.CommandId ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.CommandStatus ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.SequenceNumber ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.DeliverRoute ]
				));

			// BindTransceiver
			commandHash.Add(SmppCommandId.BindTransceiver, 
				new SmppCommandInfo(SmppCommandId.BindTransceiver, SmppConnectionState.Open,
				(SmppParameterInfo) parameterHash[ SmppParameterId.CommandLength ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.CommandId ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.CommandStatus ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.SequenceNumber ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.SystemId ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.Password ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.SystemType ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.InterfaceVersion ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.AddrTon ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.AddrNpi ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.AddressRange ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.DeliverRoute ]
				));

			// BindTransceiverResp
			commandHash.Add(SmppCommandId.BindTransceiverResp, 
				new SmppCommandInfo(SmppCommandId.BindTransceiverResp, 
				SmppConnectionState.Open, false,
				(SmppParameterInfo) parameterHash[ SmppParameterId.CommandLength ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.CommandId ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.CommandStatus ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.SequenceNumber ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.SystemId ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.SCInterfaceVersion ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.DeliverRoute ]
				));

			// Outbind
			commandHash.Add(SmppCommandId.Outbind, 
				new SmppCommandInfo(SmppCommandId.Outbind, SmppConnectionState.Open, false,
				(SmppParameterInfo) parameterHash[ SmppParameterId.CommandLength ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.CommandId ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.CommandStatus ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.SequenceNumber ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.SystemId ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.Password ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.DeliverRoute ]
				));

			// EnquireLink
			commandHash.Add(SmppCommandId.EnquireLink, 
				new SmppCommandInfo(SmppCommandId.EnquireLink,
				(SmppConnectionState.BoundRX | SmppConnectionState.Open | SmppConnectionState.BoundTX | SmppConnectionState.BoundTRX),
				(SmppParameterInfo) parameterHash[ SmppParameterId.CommandLength ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.CommandId ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.CommandStatus ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.SequenceNumber ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.DeliverRoute ]
				));
			
			// EnquireLinkResp
			commandHash.Add(SmppCommandId.EnquireLinkResp, 
				new SmppCommandInfo(SmppCommandId.EnquireLinkResp, 
				(SmppConnectionState.Open | SmppConnectionState.BoundTX | SmppConnectionState.BoundRX | SmppConnectionState.BoundTRX),false,
				(SmppParameterInfo) parameterHash[ SmppParameterId.CommandLength ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.CommandId ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.CommandStatus ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.SequenceNumber ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.DeliverRoute ]
				));

			// SubmitMulti
			commandHash.Add(SmppCommandId.SubmitMulti, 
				new SmppCommandInfo(SmppCommandId.SubmitMulti, 
				SmppConnectionState.BoundTX | SmppConnectionState.BoundTRX,
				(SmppParameterInfo) parameterHash[ SmppParameterId.CommandLength ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.CommandId ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.CommandStatus ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.SequenceNumber ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.ServiceType ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.SourceAddrTon ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.SourceAddrNpi ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.SourceAddr ],

				//number of destinations
				(SmppParameterInfo) parameterHash[ SmppParameterId.NumberOfDests ],

				(SmppParameterInfo) parameterHash[ SmppParameterId.EsmClass ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.ProtocolId ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.PriorityFlag ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.ScheduleDeliveryTime ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.ValidityPeriod ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.RegisteredDelivery ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.ReplaceIfPresentFlag ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.DataCoding ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.SmDefaultMsgId ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.SmLength ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.ShortMessage ],

				(SmppParameterInfo) parameterHash[ SmppParameterId.UserMessageReference ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.SourcePort ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.SourceAddrSubunit ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.DestinationPort ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.DestAddrSubunit ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.SarMsgRefNum ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.SarTotalSegments ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.SarSegmentSeqnum ],

				(SmppParameterInfo) parameterHash[ SmppParameterId.PayloadType ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.MessagePayload ],

				(SmppParameterInfo) parameterHash[ SmppParameterId.PrivacyIndicator ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.CallbackNum ],				
				(SmppParameterInfo) parameterHash[ SmppParameterId.CallbackNumPresInd ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.CallbackNumAtag ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.SourceSubaddress ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.DestSubaddress ],
				
				(SmppParameterInfo) parameterHash[ SmppParameterId.DisplayTime ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.SmsSignal ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.MsValidity ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.MsMsgWaitFacilities ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.AlertOnMessageDelivery ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.LanguageIndicator ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.DeliverRoute ]
				));

			// SubmitMultiResp
			commandHash.Add(SmppCommandId.SubmitMultiResp, 
				new SmppCommandInfo(SmppCommandId.SubmitMultiResp, 
				SmppConnectionState.BoundTX | SmppConnectionState.BoundTRX, false,
				(SmppParameterInfo) parameterHash[ SmppParameterId.CommandLength ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.CommandId ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.CommandStatus ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.SequenceNumber ],

				(SmppParameterInfo) parameterHash[ SmppParameterId.MessageId ],

				(SmppParameterInfo) parameterHash[ SmppParameterId.NoUnsuccess ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.DeliverRoute ]
				));

			// AlertNotification
			commandHash.Add(SmppCommandId.AlertNotification, 
				new SmppCommandInfo(SmppCommandId.AlertNotification, 
				SmppConnectionState.Open | SmppConnectionState.BoundTX | SmppConnectionState.BoundRX | SmppConnectionState.BoundTRX, false,
				(SmppParameterInfo) parameterHash[ SmppParameterId.CommandLength ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.CommandId ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.CommandStatus ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.SequenceNumber ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.SourceAddrTon ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.SourceAddrNpi ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.SourceAddr ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.EsmeAddrTon ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.EsmeAddrNpi ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.EsmeAddr ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.MsAvailabilityStatus ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.DeliverRoute ]
				));

			// DataSm
			commandHash.Add(SmppCommandId.DataSm, 
				new SmppCommandInfo(SmppCommandId.DataSm, 
				SmppConnectionState.Open | SmppConnectionState.BoundTX | SmppConnectionState.BoundRX | SmppConnectionState.BoundTRX,
				(SmppParameterInfo) parameterHash[ SmppParameterId.CommandLength ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.CommandId ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.CommandStatus ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.SequenceNumber ],

				(SmppParameterInfo) parameterHash[ SmppParameterId.ServiceType ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.SourceAddrTon ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.SourceAddrNpi ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.SourceAddr ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.DestAddrTon ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.DestAddrNpi ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.DestinationAddr ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.EsmClass ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.RegisteredDelivery ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.DataCoding ],

				(SmppParameterInfo) parameterHash[ SmppParameterId.SourcePort ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.SourceAddrSubunit ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.SourceNetworkType ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.SourceBearerType ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.SourceTelematicsId ],

				(SmppParameterInfo) parameterHash[ SmppParameterId.DestinationPort ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.DestAddrSubunit ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.DestNetworkType ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.DestBearerType ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.DestTelematicsId ],

				(SmppParameterInfo) parameterHash[ SmppParameterId.SarMsgRefNum ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.SarTotalSegments ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.SarSegmentSeqnum ],

				(SmppParameterInfo) parameterHash[ SmppParameterId.MoreMessagesToSend ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.QosTimeToLive ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.PayloadType ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.MessagePayload ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.SetDpf ],


				(SmppParameterInfo) parameterHash[ SmppParameterId.ReceiptedMessageId ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.MessageStateOp ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.NetworkErrorCode ],

				(SmppParameterInfo) parameterHash[ SmppParameterId.UserMessageReference ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.PrivacyIndicator ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.CallbackNumAtag ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.SourceSubaddress ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.DestSubaddress ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.UserResponseCode ],

				
				(SmppParameterInfo) parameterHash[ SmppParameterId.DisplayTime ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.SmsSignal ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.MsValidity ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.MsMsgWaitFacilities ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.NumberOfMessages ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.AlertOnMessageDelivery ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.LanguageIndicator ],

				(SmppParameterInfo) parameterHash[ SmppParameterId.ItsReplyType ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.ItsSessionInfo ],

				(SmppParameterInfo) parameterHash[ SmppParameterId.DeliverRoute ]
				));

			// DataSmResp
			commandHash.Add(SmppCommandId.DataSmResp, 
				new SmppCommandInfo(SmppCommandId.DataSmResp, 
				SmppConnectionState.Open | SmppConnectionState.BoundTX | SmppConnectionState.BoundRX | SmppConnectionState.BoundTRX, false,
				(SmppParameterInfo) parameterHash[ SmppParameterId.CommandLength ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.CommandId ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.CommandStatus ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.SequenceNumber ],

				(SmppParameterInfo) parameterHash[ SmppParameterId.MessageId ],

				//Optional
				(SmppParameterInfo) parameterHash[ SmppParameterId.DeliveryFailureReason ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.NetworkErrorCode ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.AdditionalStatusInfoText ],
				(SmppParameterInfo) parameterHash[ SmppParameterId.DpfResult ],

				(SmppParameterInfo) parameterHash[ SmppParameterId.DeliverRoute ]
				));


			#endregion
		}
	}
}
