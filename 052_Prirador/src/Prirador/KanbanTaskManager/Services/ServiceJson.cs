/*
 * Data-contract types that turn SharePoint views, folders and items into JSON for the services.
 * The shared ToJson serializes with the object's runtime type, so each subclass's members appear
 * in its output. A folder nests the items it contains by querying them with the same view and
 * fields as the top-level list query, and it tags each child with its parent item's Id.
 */
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using Microsoft.SharePoint;
using Prirador.KanbanTaskManager.Helpers;

namespace Prirador.KanbanTaskManager.Services
{
    [DataContract]
    abstract class JsonObject : IJson
    {
        #region Public Methods

        /// <summary>
        /// The serializer is built for GetType() rather than JsonObject, so the members of the
        /// concrete subclass are written. The stream is rewound before reading; otherwise ReadToEnd
        /// would start at the end and return nothing.
        /// </summary>
        public string ToJson()
        {
            MemoryStream stream = new MemoryStream();
            DataContractJsonSerializer js = new DataContractJsonSerializer(this.GetType());
            js.WriteObject(stream, this);
            stream.Position = 0;
            StreamReader sr = new StreamReader(stream);
            return sr.ReadToEnd();
        }

        #endregion Public Methods
    }

    [DataContract]
    class JsonView : JsonObject
    {
        private string viewTitle;

        private string viewId;

        /// <summary>
        /// DataMember makes these internal properties serialize anyway, and the JSON names are the
        /// property names, such as ViewTitle.
        /// </summary>
        [DataMember]
        internal string ViewTitle
        {
            get
            {
                return this.viewTitle;
            }
            set
            {
                this.viewTitle = value;
            }
        }

        [DataMember]
        internal string ViewId
        {
            get
            {
                return this.viewId;
            }
            set
            {
                this.viewId = value;
            }
        }

        public JsonView(SPView view)
        {
            this.ViewTitle = view.Title;
            this.ViewId = view.ID.ToString();
        }
    }

    [DataContract]
    [KnownType(typeof(JsonObjects))]
    class JsonFolder : JsonObject
    {
        private string folderName;

        private JsonObjects child;

        #region Public Constructors

        [DataMember]
        internal string FolderName
        {
            get
            {
                return this.folderName;
            }
            set
            {
                this.folderName = value;
            }
        }

        [DataMember]
        internal JsonObjects Child
        {
            get
            {
                return this.child;
            }
            set
            {
                this.child = value;
            }
        }

        /// <summary>
        /// An empty folder with ItemCount 0 leaves Child null rather than an empty list. Otherwise
        /// a single query scoped to this folder reuses the view and the card fields, and every
        /// returned item gets ParentItemId set to the folder item's Id.
        /// </summary>
        public JsonFolder(global::Microsoft.SharePoint.SPFolder folder, JsonItem item, RequestParameter _parameters)
        {
            this.FolderName = folder.Name;
            if (folder.ItemCount > 0)
            {
                this.Child = new JsonObjects();
                SPQuery qGetChildItems = new SPQuery(_parameters.ViewInstance);
                qGetChildItems.ViewFields = SPHelper.GetViewFields(_parameters);
                // Restricts the query to this folder instead of the list root.
                qGetChildItems.Folder = folder;
                SPListItemCollection itemCollection = _parameters.ListInstance.GetItems(qGetChildItems);
                JsonItem itemJson;
                foreach (SPListItem childItem in itemCollection)
                {
                    itemJson = new JsonItem(childItem, _parameters);
                    itemJson.ParentItemId = item.Id;
                    this.Child.Add(itemJson);
                }
            }
        }

        #endregion Public Constructors
    }
}
