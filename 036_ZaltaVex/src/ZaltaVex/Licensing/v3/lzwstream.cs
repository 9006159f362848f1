/*
 * Decompresses a bit-packed stream of blocks into bytes, using a layout close to DEFLATE but with
 * its own header fields. Inflater.Decompress repeatedly calls BlockInflater.Read, which parses
 * each block header through BitReader and then either copies stored bytes straight from the input
 * or decodes Huffman symbols into literals and back-references. Every byte produced is also
 * written into OutputWindow, a ring buffer that back-references read from, so the window must stay
 * in step with the output. Read may stop partway through a block and resume on the next call,
 * keeping the pending copy and block state in fields.
 */
using System;
using System.IO;

/// <summary>
/// Growable int list that starts with 16 slots and doubles when full. For example, the 17th Add
/// copies the 16 values into a 32-slot array and returns index 16.
/// </summary>
internal class IntList {
    private int[] items;
    private int count;

    public int Count {
        get {
            return count;
        }
    }

    public int this[int index] {
        get {
            return items[index];
        }
    }

    public IntList() {
        items = new int[16];
    }

    public int Add(int value) {
        if (count == items.Length) {
            int[] grown = new int[count * 2];
            Array.Copy(items, 0, grown, 0, count);
            items = grown;
        }
        items[count] = value;
        return count++;
    }

    public int[] ToArray() {
        int[] result = new int[count];
        Array.Copy(items, 0, result, 0, count);
        return result;
    }
}

/// <summary>
/// Node of a binary decoding tree. DecodeSymbol follows Zero or One for each bit until it reaches
/// IsLeaf. A null child means the bits read form no valid code.
/// </summary>
internal sealed class HuffmanNode {
    internal bool IsLeaf;
    internal ushort Symbol;
    internal HuffmanNode Zero;
    internal HuffmanNode One;
}

internal sealed class HuffmanTrees {
    internal HuffmanNode LiteralTree;
    internal HuffmanNode DistanceTree;
}

internal sealed class Inflater {
    /// <summary>
    /// Reads decompressed data in 4096-byte chunks until Read returns 0, and writes each chunk to
    /// To. Neither stream is closed here.
    /// </summary>
    public static void Decompress(Stream From, Stream To) {
        byte[] BUFFER = new byte[4096];
        int Read;
        BlockInflater inflater = new BlockInflater(From);
        while ((Read = inflater.Read(BUFFER, 0, BUFFER.Length)) > 0)
            To.Write(BUFFER, 0, Read);
    }

    public sealed class BlockInflater {
        BitReader state;
        HuffmanTrees trees;
        bool isFinalBlock;
        /// <summary>
        /// Bytes of the current stored block not yet copied to the caller.
        /// </summary>
        int storedRemaining;
        long blockStart;
        long position;
        bool eof;
        /// <summary>
        /// Bytes of a back-reference still to emit when the caller's buffer filled up mid-copy. The
        /// next ReadBlock finishes them using the same copyDistance.
        /// </summary>
        int copyRemaining;
        bool blockDone;
        /// <summary>
        /// History ring buffer. ReadBlock rejects any distance larger than Size.
        /// </summary>
        OutputWindow window = new OutputWindow(32769);
        /// <summary>
        /// -1 means no block is active, so Read parses the next header before decoding.
        /// </summary>
        int blockType = -1;
        int copyDistance = -1;

        public BlockInflater(Stream From) {
            state = new BitReader(From);
        }

        /// <summary>
        /// Fills up to Count bytes, crossing block boundaries as needed. ReadBlock returns 0 when
        /// the current block is exhausted, which clears blockType so the next header is read. eof
        /// is set once ReadHeader refuses to continue after the final block.
        /// </summary>
        public int Read(byte[] In, int Offset, int Count) {
            if (Count == 0 || eof)
                return 0;
            int total = 0;
            while (total < Count) {
                while (blockType < 0 && !eof)
                    eof = !ReadHeader();
                if (eof)
                    break;
                int read = ReadBlock(In, Offset + total, Count - total);
                if (read > 0)
                    total += read;
                else
                    blockType = -1;
            }
            return total;
        }

