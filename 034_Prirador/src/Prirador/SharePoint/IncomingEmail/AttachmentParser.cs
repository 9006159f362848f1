/*
 * Reads TNEF data held fully in memory and records where each embedded file's bytes lie, so they
 * can be copied out later by index or by descriptor. Load wraps the bytes in a MemoryStream. Parse
 * finds the signature, then walks level-tagged attributes: attachment-level ones go to
 * ReadAttachmentAttribute, and all others are skipped. A data attribute opens a pending entry
 * holding an offset and a length, and a later title or property attribute names that entry and
 * stores it in the lookup tables. Parse must run before the extract methods, which read from the
 * same stream and then restore its position.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Collections;

namespace Prirador.SharePoint.IncomingEmail
{
    /// <summary>
    /// Parses TNEF data and extracts the attached files</summary>
    internal class AttachmentParser
    {
        #region subclasses

        /// <summary>
        /// TNEF record types</summary>
        public enum AttachmentRecordType : short
        {
            Empty = 0,
            Continue = 0x1,
            Terminate = 0x2,
            Padding = 0x3,
            Header = 0x4,
            Footer = 0x5,
            Comment = 0x6,
            Alignment = 0x7,
            Checksum = 0x000a,
            Version = 0x000b,
            Extension = 0x000d,
            Flags = 0x0014,
            Length = 0x1e,
            Count = 0x1f,
            Offset = 0x40,
            Timestamp = 0x48,
            Signature = 0x102,
        }

        /// <summary>
        /// Holds the absolute stream offset and byte count of one file's data, as found while
        /// parsing; no bytes are copied until an extract method asks for them.
        /// </summary>
        private class AttachmentEntry
        {
            public int DataOffset;
            public int DataLength;
        }
        #endregion

        #region Constants
        private const int TnefSignature = 0x223e9f78;
        private const int LevelMessage = 0x00000001;
        private const int LevelAttachment = 0x00000002;
        /// <summary>
        /// The high 16 bits of an attribute id carry its type, and SkipAttribute masks with
        /// 0xffff0000 to compare against these four values.
        /// </summary>
        private const int AttributeTypeString = 0x00010000;
        private const int AttributeTypeByte = 0x00060000;
        private const int AttributeTypeWord = 0x00070000;
        private const int AttributeTypeDword = 0x00080000;
        private const int ExtendedAttribute = 0x00089006;
        private const int MessageClassWordAttribute = 0x00078008;
        private const int MessageClassAttribute = 0x00088004;
        private const int AttachmentTitleAttribute = 0x00018010;
        private const int AttachmentDataAttribute = 0x0006800f;
        #endregion

        /// <summary>
        /// The stream is shared by parsing and extraction; its position is the parse cursor.
        /// </summary>
        private Stream stream;
        /// <summary>
        /// Upper bound for every bounds check in ReadBytes, FindSignature and the name-length
        /// check.
        /// </summary>
        private int streamLength;
        private string messageClass;
        /// <summary>
        /// Starts at 0, so by default Parse reads the signature and requires it to match.
        /// </summary>
        private int parseStage;
        /// <summary>
        /// Set when a data attribute is read and cleared once a title or property name claims it;
        /// while it is non-null, the next name found is attached to it.
        /// </summary>
        private AttachmentEntry currentEntry;

        /// <summary>
        /// Open a file and load its content</summary>
        public static AttachmentParser FromFile(string path)
        {
            if (path == null)
            {
                throw new ArgumentNullException("path");
            }

            // The whole file is read into memory and closed by the using block before the parser
            // is returned, so the parser keeps no file handle.
            using (BinaryReader reader = new BinaryReader(File.Open(path, FileMode.Open, FileAccess.Read)))
            {
                AttachmentParser parser = new AttachmentParser(reader.ReadBytes((int)reader.BaseStream.Length));
                return parser;
            }
        }

        /// <summary>
        /// attachments keeps the order in which files were named, and the Attachments indexes
        /// follow that order. attachmentEntries is keyed by file name, so names must be unique;
        /// this is why the title and property paths prefix or check for duplicates before adding.
        /// </summary>
        private ArrayList attachments = new ArrayList();
        private Hashtable attributes = new Hashtable();
        private Hashtable attachmentEntries = new Hashtable();

        /// <summary>
        /// Opens the tnef data given the file's bytes</summary>
        /// <param name="data">The complete file</param>
        public AttachmentParser(byte[] data)
        {
            Load(data);
        }

        #region Properties

        /// <summary>
        /// Gets and sets the current parse stage</summary>
        protected int ParseStage
        {
            get { return parseStage; }
            set { parseStage = value; }
        }

        /// <summary>
        /// Gets the attachments list</summary>
        public AttachmentInfo[] Attachments
        {
            // Builds a new array on each call, so callers may index it freely without changing the
            // parser's list.
            get { return (AttachmentInfo[]) attachments.ToArray(typeof(AttachmentInfo)); }
        }

        #endregion

        #region Protected
        /// <summary>
        /// Loads the data and prepares for extraction</summary>
        private bool Load(byte[] data)
        {
            // Only wraps the data in a stream; nothing is parsed until Parse is called.
            stream = new MemoryStream(data);
            streamLength = data.Length;
            return true;
        }

        /// <summary>
        /// Extracts one attached file, given its index</summary>
        public byte[] GetAttachmentData(int index)
        {
            // The index selects a name from Attachments, and the offset and length are then looked
            // up by that name.
            string fileName = Attachments[index].FileName;

            AttachmentEntry entry = (AttachmentEntry)attachmentEntries[fileName];
            byte[] data = new byte[entry.DataLength];

            // Saving and restoring the position leaves the parse cursor where it was, so
            // extraction does not disturb a parse.
            long position = stream.Position;
            stream.Position = entry.DataOffset;
            stream.Read(data, 0, entry.DataLength);
            stream.Position = position;

            return data;
        }



        /// <summary>
        /// Extracts one attached file, given its info</summary>
        public byte[] GetAttachmentBytes(AttachmentInfo info)
        {
            if (info == null)
            {
                throw new ArgumentNullException("info");
            }
            // Works like GetAttachmentData, but the lookup uses the descriptor's name, which must
            // be one registered during parsing.
            string fileName = info.FileName;

            AttachmentEntry entry = (AttachmentEntry)attachmentEntries[fileName];
            byte[] data = new byte[entry.DataLength];

            long position = stream.Position;
            stream.Position = entry.DataOffset;
            stream.Read(data, 0, entry.DataLength);
            stream.Position = position;

            return data;
        }

        /// <summary>
        /// Parse the probably valid TNEF </summary>
        public bool Parse()
        {
            try
            {
                byte[] buffer = new byte[4];
                if (FindSignature())
                {
                    int value;
                    // At stage 0 the first four bytes must equal TnefSignature. At stage 1 they
                    // are read but not checked. At stage 2 and above they are not read here.
                    if (ParseStage < 2)
                    {
                        value = ReadInt32();
                        if (ParseStage < 1 && value != TnefSignature)
                        {
                            return false;
                        }
                    }
                    // Check for key
                    value = ReadInt16();

                    // After the signature, two more bytes are consumed as a key. Each loop pass
                    // then reads one level byte that chooses the reader for the attribute that
                    // follows. The loop ends when no byte remains, and any level other than 1 or 2
                    // makes Parse return false.
                    while (ReadBytes(buffer, 1) != 0)
                    {
                        value = buffer[0];
                        switch (value)
                        {
                            case LevelMessage:
                                ReadMessageAttribute();
                                break;
                            case LevelAttachment:
                                ReadAttachmentAttribute();
                                break;
                            default:
                                return false;
                        }
                    }

                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Any exception during parsing is written to the trace and reported as false, not
                // rethrown.
                System.Diagnostics.Trace.WriteLine(ex, "ThefParser");
                return false;
            }
        }

        /// <summary>
        /// Scans the current Stream for a valid TNEF signature</summary>
        /// <remarks>The stream is no longer positionned at the beginning</remarks>
        protected bool FindSignature()
        {
            bool found = false;
            long offset = 0;

            try
            {
                offset = 0;
                while (true)
                {
                    // Tries each offset in turn. For example, if the signature starts at offset 3,
                    // reads at offsets 0, 1 and 2 fail, and the read at offset 3 matches. The scan
                    // stops when fewer than four bytes remain.
                    if (offset + 4 > streamLength || stream.Seek(offset, SeekOrigin.Begin) == -1)
                    {
                        return false;
                    }
                    int signature = ReadInt32();
                    if (signature == TnefSignature)
                    {
                        break;
                    }

                    offset++;
                }
                found = true;
            }
            catch (Exception)
            {
                found = false;
            }

            // The position goes back to the match offset, so Parse reads the signature again as
            // its first value.
            stream.Position = offset;
            return found;
        }

        /// <summary>
        /// Returns the content type for the file; none is computed</summary>
        private string GetContentType(string fileName)
        {
            return String.Empty;
        }

        /// <summary>
        /// Reads one attribute of the attachment level</summary>
        private void ReadAttachmentAttribute()
        {
            // A 4 KB scratch buffer is shared by the cases below; file data larger than this is
            // skipped in chunks.
            byte[] buffer = new byte[0x1000];
            int length;
            int chunk;
            int attribute = ReadInt32();
            switch (attribute)
            {
                // The stored length counts a trailing terminator byte, so length minus one bytes
                // become the class name; a length of 9 gives an 8-character name. The two bytes
                // after each attribute's value are consumed by the final ReadInt16.
                case MessageClassAttribute:
                    /* Message Class Attribute */

                    length = ReadInt32();
                    ReadBytes(buffer, length);
                    byte[] classBytes = new byte[length - 1];
                    Array.Copy(buffer, classBytes, length - 1);
                    messageClass = System.Text.Encoding.Default.GetString(classBytes);
                    ReadInt16();
                    break;

                case AttachmentTitleAttribute:
                    length = ReadInt32();
                    ReadBytes(buffer, length);
                    byte[] titleBytes = null;
                    string title = null;
                    // A length of 0 or 1 holds at most the terminator, so the title stays null and
                    // the placeholder below is used.
                    if (length > 1)
                    {
                        titleBytes = new byte[length - 1];
                        Array.Copy(buffer, titleBytes, length - 1);
                    }

                    if (titleBytes != null)
                    {
                        title = System.Text.Encoding.Default.GetString(titleBytes);
                    }

                    if (string.IsNullOrEmpty(title))
                    {
                        // With no usable title, a placeholder is built from the entry count: with
                        // 0 entries it is "Unknown1.dat". The property scan later looks for this
                        // prefix so it can rename the entry.
                        title = string.Format("Unknown{0}.dat", attachmentEntries.Count + 1);
                    }
                    // A title is registered only if a data attribute came before it; otherwise it
                    // is read and dropped.
                    if (currentEntry != null)
                    {
                        if (attachmentEntries.ContainsKey(title))
                        {
                            // A duplicate key would make Hashtable.Add throw, so a clash is
                            // prefixed with the count plus one. With one entry already named
                            // "a.txt", a second "a.txt" becomes "2_a.txt".
                            title = string.Format("{0}_{1}", attachmentEntries.Count + 1, title);
                        }
                        AttachmentInfo info = new AttachmentInfo(title, GetContentType(title), currentEntry.DataLength);
                        attachments.Add(info);
                        attachmentEntries.Add(title, currentEntry);
                        currentEntry = null;
                    }
                    ReadInt16();
                    break;

                // Records where the data starts and how long it is, then advances over it in
                // buffer-sized reads. For example, a length of 10000 is read as 4096, 4096 and
                // 1808.
                case AttachmentDataAttribute: // attachment data
                    length = ReadInt32();
                    currentEntry = new AttachmentEntry();
                    currentEntry.DataLength = length;
                    currentEntry.DataOffset = (int)stream.Position;
                    for (int read = 0; read < length; read += chunk)
                    {
                        chunk = length - read;
                        if (chunk > buffer.Length)
                        {
                            chunk = buffer.Length;
                        }
                        ReadBytes(buffer, chunk);
                    }
                    ReadInt16();
                    break;

                // Scans the property bytes for the marker followed by a file name. The scan runs
                // only if the last registered file has a placeholder name or a data entry is still
                // waiting for a name.
                case 430085:    /* attachment properties, scanned for the file name */
                    length = ReadInt32();
                    byte[] marker = { 0x07, 0x37, 0x01, 0x00, 0x00, 0x00 };
                    int matched = 0;
                    bool renameLast = LastAttachmentIsUnnamed();
                    for (int index = 0; index < length; index++)
                    {
                        int current = ReadByte();
                        if (renameLast || currentEntry != null)
                        {
                            // Counts consecutive marker bytes matched so far; any mismatch
                            // restarts the count at zero.
                            if (matched < marker.Length)
                            {
                                if (marker[matched] == current)
                                {
                                    matched++;
                                }
                                else
                                {
                                    matched = 0;
                                }
                            }

                            if (matched == marker.Length)
                            {
                                int nameLength;
                                // The four bytes after the marker are combined into the name's
                                // length.
                                nameLength = ReadByte();
                                nameLength = nameLength + (ReadByte() << 8);
                                nameLength = nameLength + (ReadByte() << 16);
                                nameLength = nameLength + ReadByte();

                                // The name is read only if its length is positive and fits in the
                                // bytes left in the stream.
                                if (nameLength > 0 && nameLength <= streamLength - stream.Position)
                                {
                                    byte[] nameBytes = new byte[nameLength];
                                    ReadBytes(nameBytes, nameLength);
                                    // The last byte of the name is the terminator and is left out
                                    // of the string.
                                    string name = System.Text.Encoding.Default.GetString(nameBytes,0,nameLength-1);

                                    if (!string.IsNullOrEmpty(name))
                                    {
                                        // With no pending entry, the last placeholder-named file
                                        // is renamed in both tables. Its table key is moved only
                                        // if the new name is not already a key, so Add cannot
                                        // throw.
                                        if (currentEntry == null) {
                                            AttachmentInfo info = (AttachmentInfo)attachments[attachments.Count - 1];
                                            attachments[attachments.Count - 1] = new AttachmentInfo(name, GetContentType(name), info.Size);
                                            object entry = attachmentEntries[info.FileName];
                                            if (entry != null && !attachmentEntries.ContainsKey(name))
                                            {
                                                attachmentEntries.Remove(info.FileName);
                                                attachmentEntries.Add(name, entry);
                                            }
                                        } else {
                                            AttachmentInfo info = new AttachmentInfo(name, GetContentType(name), currentEntry.DataLength);
                                            attachments.Add(info);
                                            attachmentEntries.Add(name, currentEntry);
                                            currentEntry = null;
                                        }
                                    }
                                    // Advances the loop counter past the length bytes and the name
                                    // read inside the loop, so the counter stays in step with the
                                    // bytes consumed from the stream.
                                    index += 4;
                                    index += nameLength;
                                }
                                // Only one rename is applied per property attribute.
                                renameLast = false;
                            }
                        }
                    }

                    ReadInt16();
                    break;

                default:
                    SkipAttribute(attribute);
                    break;
            }
            return;
        }

        private bool LastAttachmentIsUnnamed()
        {
            // Depends on the "Unknown" placeholder prefix set in the title case; a real file name
            // starting with that word also counts as unnamed.
            return attachments.Count > 0 && ((AttachmentInfo)attachments[attachments.Count - 1]).FileName.StartsWith("Unknown");
        }

        /// <summary>
        /// Reads one attribute of the message level</summary>
        private void ReadMessageAttribute()
        {
            // No message-level attribute is kept; each one is read past.
            int attribute = ReadInt32();
            SkipAttribute(attribute);
        }

        /// <summary>
        /// Generic case. skips all other non interesting Tnef streams</summary>
        private void SkipAttribute(int attribute)
        {
            int length = ReadInt32(), index;
            // The buffer size is clamped to the range from zero to the stream length, so a
            // negative or oversized declared length cannot cause a large allocation.
            byte[] buffer = new byte[Math.Max(0, Math.Min(length, streamLength))];
            // The type in the high bits only changes the read granularity used to step over the
            // value.
            switch (attribute & 0xffff0000)
            {
                case AttributeTypeString:
                    ReadBytes(buffer, length);
                    break;
                case AttributeTypeByte:
                    for (index = 0; index < length; index++)
                    {
                        ReadByte();
                    }

                    break;

                case AttributeTypeWord:
                    for (index = 0; index < length; index += 2)
                    {
                        if (length == 1)
                        {
                            ReadByte();
                        }
                        else
                        {
                            ReadInt16();
                        }
                    }

                    break;

                case AttributeTypeDword:
                    for (index = 0; index < length; index += 4)
                    {
                        if (length == 1)
                        {
                            ReadByte();
                        }
                        else if (length == 2)
                        {
                            ReadInt16();
                        }
                        else
                        {
                            ReadInt32();
                        }
                    }

                    break;

                default:
                    ReadBytes(buffer, length);
                    break;
            }
            // Consumes the two bytes that follow every attribute's value, keeping the cursor on
            // the next level byte.
            ReadInt16();
        }
        #endregion

        #region Private
        private int ToInt32(byte[] bytes)
        {
            // Little-endian: the bytes {1, 2, 0, 0} give 1 + 2×256 = 513.
            return bytes[0] + (bytes[1] << 8) + (bytes[2] << 16) + (bytes[3] << 24);
        }
        private Int16 ToInt16(byte[] bytes)
        {
            return (Int16)(bytes[0] + (bytes[1] << 8));
        }

        /// <summary>
        /// When fewer than four bytes remain, nothing is consumed and 1 is returned in place of a
        /// value.
        /// </summary>
        private int ReadInt32()
        {
            byte[] bytes = new byte[4];
            if (ReadBytes(bytes, 4) != 1)
            {
                return 1;
            }
            return ToInt32(bytes);
        }


        private int ReadInt16()
        {
            byte[] bytes = new byte[2];
            if (ReadBytes(bytes, 2) != 1)
            {
                return 1;
            }

            return ToInt16(bytes);
        }

        /// <summary>
        /// Reads one byte from the input stream</summary>
        /// <returns>The byte read</returns>
        private int ReadByte()
        {
            byte[] bytes = new byte[1];
            if (ReadBytes(bytes, 1) != 1)
            {
                return 1;
            }

            return bytes[0];
        }

        /// <summary>
        /// Reads multiple bytes from the Tnef input stream</summary>
        /// <param name="count">Number of bytes to read</param>
        /// <returns>1 if the bytes were indeed read, otherwise 0</returns>
        private int ReadBytes(byte[] buffer, int count)
        {
            try
            {
                // The read happens only if all count bytes remain, so partial reads never occur;
                // otherwise 0 is returned and the position is unchanged.
                if (stream.Position + count <= streamLength)
                {
                    stream.Read(buffer, 0, count);
                    return 1;
                }

                return 0;
            }
            catch (Exception)
            {
                return 0;
            }
        }
        #endregion
    }
}
