using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Windows.Threading;

namespace Prirador.SharePoint.FileUploader
{
    /// <summary>
    /// A file the user picked, dropped or registered from script (written from MainPage's and PropertyWindow's use):
    /// its name, size, content (a FileInfo, or a buffer after a resize or a script registration), its metadata and
    /// its upload state, shown in the file grid.
    /// </summary>
    public class FileElement : INotifyPropertyChanged
    {
        /// <summary>The characters SharePoint does not allow in a file name.</summary>
        private static readonly char[] InvalidChars = { '~', '"', '#', '%', '&', '*', ':', '<', '>', '?', '/', '\\', '{', '|', '}' };

        private readonly Dispatcher dispatcher;
        private UploadStatus status;
        private int progressPercentage;
        private string error;

        public FileElement(string siteUrl, Dispatcher dispatcher, string fileName, long fileSize, byte[] data)
        {
            this.dispatcher = dispatcher;
            Id = Guid.NewGuid();
            SiteUrl = siteUrl;
            Name = fileName;
            Length = fileSize;
            DataBuffer = data;
            MetaInformation = new Dictionary<string, object>();
            IsValidRequiredFields = true;
        }

        public FileElement(string siteUrl, Dispatcher dispatcher, string fileName, FileInfo fileInfo)
            : this(siteUrl, dispatcher, fileName, fileInfo.Length, null)
        {
            FileInfo = fileInfo;
        }

        public Guid Id { get; private set; }
        public string SiteUrl { get; private set; }
        public string Name { get; private set; }
        public long Length { get; set; }
        public FileInfo FileInfo { get; set; }
        public byte[] DataBuffer { get; set; }
        public Dictionary<string, object> MetaInformation { get; private set; }
        public bool IsValidRequiredFields { get; set; }

        /// <summary>The extension in lower case without its dot ("jpg"); empty for none.</summary>
        public string Extension { get { return Path.GetExtension(Name).TrimStart('.').ToLowerInvariant(); } }

        public UploadStatus Status { get { return status; } set { status = value; Changed("Status"); } }
        public int ProgressPercentage { get { return progressPercentage; } set { progressPercentage = value; Changed("ProgressPercentage"); } }
        public string Error { get { return error; } set { error = value; Changed("Error"); } }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>Raised on the UI thread: uploads report from their own threads.</summary>
        private void Changed(string name)
        {
            var handler = PropertyChanged;
            if (handler == null) return;
            if (dispatcher == null || dispatcher.CheckAccess()) handler(this, new PropertyChangedEventArgs(name));
            else dispatcher.BeginInvoke(new Action(() => handler(this, new PropertyChangedEventArgs(name))));
        }

        /// <summary>The name with each character SharePoint does not allow in a file name replaced by '_'.</summary>
        public static string EncodeStringBigChars(string fileName)
        {
            foreach (char c in InvalidChars)
            {
                fileName = fileName.Replace(c, '_');
            }
            return fileName;
        }

        /// <summary>A size as people read it: "512 B", "1.5 KB", "2.3 MB".</summary>
        public static string GetFileLengthString(long length)
        {
            if (length < 1024) return length + " B";
            if (length < 1024 * 1024) return (length / 1024.0).ToString("0.#") + " KB";
            return (length / 1024.0 / 1024.0).ToString("0.#") + " MB";
        }
    }

    /// <summary>The files of the upload grid.</summary>
    public class FileElementCollection : ObservableCollection<FileElement>
    {
    }
}