        /// <summary>
        /// The header is a 1-bit final flag followed by a 3-bit type. Type 4 is stored data: the
        /// reader aligns to a byte, then reads a 16-bit length that is XORed with a constant. Type
        /// 3 uses the fixed trees and type 1 reads its trees from the stream. Any other type is
        /// treated as an empty block that produces no output. Setting blockDone for stored and
        /// empty blocks keeps ReadBlock out of the Huffman branch.
        /// </summary>
        private bool ReadHeader() {
            if (isFinalBlock)
                return false;
            blockStart = state.Position;
            isFinalBlock = state.ReadBits(1) > 0;
            blockType = state.ReadBits(3);
            if (blockType == 4) {
                state.AlignToByte();
                storedRemaining = state.ReadBits(16) ^ 0x6876;
                trees = null;
                blockDone = true;
            } else if (blockType == 3) {
                storedRemaining = 0;
                trees = DeflateTables.FixedTrees;
                blockDone = false;
            } else if (blockType == 1) {
                HuffmanCode[] literalCodes;
                HuffmanCode[] distanceCodes;
                ReadDynamicHeader(state, out literalCodes, out distanceCodes);
                storedRemaining = 0;
                trees = DeflateTables.BuildTrees(literalCodes, distanceCodes);
                blockDone = false;
            } else {
                storedRemaining = 0;
                trees = null;
                blockDone = true;
            }
            position = state.Position;
            return true;
        }

        /// <summary>
        /// Returns the number of bytes written at Offset. Stored blocks copy at most min(Count,
        /// storedRemaining) bytes. Huffman blocks first finish any pending copy, then decode
        /// symbols until the buffer is full or symbol 256 ends the block. Symbols 257–285 are
        /// lengths, each followed by a distance.
        /// </summary>
        private int ReadBlock(byte[] In, int Offset, int Count) {
            int start = Offset;
            if (blockType == 4) {
                if (storedRemaining > 0) {
                    int length = Math.Min(Count, storedRemaining);
                    state.ReadInput(In, Offset, length);
                    window.Write(In, Offset, length);
                    storedRemaining -= length;
                    Count -= length;
                    Offset += length;
                }
            } else if (!blockDone) {
                if (copyRemaining > 0)
                    CopyMatch(In, ref Offset, ref Count);
                while (Count > 0) {
                    int symbol = DecodeSymbol(state, trees.LiteralTree);
                    blockDone = symbol == 256;
                    if (blockDone)
                        break;
                    if (symbol < 256) {
                        In[Offset++] = (byte)symbol;
                        window.WriteByte((byte)symbol);
                        Count -= 1;
                    } else if (symbol <= 285) {
                        int length = ReadLength(state, symbol);
                        copyDistance = ReadDistance(state, trees.DistanceTree);
                        // The distance must be at least 1, must fit within the window, and must
                        // not reach back before the first byte ever written. For example, distance
                        // 5 after only 3 output bytes is rejected.
                        if (copyDistance <= 0 || copyDistance > window.Size || copyDistance > window.TotalWritten)
                            throw new InvalidDataException("Invalid back-reference distance in compressed data.");
                        copyRemaining = length;
                        CopyMatch(In, ref Offset, ref Count);
                    } else {
                        throw new InvalidDataException("Invalid literal/length symbol in compressed data.");
                    }
                }
            }
            position = state.Position;
            return Offset - start;
        }

        /// <summary>
        /// When the distance is shorter than the length, the copied bytes overlap the output they
        /// produce. In that case history holds only the last distance bytes, and that pattern is
        /// repeated. Example: distance 1, length 5, last byte 'a' gives history ['a'], which the
        /// loop writes four times before the final copy, producing "aaaaa". Each chunk is also
        /// pushed into the window, so a copy interrupted by a full buffer resumes correctly from
        /// the advanced window.
        /// </summary>
        private void CopyMatch(byte[] In, ref int Offset, ref int Count) {
            int length = Math.Min(copyRemaining, Count);
            byte[] history = window.ReadHistory(copyDistance, Math.Min(length, copyDistance));
            Count -= length;
            copyRemaining -= length;
            while (length > history.Length) {
                Array.Copy(history, 0, In, Offset, history.Length);
                Offset += history.Length;
                length -= history.Length;
                window.Write(history, 0, history.Length);
            }
            Array.Copy(history, 0, In, Offset, length);
            Offset += length;
            window.Write(history, 0, length);
        }

