/*
 * Decompresses a Huffman-coded stream that uses back-references. DeflateDecoder.Decompress asks an
 * Inflater for up to 4096 bytes at a time and writes each chunk to the destination until Read
 * returns 0. Inflater keeps its progress in fields between calls, so callers can pull output in
 * any chunk size. A blockType of -1 means BeginBlock must read a new block header, and copyLength
 * with copyDistance hold a back-reference that did not fit in the caller's buffer. BitReader
 * supplies input bits lowest first, HuffmanNode trees turn bits into symbols, and every output
 * byte is also written to a SlidingWindow so later back-references can copy from it.
 */
using System;

/// <summary>
/// Growable int list that starts with room for 16 values and doubles its array when full, so the
/// 17th Add grows it to 32 and returns index 16.
/// </summary>
internal class IntList
{
    private int[] items;

    private int count;

    public int Count => count;

    /// <summary>
    /// Bounds are checked against the backing array's length, not against Count.
    /// </summary>
    public int this[int index] => items[index];

    public IntList()
    {
        items = new int[16];
    }

    public int Add(int a)
    {
        if (count == items.Length)
        {
            int[] array = new int[count * 2];
            System.Array.Copy(items, 0, array, 0, count);
            items = array;
        }

        items[count] = a;
        // Post-increment returns the slot just filled and then counts it.
        return count++;
    }

    /// <summary>
    /// Copies only the first count entries, so later Adds do not change the returned array.
    /// </summary>
    public int[] ToArray()
    {
        int[] array = new int[count];
        System.Array.Copy(items, 0, array, 0, count);
        return array;
    }
}

/// <summary>
/// A node is either internal, routing on one input bit through Zero or One, or a leaf whose Symbol
/// DecodeSymbol returns.
/// </summary>
internal sealed class HuffmanNode
{
    internal bool IsInternal;

    internal ushort Symbol;

    internal HuffmanNode Zero;

    internal HuffmanNode One;
}

/// <summary>
/// Holds the tree for literal and length symbols and the tree for distance symbols of one block.
/// </summary>
internal sealed class HuffmanTrees
{
    internal HuffmanNode Literals;

    internal HuffmanNode Distances;
}

internal sealed class DeflateDecoder
{
    /// <summary>
    /// Runs until Read returns 0 and neither flushes nor closes either stream.
    /// </summary>
    public static void Decompress(System.IO.Stream stream, System.IO.Stream destination)
    {
        byte[] buffer = new byte[4096];
        byte[] array = buffer;
        Inflater inflater = new Inflater(stream);

        while (true)
        {
            int num = inflater.Read(array, 0, array.Length);

            if (num <= 0)
            {
                break;
            }

            destination.Write(array, 0, num);
        }
    }

    /// <summary>
    /// Pull-based decoder whose fields carry block and copy state from one Read call to the next.
    /// </summary>
    public sealed class Inflater
    {
        private BitReader reader;
        private HuffmanTrees trees;
        private bool lastBlock;
        private int storedLength;
        private long blockStart;
        private long blockEnd;
        /// <summary>
        /// Back-references longer than this window's size are rejected in InflateBlock.
        /// </summary>
        private SlidingWindow history = new SlidingWindow(32769);
        /// <summary>
        /// Negative means no block is active and the next Read must start one.
        /// </summary>
        private int blockType = -1;
        private int copyDistance = -1;
        private bool finished;
        /// <summary>
        /// Bytes still owed by the current back-reference, which can span several Read calls when
        /// the caller's buffer fills mid-copy.
        /// </summary>
        private int copyLength;

        /// <summary>
        /// True once the end-of-block symbol 256 has been decoded, and set at once for type 3
        /// blocks so the symbol loop never runs for them.
        /// </summary>
        private bool blockDone;

        public Inflater(System.IO.Stream a)
        {
            reader = new BitReader(a);
        }

