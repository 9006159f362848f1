using System;
using System.IO;

namespace Prirador.Sharepoint.Activities.Net.Mail {
    /// <summary>
    /// Attachment of an e-mail message.
    /// </summary>
    internal class MailAttachment : IDisposable {
        /// <summary>
        /// Initializes a new instance of the MailAttachment class with the specified content type and path of file.
        /// </summary>
        /// <param name="contentType">The MIME content type of the attachment.</param>
        /// <param name="filePath">The full path and name to the file to use as the data source for this attachment. This file must exist before you call this method.</param>
        /// <exception cref="ArgumentNullException">The contentType or filePath is null-reference.</exception>
        /// <exception cref="FileNotFoundException">The file not found.</exception>
        public MailAttachment(string contentType, string filePath) {
            content = new MemoryStream();

            if (contentType == null) {
                throw new ArgumentNullException("contentType");
            }
            if (filePath == null) {
                throw new ArgumentNullException("filePath");
            }
            this.contentType = contentType;
            // Only the file name is kept; the directory part of the path is dropped.
            fileName = Path.GetFileName(filePath);
            // The file is opened read-only and closed once copied, so the attachment does not keep
            // the file open or locked.
            using (var fileStream = File.OpenRead(filePath)) {
                ReadContent(fileStream);
            }
        }

        /// <summary>
        /// Initializes a new instance of the MailAttachment class with the specified content type, name, and content.
        /// </summary>
        /// <param name="contentType">The MIME content type of the attachment.</param>
        /// <param name="name">The name to use when this attachment is persisted to a file.</param>
        /// <param name="data">The System.IO.Stream that contains the content of this attachment.</param>
        public MailAttachment(string contentType, string name, Stream data) {
            content = new MemoryStream();

            if (contentType == null) {
                throw new ArgumentNullException("contentType");
            }
            if (name == null) {
                throw new ArgumentNullException("name");
            }
            if (data == null) {
                throw new ArgumentNullException("data");
            }
            this.contentType = contentType;
            fileName = name;
            // Reads from the stream's current position to its end. The caller keeps ownership of
            // data, which is not disposed here.
            ReadContent(data);
        }
        #region Public members

        /// <summary>
        /// Disposes an attachment instance.
        /// </summary>
        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Gets and sets the file name.
        /// </summary>
        public string FileName {
            get { return fileName; }
            set { fileName = value; }
        }

        /// <summary>
        /// Gets and sets the content type.
        /// </summary>
        public string ContentType {
            get { return contentType; }
            set { contentType = value; }
        }
        #endregion
        
        #region Protected members

        /// <summary>
        /// Disposes an attachment instance.
        /// </summary>
        /// <param name="freeManagedResources">Specifies whether free managed resources.</param>
        protected virtual void Dispose(bool freeManagedResources) {
            if (freeManagedResources) {
                content.Dispose();
            }
        }
        #endregion

        #region Internal memebers

        internal byte[] GetContent() {
            // Returns the stream's internal buffer, not a copy, so changes to the array change the
            // attachment content. Its length equals the content length only because ReadContent
            // trims the capacity.
            return content.GetBuffer();
        }

        private void ReadContent(Stream data) {
            const int bufferSize = 1024 * 100;
            var readBuffer = new byte[bufferSize];
            int count;
            do {
                // Read may return fewer bytes than requested before the end, so the loop stops
                // only when it returns 0. For example, 250,000 bytes arrive as 102,400, 102,400,
                // 45,600 and then 0.
                count = data.Read(readBuffer, 0, readBuffer.Length);
                // On the last pass count is 0, and the write adds nothing.
                content.Write(readBuffer, 0, count);
            } while (count > 0);

            content.Flush();
            // Trims the capacity to the length so GetBuffer has no unused trailing bytes. Without
            // this, a 250,000-byte content could return a larger buffer padded with zeros.
            content.Capacity = (int)content.Length;
        }
        #endregion

        #region  Privated memebers
        
        private string contentType;
        private string fileName;
        private MemoryStream content;

        #endregion
    }
}
