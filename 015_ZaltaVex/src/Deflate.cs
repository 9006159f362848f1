/*
 * Decodes a bit-packed, Huffman-coded stream block by block, writing each decoded byte to the
 * caller's buffer and to a circular history window that back-references copy from. Decompress
 * pumps an InflateStream in 4096-byte chunks. InflateStream.Read alternates between reading a
 * block header and decoding that block's body until the block flagged as last is finished.
 * BitReader serves bits least-significant first and keeps a running bit count, while stored blocks
 * bypass it with raw byte reads after byte alignment. A back-reference that does not fit in the
 * caller's buffer is held in copyLength and copyDistance and resumed on the next Read.
 */
using System;
using System.IO;

internal sealed class Deflate
{
    /// <summary>
    /// Loops until Read returns 0, which with a non-zero count happens only after the last block is
    /// fully decoded.
    /// </summary>
    public static void Decompress(Stream input, Stream output)
    {
        byte[] buffer = new byte[4096];
        InflateStream inflater = new InflateStream(input);
        while (true)
        {
            int read = inflater.Read(buffer, 0, buffer.Length);
            if (read <= 0)
            {
                return;
            }
            output.Write(buffer, 0, read);
        }
    }

    public sealed class InflateStream
    {
        private BitReader reader;

        private HuffmanTrees trees;

        /// <summary>
        /// Set from the first header bit; once true, the next header request ends the stream
        /// instead of reading more bits.
        /// </summary>
        private bool lastBlock;

        /// <summary>
        /// Bytes left in the current type-2 block; ReadBlock counts it down and returns 0 once it
        /// reaches zero.
        /// </summary>
        private int storedRemaining;

        private long blockStart;

        private long blockEnd;

        private bool endOfStream;

        /// <summary>
        /// Together with copyDistance, this holds a back-reference still owed when the caller's
        /// buffer filled; CopyPending finishes it first on the next call.
        /// </summary>
        private int copyLength;

        /// <summary>
        /// Set when symbol 256 ends a Huffman-coded block; stored blocks set it too, so the Huffman
        /// branch never runs for them.
        /// </summary>
        private bool blockDone;

        /// <summary>
        /// Keeps recent output so back-references can reach bytes returned by earlier Read calls.
        /// </summary>
        private SlidingWindow window = new SlidingWindow(32769);

        /// <summary>
        /// -1 means no block is active and a header must be read before any decoding.
        /// </summary>
        private int blockType = -1;

        private int copyDistance = -1;

        public InflateStream(Stream input)
        {
            reader = new BitReader(input);
        }

        /// <summary>
        /// A ReadBlock result of 0 means the current block has nothing left, so blockType is reset
        /// and the next pass reads a new header; fewer than count bytes come back only when the
        /// stream has ended.
        /// </summary>
        public int Read(byte[] buffer, int offset, int count)
        {
            if (count == 0 || endOfStream)
            {
                return 0;
            }
            int total = 0;
            while (total < count)
            {
                while (blockType < 0 && !endOfStream)
                {
                    // ReadBlockHeader fails only after the last block, and endOfStream then stays
                    // set, so later calls return 0 at once.
                    endOfStream = !ReadBlockHeader();
                }
                if (endOfStream)
                {
                    break;
                }
                int read = ReadBlock(buffer, offset + total, count - total);
                if (read > 0)
                {
                    total += read;
                }
                else
                {
                    blockType = -1;
                }
            }
            return total;
        }

        private bool ReadBlockHeader()
        {
            if (lastBlock)
            {
                return false;
            }
            blockStart = reader.BitPosition;
            lastBlock = reader.ReadBits(1) > 0;
            blockType = reader.ReadBits(3);
            if (blockType == 2)
            {
                // Stored data starts on a byte boundary, so the partial byte left after the header
                // bits is dropped.
                reader.AlignToByte();
                // The 16-bit field is XORed with a fixed constant to give the block's byte count.
                storedRemaining = reader.ReadBits(16) ^ 0xE77F;
                trees = null;
                blockDone = true;
            }
            else if (blockType == 4)
            {
                trees = InflateTables.bmy;
                blockDone = false;
            }
            else if (blockType == 1)
            {
                HuffmanCode[] literalCodes;
                HuffmanCode[] distanceCodes;
                ReadDynamicCodes(reader, out literalCodes, out distanceCodes);
                // Builds this block's trees from the code lengths just read from the header.
                trees = InflateTables.bni(literalCodes, distanceCodes);
                blockDone = false;
            }
            blockEnd = reader.BitPosition;
            return true;
        }