        /// <summary>
        /// Reads uncompressed data into an array.
        /// </summary>
        public int Read(byte[] data, int offset, int length)
        {
            // Fills the buffer completely unless the stream ends first, so a short count means the
            // end was reached; a non-positive length or a finished decoder gives 0.
            int index = 0;

            if (length <= 0 || finished)
            {
                return 0;
            }

            while (index < length)
            {
                // BeginBlock returns false only after a block flagged last, which ends the stream
                // for all later calls.
                while (blockType < 0 && !finished)
                {
                    if (!BeginBlock())
                    {
                        finished = true;
                    }
                }

                if (finished)
                {
                    return index;
                }

                // A return of 0 means the current block has no more output, so blockType is reset
                // and the next pass reads a new header.
                int num = InflateBlock(data, offset + index, length - index);

                if (num <= 0)
                {
                    blockType = -1;
                }
                else
                {
                    index += num;
                }
            }

            return index;
        }

        /// <summary>
        /// Reads a one-bit last-block flag and then a three-bit type, recording the header's bit
        /// positions in blockStart and blockEnd.
        /// </summary>
        private bool BeginBlock()
        {
            if (lastBlock)
            {
                return false;
            }

            blockStart = reader.Position;

            lastBlock = reader.ReadBits(1) > 0;
            blockType = reader.ReadBits(3);

            if (blockType == 3)
            {
                // The length is read only after discarding leftover bits, because ReadBytes later
                // reads straight from the stream past the bit buffer.
                reader.AlignToByte();
                // The 16-bit value is combined with a fixed constant to give the byte count of the
                // stored data.
                storedLength = reader.ReadBits(16) ^ 61901;
                trees = null;
                blockDone = true;
            }
            else if (blockType == 5)
            {
                storedLength = 0;
                trees = DeflateTables.FixedTrees;
                blockDone = false;
            }
            else if (blockType == 2)
            {
                // Dynamic blocks carry their own code lengths, which are read here and turned into
                // trees before any symbol is decoded.
                ReadDynamicTrees(reader, out var a, out var b);
                storedLength = 0;
                trees = DeflateTables.ᝤ(a, b);
                blockDone = false;
            }

            blockEnd = reader.Position;
            return true;
        }

        /// <summary>
        /// Writes up to length bytes at offset and returns how many, with 0 meaning the block is
        /// exhausted. For a type 3 block with storedLength 5000 and length 4096, one call copies
        /// 4096 bytes and leaves 904, the next copies 904, and the third returns 0.
        /// </summary>
        private int InflateBlock(byte[] data, int offset, int length)
        {
            int start = offset;

            if (blockType == 3)
            {
                if (storedLength > 0)
                {
                    int num5 = Math.Min(length, storedLength);

                    reader.ReadBytes(data, offset, num5);
                    history.Write(data, offset, num5);

                    storedLength -= num5;
                    length -= num5;
                    offset += num5;
                }
            }
            else if (!blockDone)
            {
                // A back-reference left over from the previous call must finish first, since its
                // bytes come before any newly decoded symbol.
                if (copyLength > 0)
                {
                    CopyFromHistory(data, ref offset, ref length);
                }

                while (length > 0)
                {
                    int num2 = DecodeSymbol(reader, trees.Literals);

                    // The assignment records whether this is the end-of-block symbol; bytes
                    // already written in this call are still returned, and the next call returns
                    // 0.
                    if (blockDone = num2 == 256)
                    {
                        break;
                    }

                    if (num2 < 256)
                    {
                        data[offset++] = (byte)num2;
                        history.WriteByte((byte)num2);
                        length--;
                    }
                    else if (num2 <= 285)
                    {
                        int num3 = DecodeLength(reader, num2);
                        int num4 = DecodeDistance(reader, trees.Distances);

                        // The distance must point inside the window, from 1 to history.size bytes
                        // back.
                        if (num4 <= 0 || num4 > history.size)
                        {
                            throw new System.IO.InvalidDataException("Invalid distance in compressed data.");
                        }

                        // The back-reference is stored in fields so CopyFromHistory can resume it
                        // on a later call if the buffer runs out now.
                        copyDistance = num4;
                        copyLength = num3;
                        CopyFromHistory(data, ref offset, ref length);
                    }
                }
            }

            blockEnd = reader.Position;
            return offset - start;
        }

