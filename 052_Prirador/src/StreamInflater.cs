/*
 * Decodes a DEFLATE-style compressed stream into an output stream, one buffer at a time. Inflater
 * pulls bits through BitReader and parses each block header. It then either copies a stored block
 * verbatim or walks Huffman trees from a CodeTable to produce literals and back-references. Every
 * output byte is also written to OutputWindow, a ring buffer of recent output from which
 * back-references are copied. All decoding state lives in Inflater's fields, so a Read call can
 * stop mid-block or mid-copy and the next call resumes from that point.
 */
using System;
using System.IO;

internal sealed class StreamInflater
{
    /// <summary>
    /// Pumps 4096-byte chunks until Read returns 0, which happens only after the final block is
    /// exhausted; the output stream is neither flushed nor closed here.
    /// </summary>
    public static void Decompress(Stream input, Stream output)
    {
        byte[] buffer = new byte[4096];
        Inflater inflater = new Inflater(input);
        int read;
        while ((read = inflater.Read(buffer, 0, buffer.Length)) > 0)
            output.Write(buffer, 0, read);
    }

    public sealed class Inflater
    {
        private BitReader reader;
        private CodeTable codeTable;
        /// <summary>
        /// Set from the header's first bit; once it is true, the next header request reports the
        /// end of the data.
        /// </summary>
        private bool lastBlock;
        /// <summary>
        /// Bytes still to be copied from the current stored block.
        /// </summary>
        private int storedRemaining;
        private bool finished;
        /// <summary>
        /// Length of a back-reference not yet emitted because the caller's buffer filled up; it is
        /// resumed at the start of the next ReadBlockData call.
        /// </summary>
        private int copyRemaining;
        private bool endOfBlock;
        /// <summary>
        /// Ring holding the most recent 32769 output bytes, from which back-references copy.
        /// </summary>
        private OutputWindow window = new OutputWindow(32769);
        /// <summary>
        /// A value of -1 means no block is active, so the next Read must parse a header.
        /// </summary>
        private int blockType = -1;
        private int copyDistance = -1;

        public Inflater(Stream input)
        {
            reader = new BitReader(input);
        }

        /// <summary>
        /// Loops until count bytes are produced or the data ends, so a short result means the
        /// stream is finished.
        /// </summary>
        public int Read(byte[] buffer, int offset, int count)
        {
            if (count == 0 || finished)
                return 0;

            int read = 0;
            while (read < count)
            {
                // Parses headers until one starts a block; ReadBlockHeader returns false only
                // after the last block has been consumed.
                while (blockType < 0 && !finished)
                    finished = !ReadBlockHeader();

                if (finished)
                    break;

                int blockRead = ReadBlockData(buffer, offset + read, count - read);
                // A block reports 0 bytes only when it is exhausted, which sends the loop back to
                // header parsing.
                if (blockRead > 0)
                    read += blockRead;
                else
                    blockType = -1;
            }
            return read;
        }

        private bool ReadBlockHeader()
        {
            if (lastBlock)
                return false;

            // The header is read as a 1-bit last-block flag followed by a 3-bit type: 1 is a
            // stored block, 6 uses the fixed code table, and 2 carries its own code lengths.
            lastBlock = reader.ReadBits(1) > 0;
            blockType = reader.ReadBits(3);

            if (blockType == 1)
            {
                // Stored data starts on a byte boundary. AlignToByte drops the rest of the current
                // byte, and ReadBits(16) then loads and consumes exactly two whole bytes, leaving
                // the bit buffer empty. The raw ReadBytes calls that follow therefore start at the
                // right place in the stream.
                reader.AlignToByte();
                // The 16-bit length is read low byte first and XORed with a fixed constant to give
                // the byte count.
                storedRemaining = reader.ReadBits(16) ^ 62543;
                codeTable = null;
                endOfBlock = true;
            }
            else if (blockType == 6)
            {
                storedRemaining = 0;
                codeTable = DeflateTables.FixedCodeTable;
                endOfBlock = false;
            }
            else if (blockType == 2)
            {
                Position[] literalCodes;
                Position[] distanceCodes;
                ReadDynamicHeader(reader, out literalCodes, out distanceCodes);
                storedRemaining = 0;
                codeTable = DeflateTables.BuildCodeTable(literalCodes, distanceCodes);
                endOfBlock = false;
            }
            return true;
        }

