/*
 * Cursor over a raw DNS message: it holds the byte array and a current index, and each Next method
 * reads a big-endian value and advances the index. ResourceRecord and SRVRecord pull fields from
 * one shared Pointer in message order, so reading a record moves the caller past it. NextString
 * follows compression pointers through a copy, which leaves this cursor just after the two pointer
 * bytes.
 */
namespace Prirador.SharePoint.AlertSendJob.Net.Dns
{
    using System;

    /// <summary>
    /// Reads a sequence of bytes from a DNS message with support for compression
    /// and byte order conversion.
    /// </summary>
    internal class Pointer
    {
        
        private byte[] base_Renamed;
        private int    index;

        public Pointer(byte[] @base, int index)
        {
            this.base_Renamed = @base;
            this.index = index;
        }
        public int Index
        {
            set
            {
                this.index = value;
            }
            
            get
            {
                return this.index;
            }
            
        }
        public Pointer Copy()
        {
            return new Pointer(this.base_Renamed, this.index);
        }

        /// <summary>
        /// Sets the index to an absolute position, not one relative to the current index;
        /// NextString relies on this to jump to a compression offset.
        /// </summary>
        public void Skip(int offset)
        {
            this.index = offset;
        }

        public static Pointer operator +(Pointer pointer, int offset)
        {
            return new Pointer(pointer.base_Renamed, pointer.index + offset);
        }
        
        public byte Current()
        {
            return this.base_Renamed[this.index];
        }

        public byte NextByte()
        {
            return this.base_Renamed[this.index++];
        }
        
        public short NextShort()
        {
            // C# evaluates operands left to right, so the first byte becomes the high half: bytes
            // 0x01 0x02 give 258.
            return (short)((this.NextByte() << 8) | this.NextByte());
        }
        
        public int NextInt()
        {
            // Each half is cast to ushort so that a negative short is not sign-extended over the
            // upper bits; bytes 00 00 0E 10 give 3600.
            return ((ushort) this.NextShort() << 16) | (ushort) this.NextShort();
        }
        
        public char NextChar()
        {
            return (char) this.NextByte();
        }
        
        public string NextString()
        {
            char currentChar = 'c';
            int count        = 0;
            int start        = this.index;

            System.Text.StringBuilder buffer = new System.Text.StringBuilder();
            
            while ((currentChar = (char) (count = this.NextByte())) != 0)
            {
                // *************************************************************
                // First check for pointers which have bits 11 set not in c.
                // If this is the case goto the offset for the rest of the name.
                // See RFC 1035 for details regarding label pointers.
                // *************************************************************
                
                if ((count & ((1 << 7) | (1 << 6))) == ((1 << 7) | (1 << 6)))
                {


                    Pointer tracker = this.Copy();
                    // The low six bits of the length byte and the following byte form a 14-bit
                    // offset: 0xC0 0x0C gives 12.
                    int offset = (count & ~((1 << 7) | (1 << 6))) << 8 | this.NextByte();
                    // Requiring the target to lie before the point where this name began makes
                    // every jump go strictly backwards, so a chain of pointers cannot loop
                    // forever.
                    if (offset >= start)
                    {
                        throw new FormatException("DNS name compression pointer must refer to an earlier position.");
                    }
                    tracker.Skip(offset);
                    
                    buffer.Append(tracker.NextString());




                    // A pointer always ends a name, so the result is returned at once without
                    // reading a terminating zero.
                    return buffer.ToString();
                }
                
                while (count-- > 0)
                {
                    buffer.Append(this.NextChar());
                }
                
                // Peeks at the next length byte, so a dot is added only when another label or a
                // pointer follows: 03 'w' 'w' 'w' 00 gives "www" with no trailing dot.
                if (this.Current() != 0)
                {
                    buffer.Append('.');
                }
            }
            return buffer.ToString();
        }
    }
}
