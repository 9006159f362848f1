// Stand-in for the SharePoint members that part 026 (File Copy/Move) calls and the other stand-in files lack:
// a file's authors, dates, comment, properties and versions, adding a file with them, the recycle bin, document
// set look-ups, content type parents, monitored scopes. In memory, as the rest of this stand-in. Not SharePoint.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Microsoft.SharePoint
{
    public enum SPOpenBinaryOptions { None = 0, SkipVirusScan = 1, Unprotected = 2 }

    public partial class SPFile
    {
        private SPUser User(string field) { var value = Item[field] as string; int id; return value != null && int.TryParse(value.Split(';')[0], out id) ? Item.Web.SiteUsers.FirstOrDefault(u => u.ID == id) : null; }
        public SPUser Author { get { return User("Author"); } }
        public SPUser ModifiedBy { get { return User("Editor"); } }
        public DateTime TimeCreated { get { return Item["Created"] as DateTime? ?? DateTime.Now; } }
        public DateTime TimeLastModified { get { return Item["Modified"] as DateTime? ?? DateTime.Now; } }
        public string CheckInComment { get; set; } = "";
        public Hashtable Properties { get; } = new Hashtable();
        public SPListItem ListItemAllFields { get { return Item; } }
        public byte[] OpenBinary(SPOpenBinaryOptions options) { return OpenBinary(); }
        public Stream OpenBinaryStream(SPOpenBinaryOptions options) { return OpenBinaryStream(); }
        /// <summary>The stand-in keeps no history: the file's one version is its current state.</summary>
        public SPFileVersionCollection Versions { get { return new SPFileVersionCollection { new SPFileVersion { File = this } }; } }

        /// <summary>Deletes the file into its web's recycle bin; returns the recycle bin item's id.</summary>
        public Guid Recycle()
        {
            var web = Item.Web;
            var list = Item.ParentList;
            var entry = new SPRecycleBinItem(list, Item);
            Item.Delete();
            web.RecycleBin.Add(entry);
            return entry.ID;
        }
    }

    public partial class SPFileVersion
    {
        public SPFile File { get; internal set; }
        public SPUser CreatedBy { get { return File.ModifiedBy; } }
        public DateTime Created { get { return File.TimeLastModified; } }
        public string CheckInComment { get { return File.CheckInComment; } }
        public string VersionLabel { get { return "1.0"; } }
    }

    public partial class SPFileVersionCollection : List<SPFileVersion>
    {
        public SPFileVersion GetVersionFromLabel(string versionLabel) { return this.FirstOrDefault(v => v.VersionLabel == versionLabel); }
    }

    public partial class SPRecycleBinItem
    {
        internal SPRecycleBinItem(SPList list, SPListItem item) { List = list; Item = item; }
        public Guid ID { get; } = Guid.NewGuid();
        internal SPList List { get; }
        internal SPListItem Item { get; }
    }

    /// <summary>The web's recycle bin: Restore puts the deleted files back into their lists.</summary>
    public partial class SPRecycleBinItemCollection : List<SPRecycleBinItem>
    {
        public void Restore(Guid[] ids)
        {
            foreach (var entry in this.Where(e => ids.Contains(e.ID)).ToList())
            {
                Remove(entry);
                var item = entry.List.AddItem();
                foreach (SPField field in entry.List.Fields) if (entry.Item[field.InternalName] != null) item[field.InternalName] = entry.Item[field.InternalName];
                item.File = entry.Item.File;
                item.Update();
            }
        }
    }

    public partial class SPWeb
    {
        private SPRecycleBinItemCollection recycleBin;
        public SPRecycleBinItemCollection RecycleBin { get { return recycleBin ?? (recycleBin = new SPRecycleBinItemCollection()); } }
        public SPFile GetFile(Guid uniqueId) { return Lists.SelectMany(l => l.Items).Where(i => i.File != null && i.UniqueId == uniqueId).Select(i => i.File).FirstOrDefault(); }
    }

    public partial class SPFileCollection
    {
        /// <summary>Adds a file with its properties, authors, dates and check-in comment kept.</summary>
        public SPFile Add(string urlOfFile, Stream file, Hashtable properties, SPUser createdBy, SPUser modifiedBy, DateTime timeCreated, DateTime timeLastModified, string checkInComment, bool overwrite)
        {
            var added = Add(urlOfFile, file, overwrite);
            var item = added.Item;
            if (properties != null)
                foreach (DictionaryEntry property in properties)
                {
                    added.Properties[property.Key] = property.Value;
                    if (item.Fields.TryGetFieldByStaticName((string)property.Key) != null) item[(string)property.Key] = property.Value;
                }
            item.Update();
            if (createdBy != null) item["Author"] = createdBy.ID + ";#" + createdBy.Name;
            if (modifiedBy != null) item["Editor"] = modifiedBy.ID + ";#" + modifiedBy.Name;
            item["Created"] = timeCreated;
            item["Modified"] = timeLastModified;
            added.CheckInComment = checkInComment;
            return added;
        }

        public SPFile Add(string urlOfFile, byte[] file, Hashtable properties, SPUser createdBy, SPUser modifiedBy, DateTime timeCreated, DateTime timeLastModified, string checkInComment, bool overwrite)
        {
            return Add(urlOfFile, new MemoryStream(file), properties, createdBy, modifiedBy, timeCreated, timeLastModified, checkInComment, overwrite);
        }
    }

    public partial class SPFolder
    {
        /// <summary>The folder's list item (none for a list's root folder).</summary>
        public SPListItem Item { get { return ParentList.Items.FirstOrDefault(i => i.Folder != null && i.Folder.Url == Url); } }
    }

    public partial struct SPContentTypeId
    {
        /// <summary>The parent's id: without the last "00"+GUID part, or the last two hex digits.</summary>
        public SPContentTypeId Parent
        {
            get
            {
                var text = ToString() ?? "0x";
                var cut = text.Length > 36 && text.Substring(text.Length - 34, 2) == "00" ? 34 : 2;
                return new SPContentTypeId(text.Length - cut >= 2 ? text.Substring(0, text.Length - cut) : "0x");
            }
        }
    }
}

