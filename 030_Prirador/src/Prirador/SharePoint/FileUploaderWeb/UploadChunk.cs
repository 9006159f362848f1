using System;

namespace Prirador.SharePoint.FileUploaderWeb
{
    /// <summary>
    /// One request of a chunked upload (ChunkFileUploadClient): the upload's id (uid), the whole file's length (fl),
    /// this chunk's offset in the file (ol) and its bytes. Written from IFileTemporaryStorage's use of it.
    /// </summary>
    internal sealed class UploadChunk
    {
        public Guid Uid { get; set; }
        public long FileLength { get; set; }
        public long Offset { get; set; }
        public byte[] Data { get; set; }
    }
}