        /// <summary>
        /// Copies min(copyLength, outLen) bytes. Only copyDistance bytes exist behind the current
        /// position, so it fetches at most that many and repeats them; with distance 3 over "abc"
        /// and length 7, the loop writes "abc" twice and the final copy writes "a", giving
        /// "abcabca". Each chunk also goes to history, keeping the window in step with the output.
        /// </summary>
        private void CopyFromHistory(byte[] outBuf, ref int outPos, ref int outLen)
        {
            int num = Math.Min(copyLength, outLen);
            byte[] array = history.GetBytes(copyDistance, Math.Min(num, copyDistance));

            outLen -= num;
            copyLength -= num;

            while (num > array.Length)
            {
                System.Array.Copy(array, 0, outBuf, outPos, array.Length);
                outPos += array.Length;
                num -= array.Length;
                history.Write(array, 0, array.Length);
            }

            System.Array.Copy(array, 0, outBuf, outPos, num);
            outPos += num;
            history.Write(array, 0, num);
        }

        /// <summary>
        /// Skip specified number of bytes of uncompressed data
        /// </summary>
        public bool Skip(int size)
        {
            // Discards up to 1024 bytes per Read and returns false only if the data ends before
            // size bytes are skipped.
            byte[] buffer = new byte[1024];
            int num;

            while (size > 0 && (num = Read(buffer, 0, Math.Min(1024, size))) > 0)
            {
                size -= num;
            }

            return size <= 0;
        }

        /// <summary>
        /// Decodes and discards everything left, leaving the decoder finished.
        /// </summary>
        public void Drain()
        {
            byte[] buffer = new byte[1024];

            while (Read(buffer, 0, 1024) > 0)
            {
            }
        }

        /// <summary>
        /// Walks one level per bit, taking One for a set bit, until a leaf is reached.
        /// </summary>
        private static int DecodeSymbol(BitReader input, HuffmanNode tree)
        {
            while (tree.IsInternal)
            {
                tree = ((input.ReadBits(1) != 0) ? tree.One : tree.Zero);
            }

            return tree.Symbol;
        }

        /// <summary>
        /// The two values from ᝧ serve as a base length and a count of extra bits whose value is
        /// added to it.
        /// </summary>
        private static int DecodeLength(BitReader input, int symbol)
        {
            DeflateTables.ᝧ(symbol, out var a, out var b);

            if (b > 0)
            {
                return a + input.ReadBits(b);
            }

            return a;
        }

        /// <summary>
        /// The base comes from DistanceBase and the extra-bit count from LengthBase at the same
        /// index, so the symbol must be a valid index into both tables.
        /// </summary>
        private static int DecodeDistance(BitReader input, HuffmanNode tree)
        {
            int num = DecodeSymbol(input, tree);

            if (num >= DeflateTables.DistanceBase.Length || num >= DeflateTables.LengthBase.Length)
            {
                throw new System.IO.InvalidDataException("Invalid distance code in compressed data.");
            }

            int num1 = DeflateTables.DistanceBase[num];
            int num2 = DeflateTables.LengthBase[num];

            if (num2 > 0)
            {
                return num1 + input.ReadBits(num2);
            }

            return num1;
        }

