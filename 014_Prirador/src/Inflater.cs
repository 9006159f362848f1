/*
 * Decompresses a bit stream laid out like DEFLATE (end symbol 256, length symbols up to 285,
 * repeat codes 16 to 18) but with its own block type numbers. Inflate pulls 4096-byte chunks from
 * an InflaterStream and writes each one out. InflaterStream reads a block header, then serves that
 * block's bytes: type 5 copies raw bytes, type 6 uses the trees in fs.bdx, and type 3 builds trees
 * from code lengths sent in the stream. BitReader hands out bits least significant first and
 * counts consumed bits in Position. OutputWindow keeps recent output so back-references can copy
 * from it.
 */
using System;
using System.IO;
internal sealed class Inflater
{
    /// <summary>
    /// Loops until Read returns 0; with a non-empty buffer that happens only after the last block
    /// is used up.
    /// </summary>
    public static void Inflate(Stream input, Stream output)
    {
        byte[] buffer = new byte[4096];
        Inflater.InflaterStream stream = new Inflater.InflaterStream(input);
        while (true)
        {
            int read = stream.Read(buffer, 0, buffer.Length);
            if (read <= 0)
            {
                break;
            }
            output.Write(buffer, 0, read);
        }
    }
    /// <summary>
    /// Holds decoding state across Read calls, so a block, or a back-reference, can be split over
    /// any number of calls.
    /// </summary>
    public sealed class InflaterStream
    {
        private Inflater.BitReader reader;
        private HuffmanTrees trees;
        /// <summary>
        /// Taken from the first header bit; once set, the next header request reports that no data
        /// is left.
        /// </summary>
        private bool lastBlock;
        /// <summary>
        /// Raw bytes still to copy from the current type 5 block.
        /// </summary>
        private int remaining;
        private long blockStart;
        private long blockEnd;
        private bool finished;
        /// <summary>
        /// Bytes of the current back-reference not yet copied because the caller's buffer filled;
        /// the next ReadBlockData call finishes them first.
        /// </summary>
        private int matchLength;
        /// <summary>
        /// True once the end symbol 256 is decoded, and set at once for type 5 blocks so the
        /// tree-decoding branch is skipped for them.
        /// </summary>
        private bool blockEnded;
        /// <summary>
        /// Back-references look up earlier output here, so it must see every byte produced,
        /// including raw block bytes.
        /// </summary>
        private Inflater.OutputWindow window = new Inflater.OutputWindow(32769);
        /// <summary>
        /// -1 means no block is open, and Read then reads a header before any data.
        /// </summary>
        private int blockType = -1;
        private int matchDistance = -1;
        public InflaterStream(Stream input)
        {
            this.reader = new Inflater.BitReader(input);
        }
        /// <summary>
        /// Fills up to count bytes, crossing block boundaries as needed, and returns fewer only
        /// when the data has ended. Example: count 10 with 4 bytes left in the block gives 4, the
        /// next call returns 0, blockType resets, a header is read, and 6 bytes come from the new
        /// block.
        /// </summary>
        public int Read(byte[] buffer, int offset, int count)
        {
            if (count == 0)
            {
                return 0;
            }
            if (this.finished)
            {
                return 0;
            }
            int total = 0;
            while (total < count)
            {
                while (this.blockType < 0 && !this.finished)
                {
                    // ReadBlockHeader returns false only after the block flagged last has been
                    // finished.
                    this.finished = !this.ReadBlockHeader();
                }
                if (this.finished)
                {
                    break;
                }
                int read = this.ReadBlockData(buffer, offset + total, count - total);
                if (read > 0)
                {
                    total += read;
                }
                else
                {
                    // A zero result means the open block is used up; resetting blockType makes the
                    // next pass read a new header.
                    this.blockType = -1;
                }
            }
            return total;
        }
        /// <summary>
        /// Reads one header bit for the last-block flag and three bits for the type, then sets up
        /// that type's state; returns false without reading anything once the last block is done.
        /// </summary>
        private bool ReadBlockHeader()
        {
            if (this.lastBlock)
            {
                return false;
            }
            this.blockStart = this.reader.Position;
            this.lastBlock = this.reader.ReadBits(1) > 0;
            this.blockType = this.reader.ReadBits(3);
            if (this.blockType == 5)
            {
                // Raw bytes start on a byte boundary, so the rest of the current byte is dropped
                // first.
                this.reader.AlignToByte();
                // The 16-bit count is stored XORed with a fixed constant; the result is the number
                // of raw bytes that follow.
                this.remaining = this.reader.ReadBits(16) ^ 28608;
                this.trees = null;
                // Marking the block ended stops ReadBlockData from decoding symbols in a raw
                // block.
                this.blockEnded = true;
            }
            else if (this.blockType == 6)
            {
                this.remaining = 0;
                this.trees = fs.bdx;
                this.blockEnded = false;
            }
            else if (this.blockType == 3)
            {
                CodeEntry[] literalCodes;
                CodeEntry[] distanceCodes;
                // Code lengths come from the stream, and fs.ഄ turns the two length arrays into the
                // tree pair used for this block.
                this.ReadDynamicTables(this.reader, out literalCodes, out distanceCodes);
                this.remaining = 0;
                this.trees = fs.ഄ(literalCodes, distanceCodes);
                this.blockEnded = false;
            }
            this.blockEnd = this.reader.Position;
            return true;
        }
        /// <summary>
        /// Writes up to count bytes of the open block at offset and returns how many; 0 means the
        /// block has nothing more to give.
        /// </summary>
        private int ReadBlockData(byte[] buffer, int offset, int count)
        {
            int start = offset;
            if (this.blockType == 5)
            {
                if (this.remaining > 0)
                {
                    // Never copies past the caller's space or the block's stated size; the rest
                    // waits for later calls.
                    int chunk = Math.Min(count, this.remaining);
                    this.reader.ReadRaw(buffer, offset, chunk);
                    // Raw bytes also go into the window so later blocks can refer back into them.
                    this.window.Write(buffer, offset, chunk);
                    this.remaining -= chunk;
                    count -= chunk;
                    offset += chunk;
                }
            }
            else if (!this.blockEnded)
            {
                if (this.matchLength > 0)
                {
                    // Finishes a back-reference left over from the previous call before decoding
                    // new symbols.
                    this.CopyMatch(buffer, ref offset, ref count);
                }
                while (count > 0)
                {
                    int symbol = InflaterStream.ReadSymbol(this.reader, this.trees.Literal);
                    // The end symbol leaves blockEnded true, so later calls for this block return
                    // 0 and Read moves on.
                    this.blockEnded = symbol == 256;
                    if (this.blockEnded)
                    {
                        break;
                    }
                    if (symbol < 256)
                    {
                        buffer[offset++] = (byte)symbol;
                        this.window.WriteByte((byte)symbol);
                        count--;
                    }
                    else if (symbol <= 285)
                    {
                        // The length's extra bits come before the distance code in the stream, so
                        // this order of reads is required.
                        int length = InflaterStream.ReadLength(this.reader, symbol);
                        this.matchDistance = InflaterStream.ReadDistance(this.reader, this.trees.Distance);
                        this.matchLength = length;
                        this.CopyMatch(buffer, ref offset, ref count);
                    }
                }
            }
            this.blockEnd = this.reader.Position;
            return offset - start;
        }
        /// <summary>
        /// Copies min(matchLength, count) bytes from matchDistance back and appends them to the
        /// window. When the length exceeds the distance, the source overlaps the bytes being
        /// produced, so a chunk of distance bytes is repeated. Example: window ending in AB,
        /// distance 2, length 5 gives chunk AB written twice, then A, for ABABA.
        /// </summary>
        private void CopyMatch(byte[] buffer, ref int offset, ref int count)
        {
            int length = Math.Min(this.matchLength, count);
            // Limiting the chunk to the distance keeps it inside bytes already in the window.
            byte[] chunk = this.window.CopyFromHistory(this.matchDistance, Math.Min(length, this.matchDistance));
            count -= length;
            // Whatever is left stays in matchLength with the same distance, and resuming works
            // because the copied bytes were already appended to the window.
            this.matchLength -= length;
            while (length > chunk.Length)
            {
                Array.Copy(chunk, 0, buffer, offset, chunk.Length);
                offset += chunk.Length;
                length -= chunk.Length;
                this.window.Write(chunk, 0, chunk.Length);
            }
            Array.Copy(chunk, 0, buffer, offset, length);
            offset += length;
            this.window.Write(chunk, 0, length);
        }
        /// <summary>
        /// Decodes and throws away up to count bytes in 1024-byte pieces; returns true if all were
        /// skipped, false if the data ended first.
        /// </summary>
        public bool Skip(int count)
        {
            byte[] buffer = new byte[1024];
            while (count > 0)
            {
                int read;
                if ((read = this.Read(buffer, 0, Math.Min(1024, count))) <= 0)
                {
                    break;
                }
                count -= read;
            }
            return count <= 0;
        }
        /// <summary>
        /// Decodes and discards everything up to the end of the data.
        /// </summary>
        public void Drain()
        {
            byte[] buffer = new byte[1024];
            while (this.Read(buffer, 0, 1024) > 0)
            {
            }
        }
        /// <summary>
        /// Walks down from the root one bit per level until a leaf, then returns its symbol.
        /// </summary>
        private static int ReadSymbol(Inflater.BitReader bits, HuffmanNode node)
        {
            while (node != null && !node.IsLeaf)
            {
                int bit = bits.ReadBits(1);
                node = (bit > 0) ? node.Right : node.Left;
            }
            return node.Symbol;
        }
        /// <summary>
        /// fs.ഇ gives the base length and extra-bit count for the symbol; the extra bits are added
        /// to the base, so base 11 with one extra bit read as 1 gives 12.
        /// </summary>
        private static int ReadLength(Inflater.BitReader bits, int symbol)
        {
            int baseLength;
            int extraBits;
            fs.ഇ(symbol, out baseLength, out extraBits);
            return (extraBits > 0) ? baseLength + bits.ReadBits(extraBits) : baseLength;
        }
        /// <summary>
        /// The distance symbol indexes fs.beb for the base and fs.bec for the number of extra bits
        /// added to it.
        /// </summary>
        private static int ReadDistance(Inflater.BitReader bits, HuffmanNode tree)
        {
            int symbol = InflaterStream.ReadSymbol(bits, tree);
            int baseDistance = fs.beb[symbol];
            int extraBits = fs.bec[symbol];
            if (extraBits > 0)
            {
                return baseDistance + bits.ReadBits(extraBits);
            }
            return baseDistance;
        }
        /// <summary>
        /// Reads counts of 257 to 288 literal lengths, 1 to 32 distance lengths and 4 to 19
        /// code-length lengths, each stored minus its minimum. The code-length lengths, 3 bits
        /// each, are placed in the order given by fs.bdy, and entries not sent stay 0. Both tables'
        /// lengths are read as one run, so a repeat code can span the split, then divided and
        /// passed to fs.beg.
        /// </summary>
        private void ReadDynamicTables(Inflater.BitReader bits, out CodeEntry[] literalCodes, out CodeEntry[] distanceCodes)
        {
            int literalCount = bits.ReadBits(5) + 257;
            int distanceCount = bits.ReadBits(5) + 1;
            int codeLengthCount = bits.ReadBits(4) + 4;
            int[] order = fs.bdy;
            int[] codeLengths = new int[19];
            for (int i = 0; i < codeLengthCount; i++)
            {
                codeLengths[order[i]] = bits.ReadBits(3);
            }
            HuffmanNode codeTree = fs.അ(fs.bef(codeLengths));
            int[] lengths = InflaterStream.ReadCodeLengths(bits, codeTree, literalCount + distanceCount);
            literalCodes = new CodeEntry[literalCount];
            for (int j = 0; j < literalCount; j++)
            {
                literalCodes[j].Length = lengths[j];
            }
            fs.beg(literalCodes);
            distanceCodes = new CodeEntry[distanceCount];
            for (int k = 0; k < distanceCount; k++)
            {
                distanceCodes[k].Length = lengths[k + literalCount];
            }
            fs.beg(distanceCodes);
        }
        /// <summary>
        /// Symbols 0 to 15 are lengths; 16 repeats the previous length 3 to 6 times, 17 gives 3 to
        /// 10 zeros, 18 gives 11 to 138 zeros. Zeros need no writes because the array starts
        /// zeroed.
        /// </summary>
        private static int[] ReadCodeLengths(Inflater.BitReader bits, HuffmanNode tree, int count)
        {
            int[] lengths = new int[count];
            int index = 0;
            while (index < count)
            {
                int symbol = InflaterStream.ReadSymbol(bits, tree);
                if (symbol < 16)
                {
                    lengths[index] = symbol;
                }
                else if (symbol == 16)
                {
                    int repeat = bits.ReadBits(2) + 3;
                    for (int i = 0; i < repeat; i++)
                    {
                        lengths[index + i] = lengths[index - 1];
                    }
                    // Adding repeat - 1 here plus the index++ below moves past all repeated
                    // entries: previous length 8 with bits 2 gives five 8s and an advance of 5.
                    index += repeat - 1;
                }
                else if (symbol == 17)
                {
                    int zeros = bits.ReadBits(3) + 3;
                    index += zeros - 1;
                }
                else if (symbol == 18)
                {
                    int zeros = bits.ReadBits(7) + 11;
                    index += zeros - 1;
                }
                index++;
            }
            return lengths;
        }
    }
    /// <summary>
    /// Unread bits sit in bitBuffer between bitOffset and bitCount, least significant first;
    /// Position counts every bit consumed or skipped.
    /// </summary>
    private sealed class BitReader
    {
        private uint bitBuffer;
        private int bitOffset;
        private int bitCount;
        private Stream stream;
        internal long Position;
        internal BitReader(Stream input)
        {
            this.stream = input;
        }
        /// <summary>
        /// Loads whole bytes above the buffered bits until enough are held, then masks out count
        /// bits.
        /// </summary>
        internal int ReadBits(int count)
        {
            this.Position += count;
            int needed = count - (this.bitCount - this.bitOffset);
            while (needed > 0)
            {
                // At end of input ReadByte returns -1, and the checked cast then throws
                // OverflowException.
                this.bitBuffer |= checked((uint)this.stream.ReadByte()) << this.bitCount;
                this.bitCount += 8;
                needed -= 8;
            }
            // Example: buffer 10110110, offset 1, count 3 gives 1011011 masked with 111, which is
            // 3.
            int value = (int)(this.bitBuffer >> this.bitOffset) & ((1 << count) - 1);
            this.bitOffset += count;
            if (this.bitCount == this.bitOffset)
            {
                this.bitCount = (this.bitOffset = 0);
                this.bitBuffer = 0u;
                return value;
            }
            // Shifting out consumed whole bytes keeps room in the 32-bit buffer for the bytes
            // loaded next.
            if (this.bitOffset >= 8)
            {
                this.bitBuffer >>= this.bitOffset;
                this.bitCount -= this.bitOffset;
                this.bitOffset = 0;
            }
            return value;
        }
        /// <summary>
        /// After any ReadBits fewer than 8 bits stay buffered, so this drops only the rest of the
        /// current byte, counting them in Position.
        /// </summary>
        internal void AlignToByte()
        {
            if (this.bitCount == this.bitOffset)
            {
                this.bitCount = (this.bitOffset = 0);
                this.bitBuffer = 0u;
                return;
            }
            this.Position += (long)(this.bitCount - this.bitOffset);
            this.bitCount = (this.bitOffset = 0);
            this.bitBuffer = 0u;
        }
        /// <summary>
        /// Reads straight from the stream, bypassing the bit buffer, so it must follow AlignToByte;
        /// throws EndOfStreamException if the stream ends before count bytes.
        /// </summary>
        internal void ReadRaw(byte[] buffer, int offset, int count)
        {
            int read = 0;
            while (read < count)
            {
                int n = this.stream.Read(buffer, offset + read, count - read);
                if (n <= 0)
                {
                    throw new EndOfStreamException("Compressed data ended inside a stored block.");
                }
                read += n;
            }
            this.Position += (long)(read << 3);
        }
    }
    /// <summary>
    /// Circular buffer of the most recent size bytes; position is the next slot to write, which
    /// also makes it the spot just after the newest byte.
    /// </summary>
    private sealed class OutputWindow
    {
        private byte[] buffer;
        private int position;
        internal int size;
        internal long totalWritten;
        internal OutputWindow(int capacity)
        {
            this.size = capacity;
            this.buffer = new byte[capacity];
        }
        internal void WriteByte(byte value)
        {
            this.buffer[this.position++] = value;
            if (this.position >= this.size)
            {
                this.position = 0;
            }
            this.totalWritten += 1L;
        }
        internal void Write(byte[] data, int offset, int count)
        {
            this.totalWritten += count;
            // Only the last size bytes can be referenced, so they are copied from the start with
            // position reset to 0.
            if (count >= this.size)
            {
                Array.Copy(data, offset + count - this.size, this.buffer, 0, this.size);
                this.position = 0;
                return;
            }
            // A write crossing the end is split: size 10, position 8, count 5 puts 2 bytes in
            // slots 8 and 9, 3 in slots 0 to 2, and leaves position 3.
            if (this.position + count > this.size)
            {
                int head = this.size - this.position;
                int tail = this.position + count - this.size;
                Array.Copy(data, offset, this.buffer, this.position, head);
                Array.Copy(data, offset + head, this.buffer, 0, tail);
                this.position = tail;
                return;
            }
            Array.Copy(data, offset, this.buffer, this.position, count);
            this.position += count;
            if (this.position == this.size)
            {
                this.position = 0;
            }
        }
        /// <summary>
        /// Returns length bytes starting distance back from position. Callers keep length at most
        /// distance, so the copy ends at or before the newest byte. Example: size 10, position 2,
        /// distance 5, length 4 gives wrap 3, so slots 7 to 9 are copied and then slot 0.
        /// </summary>
        internal byte[] CopyFromHistory(int distance, int length)
        {
            byte[] result = new byte[length];
            if (this.position >= distance)
            {
                Array.Copy(this.buffer, this.position - distance, result, 0, length);
                return result;
            }
            int wrap = distance - this.position;
            if (wrap < length)
            {
                Array.Copy(this.buffer, this.size - wrap, result, 0, wrap);
                Array.Copy(this.buffer, 0, result, wrap, length - wrap);
                return result;
            }
            Array.Copy(this.buffer, this.size - wrap, result, 0, length);
            return result;
        }
    }
}