        private int ReadBlock(byte[] buffer, int offset, int count)
        {
            int start = offset;
            if (blockType == 2)
            {
                if (storedRemaining > 0)
                {
                    int length = Math.Min(count, storedRemaining);
                    reader.ReadRawBytes(buffer, offset, length);
                    window.Write(buffer, offset, length);
                    storedRemaining -= length;
                    count -= length;
                    offset += length;
                }
            }
            else if (!blockDone)
            {
                if (copyLength > 0)
                {
                    CopyPending(buffer, ref offset, ref count);
                }
                while (count > 0)
                {
                    // One Huffman-coded symbol is decoded per iteration until the block ends or
                    // the caller's buffer is full.
                    int symbol = ReadSymbol(reader, trees.boa);
                    // blockDone stays set, so the next call returns 0 and Read moves on to the
                    // next header.
                    blockDone = symbol == 256;
                    if (blockDone)
                    {
                        break;
                    }
                    if (symbol < 256)
                    {
                        buffer[offset++] = (byte)symbol;
                        window.WriteByte((byte)symbol);
                        count--;
                    }
                    else if (symbol <= 285)
                    {
                        // Symbols above 256 start a back-reference: a length from the symbol plus
                        // extra bits, then a distance decoded with the bob tree.
                        int length = ReadLength(reader, symbol);
                        int distance = ReadDistance(reader, trees.bob);
                        copyDistance = distance;
                        copyLength = length;
                        // The copy may stop early when count runs out; the rest remains in
                        // copyLength.
                        CopyPending(buffer, ref offset, ref count);
                    }
                }
            }
            blockEnd = reader.BitPosition;
            return offset - start;
        }

        /// <summary>
        /// Example: copyLength 10, copyDistance 3, count 100 gives a 3-byte history written as
        /// 3+3+3+1 bytes. With count 4, only 4 bytes are written and 6 stay pending, and the next
        /// call rereads history from a window that already holds those 4 bytes.
        /// </summary>
        private void CopyPending(byte[] buffer, ref int offset, ref int count)
        {
            int length = Math.Min(copyLength, count);
            byte[] history = window.ReadHistory(copyDistance, Math.Min(length, copyDistance));
            count -= length;
            copyLength -= length;
            // Repeating the distance-long history reproduces copies whose length exceeds their
            // distance.
            while (length > history.Length)
            {
                Array.Copy(history, 0, buffer, offset, history.Length);
                offset += history.Length;
                length -= history.Length;
                window.Write(history, 0, history.Length);
            }
            Array.Copy(history, 0, buffer, offset, length);
            offset += length;
            window.Write(history, 0, length);
        }

        /// <summary>
        /// Returns true if count bytes were decoded and discarded, or false if the stream ended
        /// first.
        /// </summary>
        public bool Skip(int count)
        {
            byte[] buffer = new byte[1024];
            int read;
            while (count > 0 && (read = Read(buffer, 0, Math.Min(1024, count))) > 0)
            {
                count -= read;
            }
            return count <= 0;
        }

        /// <summary>
        /// Decodes and discards everything left in the stream.
        /// </summary>
        public void Drain()
        {
            byte[] buffer = new byte[1024];
            while (Read(buffer, 0, 1024) > 0)
            {
            }
        }

        /// <summary>
        /// Moves from the root one bit at a time, taking bnz on 1 and bny on 0, until it reaches a
        /// node with bnw set, then returns that node's bnx.
        /// </summary>
        private static int ReadSymbol(BitReader reader, HuffmanNode node)
        {
            while (node != null && !node.bnw)
            {
                node = reader.ReadBits(1) > 0 ? node.bnz : node.bny;
            }
            return node.bnx;
        }

