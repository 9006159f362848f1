#region Namespaces

using System;
using System.IO;
using System.ComponentModel;
using System.Collections.Generic;

#endregion

namespace Prirador.SharePoint.FileUploader {
    /// <summary>
    /// Base class for upload strategies. BeginUpload and CancelAsync do nothing here, and derived
    /// classes report their outcome through the Raise* helpers. All outcomes, including error and
    /// cancel, arrive through the single UploadCompleted event.
    /// </summary>
    internal class Uploader : IDisposable {

        #region Events

        public event EventHandler<AsyncCompletedEventArgs> UploadCompleted;

        public event EventHandler<ProgressChangedEventArgs> UploadProgress;

        #endregion

        #region Properties

        /// <summary>
        /// Gets the stream that represents the entire body of the request
        /// </summary>
        public Stream fileStream {
            get;
            protected set;
        }

        /// <summary>
        /// Gets the URL of the folder the file is uploaded to
        /// </summary>
        public string parentFolderUrl {
            get;
            protected set;
        }

        /// <summary>
        /// Gets metadata information related to the uploaded file
        /// </summary>
        public Dictionary<string, object> metaInfo {
            get;
            protected set;
        }

        /// <summary>
        /// Gets or sets a value that indicates wether versioning is allowed
        /// </summary>
        public bool allowVersions {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the mime-type for the uploaded file
        /// </summary>
        public string MimeType {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the name of the list where the file is uploaded to
        /// </summary>
        public string ListName {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the id of the item that is being attached
        /// </summary>
        public string ID {
            get;
            set;
        }

        public string SiteUrl {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets a value that indicates wether the uploader should check if the file that is being overwritten is
        /// checked out by another user
        /// </summary>
        public bool CheckIfFilesAreCheckedOut {
            get;
            set;
        }

        #endregion

        #region Methods

        /// <summary>
        /// The title argument and the current metaInfo are ignored; the metadata holds only Title,
        /// set to the file name without its extension, so "report.pdf" gives "report".
        /// </summary>
        public void UploadFile(Stream fileStream, string parentFolderUrl, string fileName, string listItemId, string title) {
            var metadata = new Dictionary<string, object> { { "Title", Path.GetFileNameWithoutExtension(fileName) } };
            this.BeginUpload(fileStream, parentFolderUrl, fileName, listItemId, metadata);
        }

        /// <summary>
        /// Uploads a file asynchronously.
        /// </summary>
        /// <param name="fileStream">The stream containing the file to be uploaded.</param>
        /// <param name="parentFolderUrl">The URL of the document library.</param>
        /// <param name="fileName">The name of the file to be created.</param>
        /// <param name="listItemId">The id of the list item.</param>
        /// <param name="metaInfo">A collection of metadata values to be attached to the uploaded file.</param>
        public virtual void BeginUpload(Stream fileStream, string parentFolderUrl, string fileName, string listItemId, Dictionary<string, object> metaInfo) { }

        /// <summary>
        /// Cancels a pending upload operation
        /// </summary>
        public virtual void CancelAsync() { }

        /// <summary>
        /// Raises the Error event
        /// </summary>
        /// <param name="ex">The exception that was thrown.</param>
        protected virtual void RaiseError(Exception ex) {
            // An error is reported as Cancelled = false with Error set, so handlers must check
            // Error before treating the event as a success.
            if (this.UploadCompleted != null) {
                this.UploadCompleted(this, new AsyncCompletedEventArgs(ex, false, null));
            }
        }

        /// <summary>
        /// Raises the Cancelled event
        /// </summary>
        /// <param name="ex">An error, if one ocurred while raising the Cancel event.</param>
        protected virtual void RaiseCancel(Exception ex) {
            // A cancel is reported as Cancelled = true, and Error may be null or may carry a
            // failure that occurred while cancelling.
            if (this.UploadCompleted != null) {
                this.UploadCompleted(this, new AsyncCompletedEventArgs(ex, true, null));
            }
        }

        /// <summary>
        /// Raises the Complete event
        /// </summary>
        protected virtual void RaiseComplete() {
            if (this.UploadCompleted != null) {
                this.UploadCompleted(this, new AsyncCompletedEventArgs(null, false, null));
            }
        }

        /// <summary>
        /// Raises the Progress event
        /// </summary>
        /// <param name="progressPercentage"></param>
        protected virtual void RaiseProgress(int progressPercentage) {
            // The percentage is passed through unchecked; no 0 to 100 range is enforced here.
            if (this.UploadProgress != null) {
                this.UploadProgress(this, new ProgressChangedEventArgs(progressPercentage, null));
            }
        }

        /// <summary>
        /// Derived classes override this to release resources. The explicit IDisposable
        /// implementation forwards here, so calls made through the interface reach the override.
        /// </summary>
        protected virtual void Dispose() {
        }

        void IDisposable.Dispose() {
            Dispose();
        }

        #endregion
    }

}
