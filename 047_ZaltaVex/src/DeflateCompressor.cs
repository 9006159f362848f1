/*
 * Compresses bytes written to a Stream into a block-based deflate-style bit stream built from the
 * constants shown here. OutputStream collects writes and passes chunks to Deflater.WriteBlock.
 * WriteBlock has Matcher (a SlidingWindow plus a HashChain) turn each chunk into a TokenBuffer,
 * weighs estimated stored, fixed and dynamic sizes, and writes the chosen form through BitWriter.
 * Matcher keeps its window and chain history across blocks, so later blocks can refer back to
 * earlier bytes until Deflater.Reset. Disposal through IDisposable writes the closing block once
 * and then closes the base stream unless leaveOpen is set.
 */
using System;
using System.IO;

internal sealed class DeflateCompressor
{
	public sealed class OutputStream : Stream, IDisposable
	{
		private Stream baseStream;

		private bool leaveOpen;

		/// <summary>
		/// Cleared by IDisposable.Dispose; from then on EnsureOpen throws InvalidOperationException
		/// for Write and Flush.
		/// </summary>
		private bool isOpen;

		private Deflater deflater;

		/// <summary>
		/// Holds small writes; bufferedCount is how many leading bytes are in use, and it is always
		/// below 8192 when Write returns.
		/// </summary>
		private byte[] pendingData;

		private int bufferedCount;

		public Stream BaseStream => baseStream;

		public OutputStream(Stream stream)
			: this(stream, false)
		{
		}

		public OutputStream(Stream stream, bool leaveOpen)
		{
			baseStream = stream;
			this.leaveOpen = leaveOpen;
			isOpen = true;
			pendingData = new byte[8192];
			deflater = new Deflater(stream);
		}

		/// <summary>
		/// The stream only writes forward: Length, Position and Seek report 0 and the setters do
		/// nothing, so callers cannot learn how much was written.
		/// </summary>
		public override bool CanSeek => false;

		public override bool CanRead => false;

		public override bool CanWrite => true;

		public override long Length => 0L;

		public override long Position
		{
			get
			{
				return 0L;
			}
			set
			{
			}
		}

		public override long Seek(long offset, SeekOrigin origin)
		{
			return 0L;
		}

		public override void SetLength(long value)
		{
		}

		private void EnsureOpen()
		{
			if (!isOpen)
			{
				throw new InvalidOperationException();
			}
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			return 0;
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			EnsureOpen();
			// A write that would overflow pendingData first sends the buffered bytes out as their
			// own block, so blocks keep the order of the writes. Example: 8150 bytes buffered plus
			// 100 incoming exceeds 8192, so the 8150 go out first.
			if (bufferedCount + count > 8192)
			{
				FlushBuffer();
			}
			// Writes of 8192 bytes or more skip pendingData and go out in blocks of at most 32768
			// bytes: 70000 bytes become 32768, 32768 and 4464. That cap keeps Matcher.Tokenize's
			// window shift positive and fits the 16-bit stored length.
			if (count >= 8192)
			{
				int written = 0;
				while (count - written > 32768)
				{
					deflater.WriteBlock(buffer, offset + written, 32768, isLast: false);
					written += 32768;
				}
				deflater.WriteBlock(buffer, offset + written, count - written, isLast: false);
			}
			else
			{
				Array.Copy(buffer, offset, pendingData, bufferedCount, count);
				bufferedCount += count;
				// A full buffer is sent at once, so pendingData never stays full between calls.
				if (bufferedCount == 8192)
				{
					FlushBuffer();
				}
			}
		}

		private void FlushBuffer()
		{
			if (bufferedCount > 0)
			{
				deflater.WriteBlock(pendingData, 0, bufferedCount, isLast: false);
				bufferedCount = 0;
			}
		}

		/// <summary>
		/// Sends buffered bytes, then an empty non-final stored block that leaves the bit stream on
		/// a byte boundary, so every bit written so far reaches BaseStream before it is flushed.
		/// </summary>
		public override void Flush()
		{
			EnsureOpen();
			if (bufferedCount > 0)
			{
				FlushBuffer();
			}
			deflater.WriteEndBlock(sync: true, isFinal: false);
			BaseStream.Flush();
		}

