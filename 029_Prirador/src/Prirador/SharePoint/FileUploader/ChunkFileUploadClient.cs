/*
 * Uploads a stream to a server-side handler in sequential chunks, one POST per chunk, driven by a
 * small state machine. BeginUpload stores the inputs and sets the Initial state. ContinueWork then
 * moves to FileUpload, and UploadFileChunk opens a request whose stream callback writes the next
 * ChunkSize bytes. The response callback then either starts the next chunk or, once ProcessedBytes
 * equals the stream length, moves to Complete. ProcessedBytes and WebRequest are shared by these
 * callbacks, and a new request is only opened after the previous response is read. On success,
 * error and cancel the state is set to Complete and the stream and request are disposed before the
 * base class is notified.
 */
using System;
using System.IO;
using System.Net;
using System.Collections.Generic;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Windows.Browser;

namespace Prirador.SharePoint.FileUploader
{
    /// <summary>
    /// Provides uploading files to SharePoint overcoming file size limitation. File is splited to chunks and upload is organized in sequential way.
    /// </summary>
    internal class ChunkFileUploadClient : FileUploadClientBase
    {
        #region Fields

        /// <summary>
        /// Current step of the upload; CancelAsync reads it to decide whether there is a request to
        /// abort.
        /// </summary>
        private ChunkFileUploadClientState _state;
        /// <summary>
        /// Sent as uid with every chunk request, so all requests of one upload carry the same
        /// value.
        /// </summary>
        private Guid _uid;
        /// <summary>
        /// Request for the chunk in progress; replaced by each UploadFileChunk call and nulled by
        /// Dispose.
        /// </summary>
        private HttpWebRequest _webRequest;
        /// <summary>
        /// Bytes of the stream already written to requests; sent as the offset of the next chunk
        /// and compared with the stream length to detect the last one.
        /// </summary>
        private long _processedBytes;
        /// <summary>
        /// Bytes read per request; it is read in each request-stream callback, so a change during
        /// an upload applies from the next chunk.
        /// </summary>
        private int _chunkSize;

        #endregion // Fields

        /////////////////////////////////////////////////////////////////////////////////////////////
        #region Private Properties

        private ChunkFileUploadClientState State
        {
            get
            {
                return _state;
            }
            set
            {
                _state = value;
            }
        }

        #endregion

        /////////////////////////////////////////////////////////////////////////////////////////////
        #region Public Properties

        /// <summary>
        /// Unique ID of the upload process
        /// </summary>
        public Guid UploadID
        {
            get
            {
                return _uid;
            }
            set
            {
                _uid = value;
            }
        }

        private HttpWebRequest WebRequest
        {
            get
            {
                return _webRequest;
            }
            set
            {
                _webRequest = value;
            }
        }

        private long ProcessedBytes
        {
            get
            {
                return _processedBytes;
            }
            set
            {
                _processedBytes = value;
            }
        }

        /// <summary>
        /// Size of file chunks in bytes
        /// </summary>
        public int ChunkSize
        {
            get
            {
                return _chunkSize;
            }
            set
            {
                _chunkSize = value;
            }
        }


        #endregion // Properties

        /////////////////////////////////////////////////////////////////////////////////////////////
        #region Constructors

        /// <summary>
        /// Default constructor
        /// </summary>
        public ChunkFileUploadClient()
        {
            // Generated once here; BeginUpload does not change it, so every chunk request of this
            // instance sends the same uid.
            UploadID = Guid.NewGuid();
            ChunkSize = 1024 * 1024;//default chink size is 1 Mb
            ProcessedBytes = 0;
        }

        #endregion // Constructors

        /////////////////////////////////////////////////////////////////////////////////////////////
        #region Public Methods

        /// <summary>
        /// Asynchronously starts file upload
        /// </summary>
        /// <param name="fileStream">Stream with the file contents</param>
        /// <param name="parentFolderUrl">Parent folder server-relative URL</param>
        /// <param name="fileName">Name of the file</param>
        /// <param name="listItemId">ID of list item</param>
        /// <param name="metaInfo">Dictionary with metainformation for the file</param>
        public override void BeginUpload(Stream fileStream, string parentFolderUrl, string fileName, string listItemId, Dictionary<string, object> metaInfo)
        {
            // Only the stream, folder URL and metaInfo are required; fileName and listItemId are
            // stored as given.
            if (fileStream == null)
            {
                throw new ArgumentNullException("fileStream");
            }
            if (parentFolderUrl == null)
            {
                throw new ArgumentNullException("parentFolderUrl");
            }
            // metaInfo must not be null because the last chunk reads its Count.
            if (metaInfo == null)
            {
                throw new ArgumentNullException("metaInfo");
            }

            this.FileStream = fileStream;
            this.ParentFolderUrl = parentFolderUrl;
            ListItemId = listItemId;
            this.MetaInfo = metaInfo;
            FileName = fileName;

            // Starting from Initial makes ContinueWork report 0% progress before the first chunk.
            State = Prirador.SharePoint.FileUploader.ChunkFileUploadClientState.Initial;

            // Runs synchronously up to BeginGetRequestStream; an exception while building the
            // first request is reported through RaiseError rather than thrown to the caller.
            ContinueWork();
        }