        private static int ReadLength(BitReader reader, int symbol)
        {
            int baseLength;
            int extraBits;
            InflateTables.ଇ(symbol, out baseLength, out extraBits);
            if (extraBits > 0)
            {
                return baseLength + reader.ReadBits(extraBits);
            }
            return baseLength;
        }

        private static int ReadDistance(BitReader reader, HuffmanNode node)
        {
            int code = ReadSymbol(reader, node);
            // The distance symbol indexes bnc for a base value and bnd for the number of extra
            // bits added to it.
            int baseDistance = InflateTables.bnc[code];
            int extraBits = InflateTables.bnd[code];
            if (extraBits <= 0)
            {
                return baseDistance;
            }
            return baseDistance + reader.ReadBits(extraBits);
        }

        private void ReadDynamicCodes(BitReader reader, out HuffmanCode[] literalCodes, out HuffmanCode[] distanceCodes)
        {
            // The 5-, 5- and 4-bit fields give 257–288 literal lengths, 1–32 distance lengths and
            // 4–19 code-length lengths.
            int literalCount = reader.ReadBits(5) + 257;
            int distanceCount = reader.ReadBits(5) + 1;
            int codeLengthCount = reader.ReadBits(4) + 4;
            int[] order = InflateTables.bmz;
            int[] codeLengthLengths = new int[19];
            for (int i = 0; i < codeLengthCount; i++)
            {
                // Lengths arrive in the order listed in bmz; entries not read stay 0.
                codeLengthLengths[order[i]] = reader.ReadBits(3);
            }
            HuffmanCode[] codeLengthCodes = InflateTables.bng(codeLengthLengths);
            HuffmanNode codeLengthTree = InflateTables.ଅ(codeLengthCodes);
            // One run of lengths covers both alphabets and is then split at literalCount, so a
            // repeat code can cross from literal lengths into distance lengths.
            int[] lengths = ReadCodeLengths(reader, codeLengthTree, literalCount + distanceCount);
            literalCodes = new HuffmanCode[literalCount];
            for (int i = 0; i < literalCount; i++)
            {
                literalCodes[i].bnv = lengths[i];
            }
            InflateTables.bnh(literalCodes);
            distanceCodes = new HuffmanCode[distanceCount];
            for (int i = 0; i < distanceCount; i++)
            {
                distanceCodes[i].bnv = lengths[i + literalCount];
            }
            InflateTables.bnh(distanceCodes);
        }

        /// <summary>
        /// Symbols below 16 are lengths themselves. Symbol 16 repeats the previous length 3–6
        /// times, and symbols 17 and 18 skip 3–10 or 11–138 entries. For example, 16 followed by
        /// the bits 2 writes 5 copies.
        /// </summary>
        private static int[] ReadCodeLengths(BitReader reader, HuffmanNode tree, int count)
        {
            int[] lengths = new int[count];
            int index = 0;
            while (index < count)
            {
                int symbol = ReadSymbol(reader, tree);
                if (symbol < 16)
                {
                    lengths[index] = symbol;
                }
                else if (symbol == 16)
                {
                    int repeat = reader.ReadBits(2) + 3;
                    for (int i = 0; i < repeat; i++)
                    {
                        lengths[index + i] = lengths[index - 1];
                    }
                    index += repeat - 1;
                }
                else if (symbol == 17)
                {
                    int zeros = reader.ReadBits(3) + 3;
                    // Skipped entries keep the array's default 0, so only the index moves; the -1
                    // offsets the index++ below.
                    index += zeros - 1;
                }
                else if (symbol == 18)
                {
                    int zeros = reader.ReadBits(7) + 11;
                    index += zeros - 1;
                }
                index++;
            }
            return lengths;
        }
    }

    /// <summary>
    /// Reads little-endian bit fields from the stream, pulling bytes only as needed.
    /// </summary>
    private sealed class BitReader
    {
        private uint bitBuffer;

        private int bitOffset;

        private int bitCount;

        private Stream stream;

        internal long BitPosition;

        internal BitReader(Stream input)
        {
            stream = input;
        }