		/// <summary>
		/// Pending bytes become the final data block. If nothing is pending, a standalone final
		/// block carrying only the em.bab code at index 256 is written instead. Either way the
		/// stream is aligned afterwards.
		/// </summary>
		private void Finish()
		{
			if (bufferedCount > 0)
			{
				deflater.WriteBlock(pendingData, 0, bufferedCount, isLast: true);
			}
			else
			{
				deflater.WriteEndBlock(sync: false, isFinal: true);
			}
		}

		/// <summary>
		/// Finish runs only on the first call; later calls go straight to Close. IDisposable is
		/// re-implemented explicitly, so only calls through the interface, such as a using block,
		/// reach this method. Calling Close directly uses Stream's own path and writes no final
		/// block.
		/// </summary>
		void IDisposable.Dispose()
		{
			if (isOpen)
			{
				Finish();
				pendingData = null;
				deflater = null;
				if (!leaveOpen)
				{
					baseStream.Close();
					baseStream = null;
				}
				isOpen = false;
			}
			Close();
		}
	}

	public sealed class Deflater
	{
		/// <summary>
		/// These five static fields are shared by every Deflater in the process. A value of -1
		/// means unset, so the matching getter returns its built-in default, and assigning -1
		/// restores that default.
		/// </summary>
		private static int blockTypeBits = -1;

		private static int lengthMask = -1;

		private static int storedBlockType = -1;

		private static int fixedBlockType = -1;

		private static int dynamicBlockType = -1;

		private Stream output;

		private BitWriter bitWriter;

		private Matcher matcher;

		public Stream Output => output;

		public static int BlockTypeBits
		{
			get
			{
				if (blockTypeBits == -1)
				{
					return 4;
				}
				return blockTypeBits;
			}
			set
			{
				blockTypeBits = value;
			}
		}

		public static int LengthMask
		{
			get
			{
				if (lengthMask == -1)
				{
					return 0xA346;
				}
				return lengthMask;
			}
			set
			{
				lengthMask = value;
			}
		}

		public static int StoredBlockType
		{
			get
			{
				if (storedBlockType == -1)
				{
					return 11;
				}
				return storedBlockType;
			}
			set
			{
				storedBlockType = value;
			}
		}

		public static int FixedBlockType
		{
			get
			{
				if (fixedBlockType == -1)
				{
					return 4;
				}
				return fixedBlockType;
			}
			set
			{
				fixedBlockType = value;
			}
		}

		public static int DynamicBlockType
		{
			get
			{
				if (dynamicBlockType == -1)
				{
					return 8;
				}
				return dynamicBlockType;
			}
			set
			{
				dynamicBlockType = value;
			}
		}

		public Deflater(Stream stream)
		{
			output = stream;
			bitWriter = new BitWriter(stream);
			matcher = new Matcher();
		}

		/// <summary>
		/// Reads the Symbols layout that TokenBuffer writes. A value of 256 or less is one entry. A
		/// larger value starts a four-entry match with two ExtraBits entries. extraBits adds up
		/// both bit counts of every match; this cost stays the same whichever code tables are
		/// chosen.
		/// </summary>
		internal void CountFrequencies(TokenBuffer tokens, out int[] litLenFreq, out int[] distFreq, out int extraBits)
		{
			litLenFreq = new int[286];
			distFreq = new int[30];
			extraBits = 0;
			int index = 0;
			int extraIndex = 0;
			while (index < tokens.Symbols.gh_)
			{
				ushort symbol = (ushort)tokens.Symbols[index];
				if (symbol <= 256)
				{
					litLenFreq[symbol]++;
					index++;
				}
				else
				{
					litLenFreq[symbol]++;
					distFreq[(ushort)tokens.Symbols[index + 2]]++;
					index += 4;
					extraBits += tokens.ExtraBits[extraIndex] + tokens.ExtraBits[extraIndex + 1];
					extraIndex += 2;
				}
			}
		}

		/// <summary>
		/// With sync, writes a stored-type header and a zero length masked by LengthMask with no
		/// data, ending on a byte boundary. Without sync, writes a fixed-type header and only the
		/// em.bab code at index 256. isFinal pads the last partial byte out to the stream.
		/// </summary>
		public void WriteEndBlock(bool sync, bool isFinal)
		{
			bitWriter.WriteFlag(isFinal);
			if (sync)
			{
				bitWriter.WriteBits(StoredBlockType, BlockTypeBits);
				bitWriter.AlignToByte();
				bitWriter.WriteBits(0 ^ LengthMask, 16);
			}
			else
			{
				bitWriter.WriteBits(FixedBlockType, BlockTypeBits);
				HuffmanCode endCode = em.bab[256];
				bitWriter.WriteBitsReversed(endCode.Code, endCode.Length);
			}
			if (isFinal)
			{
				bitWriter.AlignToByte();
			}
		}

