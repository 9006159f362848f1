/*
 * Keeps the web, list, folder, content type, search path and other settings picked for an upload
 * target, plus a list of handlers taking UrlGroupContentEventArgs. GetKey folds six of these
 * settings into one slash-joined string, so two selections with the same web, list, folder,
 * content type, search path and versioning flag produce the same key. FileName, Description,
 * RootFolder and the handler list play no part in the key.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Prirador.SharePoint.FileUploader
{
    class FolderSelectionInfo
    {
        private string _webId;
        private string _listId;
        private string _contentType;
        private string _searchPath;
        private string _fileName;
        private string _folder;
        private string _description;
        private string _rootFolder;
        private bool _autoVersioningSupported;
        /// <summary>
        /// Created once in the constructor; the private setter keeps this list instance fixed, so
        /// callers add and remove handlers on it rather than replace it.
        /// </summary>
        private List<EventHandler<UrlGroupContentEventArgs>> _setterCallbacks;

        public string WebId 
        { 
            get
            {
                return _webId;
            }
            set
            {
                _webId = value;
            }
        }
        public string ListId 
        {
            get
            {
                return _listId;
            }
            set
            {
                _listId = value;
            }
        }
        public string ContentType 
        {
            get
            {
                return _contentType;
            }
            set
            {
                _contentType = value;
            }
        }
        public string SearchPath 
        {
            get
            {
                return _searchPath;
            }
            set
            {
                _searchPath = value;
            }
        }
        public string FileName
        {
            get
            {
                return _fileName;
            }
            set
            {
                _fileName = value;
            }
        }
        public string Folder
        {
            get
            {
                return _folder;
            }
            set
            {
                _folder = value;
            }
        }
        public string Description
        {
            get
            {
                return _description;
            } 
            set
            {
                _description = value;
            }
        }
        public string RootFolder
        {
            get
            {
                return _rootFolder;
            }
            set
            {
                _rootFolder = value;
            }
        }
        public bool AutoVersioningSupported
        {
            get
            {
                return _autoVersioningSupported;
            }
            set
            {
                _autoVersioningSupported = value;
            }
        }
        public List<EventHandler<UrlGroupContentEventArgs>> SetterCallbacks
        {
            get
            {
                return _setterCallbacks;
            }
            private set
            {
                _setterCallbacks = value;
            }
        }

        public FolderSelectionInfo()
        {
            SetterCallbacks = new List<EventHandler<UrlGroupContentEventArgs>>();
        }

        /// <summary>
        /// The order of values is fixed: WebId, ListId, Folder, ContentType, SearchPath, then the
        /// flag as "True" or "False". With values w, l, f, c, s and false the key is
        /// "w/l/f/c/s/False".
        /// </summary>
        public string GetKey()
        {
            return CreateKey(WebId,
                                    ListId,
                                    Folder,
                                    ContentType,
                                    SearchPath,
                                    AutoVersioningSupported.ToString()
                                    );
        }

        /// <summary>
        /// String.Join writes a null value as empty text, so a missing ListId still leaves its
        /// slash, as in "w//f/c/s/False"; values are joined as they are.
        /// </summary>
        public static string CreateKey(params string[] values)
        {
            return String.Join("/", values);
        }
    }
}