        /// <summary>
        /// Returns the number of bytes written for the current block; 0 means the block is done.
        /// </summary>
        private int ReadBlockData(byte[] buffer, int offset, int count)
        {
            int start = offset;

            if (blockType == 1)
            {
                if (storedRemaining > 0)
                {
                    // Copies at most what the caller asked for, and the rest stays counted in
                    // storedRemaining for the next call. The bytes also go into the window so
                    // later blocks can refer back to them.
                    int length = Math.Min(count, storedRemaining);
                    reader.ReadBytes(buffer, offset, length);
                    window.Write2(buffer, offset, length);
                    storedRemaining -= length;
                    offset += length;
                }
            }
            else if (!endOfBlock)
            {
                // Finishes a back-reference that a full buffer interrupted before any new symbols
                // are decoded.
                if (copyRemaining > 0)
                    CopyPending(buffer, ref offset, ref count);

                while (count > 0)
                {
                    int symbol = DecodeSymbol(reader, codeTable.Literals);
                    // Symbol 256 ends the block. If bytes were already written, this call returns
                    // them; the following call skips this branch and returns 0.
                    endOfBlock = symbol == 256;
                    if (endOfBlock)
                        break;

                    // Symbols below 256 are literal bytes, written both to the caller's buffer and
                    // to the window.
                    if (symbol < 256)
                    {
                        buffer[offset++] = (byte)symbol;
                        window.WriteByte((byte)symbol);
                        count--;
                    }
                    else if (symbol <= 285)
                    {
                        // Symbols 257 to 285 start a back-reference: a length, then a distance
                        // decoded from the distance tree. CopyPending emits as much as fits and
                        // leaves the rest in copyRemaining.
                        int length = DecodeLength(reader, symbol);
                        copyDistance = DecodeDistance(reader, codeTable.Distances);
                        copyRemaining = length;
                        CopyPending(buffer, ref offset, ref count);
                    }
                }
            }

            return offset - start;
        }

        /// <summary>
        /// Emits up to count bytes of the pending back-reference. When the distance is shorter than
        /// the length, the source overlaps the bytes being produced, so a chunk of distance bytes
        /// is repeated. For example, with the window ending in "ab", distance 2 and length 5, the
        /// chunk "ab" is written twice and then its first byte once, giving "ababa". Each piece is
        /// written back into the window, so a split copy resumes from the correct history.
        /// </summary>
        private void CopyPending(byte[] buffer, ref int offset, ref int count)
        {
            // Reducing count and copyRemaining up front lets a copy cut short by the buffer resume
            // with the remainder on the next call.
            int length = Math.Min(copyRemaining, count);
            byte[] chunk = window.CopyOut(copyDistance, Math.Min(length, copyDistance));
            count -= length;
            copyRemaining -= length;

            while (length > chunk.Length)
            {
                Array.Copy(chunk, 0, buffer, offset, chunk.Length);
                offset += chunk.Length;
                length -= chunk.Length;
                window.Write2(chunk, 0, chunk.Length);
            }

            Array.Copy(chunk, 0, buffer, offset, length);
            offset += length;
            window.Write2(chunk, 0, length);
        }

        /// <summary>
        /// Decodes and discards count bytes. Returns false if the data ended first and true
        /// otherwise, including when count is 0 or less.
        /// </summary>
        public bool SkipBytes(int count)
        {
            byte[] buffer = new byte[1024];
            int read;
            while (count > 0 && (read = Read(buffer, 0, Math.Min(1024, count))) > 0)
                count -= read;
            return count <= 0;
        }

        /// <summary>
        /// Decodes the rest of the stream and discards it, leaving the reader past the final block.
        /// </summary>
        public void Drain()
        {
            byte[] buffer = new byte[1024];
            while (Read(buffer, 0, 1024) > 0)
            {
            }
        }

        /// <summary>
        /// Walks the tree one bit per level, taking Right on 1 and Left on 0, until it reaches a
        /// node with HasValue.
        /// </summary>
        private static int DecodeSymbol(BitReader bitReader, TreeNode node)
        {
            while (node != null && !node.HasValue)
                node = bitReader.ReadBits(1) > 0 ? node.Right : node.Left;
            return node.Value;
        }

        /// <summary>
        /// Adds the extra bits, read as an unsigned number, to the base length; both the base and
        /// the extra-bit count come from DeflateTables.GetLengthInfo.
        /// </summary>
        private static int DecodeLength(BitReader bitReader, int symbol)
        {
            int lengthBase;
            int extraBits;
            DeflateTables.GetLengthInfo(symbol, out lengthBase, out extraBits);
            if (extraBits > 0)
                return lengthBase + bitReader.ReadBits(extraBits);
            return lengthBase;
        }

