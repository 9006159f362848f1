using System;
using System.Xml;
using System.Collections.Specialized;
using System.Net;
using System.Net.Sockets;
using System.Xml.Serialization;

using ZaltaVex.Licensing.v3;

namespace ZaltaVex.Licensing.v3
{
///  <summary>
///  Verifies the computer's clock against Internet time servers.
///  </summary>
[Serializable()]internal class TimeServerLimit: Limit
  {
    ///  <summary>
    ///  A human-readable description of this limit.
    ///  </summary>
    public override string Description
      {
      get { return LicenseMessages.GetString("M_TimeServerLimitDescription"); }
      }
  
    ///  <summary>
    ///  The tag used to identify this limit in the XML license file.
    ///  </summary>
    public override string Name
      {
      get { return "TimeServer"; }
      }
    
    ///  <summary>
    ///  The number of seconds the computer's clock can differ from the server's time and still pass validation.
    ///  </summary>
    ///  <value>The number of seconds difference allowed between the internet time and the computer's time.</value>
    ///  <remarks>The default value is 1200 seconds (20 minutes).</remarks>
    public int AllowedDifference
      {
      get { return _allowedDifference; }
      // Values below 5 seconds are rejected; the change notification fires only when the value
      // actually differs.
      set { _ACheckSealed(); Guard.RequireGreaterOrEqual(value, 5, "AllowedDifference"); if (_allowedDifference != value) { _allowedDifference = value; _NotifyChanged("AllowedDifference"); } }
      }
    /// <summary>
    /// The 1200 default must match the value WriteSettings omits and ReadSettings restores when the
    /// attribute is absent.
    /// </summary>
    private int _allowedDifference = 1200;
    
    ///  <summary>
    ///  A collection of time server addresses to check to obtain the internet time.
    ///  </summary>
    ///  <value>The addresses of internet time servers.</value>
    ///  <remarks><para>If this collection is empty, a list of common servers is checked.</para><para>If you add servers to the collection, only these are checked, in order.</para></remarks>
    public StringCollection Addresses
      {
      get { return _addresses; }
      }
    private StringCollection _addresses = new StringCollection();

    ///  <summary>
    ///  The time server address array used when no addresses are specified.
    ///  </summary>
    private readonly static string[] _defaultAddressArray = new string[]
    {
    "time-a.nist.gov", 
    "time-b.nist.gov", 
    "time-a.timefreq.bldrdoc.gov", 
    "time-b.timefreq.bldrdoc.gov", 
    "time-c.timefreq.bldrdoc.gov", 
    "utcnist.colorado.edu", 
    "time.nist.gov", 
    "time-nw.nist.gov", 
    "nist1.datum.com", 
    "nist1.dc.glassey.com", 
    "nist1.ny.glassey.com", 
    "nist1.sj.glassey.com", 
    "nist1.aol-ca.trutime.com", 
    "nist1.aol-va.truetime.com"
    };
    


    ///  <summary>
    ///  Returns <see langword="true" /> if the internet time matches the computer's time.
    ///  </summary>
    ///  <param name="context">The context object to use when accessing the application.</param>
    ///  <returns>An error result if the difference between the computer's time and the time the servers return exceeds AllowedDifference; otherwise the base result.</returns>
    public override ValidationResult Validate(LicenseValidationContext context)
    {
        // If there a difference, validation failed
        if (GetClockOffset(context) > _allowedDifference) return context.MakeResult("E_ClockWrong", this);
        return base.Validate(context);
    }
  

    ///  <summary>
    ///  Gets the difference between the time given by the servers and the computer's time.
    ///  </summary>
    ///  <returns>The absolute number of seconds between the computer's time and the time server's time, or <see cref="Int32.MaxValue"/> if no server could be reached.</returns>
    ///  <remarks>The time servers used are specified in the addresses collection.  If there is no difference between their time and the computer's time, this method returns a zero value.</remarks>
    protected int GetClockOffset(LicenseValidationContext context)
    {
        int addressCount = _addresses.Count;
        // A non-empty Addresses collection replaces the default list entirely; an empty one falls
        // back to the built-in servers.
        System.Collections.IEnumerable addresses = (addressCount > 0) ? (System.Collections.IEnumerable)_addresses : (System.Collections.IEnumerable)_defaultAddressArray;

        // An SNTP message is at least 48 bytes; the timestamps read below sit at offsets 24, 32
        // and 40, so 48 bytes are enough for them.
        var packet = new byte[52];
        packet[0] = 0x1B; // The first byte contains the Mode and VN values

        bool triedSockets = false;

        foreach (string address in addresses)
            {
            UdpClient socket = new UdpClient();
            try
                {
                // Only the first resolved address is tried, on the standard NTP port 123. A name
                // that fails to resolve throws and moves on to the next server.
                var endPoint = new IPEndPoint(Dns.Resolve(address).AddressList[0], 123);

                // Connecting the UDP client fixes the remote end, so Send needs no endpoint and
                // only datagrams from that peer are received.
                socket.Connect(endPoint);

                // Clear the packet
                Array.Clear(packet, 0, packet.Length);

                // Set the version and mode to SNTP
                packet[0] = 0x1B;

                // Set the transmit timestamp to the time the packet was made
                var time1 = context.UtcNow;
                // The client's send time goes into the transmit timestamp field at offset 40,
                // which the server copies into its originate field.
                _CaptureTimestamp(packet, 40, time1);

                // Send the request
                socket.Send(packet, packet.Length);

                // Receive the response
                packet = socket.Receive(ref endPoint);

                // We're done listening
                socket.Close();
                
                // Get the time now
                var time4 = context.UtcNow;

                // Read the server timestamps in milliseconds
                double time1InMs = _ReadTimestamp(packet, 40);
                // Offset 32 is the server's receive timestamp and offset 24 its reference
                // timestamp; both are milliseconds since 1900.
                double time2InMs = _ReadTimestamp(packet, 32);
                double time3InMs = _ReadTimestamp(packet, 24);

                // Clock offset in seconds
                return (int)Math.Abs(Math.Floor(((time1InMs - time3InMs) - ((time4 - time1).TotalMilliseconds - (time1InMs - time2InMs)) / 2) / 1000));
                }
            catch (Exception ex)
                {
                // Only the first failure is passed to ReportError; triedSockets stays false until
                // ReportError returns true.
                if (!triedSockets && NumberParser.ReportError(ex, context)) triedSockets = true;
                }
            finally
                {
                // Close runs on every path, including after the successful return above, so every
                // UdpClient is released.
                socket.Close();
                }
            }
        // MaxValue always exceeds AllowedDifference, so when no server replies, Validate fails
        // with E_ClockWrong.
        return Int32.MaxValue;
        }

    /// <summary>
    /// Stores an epoch relative network time to the byte array.
    /// </summary>
    /// <param name="packet">packet</param>
    /// <param name="offset">offset in the array</param>
    /// <param name="theTime">time to store if packet is an array of bytes big enough to hold values</param>
    private static void _CaptureTimestamp(byte[] packet, int offset, DateTime theTime)
      {
      // NTP timestamps count from 1 January 1900, not from the .NET epoch.
      var timeSpan = theTime - new DateTime(1900, 1, 1);
      double milliseconds = timeSpan.TotalMilliseconds;
      ulong seconds = (ulong)(milliseconds / 1000);
      // The fraction scales milliseconds to units of 2^-32 seconds. For example, 500 ms becomes
      // 500 * 4294967296 / 1000 = 2147483648, which is 0x80000000.
      ulong fraction = (ulong)(milliseconds % 1000 * 0x100000000L / 1000);
  
      // Store network order in array
      packet[offset++] = (byte)(seconds >> 24);
      // The four seconds bytes are written most significant first, in network byte order; the cast
      // to byte keeps the low 32 bits.
      packet[offset++] = (byte)(seconds >> 16);
      packet[offset++] = (byte)(seconds >> 8);
      packet[offset++] = (byte)(seconds >> 0);
      packet[offset++] = (byte)(fraction >> 24);
      packet[offset++] = (byte)(fraction >> 16);
      packet[offset++] = (byte)(fraction >> 8);
      packet[offset++] = (byte)(fraction >> 0);
      }
    
    /// <summary>
    /// Extracts an epoch based time from the byte array.
    /// </summary>
    /// <param name="data">byte array holding data</param>
    /// <param name="offset">offset</param>
    /// <returns>the time, number of milliseconds that have passed since January 1 1900 until time in byte array given</returns>
    private static double _ReadTimestamp(byte[] data, int offset)
      {
      ulong intpart = 0, fractpart = 0;
      
      // The uint casts keep the shifts unsigned, so a high byte of 0x80 or more cannot sign-extend
      // into the ulong.
      intpart = ((uint)data[offset]   <<24 | (uint)data[offset+1] <<16 | 
         (uint)data[offset+2] << 8 | (uint)data[offset+3]);
      fractpart = ((uint)data[offset+4]<<24 | (uint)data[offset+5]<<16 | 
         (uint)data[offset+6] << 8 | (uint)data[offset+7]);
      
      // This is the reverse of _CaptureTimestamp, in whole milliseconds. For example, a fraction
      // of 0x80000000 gives 500 ms.
      return intpart*1000 + (fractpart*1000)/0x100000000L;
      }

    public override ExtensionState GetStatus(LicenseValidationContext context)
      {
      return ExtensionState.Validation;
      }

    protected override bool WriteSettings(XmlWriter requestWriter, LicenseSerializationContext context)
      {
      var allowedDifference = _allowedDifference;
      // The attribute is written only when the value differs from the 1200 default; ReadSettings
      // restores 1200 when it is missing.
      if (allowedDifference != 1200) requestWriter.WriteAttributeString("allowedDifference", _allowedDifference.ToString());
      foreach (string address in _addresses)
        {
        requestWriter.WriteStartElement("Server");
        // Addresses are encoded here and decoded in ReadSettings; both sides must use the same
        // NumberParser pair.
        requestWriter.WriteAttributeString("address", NumberParser.Encode(address));
        requestWriter.WriteEndElement();
        }

      return true;
      }

    ///  <summary>
    ///  Deserializes this component's state from an XML stream.
    ///  </summary>
    ///  <param name="reader">The reader that extracts the XML information to restore the component's state.</param>
    ///  <returns><see langword="true" /> if the component can be successfully deserialized; otherwise <see langword="false" />.</returns>
    protected override bool ReadSettings(XmlReader reader)
    {
      // Addresses are cleared first, so a reread replaces the list instead of appending to it.
      _addresses.Clear();

      var allowedDifference = reader.GetAttribute("allowedDifference");
      if (allowedDifference != null) this._allowedDifference = NumberParser.ParseInt32(allowedDifference);
      else this._allowedDifference = 1200;
        
        // A self-closing element has no children or end tag. Reading past it once leaves the
        // reader on the next sibling.
        if (reader.IsEmptyElement)
        {
            reader.Read();
            return true;
        }
        
        // Read in the child elements
        reader.Read();
        while ( !reader.EOF )
        {
            if ( reader.IsStartElement() )
            {
                switch ( reader.Name )
                {
                    case "Server":
                        string address = reader.GetAttribute("address");
                        // A Server element with no address makes the whole read fail rather than
                        // skipping that entry.
                        if (address == null) return false;
                        this._addresses.Add(NumberParser.Decode(address));
                        reader.Read();
                        break;
                        
                    case "Limit":
                        if (_ProcessLimitCondition(reader)) break;
                        return false;
                    
                    default:
                        // Unknown child elements are skipped together with their subtrees, so
                        // newer files can add elements without breaking this reader.
                        reader.Skip();
                        break;
                }
                continue;
            }
                
            // The first non-start node is taken as this element's end tag and consumed before the
            // loop exits.
            reader.Read();
            break;
        }
        
        return true;
    }
  
  
    
    
    }
  

}
