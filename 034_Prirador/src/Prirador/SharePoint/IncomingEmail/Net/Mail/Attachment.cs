/*
 * Holds attachment content fully in memory. Either constructor copies the whole source, a file or
 * a stream, into a private MemoryStream at once and trims its capacity, so GetData can return the
 * stream's buffer as exactly the content bytes. Dispose releases that stream.
 */
using System;
using System.IO;

namespace Prirador.SharePoint.IncomingEmail.Net.Mail
{
    public class Attachment : IDisposable
    {
        MemoryStream stream = new MemoryStream();

        public string ContentType { get; set; }

        public string Name { get; set; }

        public Attachment(string contentType, string filePath)
        {
            if (contentType == null)
            {
                throw new ArgumentNullException("contentType");
            }

            if (filePath == null)
            {
                throw new ArgumentNullException("filePath");
            }

            ContentType = contentType;
            // Only the file-name part of the path becomes Name. The file is closed as soon as its
            // bytes are copied.
            Name = Path.GetFileName(filePath);

            using (Stream file = File.OpenRead(filePath))
            {
                Fill(file);
            }
        }

        public Attachment(string contentType, string name, Stream data)
        {
            if (contentType == null)
            {
                throw new ArgumentNullException("contentType");
            }

            if (name == null)
            {
                throw new ArgumentNullException("name");
            }

            if (data == null)
            {
                throw new ArgumentNullException("data");
            }

            ContentType = contentType;
            Name = name;

            // Copies from the stream's current position to its end and leaves the caller's stream
            // open.
            Fill(data);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool freeManagedResources)
        {
            if (freeManagedResources)
            {
                stream.Dispose();
            }
        }

        internal byte[] GetData()
        {
            // Returns the stream's own array, not a copy, so writing into it changes the
            // attachment's content.
            return stream.GetBuffer();
        }

        private void Fill(Stream data)
        {
            byte[] buffer = new byte[1024 * 100];
            int bytesRead = 0;

            do
            {
                // A read returning zero ends the loop, and that last zero-length Write adds
                // nothing.
                bytesRead = data.Read(buffer, 0, buffer.Length);

                stream.Write(buffer, 0, bytesRead);
            }
            while (bytesRead > 0);

            stream.Flush();
            // Without this trim GetBuffer would include unused capacity. For example, 150,000
            // bytes arrive as 102,400 and 47,600, the buffer grows to 204,800, and this cuts it
            // back to 150,000. An empty source leaves an empty array.
            stream.Capacity = (int)stream.Length;
        }
    }
}