		/// <summary>
		/// Alignment before the length is needed because WriteRaw writes straight to Output and
		/// bypasses BitWriter; without it, pending bits would land after the raw bytes. The cast
		/// keeps only the low 16 bits of length ^ LengthMask.
		/// </summary>
		public void WriteStoredBlock(byte[] buffer, int offset, int length, bool isLast)
		{
			bitWriter.WriteFlag(isLast);
			bitWriter.WriteBits(StoredBlockType, BlockTypeBits);
			bitWriter.AlignToByte();
			ushort value = (ushort)(length ^ LengthMask);
			bitWriter.WriteBits(value, 16);
			WriteRaw(buffer, offset, length);
		}

		public void WriteBlock(byte[] buffer, int offset, int length, bool isLast)
		{
			TokenBuffer tokens = matcher.Tokenize(buffer, offset, length);
			tokens.AddEndOfBlock();
			CountFrequencies(tokens, out int[] litLenFreq, out int[] distFreq, out int extraBits);
			int[] litLenLengths = em.ಋ(litLenFreq);
			int[] distLengths = em.ಋ(distFreq);
			// Stored cost is the data plus 4 bytes in bits, adjusted by BitsToByteBoundary.
			// Example: 100 bytes on a byte boundary give (4+100)*8 + 5 = 837 bits. With 3 bits
			// pending, BitsToByteBoundary is 5 and the adjustment is 2.
			int storedBits = (4 + length) * 8;
			storedBits += ((bitWriter.BitsToByteBoundary < 3) ? (5 + bitWriter.BitsToByteBoundary) : (bitWriter.BitsToByteBoundary - 3));
			int dynamicBits = em.ಀ(litLenLengths, litLenFreq) + em.ಀ(distLengths, distFreq) + extraBits;
			int fixedBits = em.baj(litLenLengths, distLengths) + extraBits;
			// The dynamic header is only priced when the body sizes alone do not already rule
			// dynamic out. Example: fixed 900, dynamic body 800, stored 837. Neither is within
			// 800, so a 150-bit header makes the dynamic total 950. Fixed 900 is within that, so
			// notDynamic becomes true, and since 837 < 900 the block is stored.
			bool notDynamic = fixedBits <= dynamicBits || storedBits <= dynamicBits;
			if (!notDynamic)
			{
				int dynamicTotal = dynamicBits + EstimateDynamicHeaderBits(litLenLengths, distLengths);
				notDynamic = (fixedBits <= dynamicTotal || storedBits <= dynamicTotal);
			}
			// Stored wins only when strictly smaller than fixed; a tie goes to fixed.
			bool storedSmaller = storedBits < fixedBits;
			bitWriter.WriteFlag(isLast);
			if (storedSmaller && notDynamic)
			{
				bitWriter.WriteBits(StoredBlockType, BlockTypeBits);
				bitWriter.AlignToByte();
				int value = length ^ LengthMask;
				bitWriter.WriteBits(value, 16);
				// This call finds nothing pending after 16 bits written from an aligned start, and
				// WriteRaw needs the bit buffer empty.
				bitWriter.AlignToByte();
				WriteRaw(buffer, offset, length);
			}
			else
			{
				HuffmanCode[] litLenCodes;
				HuffmanCode[] distCodes;
				// The dynamic path writes its header and builds its tables with em.bak from the
				// same length arrays, so the header and the token codes agree.
				if (notDynamic)
				{
					bitWriter.WriteBits(FixedBlockType, BlockTypeBits);
					litLenCodes = em.bab;
					distCodes = em.bac;
				}
				else
				{
					bitWriter.WriteBits(DynamicBlockType, BlockTypeBits);
					WriteDynamicHeader(litLenLengths, distLengths);
					litLenCodes = em.bak(litLenLengths);
					distCodes = em.bak(distLengths);
				}
				WriteTokens(tokens, litLenCodes, distCodes);
			}
			// Padding the last block leaves no bits behind in BitWriter.
			if (isLast)
			{
				bitWriter.AlignToByte();
			}
		}