        /// <summary>
        /// Synchronously interrupts upload operation.
        /// </summary>
        public override void CancelAsync()
        {
            // Only the FileUpload state has something to abort; aborting makes the pending request
            // or response callback fail with RequestCanceled, which they report through
            // RaiseCancel.
            switch (State)
            {
                case ChunkFileUploadClientState.Initial:
                    break;
                case ChunkFileUploadClientState.FileUpload:
                    {
                        if (WebRequest != null)
                        {
                            WebRequest.Abort();
                        }
                        break;
                    }
                case ChunkFileUploadClientState.Complete:
                    break;
            }
        }

        #endregion // Public Methods

        /////////////////////////////////////////////////////////////////////////////////////////////
        #region Protected Methods

        /// <summary>
        /// Notifies caller of the occured error asynchronously
        /// </summary>
        /// <param name="ex">Exception of the error which occurred during upload</param>
        protected override void RaiseError(Exception ex)
        {
            // Setting Complete first makes a later CancelAsync do nothing, and Dispose closes the
            // stream and releases the request before subscribers are told.
            State = ChunkFileUploadClientState.Complete;
            Dispose();

            base.RaiseError(ex);
        }

        /// <summary>
        /// Notifies caller of the occured cancel asynchronously
        /// </summary>
        /// <param name="ex">Exception of the error which occurred during upload</param>
        protected override void RaiseCancel(Exception ex)
        {
            State = ChunkFileUploadClientState.Complete;
            Dispose();

            base.RaiseCancel(ex);
        }

        /// <summary>
        /// Notifies caller of the successful complete of the object upload
        /// </summary>
        protected override void RaiseComplete()
        {
            // Reached from ContinueWork in the Complete state; the success path gets the same
            // cleanup as error and cancel.
            State = ChunkFileUploadClientState.Complete;
            Dispose();

            base.RaiseComplete();
        }

        /// <summary>
        /// Notifies caller of progress in upload
        /// </summary>
        /// <param name="progressPercentage">A number from 0 to 100 which represents upload progress</param>
        protected override void RaiseProgress(int progressPercentage)
        {
            base.RaiseProgress(progressPercentage);
        }

        #endregion // Protected Methods

        /////////////////////////////////////////////////////////////////////////////////////////////
        #region Private Methods

        /// <summary>
        /// Synchronously controls the whole process of the file upload. The Finite State Machine(FSM)
        /// is used to implement the state machine pattern
        /// </summary>
        private void ContinueWork()
        {
            // Exceptions thrown while a state runs synchronously, including from the first
            // UploadFileChunk, end the upload through RaiseError.
            try
            {
                // state change handler
                switch (State)
                {
                    case ChunkFileUploadClientState.Initial:
                        {
                            RaiseProgress(0);
                            StartUpload();
                            break;
                        }
                    case ChunkFileUploadClientState.FileUpload:
                        {
                            UploadFileChunk();
                            break;
                        }
                    case ChunkFileUploadClientState.Complete:
                        {
                            RaiseComplete();
                            break;
                        }
                }
            }
            catch (Exception ex)
            {
                RaiseError(ex);
            }
        }

        private void StartUpload()
        {
            // Switching to FileUpload before re-entering ContinueWork makes the switch dispatch to
            // UploadFileChunk.
            State = ChunkFileUploadClientState.FileUpload;
            ContinueWork();
        }

        private void UploadFileChunk()
        {
            if (FileStream == null)
                throw new ArgumentNullException("FileStream");

            // FileName is URL-encoded before joining, and the whole file URL is encoded again when
            // passed as the source parameter.
            string fileUrl = ParentFolderUrl + "/" + HttpUtility.UrlEncode(FileName);
            // ol is ProcessedBytes before this chunk is read, so it is the chunk's offset; fl is
            // the total length and props carries SerializedOptions. For a 2,621,440-byte file with
            // 1 MB chunks the requests send ol 0, 1048576 and 2097152.
            string handlerUrl = string.Format(SiteUrl + "/_layouts/15/Prirador.SharePoint.FileUploader/UploadPoint.ashx?source={0}&uid={1}&fl={2}&ol={3}&overwrite={4}&id={6}&props={7}",
                HttpUtility.UrlEncode(fileUrl), UploadID, FileStream.Length, ProcessedBytes, Overwrite, string.Empty, ListItemId, SerializedOptions);

            WebRequest = (HttpWebRequest)System.Net.WebRequest.Create(new System.Uri(handlerUrl));

            WebRequest.Method = "POST";
            // The body is raw file bytes, with serialized metadata appended on the last request.
            WebRequest.ContentType = "application/octet-stream";
            WebRequest.UseDefaultCredentials = true;

            // The digest header is added only when a digest is set.
            if (!string.IsNullOrEmpty(RequestDigest))
                WebRequest.Headers["x-requestdigest"] = RequestDigest;

            // The chunk itself is written in OnGetRequestStreamCallback once the request stream is
            // available.
            WebRequest.BeginGetRequestStream(OnGetRequestStreamCallback, null);
        }