        /// <summary>
        /// Returns true only if all requested bytes were produced. It returns false if the data
        /// ended first.
        /// </summary>
        public bool SkipBytes(int length) {
            byte[] data = new byte[1024];
            int Read;
            while (length > 0 && (Read = this.Read(data, 0, System.Math.Min(1024, length))) > 0)
                length -= Read;
            return length <= 0;
        }

        public void DiscardRemaining() {
            byte[] data = new byte[1024];
            while (this.Read(data, 0, 1024) > 0)
                ;
        }

        /// <summary>
        /// Reads one bit per tree level, so a code's bit length equals its depth in the tree.
        /// </summary>
        static int DecodeSymbol(BitReader lz, HuffmanNode Node) {
            while (Node != null && !Node.IsLeaf) {
                if (lz.ReadBits(1) > 0)
                    Node = Node.One;
                else
                    Node = Node.Zero;
            }
            if (Node == null)
                throw new InvalidDataException("Invalid Huffman code in compressed data.");
            return Node.Symbol;
        }

        /// <summary>
        /// Extra bits are added to the base as an unsigned value, read least significant bit first.
        /// </summary>
        static int ReadLength(BitReader lz, int symbol) {
            int lengthBase;
            int extraBits;
            DeflateTables.GetLengthCode(symbol, out lengthBase, out extraBits);
            if (extraBits > 0)
                return lengthBase + lz.ReadBits(extraBits);
            return lengthBase;
        }

        static int ReadDistance(BitReader lz, HuffmanNode Node) {
            int symbol = DecodeSymbol(lz, Node);
            // The symbol is checked against both tables because each is indexed separately.
            if (symbol >= DeflateTables.DistanceBase.Length || symbol >= DeflateTables.DistanceExtraBits.Length)
                throw new InvalidDataException("Invalid distance symbol in compressed data.");
            int distanceBase = DeflateTables.DistanceBase[symbol];
            int extraBits = DeflateTables.DistanceExtraBits[symbol];
            if (extraBits > 0)
                return distanceBase + lz.ReadBits(extraBits);
            return distanceBase;
        }

        /// <summary>
        /// Header counts: 5 bits plus 257 literal/length codes, 5 bits plus 1 distance code, and 4
        /// bits plus 4 code-length codes of 3 bits each. These are stored in the permuted
        /// CodeLengthOrder, and unlisted entries stay 0. For example, a literal field of 29 gives
        /// 286 literal codes. A single run of lengths covers both alphabets and is split at
        /// literalCount.
        /// </summary>
        void ReadDynamicHeader(BitReader lz, out HuffmanCode[] literalCodes, out HuffmanCode[] distanceCodes) {
            int literalCount = lz.ReadBits(5) + 257;
            int distanceCount = lz.ReadBits(5) + 1;
            int codeLengthCount = lz.ReadBits(4) + 4;
            int[] order = DeflateTables.CodeLengthOrder;
            int[] codeLengths = new int[19];
            for (int i = 0; i < codeLengthCount; i++)
                codeLengths[order[i]] = lz.ReadBits(3);
            HuffmanNode tree = DeflateTables.BuildTree(DeflateTables.CreateCodes(codeLengths));
            int[] lengths = ReadCodeLengths(lz, tree, literalCount + distanceCount);
            literalCodes = new HuffmanCode[literalCount];
            for (int i = 0; i < literalCount; i++)
                literalCodes[i].Length = lengths[i];
            DeflateTables.AssignCodes(literalCodes);
            distanceCodes = new HuffmanCode[distanceCount];
            for (int i = 0; i < distanceCount; i++)
                distanceCodes[i].Length = lengths[i + literalCount];
            DeflateTables.AssignCodes(distanceCodes);
        }

