/*
 * Represents one protocol data unit as header fields plus typed parameters, all kept in a single
 * SmppParameterCollection. Metadata from SmppMetaManager.Current fixes each parameter's order, its
 * kind (header, mandatory or optional) and its data type. The constructor seeds the four header
 * fields and every mandatory default, and subclasses only wrap entries of that collection. To
 * send, GetBuffer reads CommandLength, which stores the computed size in the header, and then
 * WriteBuffer emits the fields in metadata order. To receive, Parser reads the 16-byte header,
 * gets the matching subclass from Create, and fills the mandatory fields followed by
 * tag-length-value optional fields.
 */
using System;
using System.Text;
using System.IO;

namespace Prirador.SharePoint.AlertSendJob.Net.Smpp
{
    public class PduItem
    {
        /// <summary>
        /// Fixed at construction. The CommandId property returns this field, not the header entry
        /// in _Parameters.
        /// </summary>
        SmppCommandId _CommandId;
        SmppParameterCollection _Parameters;
        /// <summary>
        /// Supplies the metadata that every size calculation, write and parse relies on.
        /// </summary>
        SmppCommandInfo _CommandInformation;

        /// <summary>
        /// Uses SmppCommandId.NotSpecified. This constructor succeeds only if the metadata manager
        /// returns information for that id; otherwise the constructor below throws.
        /// </summary>
        public PduItem() : this(SmppCommandId.NotSpecified) { }

        public PduItem(SmppCommandId CommandId)
        {
            // Every new PDU draws a fresh sequence number, including those built by Create during
            // parsing and by CreateResponseCommand. Both of those callers then overwrite it with
            // the number from the wire or from the request.
            uint uSequenceNumber = SmppSequenceNumber.Generate();

            this._CommandId = CommandId;
            this._CommandInformation = SmppMetaManager.Current.GetCommandInfromation(CommandId);
            this._Parameters = new SmppParameterCollection(this._CommandInformation);

            // An id without metadata is rejected here, so every PDU that is fully constructed has
            // command information.
            if (this._CommandInformation == null)
            {
                throw new ArgumentException(
                    String.Format("Wrong SmppCommand ({0})", CommandId), "command");
            }

            // Header entries are added first, with a length of 0 that is filled in only when
            // CommandLength is read. The values are added as uint so that the unboxing casts in
            // the header properties succeed.
            Parameters.Add(SmppParameterId.CommandLength, (uint)0);
            Parameters.Add(SmppParameterId.CommandId, (uint)CommandId);
            Parameters.Add(SmppParameterId.CommandStatus, (uint)0);
            Parameters.Add(SmppParameterId.SequenceNumber, uSequenceNumber);

            // Gives every mandatory field an entry holding its default before any subclass
            // property is set.
            foreach (SmppParameterInfo pInfo in this._CommandInformation.MandatoryParameterInfos)
            {
                Parameters.Add(pInfo.Id, pInfo.DefaultValue);
            }
        }

        public SmppCommandInfo CommandInformation
        {
            get
            {
                return this._CommandInformation;
            }
        }