		/// <summary>
		/// Drops window and hash history, so later blocks cannot refer back to earlier data;
		/// BitWriter state is kept.
		/// </summary>
		public void Reset()
		{
			matcher = new Matcher();
		}

		/// <summary>
		/// Writes tokens in the layout CountFrequencies reads. An extra value is written only when
		/// its bit count is positive. extraIndex moves once per extra field, twice per match, so it
		/// stays paired with the Symbols entries.
		/// </summary>
		private void WriteTokens(TokenBuffer tokens, HuffmanCode[] litLenCodes, HuffmanCode[] distCodes)
		{
			int index = 0;
			int extraIndex = 0;
			while (index < tokens.Symbols.gh_)
			{
				int symbol = (ushort)tokens.Symbols[index];
				if (symbol <= 256)
				{
					HuffmanCode literalCode = litLenCodes[symbol];
					bitWriter.WriteBitsReversed(literalCode.Code, literalCode.Length);
					index++;
					continue;
				}
				HuffmanCode code = litLenCodes[symbol];
				bitWriter.WriteBitsReversed(code.Code, code.Length);
				if (tokens.ExtraBits[extraIndex] > 0)
				{
					bitWriter.WriteBits((ushort)tokens.Symbols[index + 1], tokens.ExtraBits[extraIndex]);
				}
				index += 2;
				extraIndex++;
				code = distCodes[(ushort)tokens.Symbols[index]];
				bitWriter.WriteBitsReversed(code.Code, code.Length);
				if (tokens.ExtraBits[extraIndex] > 0)
				{
					bitWriter.WriteBits((ushort)tokens.Symbols[index + 1], tokens.ExtraBits[extraIndex]);
				}
				index += 2;
				extraIndex++;
			}
		}

		private void WriteRaw(byte[] buffer, int offset, int count)
		{
			Output.Write(buffer, offset, count);
		}

		/// <summary>
		/// Trims trailing zero lengths, keeping at least 257 literal/length entries and 1 distance
		/// entry, and encodes both lists as one sequence with em.ban. In that sequence a value of
		/// 16 or more is followed by an extra value, so both loops step over that entry. Its width
		/// comes from em.ಌ.
		/// </summary>
		private void WriteDynamicHeader(int[] litLenLengths, int[] distLengths)
		{
			int[] codeLengthFreq = new int[19];
			int litLenCount;
			for (litLenCount = 286; litLenCount > 257 && litLenLengths[litLenCount - 1] == 0; litLenCount--)
			{
			}
			int distCount;
			for (distCount = 30; distCount > 1 && distLengths[distCount - 1] == 0; distCount--)
			{
			}
			int[] allLengths = new int[litLenCount + distCount];
			Array.Copy(litLenLengths, 0, allLengths, 0, litLenCount);
			Array.Copy(distLengths, 0, allLengths, litLenCount, distCount);
			int[] encoded = em.ban(allLengths, 0, allLengths.Length);
			for (int i = 0; i < encoded.Length; i++)
			{
				codeLengthFreq[encoded[i]]++;
				if (encoded[i] >= 16)
				{
					i++;
				}
			}
			// Code-length entries are trimmed in em.bae order, keeping at least 4. The header then
			// holds 5 bits of litLenCount-257, 5 of distCount-1, 4 of codeLengthCount-4, and 3
			// bits per kept entry. Example: 261 literal/length entries put 4 in the first field.
			int[] codeLengthLengths = em.ಊ(codeLengthFreq, 7);
			int[] order = em.bae;
			int codeLengthCount;
			for (codeLengthCount = 19; codeLengthCount > 4 && codeLengthLengths[order[codeLengthCount - 1]] == 0; codeLengthCount--)
			{
			}
			int litLenHeader = litLenCount - 257;
			int distHeader = distCount - 1;
			int codeLengthHeader = codeLengthCount - 4;
			HuffmanCode[] codeLengthCodes = em.bak(codeLengthLengths);
			bitWriter.WriteBits(litLenHeader, 5);
			bitWriter.WriteBits(distHeader, 5);
			bitWriter.WriteBits(codeLengthHeader, 4);
			for (int j = 0; j < codeLengthCount; j++)
			{
				bitWriter.WriteBits(codeLengthLengths[order[j]], 3);
			}
			for (int k = 0; k < encoded.Length; k++)
			{
				int symbol = encoded[k];
				HuffmanCode code = codeLengthCodes[symbol];
				bitWriter.WriteBitsReversed(code.Code, code.Length);
				if (symbol >= 16)
				{
					k++;
					bitWriter.WriteBits(encoded[k], em.ಌ(symbol));
				}
			}
		}