        internal int ReadBits(int count)
        {
            BitPosition += count;
            // missing is the number of requested bits not yet buffered; each pass appends one byte
            // above the bits already held.
            int missing = count - (bitCount - bitOffset);
            while (missing > 0)
            {
                // At end of input ReadByte returns -1, and the checked conversion to uint throws
                // OverflowException.
                bitBuffer |= checked((uint)stream.ReadByte()) << bitCount;
                bitCount += 8;
                missing -= 8;
            }
            // Example: empty buffer, ReadBits(3) loads one byte and returns its low 3 bits;
            // ReadBits(5) then needs no new byte, returns bits 3–7 and resets the buffer.
            int value = (int)(bitBuffer >> bitOffset) & ((1 << count) - 1);
            bitOffset += count;
            if (bitCount == bitOffset)
            {
                bitOffset = bitCount = 0;
                bitBuffer = 0u;
            }
            else if (bitOffset >= 8)
            {
                // Dropping consumed whole bytes keeps bitOffset below 8, so the 32-bit buffer has
                // room for the next bytes.
                bitBuffer >>= bitOffset;
                bitCount -= bitOffset;
                bitOffset = 0;
            }
            return value;
        }

        /// <summary>
        /// ReadBits loads only the bytes it needs, so fewer than 8 unread bits are ever buffered;
        /// dropping them lines ReadRawBytes up with the next unread byte of the stream.
        /// </summary>
        internal void AlignToByte()
        {
            if (bitCount != bitOffset)
            {
                BitPosition += bitCount - bitOffset;
            }
            bitCount = bitOffset = 0;
            bitBuffer = 0u;
        }

        internal void ReadRawBytes(byte[] buffer, int offset, int count)
        {
            int read = 0;
            while (read < count)
            {
                // Stream.Read may return fewer bytes than asked, so it loops until the full count
                // arrives or input ends.
                int n = stream.Read(buffer, offset + read, count - read);
                if (n <= 0)
                {
                    throw new EndOfStreamException("Compressed data ended inside a stored block.");
                }
                read += n;
            }
            BitPosition += (long)read << 3;
        }
    }

    /// <summary>
    /// Circular buffer of the most recent windowSize output bytes; position is the next write slot.
    /// </summary>
    private sealed class SlidingWindow
    {
        private byte[] buffer;

        private int position;

        internal int windowSize;

        internal long totalWritten;

        internal SlidingWindow(int size)
        {
            windowSize = size;
            buffer = new byte[size];
        }

        internal void WriteByte(byte value)
        {
            buffer[position++] = value;
            if (position >= windowSize)
            {
                position = 0;
            }
            totalWritten++;
        }

        /// <summary>
        /// Example: windowSize 10, position 8, count 5 copies 2 bytes to the end and 3 to the
        /// start, leaving position 3. A count of at least windowSize keeps only the last windowSize
        /// bytes.
        /// </summary>
        internal void Write(byte[] data, int offset, int count)
        {
            totalWritten += count;
            if (count >= windowSize)
            {
                Array.Copy(data, offset + count - windowSize, buffer, 0, windowSize);
                position = 0;
                return;
            }
            if (position + count > windowSize)
            {
                int head = windowSize - position;
                int tail = position + count - windowSize;
                Array.Copy(data, offset, buffer, position, head);
                Array.Copy(data, offset + head, buffer, 0, tail);
                position = tail;
                return;
            }
            Array.Copy(data, offset, buffer, position, count);
            position += count;
            if (position == windowSize)
            {
                position = 0;
            }
        }

        /// <summary>
        /// Returns count bytes starting distance bytes back. Example: windowSize 10, position 3,
        /// distance 5, count 4 gives wrapped 2, so the result is buffer[8..9] followed by
        /// buffer[0..1].
        /// </summary>
        internal byte[] ReadHistory(int distance, int count)
        {
            byte[] result = new byte[count];
            if (position < distance)
            {
                int wrapped = distance - position;
                if (wrapped < count)
                {
                    Array.Copy(buffer, windowSize - wrapped, result, 0, wrapped);
                    Array.Copy(buffer, 0, result, wrapped, count - wrapped);
                }
                else
                {
                    Array.Copy(buffer, windowSize - wrapped, result, 0, count);
                }
                return result;
            }
            Array.Copy(buffer, position - distance, result, 0, count);
            return result;
        }
    }
}
