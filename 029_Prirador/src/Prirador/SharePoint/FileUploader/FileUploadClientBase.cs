using System.Collections.Generic;
using System.IO;

namespace Prirador.SharePoint.FileUploader
{
    /// <summary>
    /// What an upload strategy (ChunkFileUploadClient) sends (written from its use there): the file, its folder, name,
    /// item id and metadata, the overwrite choice, the request digest and the options serialized for the handler.
    /// The events and their raising come from Uploader.
    /// </summary>
    internal abstract class FileUploadClientBase : Uploader
    {
        protected Stream FileStream { get; set; }
        protected string ParentFolderUrl { get; set; }
        protected string FileName { get; set; }
        protected string ListItemId { get; set; }
        protected Dictionary<string, object> MetaInfo { get; set; }
        public bool Overwrite { get; set; }
        public string RequestDigest { get; set; }
        /// <summary>Whether the user may set properties for all files (the settings' ShowSetAllFilesProperties).</summary>
        public bool ShowSetproperty { get; set; }
        /// <summary>The upload options sent as the handler's props argument.</summary>
        public string SerializedOptions { get; set; }
    }
}