		/// <summary>
		/// Prices the header with WriteDynamicHeader's layout: 14 bits of counts, 3 bits per kept
		/// code-length entry, the coded symbols and their extra bits. Here the two lists are
		/// run-encoded separately, but they are encoded together when written, so the figure can
		/// differ from the bits actually written.
		/// </summary>
		private int EstimateDynamicHeaderBits(int[] litLenLengths, int[] distLengths)
		{
			int[] codeLengthFreq = new int[19];
			int extraBits = 0;
			int litLenCount;
			for (litLenCount = 286; litLenCount > 257 && litLenLengths[litLenCount - 1] == 0; litLenCount--)
			{
			}
			int[] encodedLitLen = em.ban(litLenLengths, 0, litLenCount);
			for (int i = 0; i < encodedLitLen.Length; i++)
			{
				codeLengthFreq[encodedLitLen[i]]++;
				if (encodedLitLen[i] >= 16)
				{
					extraBits += em.ಌ(encodedLitLen[i]);
					i++;
				}
			}
			int distCount;
			for (distCount = 30; distCount > 1 && distLengths[distCount - 1] == 0; distCount--)
			{
			}
			int[] encodedDist = em.ban(distLengths, 0, distCount);
			for (int j = 0; j < encodedDist.Length; j++)
			{
				codeLengthFreq[encodedDist[j]]++;
				if (encodedDist[j] >= 16)
				{
					extraBits += em.ಌ(encodedDist[j]);
					j++;
				}
			}
			int[] codeLengthLengths = em.ಋ(codeLengthFreq);
			int codeBits = em.ಀ(codeLengthFreq, codeLengthLengths);
			int[] order = em.bae;
			int codeLengthCount;
			for (codeLengthCount = 19; codeLengthCount > 4 && codeLengthLengths[order[codeLengthCount - 1]] == 0; codeLengthCount--)
			{
			}
			int codeLengthHeader = codeLengthCount - 4;
			return 14 + (codeLengthHeader + 4) * 3 + codeBits + extraBits;
		}
	}

	/// <summary>
	/// GoodLength quarters the chain budget once reached. MaxLazy limits which matches get a lazy
	/// re-check. NiceLength ends a search, and a value of 0 or less makes Tokenize emit literals
	/// only. MaxChain caps the candidates per search. Default is one shared instance with writable
	/// fields, so changing it affects every Matcher built from it.
	/// </summary>
	private sealed class MatchSettings
	{
		public static readonly MatchSettings Default = new MatchSettings
		{
			GoodLength = 8,
			MaxLazy = 32,
			NiceLength = 128,
			MaxChain = 256
		};

		public int GoodLength;

		public int MaxLazy;

		public int NiceLength;

		public int MaxChain;
	}

	private sealed class Matcher
	{
		private SlidingWindow window;

		private HashChain hashChain;

		private MatchSettings settings;

		/// <summary>
		/// Window index up to which hashChain's counter has been advanced. Up to two bytes at the
		/// end of a block wait here until the next block supplies the bytes their hash needs.
		/// </summary>
		private int hashedUpTo;

		internal MatchSettings Settings => settings;

		internal Matcher()
			: this(MatchSettings.Default)
		{
		}

		internal Matcher(MatchSettings settings)
		{
			this.settings = settings;
			window = new SlidingWindow(65536);
			hashChain = new HashChain(32768);
			hashedUpTo = 0;
		}