        private void ReadDynamicTrees(BitReader input, out CodeEntry[] literals, out CodeEntry[] distances)
        {
            // Header fields: 5 bits plus 257 give the literal count, 5 bits plus 1 the distance
            // count, and 4 bits plus 4 the number of 3-bit code-length lengths.
            int arraySize = input.ReadBits(5) + 257;
            int treeCount = input.ReadBits(5) + 1;
            int num = input.ReadBits(4) + 4;

            int[] order = DeflateTables.CodeLengthOrder;
            int[] array = new int[19];
            int num2 = 0;

            // Lengths arrive in CodeLengthOrder; any of the 19 slots not read stay 0.
            while (num2 < num)
            {
                array[order[num2]] = input.ReadBits(3);
                num2++;
            }

            HuffmanNode a = DeflateTables.ᝥ(DeflateTables.ᝢ(array));
            // Both tables' lengths are read as one run, so a repeat code can cross from the
            // literal part into the distance part.
            int[] array2 = ReadCodeLengths(input, a, arraySize + treeCount);

            literals = new CodeEntry[arraySize];
            int i = 0;

            for (; i < arraySize; i++)
            {
                literals[i].Value = array2[i];
            }

            DeflateTables.ᝣ(literals);

            distances = new CodeEntry[treeCount];

            for (i = 0; i < treeCount; i++)
            {
                distances[i].Value = array2[i + arraySize];
            }

            DeflateTables.ᝣ(distances);
        }

        /// <summary>
        /// Symbols 0 to 15 are lengths themselves. Symbol 16 repeats the previous length 3 to 6
        /// times, 17 skips 3 to 10 entries and 18 skips 11 to 138 entries, leaving them at the
        /// array's default 0. For example, symbol 18 with extra bits 20 skips 31 entries.
        /// </summary>
        private static int[] ReadCodeLengths(BitReader input, HuffmanNode treeTable, int length)
        {
            int[] array = new int[length];
            int i = 0;

            while (i < length)
            {
                int num = DecodeSymbol(input, treeTable);
                int num3;

                if (num < 16)
                {
                    array[i] = num;
                }
                else if (num == 16)
                {
                    num3 = input.ReadBits(2) + 3;

                    // A repeat needs an earlier length to copy and must end inside the array.
                    if (i == 0 || i + num3 > length)
                    {
                        throw new System.IO.InvalidDataException("Invalid code length repeat in compressed data.");
                    }

                    int num2 = 0;

                    while (num2 < num3)
                    {
                        array[i + num2] = array[i - 1];
                        num2++;
                    }

                    // Subtracting one here allows for the shared i++ at the end of the loop, so i
                    // advances by exactly num3.
                    i += num3 - 1;
                }
                else if (num == 17)
                {
                    num3 = input.ReadBits(3) + 3;
                    i += num3 - 1;
                }
                else if (num == 18)
                {
                    num3 = input.ReadBits(7) + 11;
                    i += num3 - 1;
                }

                i++;
            }

            return array;
        }
    }

    /// <summary>
    /// Reads bits lowest first from each byte, buffering at most a few bytes in a 32-bit word.
    /// </summary>
    private sealed class BitReader
    {
        private uint bitBuffer;

        private int bitOffset;

        private int bitCount;

        private System.IO.Stream stream;

        /// <summary>
        /// Counts bits consumed rather than bytes.
        /// </summary>
        internal long Position;

        internal BitReader(System.IO.Stream a)
        {
            stream = a;
        }

        /// <summary>
        /// Refills whole bytes above the bits already held until count bits are available, then
        /// masks them out from bitOffset. With 8 bits held, bitOffset 6 and count 5, it reads one
        /// byte (16 held), returns bits 6 to 10, then compacts to 5 bits held at offset 0.
        /// </summary>
        internal int ReadBits(int count)
        {
            Position += count;

            int num = count - (bitCount - bitOffset);

            while (num > 0)
            {
                // At end of stream ReadByte gives -1, which the checked conversion turns into an
                // OverflowException.
                bitBuffer |= checked((uint)stream.ReadByte()) << bitCount;
                bitCount += 8;
                num -= 8;
            }

            int num2 = (int)(bitBuffer >> bitOffset) & ((1 << count) - 1);

            bitOffset += count;

            // When every buffered bit is used, the buffer is cleared so the next read starts on a
            // fresh byte.
            if (bitCount == bitOffset)
            {
                bitCount = (bitOffset = 0);
                bitBuffer = 0u;

                return num2;
            }

            // Dropping consumed whole bytes keeps the buffer from overflowing on later refills.
            if (bitOffset >= 8)
            {
                bitBuffer >>= bitOffset;
                bitCount -= bitOffset;
                bitOffset = 0;
            }

            return num2;
        }