        private void OnGetRequestStreamCallback(IAsyncResult asynchronousResult)
        {
            try
            {
                //1. Write chunk to the request
                Stream requestStream = WebRequest.EndGetRequestStream(asynchronousResult);

                // A new buffer per chunk; Read may return fewer bytes than ChunkSize, and only
                // chunkLength bytes are sent and counted.
                byte[] buffer = new byte[ChunkSize];
                int chunkLength = FileStream.Read(buffer, 0, ChunkSize);

                // Advanced before the checks below, so the last-chunk test and progress already
                // include this chunk.
                ProcessedBytes += chunkLength;

                requestStream.Write(buffer, 0, chunkLength);

                // The last chunk is found by byte count, not by Read returning zero. An empty
                // stream reads 0 bytes, so 0 == 0 and its single request is the last one.
                bool lastChunk = ProcessedBytes == FileStream.Length;

                // Metadata goes in the same body right after the file bytes, only on the last
                // request and only when there is any.
                if (lastChunk && MetaInfo.Count > 0)
                {
                    byte [] buff = Encoding.UTF8.GetBytes(Prirador.SharePoint.FileUploader.MetaInfo.Serialize(MetaInfo));
                    requestStream.Write(buff, 0, buff.Length);
                }

                // The body is closed before the response is requested. Progress is scaled to 99,
                // so this path never reports 100: for 2,621,440 bytes the reports are 39, 79 and
                // 99, and an empty file reports 99 directly without dividing by zero.
                requestStream.Flush();
                requestStream.Close();
                    
                //2. Report progress if needed
                if (FileStream.Length > 0)
                    RaiseProgress((int)(ProcessedBytes * 99 / FileStream.Length));
                else
                    RaiseProgress(99);

                //3. Get response for appying uploaded chunk or finishing upload if it is last chunk
                WebRequest.BeginGetResponse(new AsyncCallback(OnBeginGetResponseCallback), WebRequest);

            }
            catch (Exception ex)
            {
                // RequestCanceled comes from CancelAsync aborting the request and is reported as a
                // cancel; any other failure is an error.
                WebException webEx = ex as WebException;
                if (webEx != null && webEx.Status == WebExceptionStatus.RequestCanceled)
                    RaiseCancel(ex);
                else
                    RaiseError(ex);
            }
        }

        private void OnBeginGetResponseCallback(IAsyncResult asynchronousResult)
        {
            try
            {
                // EndGetResponse throws WebException for HTTP error statuses, so those end in the
                // catch below.
                WebResponse webResponse = WebRequest.EndGetResponse(asynchronousResult);
                using (Stream reader = webResponse.GetResponseStream())
                {
                    using (StreamReader sr = new StreamReader(reader, Encoding.UTF8))
                    {
                        string responseString = sr.ReadToEnd();
                        // The handler's reply must begin with OK; any other text becomes the
                        // message of an UploadPointException.
                        if (!responseString.StartsWith("OK"))
                        {
                            RaiseError(new UploadPointException(responseString));
                        }
                        else
                        {
                            // All bytes sent: finish through the Complete state; otherwise the
                            // next chunk starts from the current ProcessedBytes offset.
                            if (ProcessedBytes == FileStream.Length)
                            {
                                State = ChunkFileUploadClientState.Complete;
                                ContinueWork();
                            }
                            else
                                UploadFileChunk();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                WebException webEx = ex as WebException;
                if (webEx != null && webEx.Status == WebExceptionStatus.RequestCanceled)
                    RaiseCancel(ex);
                else
                    RaiseError(ex);
            }
        }

        /// <summary>
        /// Releases resources which are associated with this instance
        /// </summary>
        protected override void Dispose()
        {
            // Close failures are ignored and references are nulled, so Dispose can run more than
            // once without touching released objects.
            if (FileStream != null)
            {
                try
                {
                    FileStream.Close();
                }
                catch (Exception)
                {
                }
                FileStream = null;
            }

            if (WebRequest != null)
            {
                try
                {
                    ((IDisposable)WebRequest).Dispose();
                }
                catch (Exception)
                {
                }
                WebRequest = null;
            }

            base.Dispose();
        }

        #endregion // Private Methods
    } // class ChunkFileUploadClient
} // namespace Prirador.SharePoint.FileUploader