		public TokenBuffer Tokenize(byte[] data, int offset, int count)
		{
			// When the new bytes do not fit, the window keeps only its last 32768 bytes. Example:
			// 60000 held plus 8192 incoming exceeds 65536, so 27232 are dropped. Unhashed
			// positions that fall off are skipped in the chain, which keeps its counter in step
			// with window indices.
			if (window.Length + count > window.Capacity)
			{
				int shift = window.Length - 32768;
				window.Shift(shift);
				if (hashedUpTo >= shift)
				{
					hashedUpTo -= shift;
				}
				else
				{
					hashChain.Skip(shift - hashedUpTo);
					hashedUpTo = 0;
				}
			}
			int start = window.Length;
			window.Append(data, offset, count);
			// Hashes the previous block's tail now that bytes follow it.
			if (hashedUpTo < start)
			{
				hashChain.InsertRange(window.Data, hashedUpTo, start - hashedUpTo);
			}
			// FindMatches writes its out argument straight into the hashedUpTo field.
			return (Settings.NiceLength > 0) ? FindMatches(hashChain, window.Data, start, count, out hashedUpTo) : LiteralsOnly(window.Data, start, count);
		}

		private TokenBuffer LiteralsOnly(byte[] data, int start, int count)
		{
			TokenBuffer tokens = new TokenBuffer();
			for (int i = 0; i < count; i++)
			{
				tokens.AddLiteral(data[i]);
			}
			return tokens;
		}

		/// <summary>
		/// Greedy matching with a one-step lazy check, on positions relative to start. Only
		/// positions with three bytes available are searched. Each position is inserted after its
		/// search, because ChainIterator reads the chain's live counter.
		/// </summary>
		private TokenBuffer FindMatches(HashChain chain, byte[] data, int start, int count, out int hashedUpTo)
		{
			TokenBuffer tokens = new TokenBuffer();
			object pending = null;
			int position = 0;
			while (position < count - 2)
			{
				HashChain.ChainIterator iterator = chain.Find(data, start + position);
				if (iterator != null)
				{
					object found;
					if (pending != null)
					{
						found = pending;
						pending = null;
					}
					else
					{
						found = FindLongestMatch(data, start, count, position, iterator, 3);
					}
					Match match = (Match)found;
					bool useMatch = match.Length >= 3;
					// A match shorter than MaxLazy gives way to a literal if the next position has
					// a longer match. That longer match is kept in pending and reused on the next
					// pass without a new search. A minLength of match.Length+1 limits candidates
					// to those agreeing at that byte.
					if (useMatch && position < count - 3 && match.Length < settings.MaxLazy)
					{
						HashChain.ChainIterator nextIterator = chain.Find(data, start + position + 1);
						if (nextIterator != null)
						{
							Match nextMatch = FindLongestMatch(data, start, count, position + 1, nextIterator, match.Length + 1);
							if (nextMatch.Length > match.Length)
							{
								pending = nextMatch;
								useMatch = false;
							}
						}
					}
					if (useMatch)
					{
						// Only the first position of a match is hashed; Skip moves the counter
						// past the other Length-1 bytes. Example: a 5-byte match at 10 inserts 10,
						// skips 4 and resumes at 15.
						tokens.AddMatch(position - match.Position, match.Length);
						chain.Insert(data, start + position);
						position += match.Length;
						chain.Skip(match.Length - 1);
					}
					else
					{
						tokens.AddLiteral(data[start + position]);
						chain.Insert(data, start + position);
						position++;
					}
				}
				else
				{
					tokens.AddLiteral(data[start + position]);
					chain.Insert(data, start + position);
					position++;
				}
			}
			// Bytes after the loop stay unhashed; hashedUpTo marks them for the next Tokenize.
			hashedUpTo = start + position;
			for (; position < count; position++)
			{
				tokens.AddLiteral(data[start + position]);
			}
			return tokens;
		}

