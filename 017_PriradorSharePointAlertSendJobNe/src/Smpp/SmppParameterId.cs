/*
 * Gives every SMPP parameter a single number. Command header and mandatory fields take negative
 * values, NotSpecified is 0, and optional parameters take positive values equal to their SMPP
 * optional parameter tags written in decimal. Keeping the two groups on opposite sides of zero
 * means no header or mandatory id can clash with an optional tag. A positive member therefore
 * casts straight to its tag; for example, MessagePayload is 1060, which is 0x0424.
 */
namespace Prirador.SharePoint.AlertSendJob.Net.Smpp
{
    /// <summary>
    /// Defines SMPP protocol parameters.
    /// </summary>
    public enum SmppParameterId
    {
        /// <summary>
        /// Values from -42 to -35 hold the multi-submit and error fields, followed by the four
        /// command header fields CommandLength through SequenceNumber.
        /// </summary>
        SubMultiRespUnsuccessSmes = -42,
        SubMultiDestAddresses = -41,
        ErrorCode = -40,
        FinalDate = -39,
        CommandLength = -38,
        CommandId = -37,
        CommandStatus = -36,
        SequenceNumber = -35,
        
        SystemId = -34,
        Password = -33,
        SystemType = -32,
        InterfaceVersion = -31,
        AddrTon = -30,
        SourceAddrTon = -29,
        DestAddrTon = -28,
        EsmeAddrTon = -27,
        AddrNpi = -26,
        SourceAddrNpi = -25,
        DestAddrNpi = -24,
        EsmeAddrNpi = -23,
        AddressRange = -22,
        SourceAddr = -21,
        DestinationAddr = -20,
        EsmeAddr = -19,
        
        ServiceType = -18,
        EsmClass = -17,
        ProtocolId = -16,
        PriorityFlag = -15,
        ScheduleDeliveryTime = -14,
        ValidityPeriod = -13,
        RegisteredDelivery = -12,
        ReplaceIfPresentFlag = -11,
        DataCoding = -10,
        SmDefaultMsgId = -9,
        SmLength = -8,
        ShortMessage = -7,
        MessageId = -6,
        NumberOfDests = -5,
        DestFlag = -4,
        NoUnsuccess = -3,
        DlName = -2,
        MessageState = -1,
        
        /// <summary>
        /// Zero divides the negative header and mandatory ids from the positive optional tags.
        /// </summary>
        NotSpecified = 0,

        DestAddrSubunit = 5,
        DestNetworkType = 6,
        DestBearerType = 7,
        DestTelematicsId = 8,
        
        SourceAddrSubunit = 13,
        SourceNetworkType = 14,
        SourceBearerType = 15,
        SourceTelematicsId = 16,
       
        QosTimeToLive = 23,
        PayloadType = 25,
        AdditionalStatusInfoText = 29,
        ReceiptedMessageId = 30,
        MsMsgWaitFacilities = 48,
        /// <summary>
        /// From PrivacyIndicator upward every tag exceeds 255; for example, 513 is 0x0201, so these
        /// tags need two bytes to hold.
        /// </summary>
        PrivacyIndicator = 513,
        SourceSubaddress = 514,
        DestSubaddress = 515,
        UserMessageReference = 516,
        UserResponseCode = 517,
        SourcePort = 522,
        DestinationPort = 523,
        SarMsgRefNum = 524,
        LanguageIndicator = 525,
        SarTotalSegments = 526,
        SarSegmentSeqnum = 527,
        SCInterfaceVersion = 528,

        CallbackNumPresInd = 770,
        CallbackNumAtag = 771,
        NumberOfMessages = 772,
        CallbackNum = 897,

        DpfResult = 1056,
        SetDpf = 1057,
        MsAvailabilityStatus = 1058,
        NetworkErrorCode = 1059,
        MessagePayload = 1060,
        DeliveryFailureReason = 1061,
        MoreMessagesToSend = 1062,
        MessageStateOp = 1063,

        UssdServiceOp = 1281,
        
        DisplayTime = 4609,
        SmsSignal = 4611,
        MsValidity = 4612,

        AlertOnMessageDelivery = 4876,
        ItsReplyType = 4992,
        ItsSessionInfo = 4995,

        DeliverRoute = 5122,
    }
}
