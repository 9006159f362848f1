/*
 * Represents one SMPP protocol data unit as a set of typed parameter values, and converts it to
 * and from its big-endian wire form. Each instance takes its parameter layout from the command
 * metadata. It then seeds the four header fields plus the mandatory defaults, and later serialises
 * by walking that same layout. CommandLength must be read before bytes are written, because
 * reading it is what stores the length into the header field; GetBuffer does this for you. Create
 * and CreateResponseCommand map a command id to its concrete subclass. Parser uses Create and then
 * replaces the defaults with values decoded from a received byte buffer.
 */
using System;
using System.IO;
using System.Text;

namespace Prirador.SharePoint.AlertSendJob.Net.Smpp
{
  public class PduItem
  {
    private SmppCommandId _commandId;
    /// <summary>
    /// Values keyed by parameter id; header, mandatory and optional values all live in this one
    /// collection.
    /// </summary>
    private SmppParameterCollection _parameters;
    /// <summary>
    /// Metadata giving each parameter's kind (header, mandatory or optional), data type and wire
    /// order for this command.
    /// </summary>
    private SmppCommandInfo _commandInformation;
    public PduItem() : this(SmppCommandId.NotSpecified)
    {
    }
    public PduItem(SmppCommandId commandId)
    {
      // A fresh sequence number is drawn for every instance, including ones built by Parser or
      // CreateResponseCommand, which then overwrite it.
      uint sequenceNumber = SmppSequenceNumber.Generate();
      _commandId = commandId;
      _commandInformation = SmppMetaManager.Current.GetCommandInfromation(commandId);
      _parameters = new SmppParameterCollection(_commandInformation);
      // Without metadata there is no layout, so construction fails with ArgumentException naming
      // the command.
      if (_commandInformation == null)
      {
        throw new ArgumentException(string.Format("Wrong SmppCommand ({0})", commandId), "command");
      }
      // Header fields go in first as uint values. CommandLength stays 0 until the CommandLength
      // property is read, and CommandStatus starts as 0.
      Parameters.Add(SmppParameterId.CommandLength, (uint)0);
      Parameters.Add(SmppParameterId.CommandId, (uint)commandId);
      Parameters.Add(SmppParameterId.CommandStatus, (uint)0);
      Parameters.Add(SmppParameterId.SequenceNumber, sequenceNumber);
      // Mandatory fields are seeded from their metadata defaults, so a new PDU can be written even
      // if the caller sets nothing; optional fields stay absent until assigned.
      foreach (SmppParameterInfo parameterInfo in _commandInformation.MandatoryParameterInfos)
      {
        Parameters.Add(parameterInfo.Id, parameterInfo.DefaultValue);
      }
    }
    public SmppCommandInfo CommandInformation
    {
      get { return _commandInformation; }
    }
    /// <summary>
    /// Computes the wire size by summing the bytes each stored value will occupy: a string takes
    /// its character count plus a terminating NUL, a byte 1, a ushort 2, a uint 4, and a byte array
    /// its length. The four uint header fields add 16 in total. Example: header plus one mandatory
    /// string "abc" and one mandatory byte gives 16 + 4 + 1 = 21.
    /// </summary>
    public uint CommandLength
    {
      get
      {
        uint length = 0;
        foreach (SmppParameterId parameterId in Parameters.Keys)
        {
          // Each stored id is looked up in the full layout to learn whether it is header,
          // mandatory or optional, and what data type it has.
          SmppParameterInfo smppParameterInfo = CommandInformation.ParameterInfos[parameterId];
          if (smppParameterInfo.Type == SmppParameterType.CommandHeader || smppParameterInfo.Type == SmppParameterType.Mandatory)
          {
            if (smppParameterInfo.DataType == typeof(string))
            {
              object stringValue = Parameters[parameterId];
              length += (uint)(((string)stringValue).Length + 1);
            }
            else
            {
              if (smppParameterInfo.DataType == typeof(byte))
              {
                length += 1;
              }
              else
              {
                if (smppParameterInfo.DataType == typeof(ushort))
                {
                  length += 2;
                }
                else
                {
                  if (smppParameterInfo.DataType == typeof(uint))
                  {
                    length += 4;
                  }
                  else
                  {
                    if (smppParameterInfo.DataType == typeof(byte[]))
                    {
                      object bytesValue = Parameters[parameterId];
                      // A null mandatory byte array adds nothing, matching WriteBuffer, which
                      // skips null values.
                      if (bytesValue != null)
                      {
                        length += (uint)((byte[])bytesValue).Length;
                      }
                    }
                  }
                }
              }
            }
          }
          else
          {
            if (smppParameterInfo.Type == SmppParameterType.Optional)
            {
              // Optional values count only when set. Each one costs a 2-byte tag and a 2-byte
              // length before its value, so an optional uint adds 8 and one with a null DataType
              // adds just 4.
              object optionalValue = Parameters[parameterId];
              if (optionalValue != null)
              {
                length += 2;
                length += 2;
                if (smppParameterInfo.DataType == typeof(string))
                {
                  length += (uint)(((string)optionalValue).Length + 1);
                }
                else
                {
                  if (smppParameterInfo.DataType == typeof(byte))
                  {
                    length += 1;
                  }
                  else
                  {
                    if (smppParameterInfo.DataType == typeof(ushort))
                    {
                      length += 2;
                    }
                    else
                    {
                      if (smppParameterInfo.DataType == typeof(uint))
                      {
                        length += 4;
                      }
                      else
                      {
                        if (smppParameterInfo.DataType == typeof(byte[]))
                        {
                          length += (uint)((byte[])optionalValue).Length;
                        }
                      }
                    }
                  }
                }
              }
            }
          }
        }
        // The total is written back into the header parameter, so reading this property is what
        // makes the serialised length field correct.
        Parameters[SmppParameterId.CommandLength] = length;
        return length;
      }
    }
    public SmppCommandId CommandId
    {
      get { return _commandId; }
    }
    /// <summary>
    /// CommandStatus and SequenceNumber are views over the header parameters, so setting them
    /// changes exactly what WriteBuffer emits.
    /// </summary>
    public SmppCommandStatus CommandStatus
    {
      get
      {
        return (SmppCommandStatus)((uint)Parameters[SmppParameterId.CommandStatus]);
      }
      set
      {
        Parameters[SmppParameterId.CommandStatus] = (uint)value;
      }
    }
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
      get { return _parameters; }
    }
    /// <summary>
    /// DeliverRoute lives under its own id in the shared collection; WriteBuffer emits it only if
    /// the command metadata lists that id.
    /// </summary>
    public string DeliverRoute
    {
      get
      {
        return (this.Parameters.GetString(SmppParameterId.DeliverRoute));
      }
      set
      {
        this.Parameters[SmppParameterId.DeliverRoute] = value;
      }
    }
    /// <summary>
    /// Reads CommandLength first, which sizes the stream and refreshes the header length field
    /// before WriteBuffer copies it out. MemoryStream.GetBuffer returns the stream's underlying
    /// array.
    /// </summary>
    public byte[] GetBuffer()
    {
      byte[] result = null;
      using (MemoryStream memoryStream = new MemoryStream((int)CommandLength))
      {
        using (BinaryWriter writer = new BinaryWriter(memoryStream, Encoding.ASCII))
        {
          WriteBuffer(writer);
        }
        memoryStream.Flush();
        result = memoryStream.GetBuffer();
      }
      return result;
    }
    /// <summary>
    /// Emits the stored values in the order the command metadata lists them, skips nulls, and stops
    /// once every stored parameter has been written. It does not recompute CommandLength itself, so
    /// the header carries whatever value that property last stored.
    /// </summary>
    public void WriteBuffer(BinaryWriter writer)
    {
      // The countdown ends the loop as soon as as many non-null values as Parameters.Count have
      // been written.
      int remaining = Parameters.Count;
      foreach (SmppParameterInfo parameterInfo in CommandInformation.ParameterInfos)
      {
        if (remaining == 0)
        {
          return;
        }
        object parameterValue = Parameters[parameterInfo.Id];
        if (parameterValue != null)
        {
          remaining--;
          // These two ids always throw NotSupportedException when present, so PDUs carrying them
          // cannot be serialised here.
          if (parameterInfo.Id == SmppParameterId.NumberOfDests)
          {
            throw new NotSupportedException();
          }
          if (parameterInfo.Id == SmppParameterId.NoUnsuccess)
          {
            throw new NotSupportedException();
          }
          switch (parameterInfo.Type)
          {
            case SmppParameterType.CommandHeader:
            case SmppParameterType.Mandatory:
              // Header and mandatory strings are ASCII bytes followed by a NUL, so an empty string
              // writes a single NUL byte; ASCII gives one byte per character, matching the count
              // in CommandLength.
              if (parameterInfo.DataType == typeof(string))
              {
                if ((string)parameterValue != string.Empty)
                {
                  writer.Write(Encoding.ASCII.GetBytes((string)parameterValue));
                }
                writer.Write((byte)0);
              }
              else
              {
                if (parameterInfo.DataType == typeof(byte))
                {
                  writer.Write((byte)parameterValue);
                }
                else
                {
                  if (parameterInfo.DataType == typeof(ushort))
                  {
                    // Numbers go through BigEndianHelper rather than BinaryWriter's own
                    // little-endian writes.
                    writer.Write(BigEndianHelper.UInt16ToByte((ushort)parameterValue));
                  }
                  else
                  {
                    if (parameterInfo.DataType == typeof(uint))
                    {
                      writer.Write(BigEndianHelper.UInt32ToByte((uint)parameterValue));
                    }
                    else
                    {
                      if (parameterInfo.DataType == typeof(byte[]))
                      {
                        // Mandatory byte arrays are written raw with no length prefix; their
                        // length travels in the preceding mandatory field, which Parser reads
                        // back.
                        writer.Write((byte[])parameterValue);
                      }
                    }
                  }
                }
              }
              break;
            // Optional values are TLVs: a 2-byte tag taken from the parameter id, a 2-byte length,
            // then the value. Example: optional string "abc" becomes the tag, length 4, then
            // 'a','b','c',0, which is eight bytes in all.
            case SmppParameterType.Optional:
              writer.Write(BigEndianHelper.UInt16ToByte((ushort)parameterInfo.Id));
              if (parameterInfo.DataType == typeof(string))
              {
                writer.Write(BigEndianHelper.UInt16ToByte((ushort)(((string)parameterValue).Length + 1)));
                writer.Write(Encoding.ASCII.GetBytes((string)parameterValue));
                writer.Write((byte)0);
              }
              else
              {
                if (parameterInfo.DataType == typeof(byte))
                {
                  writer.Write(BigEndianHelper.UInt16ToByte(1));
                  writer.Write((byte)parameterValue);
                }
                else
                {
                  if (parameterInfo.DataType == typeof(ushort))
                  {
                    writer.Write(BigEndianHelper.UInt16ToByte(2));
                    writer.Write(BigEndianHelper.UInt16ToByte((ushort)parameterValue));
                  }
                  else
                  {
                    if (parameterInfo.DataType == typeof(uint))
                    {
                      writer.Write(BigEndianHelper.UInt16ToByte(4));
                      writer.Write(BigEndianHelper.UInt32ToByte((uint)parameterValue));
                    }
                    else
                    {
                      if (parameterInfo.DataType == typeof(byte[]))
                      {
                        writer.Write(BigEndianHelper.UInt16ToByte((ushort)((byte[])parameterValue).Length));
                        writer.Write((byte[])parameterValue);
                      }
                      else
                      {
                        // A parameter with no data type is written as a zero-length TLV, so only
                        // its presence carries meaning.
                        if (parameterInfo.DataType == null)
                        {
                          writer.Write(BigEndianHelper.UInt16ToByte(0));
                        }
                      }
                    }
                  }
                }
              }
              break;
          }
        }
      }
    }
    /// <summary>
    /// Builds the reply for a received request and copies its sequence number, so the peer can
    /// match the two.
    /// </summary>
    public static PduItem CreateResponseCommand(PduItem item)
    {
      return PduItem.CreateResponseCommand(item.SequenceNumber, item.CommandId);
    }
    public static PduItem CreateResponseCommand(SmppCommandId smppCommandId)
    {
      // Without a request the reply gets sequence number 0.
      return PduItem.CreateResponseCommand(0, smppCommandId);
    }
    /// <summary>
    /// Maps a request id to its response subclass. Outbind and AlertNotification get no reply here
    /// and throw NotSupportedException. Passing a response id also throws NotSupportedException,
    /// and any other id throws UnknownSmppCommandException.
    /// </summary>
    public static PduItem CreateResponseCommand(uint SequenceNumber, SmppCommandId smppCommandId)
    {
      PduItem pduItem = null;
      switch (smppCommandId)
      {
        case SmppCommandId.BindReceiver:
          pduItem = new BindReceiverResp();
          break;
        case SmppCommandId.BindTransmitter:
          pduItem = new BindTransmitterResp();
          break;
        case SmppCommandId.QuerySm:
          pduItem = new QuerySmResp();
          break;
        case SmppCommandId.SubmitSm:
          pduItem = new SubmitSmResp();
          break;
        case SmppCommandId.DeliverSm:
          pduItem = new DeliverSmResp();
          break;
        case SmppCommandId.Unbind:
          pduItem = new UnbindResp();
          break;
        case SmppCommandId.ReplaceSm:
          pduItem = new ReplaceSmResp();
          break;
        case SmppCommandId.CancelSm:
          pduItem = new CancelSmResp();
          break;
        case SmppCommandId.BindTransceiver:
          pduItem = new BindTransceiverResp();
          break;
        case SmppCommandId.Outbind:
          throw new NotSupportedException();
        case SmppCommandId.EnquireLink:
          pduItem = new EnquireLinkResp();
          break;
        case SmppCommandId.SubmitMulti:
          pduItem = new SubmitMultiResp();
          break;
        case SmppCommandId.AlertNotification:
          throw new NotSupportedException();
        case SmppCommandId.DataSm:
          pduItem = new DataSmResp();
          break;
        default:
          switch (smppCommandId)
          {
            case SmppCommandId.GenericNackResp:
              throw new NotSupportedException();
            case SmppCommandId.BindReceiverResp:
              throw new NotSupportedException();
            case SmppCommandId.BindTransmitterResp:
              throw new NotSupportedException();
            case SmppCommandId.QuerySmResp:
              throw new NotSupportedException();
            case SmppCommandId.SubmitSmResp:
              throw new NotSupportedException();
            case SmppCommandId.DeliverSmResp:
              throw new NotSupportedException();
            case SmppCommandId.UnbindResp:
              throw new NotSupportedException();
            case SmppCommandId.ReplaceSmResp:
              throw new NotSupportedException();
            case SmppCommandId.CancelSmResp:
              throw new NotSupportedException();
            case SmppCommandId.BindTransceiverResp:
              throw new NotSupportedException();
            case SmppCommandId.EnquireLinkResp:
              throw new NotSupportedException();
            case SmppCommandId.SubmitMultiResp:
              throw new NotSupportedException();
            case SmppCommandId.DataSmResp:
              throw new NotSupportedException();
          }
          throw new UnknownSmppCommandException();
      }
      // Overwrites the sequence number the constructor generated.
      pduItem.SequenceNumber = SequenceNumber;
      return pduItem;
    }
    /// <summary>
    /// Instantiates the concrete subclass for any known request or response id, so Parser gets the
    /// right layout. GenericNackResp yields GenericNack, and unknown ids throw
    /// UnknownSmppCommandException.
    /// </summary>
    public static PduItem Create(SmppCommandId smppCommandId)
    {
      PduItem pduItem = null;
      switch (smppCommandId)
      {
        case SmppCommandId.BindReceiver:
          pduItem = new BindReceiver();
          break;
        case SmppCommandId.BindTransmitter:
          pduItem = new BindTransmitter();
          break;
        case SmppCommandId.QuerySm:
          pduItem = new QuerySm();
          break;
        case SmppCommandId.SubmitSm:
          pduItem = new SubmitSm();
          break;
        case SmppCommandId.DeliverSm:
          pduItem = new DeliverSm();
          break;
        case SmppCommandId.Unbind:
          pduItem = new Unbind();
          break;
        case SmppCommandId.ReplaceSm:
          pduItem = new ReplaceSm();
          break;
        case SmppCommandId.CancelSm:
          pduItem = new CancelSm();
          break;
        case SmppCommandId.BindTransceiver:
          pduItem = new BindTransceiver();
          break;
        case SmppCommandId.Outbind:
          pduItem = new Outbind();
          break;
        case SmppCommandId.EnquireLink:
          pduItem = new EnquireLink();
          break;
        case SmppCommandId.SubmitMulti:
          pduItem = new SubmitMulti();
          break;
        case SmppCommandId.AlertNotification:
          pduItem = new AlertNotification();
          break;
        case SmppCommandId.DataSm:
          pduItem = new DataSm();
          break;
        default:
          switch (smppCommandId)
          {
            case SmppCommandId.GenericNackResp:
              pduItem = new GenericNack();
              break;
            case SmppCommandId.BindReceiverResp:
              pduItem = new BindReceiverResp();
              break;
            case SmppCommandId.BindTransmitterResp:
              pduItem = new BindTransmitterResp();
              break;
            case SmppCommandId.QuerySmResp:
              pduItem = new QuerySmResp();
              break;
            case SmppCommandId.SubmitSmResp:
              pduItem = new SubmitSmResp();
              break;
            case SmppCommandId.DeliverSmResp:
              pduItem = new DeliverSmResp();
              break;
            case SmppCommandId.UnbindResp:
              pduItem = new UnbindResp();
              break;
            case SmppCommandId.ReplaceSmResp:
              pduItem = new ReplaceSmResp();
              break;
            case SmppCommandId.CancelSmResp:
              pduItem = new CancelSmResp();
              break;
            case SmppCommandId.BindTransceiverResp:
              pduItem = new BindTransceiverResp();
              break;
            case SmppCommandId.EnquireLinkResp:
              pduItem = new EnquireLinkResp();
              break;
            case SmppCommandId.SubmitMultiResp:
              pduItem = new SubmitMultiResp();
              break;
            case SmppCommandId.DataSmResp:
              pduItem = new DataSmResp();
              break;
            default:
              throw new UnknownSmppCommandException();
          }
          break;
      }
      return pduItem;

    }
    /// <summary>
    /// Decodes one PDU starting at Index, treating Count as an end offset. At least 16 bytes must
    /// follow Index for the header, and commandLength bytes for the whole packet; otherwise
    /// NeedMoreDataException is thrown before anything is built. On success ParsedIndex points just
    /// past the bytes consumed.
    /// </summary>
    public static PduItem Parser(byte[] Buffer, int Index, int Count, out int ParsedIndex)
    {
      if (Count - Index < 16)
      {
        throw new NeedMoreDataException("Could not read a command header.");
      }
      // The header is four big-endian uint32 values at offsets 0, 4, 8 and 12.
      uint commandLength = BigEndianHelper.ByteToUInt32(Buffer, Index);
      uint commandId = BigEndianHelper.ByteToUInt32(Buffer, Index + 4);
      uint commandStatus = BigEndianHelper.ByteToUInt32(Buffer, Index + 8);
      uint sequenceNumber = BigEndianHelper.ByteToUInt32(Buffer, Index + 12);
      // Widened to long so that a huge commandLength cannot wrap around in the comparison.
      if ((long)((ulong)commandLength) > (long)Count - (long)Index)
      {
        throw new NeedMoreDataException("Could not read a command pocket.");
      }
      PduItem pduItem = null;
      // Create supplies a PDU with default values and the right layout; the header values read
      // here replace its generated sequence number and zero status.
      pduItem = PduItem.Create((SmppCommandId)commandId);
      pduItem.SequenceNumber = sequenceNumber;
      pduItem.CommandStatus = (SmppCommandStatus)commandStatus;
      Index += 16;
      // remaining is the body size. A 16-byte command leaves 0 and skips body parsing, giving
      // ParsedIndex = Index + 16.
      long remaining = (long)commandLength - 16;
      if (remaining > 0)
      {
        SmppParameterInfo previousInfo = null;
        // Mandatory fields carry no tags, so they are read strictly in the order the metadata
        // lists them.
        foreach (SmppParameterInfo parameterInfo in pduItem.CommandInformation.MandatoryParameterInfos)
        {
          if (remaining < 0)
          {
            throw new WrongMandatoryParameterException("Expected the mandatory parameter.");
          }
          object parameterValue = null;
          if (parameterInfo.DataType == typeof(string))
          {
            StringBuilder stringBuilder = new StringBuilder((int)remaining);
            // Reads bytes up to a NUL, mapping each byte straight to a char; running out of body
            // before the NUL throws. Example: bytes 'a','b',0 yield "ab" and consume 3 bytes.
            while (remaining <= 0 || Buffer[Index] != 0)
            {
              if (remaining <= 0)
              {
                throw new WrongMandatoryParameterException("A series of ASCII characters must be terminated with the NULL character.");
              }
              stringBuilder.Append((char)Buffer[Index]);
              remaining -= 1;
              Index++;
            }
            remaining -= 1;
            Index++;
            parameterValue = stringBuilder.ToString();
          }
          else
          {
            if (parameterInfo.DataType == typeof(byte))
            {
              if (remaining < 1)
              {
                throw new WrongMandatoryParameterException("Expected the mandatory parameter.");
              }
              parameterValue = Buffer[Index];
              remaining -= 1;
              Index++;
            }
            else
            {
              if (parameterInfo.DataType == typeof(ushort))
              {
                if (remaining < 2)
                {
                  throw new WrongMandatoryParameterException("Expected the mandatory parameter.");
                }
                parameterValue = BigEndianHelper.ByteToUInt16(Buffer, Index);
                remaining -= 2;
                Index += 2;
              }
              else
              {
                if (parameterInfo.DataType == typeof(uint))
                {
                  if (remaining < 4)
                  {
                    throw new WrongMandatoryParameterException("Expected the mandatory parameter.");
                  }
                  parameterValue = BigEndianHelper.ByteToUInt32(Buffer, Index);
                  remaining -= 4;
                  Index += 4;
                }
                else
                {
                  if (parameterInfo.DataType == typeof(byte[]))
                  {
                    // A byte array's length comes from the byte value of the mandatory field just
                    // before it, such as the SmLength that ReplaceSm keeps in step with
                    // ShortMessage. A length of 0 yields an empty array.
                    byte dataLength = pduItem.Parameters.GetByte(previousInfo.Id);
                    if (dataLength > remaining)
                    {
                      throw new WrongMandatoryParameterException("Expected the mandatory parameter.");
                    }
                    if (dataLength > 0)
                    {
                      MemoryStream memoryStream = new MemoryStream((int)dataLength);
                      memoryStream.Write(Buffer, Index, (int)dataLength);
                      memoryStream.Flush();
                      parameterValue = memoryStream.GetBuffer();
                      remaining -= dataLength;
                      Index += dataLength;
                    }
                    else
                    {
                      parameterValue = new byte[0];
                    }
                  }
                }
              }
            }
          }
          // Decoded values replace the constructor defaults.
          pduItem.Parameters[parameterInfo.Id] = parameterValue;
          previousInfo = parameterInfo;
        }
        if (remaining > 0)
        {
          // Whatever body follows the mandatory fields is read as a run of TLVs until no bytes
          // remain. A trailing fragment shorter than 4 bytes, or a TLV length running past the
          // body, throws.
          while (remaining > 0)
          {
            object optionalValue = null;
            if (remaining < 4)
            {
              throw new WrongOptionalParameterException("Could not read a TLV header.");
            }
            ushort tag = BigEndianHelper.ByteToUInt16(Buffer, Index);
            ushort tlvLength = BigEndianHelper.ByteToUInt16(Buffer, Index + 2);
            if (tlvLength < 0)
            {
              throw new WrongOptionalParameterException("Expected TLVLength >= 0.");
            }
            remaining -= 4;
            Index += 4;
            if (tlvLength > remaining)
            {
              throw new WrongOptionalParameterException("TLVLength exceeds the command length.");
            }
            // Tags the layout does not know, and zero-length TLVs for typed parameters, are
            // skipped: the loop advances past them without storing anything.
            SmppParameterInfo optionalInfo = pduItem.CommandInformation.OptionalParameterInfos[(SmppParameterId)tag];
            if (optionalInfo != null && (tlvLength > 0 || optionalInfo.DataType == null))
            {
              if (optionalInfo.DataType == typeof(string))
              {
                if (tlvLength == 0)
                {
                  optionalValue = string.Empty;
                }
                else
                {
                  // A trailing NUL is dropped if present. Example: length 4 with 'a','b','c',0
                  // gives "abc", and length 3 with 'a','b','c' gives the same.
                  optionalValue = Encoding.ASCII.GetString(Buffer, Index,
                    Buffer[Index + (int)tlvLength - 1] == 0 ? (int)tlvLength - 1 : (int)tlvLength);
                }
              }
              else
              {
                // Fixed-size types must match their TLV length exactly, or
                // WrongOptionalParameterException is thrown.
                if (optionalInfo.DataType == typeof(byte))
                {
                  if (tlvLength != 1)
                  {
                    throw new WrongOptionalParameterException("Expected TLVLength is equal 1.");
                  }
                  optionalValue = Buffer[Index];
                }
                else
                {
                  if (optionalInfo.DataType == typeof(ushort))
                  {
                    if (tlvLength != 2)
                    {
                      throw new WrongOptionalParameterException("Expected TLVLength is equal 2.");
                    }
                    optionalValue = BigEndianHelper.ByteToUInt16(Buffer, Index);
                  }
                  else
                  {
                    if (optionalInfo.DataType == typeof(uint))
                    {
                      if (tlvLength != 4)
                      {
                        throw new WrongOptionalParameterException("Expected TLVLength is equal 4.");
                      }
                      optionalValue = BigEndianHelper.ByteToUInt32(Buffer, Index);
                    }
                    else
                    {
                      if (optionalInfo.DataType == typeof(byte[]))
                      {
                        MemoryStream memoryStream2 = new MemoryStream((int)tlvLength);
                        memoryStream2.Write(Buffer, Index, (int)tlvLength);
                        memoryStream2.Flush();
                        optionalValue = memoryStream2.GetBuffer();
                      }
                      else
                      {
                        if (optionalInfo.DataType == null)
                        {
                          // A TLV with no data type is stored as 1 to record that it was present.
                          optionalValue = 1;
                        }
                      }
                    }
                  }
                }
              }
              pduItem.Parameters[optionalInfo.Id] = optionalValue;
            }
            // Advances past the value even when it was skipped, keeping Index and remaining in
            // step.
            remaining -= (long)((ulong)tlvLength);
            Index += (int)tlvLength;
          }
        }
      }
      ParsedIndex = Index;
      return pduItem;
    }
  }
}