        /// <summary>
        /// Computes the wire size by walking the stored parameters and looking up each one's
        /// metadata. Header and mandatory values count by type: a string counts its length plus one
        /// terminator byte, Byte counts 1, UInt16 counts 2, UInt32 counts 4, and a byte array
        /// counts its length. For example, four UInt32 header entries give 16, and a mandatory
        /// string "abc" adds 4, for a total of 20.
        /// </summary>
        public uint CommandLength
        {
            get
            {
                uint uRetval = 0;

                SmppParameterInfo pInfo;
                object oValue;
                string sValue;

                foreach (SmppParameterId pId in Parameters.Keys)
                {
                    pInfo = this.CommandInformation.ParameterInfos[pId];

                    if (pInfo.Type == SmppParameterType.CommandHeader || 
                        pInfo.Type == SmppParameterType.Mandatory)
                    {
                        if (pInfo.DataType == typeof(String))
                        {
                            oValue = Parameters[pId];
                            sValue = (String)oValue;
                            // Counts characters. WriteBuffer encodes them as ASCII at one byte per
                            // character, so the two totals agree.
                            uRetval += (uint)(sValue.Length + 1);
                        }
                        else if (pInfo.DataType == typeof(Byte))
                        {
                            uRetval++;
                        }
                        else if (pInfo.DataType == typeof(UInt16))
                        {
                            uRetval += 2;
                        }
                        else if (pInfo.DataType == typeof(UInt32))
                        {
                            uRetval += 4;
                        }
                        else if (pInfo.DataType == typeof(Byte[]))
                        {
                            oValue = Parameters[pId];
                            // A null mandatory array counts as zero bytes, which matches
                            // WriteBuffer skipping null values.
                            if (oValue != null)
                            {
                                uRetval += (uint)((Byte[])oValue).Length;
                            }
                        }
                    }
                    else if (pInfo.Type == SmppParameterType.Optional)
                    {
                        // An optional value counts only when present: 2 bytes of tag and 2 of
                        // length, then the value itself. An entry with no data type adds just
                        // those 4 bytes, matching the zero-length field WriteBuffer writes for it.
                        oValue = Parameters[pId];

                        if (oValue != null)
                        {
                            uRetval += 2;
                            uRetval += 2;

                            if (pInfo.DataType == typeof(String))
                            {
                                sValue = (String)oValue;
                                uRetval += (uint)(sValue.Length + 1);
                            }
                            else if (pInfo.DataType == typeof(Byte))
                            {
                                uRetval++;
                            }
                            else if (pInfo.DataType == typeof(UInt16))
                            {
                                uRetval += 2;
                            }
                            else if (pInfo.DataType == typeof(UInt32))
                            {
                                uRetval += 4;
                            }
                            else if (pInfo.DataType == typeof(Byte[]))
                            {
                                uRetval += (uint)((Byte[])oValue).Length;
                            }
                        }
                    }
                }

                // Reading the property stores the total in the CommandLength header entry. The
                // written header is therefore only current if this getter ran after the last
                // change, which is why GetBuffer reads it first.
                Parameters[SmppParameterId.CommandLength] = uRetval;

                return uRetval;
            }
        }

        /// <summary>
        /// Returns the id given to the constructor. Changing the CommandId header entry through
        /// Parameters does not change this value.
        /// </summary>
        public SmppCommandId CommandId
        {
            get
            {
                return this._CommandId;
            }
        }

        /// <summary>
        /// The header entry holds a boxed uint, so it is unboxed to uint before the enum
        /// conversion. Any other stored type makes this cast throw InvalidCastException.
        /// </summary>
        public SmppCommandStatus CommandStatus
        {
            get
            {
                return (SmppCommandStatus)(uint)Parameters[SmppParameterId.CommandStatus];
            }
            set
            {
                Parameters[SmppParameterId.CommandStatus] = (uint)value;
            }
        }

        /// <summary>
        /// Parser and CreateResponseCommand set this property to copy the number from the wire or
        /// from the request.
        /// </summary>
        public uint SequenceNumber
        {
            get
            {
                return (uint)Parameters[SmppParameterId.SequenceNumber];
            }
            set
            {
                Parameters[SmppParameterId.SequenceNumber] = value;
            }
        }

        public SmppParameterCollection Parameters
        {
            get
            {
                return this._Parameters;
            }
        }

        /// <summary>
        /// Stored under its parameter id like any other entry. It only reaches the wire if the
        /// command's metadata lists that id, because WriteBuffer walks the metadata rather than the
        /// stored entries.
        /// </summary>
        public string DeliverRoute
        {
            get
            {
                return Parameters.GetString(SmppParameterId.DeliverRoute);
            }
            set
            {
                Parameters[SmppParameterId.DeliverRoute] = value;
            }
        }

        /// <summary>
        /// Serialises the PDU into a new array. CommandLength is read first, so the header carries
        /// the current size and the stream starts with exactly that capacity. The returned array is
        /// the stream's internal buffer, so its length equals the command length whenever
        /// WriteBuffer writes as many bytes as CommandLength counted.
        /// </summary>
        public byte[] GetBuffer()
        {
            byte[] buffer = null;

            uint commandLength = this.CommandLength;

            using (MemoryStream ms = new MemoryStream((int)commandLength))
            {
                using (BinaryWriter bw = new BinaryWriter(ms, Encoding.ASCII))
                {
                    this.WriteBuffer(bw);
                }

                ms.Flush();
                buffer = ms.GetBuffer();
            }

            return buffer;
        }

