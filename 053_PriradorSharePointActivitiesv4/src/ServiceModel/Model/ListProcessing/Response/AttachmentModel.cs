using System;
using System.Runtime.Serialization;

using Microsoft.SharePoint;

using Prirador.SharePoint.Activities.v4.Helper;

namespace Prirador.SharePoint.Activities.v4.ServiceModel.Model.ListProcessing.Response
{
    /// <summary>
    /// Attachment model
    /// </summary>
    [DataContract]
    public class AttachmentModel
    {
        /// <summary>
        /// Attached file name
        /// </summary>
        [DataMember]
        public string FileName { get; set; }

        /// <summary>
        /// File path
        /// </summary>
        [DataMember]
        public string ServerRelativeURL { get; set; }

        /// <summary>
        /// Absolute URL
        /// </summary>
        [DataMember]
        public string AbsoluteURL { get; set; }

        /// <summary>
        /// File author
        /// </summary>
        [DataMember]
        public string Author { get; set; }

        /// <summary>
        /// File size
        /// </summary>
        [DataMember]
        public long Length { get; set; }

        /// <summary>
        /// File creation time
        /// </summary>
        [DataMember]
        public DateTime TimeCreated { get; set; }

        /// <summary>
        /// File last modified date
        /// </summary>
        [DataMember]
        public DateTime TimeLastModified { get; set; }

        /// <summary>
        /// AttachmentModel constructor
        /// </summary>
        /// <param name="file">Target sp file</param>
        public AttachmentModel(SPFile file)
        {
            // The existence check must run before any property below is read.
            Validation.FileExists(file);
            FileName = file.Name;
            ServerRelativeURL = file.ServerRelativeUrl;
            // Stores only the author's display name, not the user object.
            Author = file.Author.Name;
            // Size in bytes.
            Length = file.Length;
            TimeCreated = file.TimeCreated;
            TimeLastModified = file.TimeLastModified;
            // Built from the file's own web, so the URL points into the web that holds the file,
            // not the caller's web.
            AbsoluteURL = file.Web.BuildAbsoluteURL(file.Url);
        }
    }
}