		/// <summary>
		/// Walks candidates from nearest to farthest and first compares the byte at checkIndex,
		/// since a candidate that differs there cannot beat the best. Lengths stop at 258 and at
		/// the end of the block. An equal length replaces the best, so ties go to the farther
		/// candidate. With no hit, it returns length 0 and position -1, which callers reject.
		/// </summary>
		private Match FindLongestMatch(byte[] data, int start, int count, int position, HashChain.ChainIterator iterator, int minLength)
		{
			int maxChain = settings.MaxChain;
			int bestLength = 0;
			int bestPosition = -1;
			int chainLength = 0;
			int checkIndex = minLength - 1;
			int current = start + position;
			while (iterator.MoveNext())
			{
				int length = 0;
				int candidate = position - iterator.Distance;
				// Once the byte to compare lies past the block, no candidate could be longer.
				if (position + checkIndex >= count)
				{
					break;
				}
				int source = start + candidate;
				if (data[source + checkIndex] == data[current + checkIndex])
				{
					while (length < 258 && position + length < count && data[source + length] == data[current + length])
					{
						length++;
					}
					if (length >= bestLength)
					{
						bestLength = length;
						checkIndex = length;
						bestPosition = candidate;
						if (bestLength >= settings.NiceLength)
						{
							break;
						}
					}
					// While the best is at least GoodLength, each agreeing candidate quarters the
					// budget: 256, then 64, then 16.
					if (bestLength >= settings.GoodLength)
					{
						maxChain >>= 2;
					}
				}
				if (++chainLength >= maxChain)
				{
					break;
				}
			}
			return new Match
			{
				Length = bestLength,
				Position = bestPosition
			};
		}

		private struct Match
		{
			public int Position;

			public int Length;
		}
	}

	/// <summary>
	/// heads holds, for each of 256 buckets, the latest counter value with that hash, with 65535
	/// marking an empty bucket. links is a ring of size entries. Each entry is the gap back to the
	/// previous position in its bucket, and 0 ends the chain. The counter is not a window index;
	/// Insert and Skip keep it in step.
	/// </summary>
	private sealed class HashChain
	{
		private int size;

		private ushort[] links;

		private int[] heads;

		private int position;

		internal HashChain(int size)
		{
			this.size = size;
			links = new ushort[this.size];
			heads = new int[256];
			for (int i = 0; i < 256; i++)
			{
				heads[i] = 65535;
			}
		}

		internal ChainIterator Find(byte[] data, int index)
		{
			int hash = Hash(data, index);
			// Returns null for an empty bucket or one whose latest entry is more than size back.
			// Since callers call this before inserting the same index, the distance is at least 1.
			return (heads[hash] == 65535 || position - heads[hash] > size) ? null : new ChainIterator(this, position - heads[hash]);
		}

		internal void Insert(byte[] data, int index)
		{
			int hash = Hash(data, index);
			// Gaps of size or more are stored as 0, so a chain never reaches past the ring.
			int slot = position % size;
			if (heads[hash] == 65535 || position - heads[hash] >= size)
			{
				links[slot] = 0;
			}
			else
			{
				links[slot] = (ushort)(position - heads[hash]);
			}
			heads[hash] = position;
			// At 2^24 the counter is pulled back by a multiple of size, so position % size and
			// every link slot stay the same. Example: 16777216 gives rebase 16744448, which is
			// 511*32768, and the counter drops to 32768.
			if (++position >= 16777216)
			{
				int rebase = position - size;
				rebase -= rebase % size;
				for (int i = 0; i < heads.Length; i++)
				{
					if (heads[i] >= rebase)
					{
						heads[i] -= rebase;
					}
					else
					{
						heads[i] = 0;
					}
				}
				position -= rebase;
			}
		}

		internal void InsertRange(byte[] data, int index, int count)
		{
			for (int i = 0; i < count; i++)
			{
				Insert(data, index + i);
			}
		}

		internal void Skip(int count)
		{
			position += count;
		}

		/// <summary>
		/// The index needs two bytes after it. Example: 65, 66, 67 sum to 198.
		/// </summary>
		private static int Hash(byte[] data, int index)
		{
			return (byte)(data[index] + data[index + 1] + data[index + 2]);
		}

		/// <summary>
		/// The first MoveNext yields Find's distance, and each later one adds the link stored for
		/// that older position. Iteration ends on a 0 link or a distance beyond size. It reads
		/// chain.position live, so it must finish before the next Insert or Skip.
		/// </summary>
		internal sealed class ChainIterator
		{
			private HashChain chain;

			private int distance;

			private int state;

			internal int Distance => distance;

			internal ChainIterator(HashChain chain, int distance)
			{
				this.chain = chain;
				this.distance = distance;
			}

			internal bool MoveNext()
			{
				if (state == 0)
				{
					state = 1;
					return true;
				}
				if (state != 1)
				{
					return false;
				}
				ushort step = chain.links[(chain.position - distance) % chain.size];
				if (step != 0)
				{
					distance += step;
					if (distance <= chain.size)
					{
						return true;
					}
				}
				state = 2;
				return false;
			}
		}
	}