        /// <summary>
        /// Writes parameters in the order the command's metadata lists them, so that order is the
        /// wire order regardless of the order they were set in.
        /// </summary>
        public void WriteBuffer(BinaryWriter writer)
        {
            // Starts at the number of stored entries and drops by one for each non-null value
            // written. Once every stored value has been written, the remaining metadata is not
            // visited; entries that read as null are skipped.
            int iParsed = Parameters.Count;

            object oValue;
            string sValue;
            byte bValue;
            ushort usValue;
            uint uiValue;

            foreach (SmppParameterInfo pInfo in this.CommandInformation.ParameterInfos)
            {
                if (iParsed == 0)
                {
                    break;
                }

                oValue = Parameters[pInfo.Id];

                if (oValue != null)
                {
                    iParsed--;

                    // A PDU holding a value for either of these two ids cannot be written by this
                    // method and throws NotImplementedException.
                    if (pInfo.Id == SmppParameterId.NumberOfDests)
                    {
                        throw new NotImplementedException();
                    }

                    if (pInfo.Id == SmppParameterId.NoUnsuccess)
                    {
                        throw new NotImplementedException();
                    }

                    switch (pInfo.Type)
                    {
                        case SmppParameterType.CommandHeader:
                        case SmppParameterType.Mandatory:

                            // Strings go out as ASCII bytes followed by a zero byte, and an empty
                            // string becomes that single zero. For example, "ab" is written as 61
                            // 62 00.
                            if (pInfo.DataType == typeof(String))
                            {
                                sValue = (String)oValue;

                                if (sValue != String.Empty)
                                {
                                    writer.Write(Encoding.ASCII.GetBytes(sValue));
                                }
                                writer.Write((byte)0);

                                continue;
                            }

                            if (pInfo.DataType == typeof(Byte))
                            {
                                bValue = (Byte)oValue;
                                writer.Write((byte)bValue);

                                continue;
                            }

                            if (pInfo.DataType == typeof(UInt16))
                            {
                                usValue = (UInt16)oValue;
                                // Multi-byte integers go through BigEndianHelper because
                                // BinaryWriter's own integer writes use little-endian order.
                                writer.Write(BigEndianHelper.UInt16ToByte(usValue));

                                continue;
                            }

                            if (pInfo.DataType == typeof(UInt32))
                            {
                                uiValue = (UInt32)oValue;
                                writer.Write(BigEndianHelper.UInt32ToByte(uiValue));

                                continue;
                            }

                            if (pInfo.DataType == typeof(Byte[]))
                            {
                                // Written raw, with no length prefix. Parser takes the array
                                // length from the value of the preceding mandatory field, so that
                                // field must equal the array length for the PDU to read back
                                // correctly.
                                writer.Write((Byte[])oValue);

                                continue;
                            }

                            break;

                        // Each optional value is written as tag, length, value, with the tag and
                        // the length as two big-endian bytes each. A string's length includes its
                        // terminator: "abc" gives length 4, followed by 61 62 63 00.
                        case SmppParameterType.Optional:

                            writer.Write(BigEndianHelper.UInt16ToByte((UInt16)pInfo.Id));

                            if (pInfo.DataType == typeof(String))
                            {
                                sValue = (String)oValue;
                                writer.Write(BigEndianHelper.UInt16ToByte((UInt16)(sValue.Length + 1)));

                                writer.Write(Encoding.ASCII.GetBytes(sValue));
                                writer.Write((byte)0);

                                continue;
                            }

                            if (pInfo.DataType == typeof(Byte))
                            {
                                writer.Write(BigEndianHelper.UInt16ToByte(1));
                                bValue = (Byte)oValue;
                                writer.Write(bValue);

                                continue;
                            }

                            if (pInfo.DataType == typeof(UInt16))
                            {
                                writer.Write(BigEndianHelper.UInt16ToByte(2));
                                usValue = (UInt16)oValue;
                                writer.Write(BigEndianHelper.UInt16ToByte(usValue));

                                continue;
                            }

                            if (pInfo.DataType == typeof(UInt32))
                            {
                                writer.Write(BigEndianHelper.UInt16ToByte(4));
                                uiValue = (UInt32)oValue;
                                writer.Write(BigEndianHelper.UInt32ToByte(uiValue));

                                continue;
                            }

                            if (pInfo.DataType == typeof(Byte[]))
                            {
                                // The length is cast to ushort, so the array must be shorter than
                                // 65536 bytes for the length field to match the data that follows
                                // it.
                                writer.Write(BigEndianHelper.UInt16ToByte((ushort)((byte[])oValue).Length));
                                writer.Write((Byte[])oValue);

                                continue;
                            }

                            // An optional entry whose metadata has no data type acts as a flag:
                            // its presence is the information, so only the tag and a zero length
                            // are written. Parser stores such a flag as 1.
                            if (pInfo.DataType == null)
                            {
                                writer.Write(BigEndianHelper.UInt16ToByte(0));

                                continue;
                            }

                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Builds the reply to a received request, copying its sequence number so the reply can be
        /// matched to that request.
        /// </summary>
        public static PduItem CreateResponseCommand(PduItem item)
        {
            return PduItem.CreateResponseCommand(item.SequenceNumber, item.CommandId);
        }

        /// <summary>
        /// Uses sequence number 0, so SequenceNumber has to be set afterwards if the reply must
        /// match a particular request.
        /// </summary>
        public static PduItem CreateResponseCommand(SmppCommandId smppCommandId)
        {
            return PduItem.CreateResponseCommand(0, smppCommandId);
        }

        /// <summary>
        /// Maps a request id to its response type and stamps the given sequence number on it.
        /// Response ids, GenericNack, Outbind and AlertNotification have no reply here and throw
        /// NotSupportedException; unlisted ids throw UnknownSmppCommandException. For example,
        /// SubmitSm with sequence 7 gives a SubmitSmResp with sequence 7 and status 0.
        /// </summary>
        public static PduItem CreateResponseCommand(uint SequenceNumber, SmppCommandId smppCommandId)
        {
            PduItem pduItem = null;

            switch (smppCommandId)
            {
                case SmppCommandId.GenericNack: throw new NotSupportedException();
                case SmppCommandId.BindReceiver: pduItem = new BindReceiverResp(); break;
                case SmppCommandId.BindReceiverResp: throw new NotSupportedException();
                case SmppCommandId.BindTransmitter: pduItem = new BindTransmitterResp(); break;
                case SmppCommandId.BindTransmitterResp: throw new NotSupportedException();
                case SmppCommandId.QuerySm: pduItem = new QuerySmResp(); break;
                case SmppCommandId.QuerySmResp: throw new NotSupportedException();
                case SmppCommandId.SubmitSm: pduItem = new SubmitSmResp(); break;
                case SmppCommandId.SubmitSmResp: throw new NotSupportedException();
                case SmppCommandId.DeliverSm: pduItem = new DeliverSmResp(); break;
                case SmppCommandId.DeliverSmResp: throw new NotSupportedException();
                case SmppCommandId.Unbind: pduItem = new UnbindResp(); break;
                case SmppCommandId.UnbindResp: throw new NotSupportedException();
                case SmppCommandId.ReplaceSm: pduItem = new ReplaceSmResp(); break;
                case SmppCommandId.ReplaceSmResp: throw new NotSupportedException();
                case SmppCommandId.CancelSm: pduItem = new CancelSmResp(); break;
                case SmppCommandId.CancelSmResp: throw new NotSupportedException();
                case SmppCommandId.BindTransceiver: pduItem = new BindTransceiverResp(); break;
                case SmppCommandId.BindTransceiverResp: throw new NotSupportedException();
                case SmppCommandId.Outbind: throw new NotSupportedException();
                case SmppCommandId.EnquireLink: pduItem = new EnquireLinkResp(); break;
                case SmppCommandId.EnquireLinkResp: throw new NotSupportedException();
                case SmppCommandId.SubmitMulti: pduItem = new SubmitMultiResp(); break;
                case SmppCommandId.SubmitMultiResp: throw new NotSupportedException();
                case SmppCommandId.AlertNotification: throw new NotSupportedException();
                case SmppCommandId.DataSm: pduItem = new DataSmResp(); break;
                case SmppCommandId.DataSmResp: throw new NotSupportedException();
                default: throw new UnknownSmppCommandException();
            }

            // Replaces the number that the response's own constructor generated.
            pduItem.SequenceNumber = SequenceNumber;

            return pduItem;
        }

        /// <summary>
        /// Returns a fresh instance of the concrete class for an id, holding header and mandatory
        /// defaults. Parser uses it to choose the type for incoming data, so any command id read
        /// from the wire that is not listed here ends in UnknownSmppCommandException.
        /// </summary>
        public static PduItem Create(SmppCommandId smppCommandId)
        {
            PduItem pduItem = null;

            switch (smppCommandId)
            {
                case SmppCommandId.GenericNack: pduItem = new GenericNack(); break;
                case SmppCommandId.BindReceiver: pduItem = new BindReceiver(); break;
                case SmppCommandId.BindReceiverResp: pduItem = new BindReceiverResp(); break;
                case SmppCommandId.BindTransmitter: pduItem = new BindTransmitter(); break;
                case SmppCommandId.BindTransmitterResp: pduItem = new BindTransmitterResp(); break;
                case SmppCommandId.QuerySm: pduItem = new QuerySm(); break;
                case SmppCommandId.QuerySmResp: pduItem = new QuerySmResp(); break;
                case SmppCommandId.SubmitSm: pduItem = new SubmitSm(); break;
                case SmppCommandId.SubmitSmResp: pduItem = new SubmitSmResp(); break;
                case SmppCommandId.DeliverSm: pduItem = new DeliverSm(); break;
                case SmppCommandId.DeliverSmResp: pduItem = new DeliverSmResp(); break;
                case SmppCommandId.Unbind: pduItem = new Unbind(); break;
                case SmppCommandId.UnbindResp: pduItem = new UnbindResp(); break;
                case SmppCommandId.ReplaceSm: pduItem = new ReplaceSm(); break;
                case SmppCommandId.ReplaceSmResp: pduItem = new ReplaceSmResp(); break;
                case SmppCommandId.CancelSm: pduItem = new CancelSm(); break;
                case SmppCommandId.CancelSmResp: pduItem = new CancelSmResp(); break;
                case SmppCommandId.BindTransceiver: pduItem = new BindTransceiver(); break;
                case SmppCommandId.BindTransceiverResp: pduItem = new BindTransceiverResp(); break;
                case SmppCommandId.Outbind: pduItem = new Outbind(); break;
                case SmppCommandId.EnquireLink: pduItem = new EnquireLink(); break;
                case SmppCommandId.EnquireLinkResp: pduItem = new EnquireLinkResp(); break;
                case SmppCommandId.SubmitMulti: pduItem = new SubmitMulti(); break;
                case SmppCommandId.SubmitMultiResp: pduItem = new SubmitMultiResp(); break;
                case SmppCommandId.AlertNotification: pduItem = new AlertNotification(); break;
                case SmppCommandId.DataSm: pduItem = new DataSm(); break;
                case SmppCommandId.DataSmResp: pduItem = new DataSmResp(); break;
                default: throw new UnknownSmppCommandException();
            }

            return pduItem;
        }

        /// <summary>
        /// Decodes one PDU starting at Index. ParsedIndex is set just past its last byte, which on
        /// success is the starting Index plus the command length, so a caller can go on to the next
        /// PDU in the same buffer. Count - Index is taken as the number of bytes available from
        /// Index. Too few bytes for the header, or for the announced length, raises
        /// NeedMoreDataException.
        /// </summary>
        public static PduItem Parser(byte[] Buffer, int Index, int Count, out int ParsedIndex)
        {
            if (Count - Index < 16)
            {
                throw new NeedMoreDataException("Could not read a command header.");
            }

            // The header is four big-endian UInt32 values: length, command id, status and sequence
            // number, at offsets 0, 4, 8 and 12.
            uint iLength = BigEndianHelper.ByteToUInt32(Buffer, Index + 0);
            uint iCommandId = BigEndianHelper.ByteToUInt32(Buffer, Index + 4);
            uint iCommandStatus = BigEndianHelper.ByteToUInt32(Buffer, Index + 8);
            uint iSequenceNumber = BigEndianHelper.ByteToUInt32(Buffer, Index + 12);

            // A length below 16 cannot even hold the header and gets the same exception as an
            // incomplete PDU. Example: with 100 bytes available and a length field of 120, the PDU
            // is still incomplete.
            if (iLength > Count - Index || iLength < 16)
            {
                throw new NeedMoreDataException("Could not read a command pocket.");
            }

            SmppCommandId smppCommandId = (SmppCommandId)iCommandId;
            PduItem pduItem = null;

            // Create throws for an unlisted command id. The header's sequence number and status
            // then replace the constructor's defaults.
            pduItem = PduItem.Create(smppCommandId);
            pduItem.SequenceNumber = iSequenceNumber;
            pduItem.CommandStatus = (SmppCommandStatus)iCommandStatus;

            Index += 16;

            // iRest counts the body bytes still unread and is checked before each field, so no
            // read goes past this PDU even when the buffer holds more data.
            long iRest = iLength - 16;

            // A header-only PDU of length 16 skips body parsing and keeps the default values of
            // its mandatory fields.
            if (iRest > 0)
            {
                SmppParameterInfo lastParameterInfo = null;
                object oValue;

                StringBuilder sbValue;

                // Mandatory fields are read strictly in metadata order, and each one overwrites
                // the default the constructor stored.
                foreach (
                    SmppParameterInfo parameterInfo in pduItem.CommandInformation.MandatoryParameterInfos)
                {
                    if (iRest < 0)
                    {
                        throw new WrongMandatoryParameterException(
                            "Expected the mandatory parameter.");
                    }

                    oValue = null;
                    // A string is read byte by byte until a zero byte. Each character reduces
                    // iRest by one, and running out before the zero throws. Example: bytes 61 62
                    // 00 with iRest 5 give "ab"; after the terminator is consumed, iRest is 2 and
                    // Index has advanced by 3.
                    if (parameterInfo.DataType == typeof(String))
                    {
                        sbValue = new StringBuilder((int)iRest);

                        for (; ; Index++)
                        {
                            if (iRest <= 0)
                            {
                                throw new WrongMandatoryParameterException(
                                    "A series of ASCII characters " + 
                                    "must be terminated with the NULL character.");
                            }

                            if (Buffer[Index] == 0)
                            {
                                break;
                            }

                            sbValue.Append((char)Buffer[Index]);
                            iRest--;
                        }
                        // Consumes the zero terminator, which is not part of the value.
                        iRest--;
                        Index++;

                        oValue = sbValue.ToString();
                    }
                    else if (parameterInfo.DataType == typeof(Byte))
                    {
                        // Each fixed-size field checks that enough body bytes remain before
                        // reading. A short body therefore throws WrongMandatoryParameterException
                        // instead of reading into following data.
                        if (iRest < 1)
                        {
                            throw new WrongMandatoryParameterException(
                                "Expected the mandatory parameter.");
                        }

                        oValue = Buffer[Index];
                        iRest--;
                        Index++;
                    }
                    else if (parameterInfo.DataType == typeof(UInt16))
                    {
                        if (iRest < 2)
                        {
                            throw new WrongMandatoryParameterException(
                                "Expected the mandatory parameter.");
                        }

                        oValue = BigEndianHelper.ByteToUInt16(Buffer, Index);
                        iRest -= 2;
                        Index += 2;
                    }
                    else if (parameterInfo.DataType == typeof(UInt32))
                    {
                        if (iRest < 4)
                        {
                            throw new WrongMandatoryParameterException(
                                "Expected the mandatory parameter.");
                        }

                        oValue = BigEndianHelper.ByteToUInt32(Buffer, Index);
                        iRest -= 4;
                        Index += 4;
                    }
                    else if (parameterInfo.DataType == typeof(Byte[]))
                    {
                        // A mandatory byte array has no length of its own. The value already
                        // parsed for the previous mandatory parameter, read as a byte, gives its
                        // size: if that value is 5, the next 5 bytes are taken, and if it is 0 the
                        // value is an empty array.
                        byte bLast = pduItem.Parameters.GetByte(lastParameterInfo.Id);

                        if (bLast > 0)
                        {
                            if (bLast > iRest)
                            {
                                throw new WrongMandatoryParameterException(
                                    "Expected the mandatory parameter.");
                            }

                            // A stream created with capacity bLast and then given bLast bytes
                            // yields an array of exactly bLast bytes, separate from the input
                            // buffer.
                            MemoryStream ms = new MemoryStream((int)bLast);
                            ms.Write(Buffer, Index, (int)bLast);
                            ms.Flush();

                            oValue = ms.GetBuffer();

                            iRest -= bLast;
                            Index += bLast;
                        }
                        else
                        {
                            oValue = new byte[0];
                        }
                    }

                    pduItem.Parameters[parameterInfo.Id] = oValue;
                    // Kept so that a following byte array field can find its length.
                    lastParameterInfo = parameterInfo;
                }

                // Bytes left after the mandatory fields are read as a run of optional
                // tag-length-value fields, which must exactly fill the rest of the PDU.
                if (iRest > 0)
                {
                    ushort usTag, usLength;
                    SmppParameterInfo parameterInfo;
                    MemoryStream ms;

                    while (iRest > 0)
                    {
                        oValue = null;

                        if (iRest < 4)
                        {
                            throw new WrongOptionalParameterException(
                                "Could not read a TLV header.");
                        }

                        // Tag and length are two big-endian bytes each. The length must fit in
                        // what remains after this 4-byte prefix, otherwise
                        // WrongOptionalParameterException is thrown.
                        usTag = BigEndianHelper.ByteToUInt16(Buffer, Index);
                        usLength = BigEndianHelper.ByteToUInt16(Buffer, Index + 2);

                        if (usLength < 0)
                        {
                            throw new WrongOptionalParameterException(
                                "Expected TLVLength >= 0.");
                        }

                        iRest -= 4;
                        Index += 4;

                        if (usLength > iRest)
                        {
                            throw new WrongOptionalParameterException(
                                "TLVLength exceeds the command length.");
                        }

                        // When the lookup yields null for a tag, the field is skipped using its
                        // length, so an unknown optional field does not stop parsing.
                        parameterInfo = pduItem.CommandInformation.OptionalParameterInfos[(SmppParameterId)usTag];

                        if (parameterInfo != null)
                        {
                            // A zero-length field is stored only for flag entries whose metadata
                            // has no data type. A zero-length field of any other type is skipped,
                            // and its entry stays unset.
                            if (usLength > 0 || parameterInfo.DataType == null)
                            {
                                if (parameterInfo.DataType == typeof(String))
                                {
                                    if (usLength == 0)
                                    {
                                        oValue = String.Empty;
                                    }
                                    else
                                    {
                                        // A trailing zero byte is dropped when present. So length
                                        // 4 with 61 62 63 00 gives "abc", and length 3 with 61 62
                                        // 63 also gives "abc".
                                        oValue = Encoding.ASCII.GetString(Buffer, Index,
                                            Buffer[Index + usLength - 1] == 0 ? usLength - 1 : usLength);
                                    }
                                }
                                else if (parameterInfo.DataType == typeof(Byte))
                                {
                                    // Fixed-size types must carry exactly their size, which is 1
                                    // for Byte, 2 for UInt16 and 4 for UInt32; any other length
                                    // throws.
                                    if (usLength != 1)
                                    {
                                        throw new WrongOptionalParameterException(
                                            "Expected TLVLength is equal 1.");
                                    }

                                    oValue = Buffer[Index];
                                }
                                else if (parameterInfo.DataType == typeof(UInt16))
                                {
                                    if (usLength != 2)
                                    {
                                        throw new WrongOptionalParameterException(
                                            "Expected TLVLength is equal 2.");
                                    }

                                    oValue = BigEndianHelper.ByteToUInt16(Buffer, Index);
                                }
                                else if (parameterInfo.DataType == typeof(UInt32))
                                {
                                    if (usLength != 4)
                                    {
                                        throw new WrongOptionalParameterException(
                                            "Expected TLVLength is equal 4.");
                                    }

                                    oValue = BigEndianHelper.ByteToUInt32(Buffer, Index);
                                }
                                else if (parameterInfo.DataType == typeof(Byte[]))
                                {
                                    ms = new MemoryStream(usLength);
                                    ms.Write(Buffer, Index, usLength);
                                    ms.Flush();
                                    oValue = ms.GetBuffer();
                                }
                                else if (parameterInfo.DataType == null)
                                {
                                    // A flag is stored as a boxed int 1, and its presence carries
                                    // the meaning. This matches the tag with zero length that
                                    // WriteBuffer writes.
                                    oValue = 1;
                                }

                                pduItem.Parameters[parameterInfo.Id] = oValue;
                            }
                        }

                        // The field is consumed by its declared length whether it was stored or
                        // skipped, so the loop ends exactly at the end of the PDU.
                        iRest -= usLength;
                        Index += usLength;
                    }
                }
            }

            ParsedIndex = Index;
            return pduItem;
        }
    }
}