        /// <summary>
        /// Uses the same scheme for distances: a symbol from the distance tree indexes DistanceBase
        /// and DistanceExtraBits.
        /// </summary>
        private static int DecodeDistance(BitReader bitReader, TreeNode tree)
        {
            int symbol = DecodeSymbol(bitReader, tree);
            int distanceBase = DeflateTables.DistanceBase[symbol];
            int extraBits = DeflateTables.DistanceExtraBits[symbol];
            if (extraBits > 0)
                return distanceBase + bitReader.ReadBits(extraBits);
            return distanceBase;
        }

        /// <summary>
        /// Reads three counts: 5 bits + 257 literal/length codes, 5 bits + 1 distance codes and 4
        /// bits + 4 code-length codes. Next come 3-bit lengths for the code-length alphabet in
        /// CodeLengthOrder sequence; entries that are not sent stay 0. That alphabet's tree decodes
        /// one combined list of lengths, which is then split into the literal and distance arrays.
        /// </summary>
        private void ReadDynamicHeader(BitReader bitReader, out Position[] literalCodes, out Position[] distanceCodes)
        {
            int literalCount = bitReader.ReadBits(5) + 257;
            int distanceCount = bitReader.ReadBits(5) + 1;
            int codeLengthCount = bitReader.ReadBits(4) + 4;
            int[] order = DeflateTables.CodeLengthOrder;
            int[] codeLengths = new int[19];

            for (int i = 0; i < codeLengthCount; i++)
                codeLengths[order[i]] = bitReader.ReadBits(3);

            TreeNode codeLengthTree = DeflateTables.BuildTree(DeflateTables.CreateCodes(codeLengths));
            // Literal and distance lengths are read as a single sequence, so a repeat code may run
            // across the boundary between them.
            int[] lengths = ReadCodeLengths(bitReader, codeLengthTree, literalCount + distanceCount);

            literalCodes = new Position[literalCount];
            // Each code length is stored in Column before AssignCodes runs on the array.
            for (int i = 0; i < literalCount; i++)
                literalCodes[i].Column = lengths[i];
            DeflateTables.AssignCodes(literalCodes);

            distanceCodes = new Position[distanceCount];
            for (int j = 0; j < distanceCount; j++)
                distanceCodes[j].Column = lengths[j + literalCount];
            DeflateTables.AssignCodes(distanceCodes);
        }

        /// <summary>
        /// Symbols 0 to 15 are literal lengths. Symbol 16 repeats the previous length 3 to 6 times,
        /// while 17 and 18 skip 3 to 10 and 11 to 138 entries, which stay 0 because new arrays are
        /// zeroed. Example: a length of 8 followed by 16 with extra bits 1 gives four more 8s,
        /// moving index from 1 to 5.
        /// </summary>
        private static int[] ReadCodeLengths(BitReader bitReader, TreeNode tree, int count)
        {
            int[] lengths = new int[count];
            int index = 0;

            while (index < count)
            {
                int symbol = DecodeSymbol(bitReader, tree);
                if (symbol < 16)
                {
                    lengths[index] = symbol;
                }
                else if (symbol == 16)
                {
                    int repeat = bitReader.ReadBits(2) + 3;
                    for (int i = 0; i < repeat; i++)
                        lengths[index + i] = lengths[index - 1];
                    index += repeat - 1;
                }
                else if (symbol == 17)
                {
                    int repeat = bitReader.ReadBits(3) + 3;
                    index += repeat - 1;
                }
                else if (symbol == 18)
                {
                    int repeat = bitReader.ReadBits(7) + 11;
                    index += repeat - 1;
                }
                // Every branch leaves index on its last filled entry, so this one increment moves
                // past it.
                index++;
            }

            return lengths;
        }
    }

    /// <summary>
    /// Reads bits least significant first. bitBuffer holds the loaded bits, bitOffset counts the
    /// consumed bits, bitCount counts the loaded bits, and position tallies the bits consumed.
    /// </summary>
    private sealed class BitReader
    {
        private uint bitBuffer;
        private int bitOffset;
        private int bitCount;
        private Stream stream;
        internal long position;

        internal BitReader(Stream input)
        {
            stream = input;
        }

