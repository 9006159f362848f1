using System;
using System.IO;
using System.Text;

namespace Prirador.SharePoint.Activities.v4.InfoPath
{
    /// <summary>
    /// An InfoPath file attachment (defined nowhere; written from PriradorMailMessage): base64 of a 16-byte header, the
    /// file size, the name length in characters, the name (UTF-16, ending in a null) and the file's bytes.
    /// </summary>
    internal class InfoPathAttachmentDecoder
    {
        internal InfoPathAttachmentDecoder(string base64EncodedString)
        {
            using (var reader = new BinaryReader(new MemoryStream(Convert.FromBase64String(base64EncodedString))))
            {
                reader.ReadBytes(16);
                var size = (int)reader.ReadUInt32();
                var nameLength = (int)reader.ReadUInt32() * 2;
                Filename = Encoding.Unicode.GetString(reader.ReadBytes(nameLength), 0, nameLength - 2);
                DecodedAttachment = reader.ReadBytes(size);
            }
        }

        internal string Filename { get; private set; }
        internal byte[] DecodedAttachment { get; private set; }
    }
}
