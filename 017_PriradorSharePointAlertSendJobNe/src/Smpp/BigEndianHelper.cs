/*
 * Converts between integers and their big-endian byte form; PduItem uses it for every multi-byte
 * header and parameter value it writes or parses.
 */
using System;

namespace Prirador.SharePoint.AlertSendJob.Net.Smpp
{
    /// <summary>
    /// Reads and writes values in big endian (network) byte order,
    /// as used by the protocol on sockets.
    /// </summary>
    public class BigEndianHelper
    {
        /// <summary>
        /// Private, so the class is only used through its static methods.
        /// </summary>
        BigEndianHelper() { }

        /// <summary>
        /// Reads a UInt16 value stored in big endian byte order
        /// at the given position of the buffer.
        /// </summary>
        public static UInt16 ByteToUInt16(byte[] Buffer, int Pos)
        {
            // Example: bytes 01 02 at Pos give 0x0102, which is 258. There is no bounds check, so
            // fewer than two bytes from Pos throws IndexOutOfRangeException.
            return (ushort)((Buffer[Pos + 0] << 8) | Buffer[Pos + 1]);
        }

        /// <summary>
        /// Reads a UInt32 value stored in big endian byte order
        /// at the given position of the buffer.
        /// </summary>
        public static uint ByteToUInt32(byte[] Buffer, int Pos)
        {
            // Shifting the first byte by 24 can set the sign bit of the int expression. The final
            // cast to uint keeps the same bits, so a leading 0xFF still gives at least 0xFF000000.
            return (uint)(
                (Buffer[Pos + 0] << 24) | 
                (Buffer[Pos + 1] << 16) | 
                (Buffer[Pos + 2] << 8) | 
                Buffer[Pos + 3]);
        }

        /// <summary>
        /// Returns the bytes of a UInt16 value in big endian byte order.
        /// </summary>
        public static byte[] UInt16ToByte(UInt16 Value)
        {
            byte[] buffer = new byte[2];

            buffer[0] = (byte)((Value & 0xFF00) >> 8);
            buffer[1] = (byte)(Value & 0x00FF);

            return buffer;
        }

        /// <summary>
        /// Returns the bytes of a UInt32 value in big endian byte order.
        /// </summary>
        public static byte[] UInt32ToByte(UInt32 Value)
        {
            byte[] buffer = new byte[4];

            // Example: 0x0A0B0C0D yields 0A 0B 0C 0D, with the most significant byte first.
            buffer[0] = (byte)((Value & 0xFF000000) >> 24);
            buffer[1] = (byte)((Value & 0x00FF0000) >> 16);
            buffer[2] = (byte)((Value & 0x0000FF00) >> 8);
            buffer[3] = (byte)(Value & 0x000000FF);

            return buffer;
        }

    }
}