        /// <summary>
        /// Symbols 0–15 are direct lengths. 16 repeats the previous length 3–6 times, 17 skips 3–10
        /// zeros, and 18 skips 11–138 zeros. Zero runs need no writes because a new array starts
        /// zeroed. Each branch advances by count minus one, because of the shared index++ at the
        /// end.
        /// </summary>
        static int[] ReadCodeLengths(BitReader lz, HuffmanNode tree, int length) {
            int[] lengths = new int[length];
            int index = 0;
            while (index < length) {
                int symbol = DecodeSymbol(lz, tree);
                if (symbol < 16) {
                    lengths[index] = symbol;
                } else if (symbol == 16) {
                    int repeat = lz.ReadBits(2) + 3;
                    if (index == 0 || index + repeat > length)
                        throw new InvalidDataException("Invalid code length repeat in compressed data.");
                    for (int i = 0; i < repeat; i++)
                        lengths[index + i] = lengths[index - 1];
                    index += repeat - 1;
                } else if (symbol == 17) {
                    int zeros = lz.ReadBits(3) + 3;
                    index += zeros - 1;
                } else if (symbol == 18) {
                    int zeros = lz.ReadBits(7) + 11;
                    index += zeros - 1;
                }
                index++;
            }
            return lengths;
        }
    }

    /// <summary>
    /// Bits are consumed least significant first. The accumulator holds bitCount loaded bits, of
    /// which consumedBits have already been used.
    /// </summary>
    private sealed class BitReader {
        private uint accumulator;
        private int consumedBits;
        private int bitCount;
        private Stream stream;
        internal long Position;

        internal BitReader(Stream Stream) {
            stream = Stream;
        }

        /// <summary>
        /// Loads whole bytes until enough unused bits are available, then masks out code_len bits.
        /// Example: 8 loaded and 3 consumed, requesting 7, loads one more byte (bitCount 16) and
        /// returns (acc&gt;&gt;3)&amp;0x7F. consumedBits becomes 10, so the accumulator shifts down
        /// by 10, leaving bitCount 6. At end of input, ReadByte's -1 fails the checked cast with an
        /// OverflowException.
        /// </summary>
        internal int ReadBits(int code_len) {
            // Position counts bits, not bytes.
            Position = Position + code_len;
            int needed = code_len - (bitCount - consumedBits);
            while (needed > 0) {
                accumulator = accumulator | checked((uint)stream.ReadByte()) << bitCount;
                bitCount += 8;
                needed -= 8;
            }
            int retval = (int)(accumulator >> consumedBits) & (1 << code_len) - 1;
            consumedBits += code_len;
            if (bitCount == consumedBits) {
                bitCount = consumedBits = 0;
                accumulator = 0;
                return retval;
            }
            if (consumedBits >= 8) {
                accumulator >>= consumedBits;
                bitCount -= consumedBits;
                consumedBits = 0;
            }
            return retval;
        }

        /// <summary>
        /// At most 7 unused bits remain after any ReadBits, so this drops only the rest of the
        /// current byte. Position still advances past those bits.
        /// </summary>
        internal void AlignToByte() {
            if (bitCount != consumedBits) {
                Position += bitCount - consumedBits;
            }
            bitCount = consumedBits = 0;
            accumulator = 0;
        }

        /// <summary>
        /// Reads raw bytes directly from the stream, skipping the accumulator, so it relies on
        /// AlignToByte having emptied it first. It loops because Stream.Read may return fewer bytes
        /// than requested. Position is advanced in bits, hence the shift by 3.
        /// </summary>
        internal void ReadInput(byte[] output, int index, int length) {
            int read = 0;
            while (read < length) {
                int n = stream.Read(output, index + read, length - read);
                if (n <= 0)
                    throw new InvalidDataException("Unexpected end of stored block data.");
                read += n;
            }
            Position += read << 3;
        }
    }

    /// <summary>
    /// Ring buffer of recent output. front is the next slot to write, and TotalWritten counts every
    /// byte ever written, including ones since overwritten.
    /// </summary>
    private sealed class OutputWindow {
        private byte[] data;
        private int front;
        internal int Size;
        internal long TotalWritten;

        internal OutputWindow(int size) {
            Size = size;
            data = new byte[size];
        }

        internal void WriteByte(byte value) {
            data[front++] = value;
            if (front >= Size)
                front = 0;
            TotalWritten++;
        }