        internal int ReadBits(int count)
        {
            position += count;

            // Loads only the bytes needed to cover count bits. Because bitOffset is kept below 8
            // and count is at most 16 in the calls here, the buffer never needs more than 32 bits.
            int needed = count - (bitCount - bitOffset);
            while (needed > 0)
            {
                // When ReadByte returns -1 at end of stream, the checked cast throws
                // OverflowException.
                bitBuffer |= checked((uint)stream.ReadByte()) << bitCount;
                bitCount += 8;
                needed -= 8;
            }

            // Example: bitBuffer 0b1011_0110 with bitOffset 1 and count 3 yields bits 1 to 3,
            // which is 0b011 = 3.
            int result = (int)(bitBuffer >> bitOffset) & ((1 << count) - 1);
            bitOffset += count;

            // Once all loaded bits are used, the buffer is cleared so the next read starts on a
            // fresh byte.
            if (bitCount == bitOffset)
            {
                bitCount = bitOffset = 0;
                bitBuffer = 0u;
                return result;
            }

            // Drops whole consumed bytes so that bitOffset stays below 8.
            if (bitOffset >= 8)
            {
                bitBuffer >>= bitOffset;
                bitCount -= bitOffset;
                bitOffset = 0;
            }
            return result;
        }

        /// <summary>
        /// Discards the unread bits of the current byte and counts them in position. Fewer than 8
        /// bits ever remain, because ReadBits never loads beyond what it needs.
        /// </summary>
        internal void AlignToByte()
        {
            if (bitCount != bitOffset)
                position += bitCount - bitOffset;
            bitCount = bitOffset = 0;
            bitBuffer = 0u;
        }

        /// <summary>
        /// Reads straight from the stream, so the caller must align first. Throws if the stream
        /// ends early; position advances by 8 for each byte read.
        /// </summary>
        internal void ReadBytes(byte[] buffer, int offset, int count)
        {
            int read = 0;
            while (read < count)
            {
                int n = stream.Read(buffer, offset + read, count - read);
                if (n <= 0)
                    throw new EndOfStreamException("Compressed data ended inside a stored block.");
                read += n;
            }
            position += (long)read << 3;
        }
    }

    /// <summary>
    /// Circular buffer of the last size output bytes. writePosition is where the next byte goes,
    /// which is also the oldest byte once the buffer has wrapped.
    /// </summary>
    private sealed class OutputWindow
    {
        private byte[] buffer;
        private int writePosition;
        internal int size;
        internal long totalWritten;

        internal OutputWindow(int windowSize)
        {
            size = windowSize;
            buffer = new byte[windowSize];
        }

        internal void WriteByte(byte value)
        {
            buffer[writePosition++] = value;
            if (writePosition >= size)
                writePosition = 0;
            totalWritten++;
        }

        internal void Write2(byte[] data, int offset, int count)
        {
            totalWritten += count;

            // When the data covers the whole window, only its last size bytes are kept. They are
            // placed starting at 0, so writePosition 0 again points at the oldest byte.
            if (count >= size)
            {
                Array.Copy(data, offset + count - size, buffer, 0, size);
                writePosition = 0;
                return;
            }

            // Splits a write that wraps past the end. For example, with size 10, writePosition 8
            // and count 5, two bytes go to 8 and 9, three go to 0 through 2, and writePosition
            // becomes 3.
            if (writePosition + count > size)
            {
                int firstPart = size - writePosition;
                int secondPart = writePosition + count - size;
                Array.Copy(data, offset, buffer, writePosition, firstPart);
                Array.Copy(data, offset + firstPart, buffer, 0, secondPart);
                writePosition = secondPart;
                return;
            }

            Array.Copy(data, offset, buffer, writePosition, count);
            writePosition += count;
            if (writePosition == size)
                writePosition = 0;
        }

        /// <summary>
        /// Returns length bytes starting distance back from writePosition, wrapping to the end when
        /// that start lies before index 0. For example, writePosition 10, distance 30 and length 25
        /// take 20 bytes from size - 20 and then 5 bytes from index 0. Inflater never passes a
        /// length greater than the distance, so the copy never reaches bytes that have not been
        /// written yet.
        /// </summary>
        internal byte[] CopyOut(int distance, int length)
        {
            byte[] result = new byte[length];

            if (writePosition < distance)
            {
                int tail = distance - writePosition;
                if (tail < length)
                {
                    Array.Copy(buffer, size - tail, result, 0, tail);
                    Array.Copy(buffer, 0, result, tail, length - tail);
                }
                else
                {
                    Array.Copy(buffer, size - tail, result, 0, length);
                }
            }
            else
            {
                Array.Copy(buffer, writePosition - distance, result, 0, length);
            }

            return result;
        }
    }
}
