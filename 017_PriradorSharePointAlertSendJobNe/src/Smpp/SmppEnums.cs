/*
 * Enumerations and an event delegate for an SMPP client connection: PDU command ids, status codes,
 * connection states, and the type-of-number and numbering-plan codes used in address fields. The
 * numeric values are the codes exchanged with the peer.
 */
namespace Prirador.SharePoint.AlertSendJob.Net.Smpp
{
    // The SMPP 3.4 command ids, statuses, states and address codes the library uses, which no copy holds.
    public enum SmppCommandId : uint
    {
        /// <summary>
        /// A response id is its request id with the top bit 0x80000000 set; for example, SubmitSm
        /// is 0x4 and SubmitSmResp is 0x80000004. GenericNack is that bit alone.
        /// </summary>
        NotSpecified = 0, GenericNack = 0x80000000, BindReceiver = 0x1, BindReceiverResp = 0x80000001, BindTransmitter = 0x2,
        BindTransmitterResp = 0x80000002, QuerySm = 0x3, QuerySmResp = 0x80000003, SubmitSm = 0x4, SubmitSmResp = 0x80000004,
        DeliverSm = 0x5, DeliverSmResp = 0x80000005, Unbind = 0x6, UnbindResp = 0x80000006, ReplaceSm = 0x7, ReplaceSmResp = 0x80000007,
        CancelSm = 0x8, CancelSmResp = 0x80000008, BindTransceiver = 0x9, BindTransceiverResp = 0x80000009, Outbind = 0xB,
        EnquireLink = 0x15, EnquireLinkResp = 0x80000015, SubmitMulti = 0x21, SubmitMultiResp = 0x80000021,
        AlertNotification = 0x102, DataSm = 0x103, DataSmResp = 0x80000103
    }

    /// <summary>
    /// ROK, with value zero, is the only success status.
    /// </summary>
    public enum SmppCommandStatus : uint { ROK = 0, InvMsgLen = 1, InvCmdLen = 2, InvCmdId = 3, InvBndSts = 4, SysErr = 8, InvDftMsgId = 0x63, OptParNotAllwd = 0xC1 }

    /// <summary>
    /// Marked as flags so that states combine; for example, Open together with BoundTX is 6.
    /// Transmitter, Receiver and Transceiver are alternative names for the three bound states.
    /// </summary>
    [System.Flags]
    public enum SmppConnectionState
    {
        NotSpecified = 0, Closed = 1, Open = 2, BoundTX = 4, BoundRX = 8, BoundTRX = 16,
        Transmitter = BoundTX, Receiver = BoundRX, Transceiver = BoundTRX
    }

    public enum SmppConnectionMode { Sync, Async }

    /// <summary>
    /// Byte values for the dest_flag that precedes each destination in a multi-recipient submit.
    /// </summary>
    public enum DestinationAddressType : byte { SMEAddress = 1, DistributionListName = 2 }

    /// <summary>
    /// TypeOfNumber and NumericPlanIndicator are each sent as a single byte in an address field.
    /// </summary>
    public enum TypeOfNumber : byte { Unknown = 0, International = 1, National = 2, NetworkSpecific = 3, SubscriberNumber = 4, Alphanumeric = 5, Abbreviated = 6 }

    public enum NumericPlanIndicator : byte { Unknown = 0, Isdn = 1, Data = 3, Telex = 4, LandMobile = 6, National = 8, Private = 9, Ermes = 10, Internet = 14 }

    public delegate void SmppCommandEventHandler(SmppConnection sender, SmppCommandEventArg arg);
}
