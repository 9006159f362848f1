/*
 * Decompresses a Deflate-style bit stream made of stored, fixed-Huffman and dynamic-Huffman
 * blocks, and CopyStream pumps the whole result from one stream to another in 4096-byte chunks.
 * Inflater is a pull decoder. Each Read reads a block header when no block is active, then drains
 * block data until the caller's buffer is full. A back-reference copy cut short by a full buffer
 * is kept in copyLength and copyDistance and finished on the next call. BitReader supplies bits
 * least-significant first and counts them, while SlidingWindow keeps recent output so
 * back-references can be resolved against it.
 */
using System;
using System.IO;

internal sealed class DeflateCodec
{
	internal static void CopyStream(Stream input, Stream output)
	{
		byte[] buffer = new byte[4096];
		Inflater inflater = new Inflater(input);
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

	public sealed class Inflater
	{
		private const int StoredBlock = 3;
		private const int FixedBlock = 4;
		private const int DynamicBlock = 5;
		private const int EndOfBlockSymbol = 256;

		private BitReader input;
		private TreePair trees;
		private bool lastBlock;
		private int storedRemaining;
		private long blockStart;
		private long blockEnd;
		private bool finished;
		/// <summary>
		/// Bytes still owed from a back-reference that did not fit in the caller's buffer; the next
		/// ReadBlockData finishes them before decoding new symbols.
		/// </summary>
		private int copyLength;
		private bool blockDone;
		/// <summary>
		/// Every output byte, whether literal, stored or copied, goes into the window, and
		/// back-reference distances are checked against its capacity and totalWritten.
		/// </summary>
		private SlidingWindow window = new SlidingWindow(32769);
		/// <summary>
		/// -1 means no active block, so Read keeps calling ReadBlockHeader until this is set again.
		/// </summary>
		private int blockType = -1;
		private int copyDistance = -1;

		public Inflater(Stream stream)
		{
			input = new BitReader(stream);
		}

		public int Read(byte[] buffer, int offset, int count)
		{
			if (count == 0 || finished)
			{
				return 0;
			}
			int total = 0;
			while (total < count)
			{
				while (blockType < 0 && !finished)
				{
					// ReadBlockHeader returns false only once the block flagged as last has been
					// used up, and finished then makes every later Read return 0.
					finished = !ReadBlockHeader();
				}
				if (finished)
				{
					break;
				}
				int read = ReadBlockData(buffer, offset + total, count - total);
				if (read > 0)
				{
					total += read;
				}
				else
				{
					// Zero bytes means the block is drained, because stored bytes ran out or
					// end-of-block was seen, so the next pass reads a new header.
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
			blockStart = input.Position;
			lastBlock = input.ReadBits(1) > 0;
			blockType = input.ReadBits(3);
			if (blockType == StoredBlock)
			{
				// Stored data starts on a byte boundary, so leftover bits of the current byte are
				// dropped before the 16-bit length is read.
				input.AlignToByte();
				int length = input.ReadBits(16) ^ 0x10B9;
				storedRemaining = length;
				trees = null;
				blockDone = true;
			}
			else if (blockType == FixedBlock)
			{
				storedRemaining = 0;
				trees = DeflateTables.FixedTrees;
				blockDone = false;
			}
			else if (blockType == DynamicBlock)
			{
				CodeEntry[] literalCodes;
				CodeEntry[] distanceCodes;
				ReadDynamicCodes(input, out literalCodes, out distanceCodes);
				storedRemaining = 0;
				trees = DeflateTables.BuildTrees(literalCodes, distanceCodes);
				blockDone = false;
			}
			blockEnd = input.Position;
			return true;
		}

		private int ReadBlockData(byte[] buffer, int offset, int count)
		{
			int start = offset;
			if (blockType == StoredBlock)
			{
				// Reads no more than the caller has room for, and the rest stays in
				// storedRemaining. When nothing remains, this returns 0.
				if (storedRemaining > 0)
				{
					int length = Math.Min(count, storedRemaining);
					input.ReadBytes(buffer, offset, length);
					window.Write(buffer, offset, length);
					storedRemaining -= length;
					offset += length;
				}
			}
			else if (!blockDone)
			{
				if (copyLength > 0)
				{
					CopyFromHistory(buffer, ref offset, ref count);
				}
				while (count > 0)
				{
					int symbol = DecodeSymbol(input, trees.Literals);
					// End-of-block sets blockDone, so the next call returns 0 for this block and
					// Read moves on to the next header.
					blockDone = symbol == EndOfBlockSymbol;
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
						int length = ReadLength(input, symbol);
						int distance = ReadDistance(input, trees.Distances);
						// A distance must point inside both the window and the bytes produced so
						// far.
						if (distance <= 0 || distance > window.capacity || distance > window.totalWritten)
						{
							throw new InvalidDataException("Invalid back-reference distance in compressed data.");
						}
						copyDistance = distance;
						copyLength = length;
						CopyFromHistory(buffer, ref offset, ref count);
					}
				}
			}
			blockEnd = input.Position;
			return offset - start;
		}

		/// <summary>
		/// Only min(length, distance) bytes are fetched, because a copy longer than its distance
		/// repeats its own output. With distance 3 and length 8, the bytes abc are written as abc
		/// abc ab. Whatever exceeds count stays in copyLength.
		/// </summary>
		private void CopyFromHistory(byte[] buffer, ref int offset, ref int count)
		{
			int length = Math.Min(copyLength, count);
			byte[] history = window.ReadHistory(copyDistance, Math.Min(length, copyDistance));
			count -= length;
			copyLength -= length;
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
		/// Returns true when count bytes were consumed and false if the data ended first; a count
		/// of zero or below returns true at once.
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

		public void SkipToEnd()
		{
			byte[] buffer = new byte[1024];
			while (Read(buffer, 0, 1024) > 0)
			{
			}
		}

		private static int DecodeSymbol(BitReader reader, HuffmanNode node)
		{
			while (node != null && !node.IsLeaf)
			{
				// A 1 bit goes Right and a 0 bit goes Left, until a leaf holds the symbol.
				node = reader.ReadBits(1) > 0 ? node.Right : node.Left;
			}
			return node.Value;
		}

		private static int ReadLength(BitReader reader, int symbol)
		{
			int baseLength;
			int extraBits;
			DeflateTables.GetLengthBase(symbol, out baseLength, out extraBits);
			if (extraBits > 0)
			{
				return baseLength + reader.ReadBits(extraBits);
			}
			return baseLength;
		}

		private static int ReadDistance(BitReader reader, HuffmanNode tree)
		{
			int symbol = DecodeSymbol(reader, tree);
			int baseDistance = DeflateTables.DistanceBase[symbol];
			int extraBits = DeflateTables.DistanceExtraBits[symbol];
			if (extraBits <= 0)
			{
				return baseDistance;
			}
			return baseDistance + reader.ReadBits(extraBits);
		}

		private void ReadDynamicCodes(BitReader reader, out CodeEntry[] literalCodes, out CodeEntry[] distanceCodes)
		{
			// The 5- and 5-bit counts and the 4-bit count are stored as offsets. That gives 257 to
			// 288 literal/length codes, 1 to 32 distance codes and 4 to 19 code-length codes.
			int literalCount = reader.ReadBits(5) + 257;
			int distanceCount = reader.ReadBits(5) + 1;
			int codeLengthCount = reader.ReadBits(4) + 4;
			int[] order = DeflateTables.CodeLengthOrder;
			int[] codeLengths = new int[19];
			for (int i = 0; i < codeLengthCount; i++)
			{
				// These lengths arrive in CodeLengthOrder's permutation, and entries that are not
				// sent stay 0.
				codeLengths[order[i]] = reader.ReadBits(3);
			}
			CodeEntry[] codeLengthCodes = DeflateTables.CreateCodes(codeLengths);
			HuffmanNode codeLengthTree = DeflateTables.BuildTree(codeLengthCodes);
			// Literal and distance lengths are read as one sequence, so a repeat can run from one
			// table into the other, and the sequence is split afterwards.
			int[] lengths = ReadCodeLengths(reader, codeLengthTree, literalCount + distanceCount);
			literalCodes = new CodeEntry[literalCount];
			for (int i = 0; i < literalCount; i++)
			{
				literalCodes[i].Length = lengths[i];
			}
			DeflateTables.AssignCodes(literalCodes);
			distanceCodes = new CodeEntry[distanceCount];
			for (int i = 0; i < distanceCount; i++)
			{
				distanceCodes[i].Length = lengths[i + literalCount];
			}
			DeflateTables.AssignCodes(distanceCodes);
		}

		private static int[] ReadCodeLengths(BitReader reader, HuffmanNode tree, int count)
		{
			int[] lengths = new int[count];
			int index = 0;
			while (index < count)
			{
				int symbol = DecodeSymbol(reader, tree);
				// Symbols 0 to 15 are lengths themselves, while 16, 17 and 18 are repeat codes
				// with 2, 3 and 7 extra bits.
				if (symbol < 16)
				{
					lengths[index] = symbol;
				}
				else if (symbol == 16)
				{
					int repeat = reader.ReadBits(2) + 3;
					// 16 copies the previous length 3 to 6 times, so it cannot come first or
					// overrun count.
					if (index == 0 || index + repeat > count)
					{
						throw new InvalidDataException("Invalid code length repeat in compressed data.");
					}
					for (int i = 0; i < repeat; i++)
					{
						lengths[index + i] = lengths[index - 1];
					}
					index += repeat - 1;
				}
				else if (symbol == 17)
				{
					int repeat = reader.ReadBits(3) + 3;
					if (index + repeat > count)
					{
						throw new InvalidDataException("Invalid code length repeat in compressed data.");
					}
					// 17 skips 3 to 10 entries; no zeros are written because a new array is
					// already zero.
					index += repeat - 1;
				}
				else if (symbol == 18)
				{
					// 18 skips 11 to 138 zeros; for example, extra bits 0 gives 11.
					int repeat = reader.ReadBits(7) + 11;
					if (index + repeat > count)
					{
						throw new InvalidDataException("Invalid code length repeat in compressed data.");
					}
					index += repeat - 1;
				}
				// This also steps past the last entry of a repeat, which the repeat branches leave
				// out by adding repeat - 1.
				index++;
			}
			return lengths;
		}
	}

	private sealed class BitReader
	{
		private uint bitBuffer;
		private int bitOffset;
		private int bitCount;
		private Stream stream;
		/// <summary>
		/// Counts the bits consumed, including bits dropped by AlignToByte and 8 per byte read by
		/// ReadBytes.
		/// </summary>
		internal long Position;

		internal BitReader(Stream stream)
		{
			this.stream = stream;
		}

		internal int ReadBits(int count)
		{
			Position += count;
			// This is the number of bits needed beyond those already buffered. Whole bytes are
			// added above the buffered bits until the need is covered.
			int missing = count - (bitCount - bitOffset);
			while (missing > 0)
			{
				// At end of stream ReadByte returns -1, and the checked conversion to uint then
				// throws OverflowException.
				bitBuffer |= checked((uint)stream.ReadByte()) << bitCount;
				bitCount += 8;
				missing -= 8;
			}
			// For example, from an empty buffer ReadBits(3) loads one byte, returns its low 3 bits
			// and leaves bitOffset at 3.
			int value = (int)(bitBuffer >> bitOffset) & ((1 << count) - 1);
			bitOffset += count;
			if (bitCount == bitOffset)
			{
				bitOffset = bitCount = 0;
				bitBuffer = 0u;
			}
			else if (bitOffset >= 8)
			{
				bitBuffer >>= bitOffset;
				bitCount -= bitOffset;
				bitOffset = 0;
			}
			return value;
		}

		internal void AlignToByte()
		{
			// ReadBits loads only the bytes it needs, so fewer than 8 bits can remain here. They
			// are counted into Position and discarded.
			if (bitCount != bitOffset)
			{
				Position += bitCount - bitOffset;
			}
			bitCount = bitOffset = 0;
			bitBuffer = 0u;
		}

		internal void ReadBytes(byte[] buffer, int offset, int count)
		{
			int total = 0;
			while (total < count)
			{
				// Reads straight from the stream, so it is only correct after AlignToByte has
				// emptied the bit buffer.
				int read = stream.Read(buffer, offset + total, count - total);
				if (read <= 0)
				{
					throw new EndOfStreamException("Compressed data ended inside a stored block.");
				}
				total += read;
			}
			Position += (long)total << 3;
		}
	}

	private sealed class SlidingWindow
	{
		private byte[] buffer;
		/// <summary>
		/// This is the next slot to write, and once the buffer has wrapped it also holds the oldest
		/// kept byte.
		/// </summary>
		private int position;
		internal int capacity;
		internal long totalWritten;

		internal SlidingWindow(int capacity)
		{
			this.capacity = capacity;
			buffer = new byte[capacity];
		}

		internal void WriteByte(byte value)
		{
			buffer[position++] = value;
			if (position >= capacity)
			{
				position = 0;
			}
			totalWritten++;
		}

		internal void Write(byte[] data, int offset, int count)
		{
			totalWritten += count;
			if (count >= capacity)
			{
				// Only the last capacity bytes can be kept, so the earlier ones are skipped.
				Array.Copy(data, offset + count - capacity, buffer, 0, capacity);
				position = 0;
				return;
			}
			if (position + count > capacity)
			{
				// For example, with capacity 10, position 8 and count 5, this writes 2 bytes at
				// the end and 3 at the start, leaving position at 3.
				int firstPart = capacity - position;
				int secondPart = position + count - capacity;
				Array.Copy(data, offset, buffer, position, firstPart);
				Array.Copy(data, offset + firstPart, buffer, 0, secondPart);
				position = secondPart;
				return;
			}
			Array.Copy(data, offset, buffer, position, count);
			position += count;
			if (position == capacity)
			{
				position = 0;
			}
		}

		/// <summary>
		/// Copies length bytes starting distance bytes behind position. CopyFromHistory keeps
		/// length at or below distance, so the copy stays within bytes already written.
		/// </summary>
		internal byte[] ReadHistory(int distance, int length)
		{
			byte[] result = new byte[length];
			if (position >= distance)
			{
				Array.Copy(buffer, position - distance, result, 0, length);
				return result;
			}
			// For example, with capacity 10, position 2, distance 5 and length 4, tail is 3, so
			// the copy takes buffer[7..9] and then buffer[0].
			int tail = distance - position;
			if (tail < length)
			{
				Array.Copy(buffer, capacity - tail, result, 0, tail);
				Array.Copy(buffer, 0, result, tail, length - tail);
			}
			else
			{
				Array.Copy(buffer, capacity - tail, result, 0, length);
			}
			return result;
		}
	}
}