namespace Microsoft.SharePoint.Administration
{
    public partial class SPFormDigestSettings { public bool Enabled { get; set; } = true; }

    public partial class SPWebApplication
    {
        private SPFormDigestSettings formDigestSettings;
        public SPFormDigestSettings FormDigestSettings { get { return formDigestSettings ?? (formDigestSettings = new SPFormDigestSettings()); } }
    }
}

namespace Microsoft.SharePoint.Utilities
{
    /// <summary>A named scope for the developer dashboard: nothing is measured here.</summary>
    public sealed partial class SPMonitoredScope : IDisposable
    {
        public SPMonitoredScope(string name) { Name = name; }
        public string Name { get; }
        public void Dispose() { }
    }
}

namespace Microsoft.SharePoint.WebPartPages
{
    public partial class SPWebPartDisplayMode
    {
        public bool AllowPageDesign { get { return Name != "Browse"; } }
    }
}

namespace Microsoft.SharePoint.Taxonomy
{
    public partial class TaxonomySession
    {
        public TermStore DefaultSiteCollectionTermStore { get { return TermStores.FirstOrDefault(); } }
    }
}

namespace Microsoft.Office.DocumentManagement.DocumentSets
{
    using Microsoft.SharePoint;

    public partial class DocumentSet
    {
        /// <summary>The document set a folder item is (a folder of a Document Set content type), or the one it lies in.</summary>
        public static DocumentSet FindParentDocumentSet(SPListItem item)
        {
            for (var folder = item.Folder ?? (item.File != null ? item.File.ParentFolder : null); folder != null && folder.ParentFolder != null; folder = folder.ParentFolder)
            {
                var folderItem = folder.Item;
                var ctid = folderItem == null ? null : folderItem.Properties["ContentTypeId"] as string;
                if (ctid != null && new SPContentTypeId(ctid).IsChildOf(SPBuiltInContentTypeId.DocumentSet)) return new DocumentSet(folder);
            }
            return null;
        }

        /// <summary>Creates the document set and returns its absolute URL.</summary>
        public static string Create(SPFolder parentFolder, string name, SPContentTypeId ctid)
        {
            var set = Create(parentFolder, name, ctid, new Hashtable(), true);
            return parentFolder.ParentWeb.Url.TrimEnd('/') + "/" + set.Folder.Url;
        }
    }
}