	private sealed class SlidingWindow
	{
		private int capacity;

		private byte[] data;

		private int length;

		public byte[] Data => data;

		public int Capacity => capacity;

		public int Length => length;

		public SlidingWindow(int capacity)
		{
			this.capacity = capacity;
			data = new byte[capacity];
			length = 0;
		}

		/// <summary>
		/// No bounds check; Tokenize shifts first so the bytes fit.
		/// </summary>
		public void Append(byte[] source, int offset, int count)
		{
			Array.Copy(source, offset, data, length, count);
			length += count;
		}

		public void Shift(int count)
		{
			Array.Copy(data, count, data, 0, Length - count);
			length -= count;
		}
	}

	public sealed class TokenBuffer
	{
		/// <summary>
		/// Input bytes covered: one per literal, Length per match.
		/// </summary>
		internal int ByteCount;

		internal ep Symbols = new ep();

		internal ep ExtraBits = new ep();

		public TokenBuffer()
		{
		}

		public void AddLiteral(byte value)
		{
			Symbols.ಀ(value);
			ByteCount++;
		}

		/// <summary>
		/// Adds four Symbols entries in order: length code, length extra value, distance code,
		/// distance extra value, all taken from em.ಈ and em.ಉ. It also adds two ExtraBits entries
		/// holding their bit counts. CountFrequencies and WriteTokens depend on this order.
		/// </summary>
		public void AddMatch(int distance, int length)
		{
			em.ಈ(length, out var lengthCode, out var lengthExtra, out var lengthExtraBits);
			em.ಉ(distance, out var distCode, out var distExtra, out var distExtraBits);
			Symbols.ಀ((ushort)lengthCode);
			Symbols.ಀ((ushort)lengthExtra);
			ExtraBits.ಀ((byte)lengthExtraBits);
			Symbols.ಀ((ushort)distCode);
			Symbols.ಀ((ushort)distExtra);
			ExtraBits.ಀ((byte)distExtraBits);
			ByteCount += length;
		}

		/// <summary>
		/// A single entry of 256 that covers no bytes; WriteBlock adds it once per block.
		/// </summary>
		internal void AddEndOfBlock()
		{
			Symbols.ಀ(256);
		}
	}

	/// <summary>
	/// Packs bits lowest first and writes each finished byte at once, so at most 7 bits stay
	/// pending. BitsToByteBoundary is the number of bits left to fill the current byte: 3 pending
	/// gives 5, and 0 pending gives 0.
	/// </summary>
	private sealed class BitWriter
	{
		private uint bitBuffer;

		private int bitCount;

		private Stream output;

		internal Stream Output => output;

		internal int BitsToByteBoundary => (32 - bitCount) % 8;

		internal BitWriter(Stream stream)
		{
			output = stream;
		}

		internal void WriteFlag(bool value)
		{
			WriteBits(value ? 1 : 0, 1);
		}

		internal void WriteBits(int value, int count)
		{
			// checked makes a negative value throw OverflowException. value must fit in count
			// bits, or its higher bits reach later bytes. Example: pending 101 plus WriteBits(3,
			// 2) gives 11101, still under a byte, so nothing is written.
			uint buffer = bitBuffer | checked((uint)value) << bitCount;
			int total = bitCount + count;
			while (total >= 8)
			{
				Output.WriteByte((byte)buffer);
				buffer >>= 8;
				total -= 8;
			}
			bitBuffer = buffer;
			bitCount = total;
		}

		/// <summary>
		/// Reverses the low count bits so codes go out high bit first through the low-bit-first
		/// WriteBits. Example: 110 with count 3 becomes 011.
		/// </summary>
		internal void WriteBitsReversed(int value, int count)
		{
			int reversed = 0;
			for (int i = count - 1; i >= 0; i--)
			{
				reversed <<= 1;
				reversed |= (value & 1);
				value >>= 1;
			}
			WriteBits(reversed, count);
		}

		/// <summary>
		/// Pads the partial byte with zero bits and writes it; when already aligned it does
		/// nothing.
		/// </summary>
		internal void AlignToByte()
		{
			if (bitCount > 0)
			{
				Output.WriteByte((byte)bitBuffer);
				bitBuffer = 0u;
				bitCount = 0;
			}
		}
	}
}
