/*
 * Value types for DNS lookups and for reading the local network configuration through the Windows
 * IP helper API. Question pairs a name with a record type and class. Response parses a raw reply
 * message into its answer records. The three sequential structs mirror native layouts so they can
 * be marshalled from unmanaged memory.
 */
namespace Prirador.SharePoint.AlertSendJob.Net.Dns
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;

    // The DNS types the resolver, request and records use, and iphlpapi's structures, which no copy holds.
    public enum DnsType : short { A = 1, NS = 2, CNAME = 5, SOA = 6, PTR = 12, MX = 15, TXT = 16, AAAA = 28, SRV = 33 }
    /// <summary>
    /// IN is the Internet class; the values of these enums are the codes carried in DNS messages,
    /// so they must not be renumbered.
    /// </summary>
    public enum DnsClass : short { IN = 1 }
    /// <summary>
    /// Values of the 4-bit OPCODE field of a DNS header.
    /// </summary>
    public enum Opcode : byte { StandardQuery = 0, InverseQuery = 1, StatusRequest = 2 }

    public class Question
    {
        public Question(string domain, DnsType type, DnsClass @class) { Domain = domain; Type = type; Class = @class; }
        public string Domain { get; private set; }
        public DnsType Type { get; private set; }
        public DnsClass Class { get; private set; }
    }

    /// <summary>A response message: its header counts, the questions skipped, then the answers read.</summary>
    public class Response
    {
        /// <summary>
        /// Offset 4 of a DNS message holds the question count, followed by the answer count; after
        /// both are read, the index jumps to 12, the end of the fixed header. Each question is a
        /// name plus a 2-byte type and a 2-byte class, hence the skip of 4 after each name.
        /// Authority and additional records are not read.
        /// </summary>
        public Response(byte[] message)
        {
            var pointer = new Pointer(message, 4);
            int questions = pointer.NextShort(), answers = pointer.NextShort();
            pointer.Index = 12;
            for (int i = 0; i < questions; i++) { pointer.NextString(); pointer.Index += 4; }
            var list = new List<Answer>();
            for (int i = 0; i < answers; i++) list.Add(new Answer(pointer));
            Answers = list.ToArray();
        }
        public Answer[] Answers { get; private set; }
    }

    /// <summary>
    /// Field order, types and SizeConst values must match the native layout exactly, or marshalling
    /// reads the wrong bytes; NextPointer links further entries of the same list.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct IPAddrString
    {
        public IntPtr NextPointer;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)] public string IPAddressString;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)] public string IPMaskString;
        public int Context;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct FixedInfo
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 132)] public string HostName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 132)] public string DomainName;
        public IntPtr CurrentDnsServer;
        /// <summary>
        /// The first DNS server is held inline here; any further servers follow through its
        /// NextPointer.
        /// </summary>
        public IPAddrString DnsServerList;
        public int NodeType;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string ScopeId;
        public int EnableRouting, EnableProxy, EnableDns;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct IPAdapterInfo
    {
        /// <summary>
        /// Next links the adapters into a list; Address holds up to 8 bytes, of which AddressLength
        /// are meaningful.
        /// </summary>
        public IntPtr Next;
        public int ComboIndex;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string AdapterName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 132)] public string Description;
        public uint AddressLength;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)] public byte[] Address;
        public int Index, Type, DhcpEnabled;
        public IntPtr CurrentIpAddress;
        public IPAddrString IpAddressList, GatewayList, DhcpServer;
        public int HaveWins;
        public IPAddrString PrimaryWinsServer, SecondaryWinsServer;
        public int LeaseObtained, LeaseExpires;
    }
}