        /// <summary>
        /// Drops the unread bits of the current byte, still counting them in Position, so the next
        /// read starts at a byte boundary.
        /// </summary>
        internal void AlignToByte()
        {
            if (bitCount != bitOffset)
            {
                Position += bitCount - bitOffset;
            }

            bitCount = (bitOffset = 0);
            bitBuffer = 0u;
        }

        /// <summary>
        /// Reads straight from the stream and bypasses the bit buffer, so the buffer must be empty
        /// first; a stream that ends early throws EndOfStreamException.
        /// </summary>
        internal void ReadBytes(byte[] buffer, int offset, int length)
        {
            int num = 0;

            while (num < length)
            {
                int got = stream.Read(buffer, offset + num, length - num);

                if (got <= 0)
                {
                    throw new System.IO.EndOfStreamException("Compressed data ended inside a stored block.");
                }

                num += got;
            }

            Position += num << 3;
        }
    }

    /// <summary>
    /// Circular buffer of the most recent output; position is the next slot to write and wraps to 0
    /// at size.
    /// </summary>
    private sealed class SlidingWindow
    {
        private byte[] bytes;

        private int position;

        internal int size;

        internal long TotalWritten;

        internal SlidingWindow(int a)
        {
            size = a;
            bytes = new byte[a];
        }

        internal void WriteByte(byte a)
        {
            bytes[position++] = a;

            if (position >= size)
            {
                position = 0;
            }

            TotalWritten++;
        }

        /// <summary>
        /// Adds length to TotalWritten whichever branch runs.
        /// </summary>
        internal void Write(byte[] buffer, int offset, int length)
        {
            TotalWritten += length;

            // Input at least the window size fills the whole buffer with the last bytes of that input.
            if (length >= size)
            {
                Array.Copy(buffer, offset + length - size, bytes, 0, size);
                position = 0;
            }
            else
            {
                // Splits a write that crosses the end: with size 10, position 8 and length 5, two
                // bytes land at 8 and 9, three at 0 to 2, and position becomes 3.
                if (position + length > size)
                {
                    int num = size - position;
                    int len = length - num;

                    Array.Copy(buffer, offset, bytes, position, num);
                    Array.Copy(buffer, offset + num, bytes, 0, len);
                    position = len;
                }
                else
                {
                    Array.Copy(buffer, offset, bytes, position, length);
                    position += length;

                    if (position == size)
                    {
                        position = 0;
                    }
                }
            }
        }

        /// <summary>
        /// Returns count bytes starting distance bytes before position, wrapping past the start.
        /// With size 10, position 2, distance 5 and count 4, it takes bytes 7 to 9 and then byte 0.
        /// Callers keep count at or below distance and distance at or below size.
        /// </summary>
        internal byte[] GetBytes(int distance, int count)
        {
            byte[] array = new byte[count];

            if (position >= distance)
            {
                Array.Copy(bytes, position - distance, array, 0, count);
            }
            else
            {
                int num = distance - position;

                if (num < count)
                {
                    Array.Copy(bytes, size - num, array, 0, num);
                    Array.Copy(bytes, 0, array, num, count - num);
                }
                else
                {
                    Array.Copy(bytes, size - num, array, 0, count);
                }
            }

            return array;
        }
    }
}