        /// <summary>
        /// Writes of Size bytes or more keep only the last Size bytes. A write that crosses the end
        /// splits in two. Example: Size 10, front 8, length 5 puts 2 bytes in slots 8–9 and 3 in
        /// slots 0–2, leaving front at 3.
        /// </summary>
        internal void Write(byte[] input, int index, int length) {
            TotalWritten = TotalWritten + length;
            if (length >= Size) {
                Array.Copy(input, index + length - Size, data, 0, Size);
                front = 0;
                return;
            }
            if (front + length > Size) {
                int first = Size - front;
                int rest = front + length - Size;
                Array.Copy(input, index, data, front, first);
                Array.Copy(input, index + first, data, 0, rest);
                front = rest;
                return;
            }
            Array.Copy(input, index, data, front, length);
            front += length;
            if (front == Size)
                front = 0;
        }

        /// <summary>
        /// The byte distance back from front is at front-distance, or wraps to
        /// Size-(distance-front). Example: Size 10, front 3, distance 5, count 4 gives wrapped 2,
        /// so it copies data[8..9] and then data[0..1].
        /// </summary>
        internal byte[] ReadHistory(int distance, int count) {
            byte[] result = new byte[count];
            if (front < distance) {
                int wrapped = distance - front;
                if (wrapped < count) {
                    Array.Copy(data, Size - wrapped, result, 0, wrapped);
                    Array.Copy(data, 0, result, wrapped, count - wrapped);
                } else {
                    Array.Copy(data, Size - wrapped, result, 0, count);
                }
            } else {
                Array.Copy(data, front - distance, result, 0, count);
            }
            return result;
        }
    }
}
enum Phase {
    Start = 1,
    Running = 2
}
/// <summary>
/// Mask covers the low three bits, which hold one value from 0–7. Header, Footer, Padding and
/// Reserved are separate single bits above that field.
/// </summary>
[System.Flags()]
enum TokenFlags : int {
    Mask = 7,
    None = 0,
    Literal = 1,
    Distance = 2,
    LengthPrefix = 3,
    Stored = 4,
    Fixed = 5,
    Dynamic = 6,
    Header = 16,
    Footer = 32,
    Padding = 64,
    Reserved = 128
}
/// <summary>
/// Values 0–15 and 16 match the code-length symbols ReadCodeLengths treats as direct lengths and as
/// a repeat of the previous length.
/// </summary>
enum CodeLengthSymbol : byte {
    Length0 = 0,
    Length1 = 1,
    Length2 = 2,
    Length3 = 3,
    Length4 = 4,
    Length5 = 5,
    Length6 = 6,
    Length7 = 7,
    Length8 = 8,
    Length9 = 9,
    Length10 = 10,
    Length11 = 11,
    Length12 = 12,
    Length13 = 13,
    Length14 = 14,
    Length15 = 15,
    Repeat = 16
}
enum ScanOptions : int {
    None = 0,
    Shallow = 1,
    Deep = 2,
    Full = 4
}
enum Level : int {
    Zero = 0,
    One = 1,
    Two = 2,
    Three = 3,
    Four = 4
}
enum EntryKind : int {
    Stored = 0,
    Fixed = 1,
    Dynamic = 2,
    Data = 3
}
struct Entry {
    public EntryKind Kind;
    public object Value;
}
/// <summary>
/// ReadDynamicHeader fills only Length before passing the arrays to AssignCodes.
/// </summary>
struct HuffmanCode {
    public int Code;
    public int Length;
}
namespace ZaltaVex.Licensing.v3 {
    enum AdminRunRequirement : int {
        No = 0,
        ApplicationsAndServices = 1,
        All = 2
    }
    enum CodeAlgorithm : int {
        NotSet = 0,
        Custom1 = 1,
        Custom2 = 2,
        Custom3 = 3,
        Custom4 = 4,
        SerialNumber = 5,
        ActivationCode = 6,
        Simple = 7,
        Basic = 8,
        Advanced = 9
    }
    enum CustomFieldType : int {
        Text = 0,
        MultiLine = 1,
        Checkbox = 2,
        Header = 4,
        Password = 5,
        Custom = 16
    }
    public enum DeactivationPhase : int {
        CheckPermission = 0,
        Commit = 1
    }
    enum EdgeScaling : int {
        Stretch = 0,
        Tile = 1
    }
    /// <summary>
    /// Derived is -1, outside the ascending 0–3 range used by the other values.
    /// </summary>
    [System.Serializable()]
    enum ErrorSeverity : int {
        NotSet = 0,
        Low = 1,
        Normal = 2,
        High = 3,
        Derived = -1
    }
    interface IChange {
        void Apply();
    }
}
