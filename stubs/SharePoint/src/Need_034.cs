// Stand-in for the SharePoint members Incoming E-mail (034) calls: the e-mail column ids, a new discussion,
// a file added without the overwrite flag, a folder's sub-folder by name, an item's running workflows.
using System;
using System.Linq;
using Microsoft.SharePoint.Workflow;

namespace Microsoft.SharePoint
{
    public static partial class SPBuiltInFieldId
    {
        public static readonly Guid Body = new Guid("7662cd2c-f069-4dba-9e35-082cf976e170");
        public static readonly Guid EmailSender = new Guid("4ce600fb-a927-4911-bfc1-11076b76b522");
        public static readonly Guid EmailTo = new Guid("caa2cb1e-a124-4068-9496-14feef1a901f");
        public static readonly Guid EmailCc = new Guid("a6af6df4-feb5-4dbf-bef6-d81230d4a071");
        public static readonly Guid EmailFrom = new Guid("e7cb6f60-f676-4b1d-89a3-975b6bc78cad");
        public static readonly Guid EmailSubject = new Guid("072e9bb6-a643-44ce-b6fb-8b574a792556");
    }

    public partial class SPFileCollection
    {
        /// <summary>Adds the file at this (escaped) URL; one of that name already there is an error.</summary>
        public SPFile Add(string urlOfFile, byte[] file) { return Add(Uri.UnescapeDataString(urlOfFile), file, false); }
    }

    public partial class SPFolderCollection
    {
        /// <summary>Makes a sub-folder (the last segment of the URL) in the parent folder, as a folder item of its list.</summary>
        public SPFolder Add(string url)
        {
            var item = Parent.ParentList.Items.Add(Parent.Url, SPFileSystemObjectType.Folder, url.TrimEnd('/').Split('/').Last());
            item.Folder.ParentFolder = Parent;
            item.Update();
            Add(item.Folder);
            return item.Folder;
        }
    }
}

namespace Microsoft.SharePoint.Utilities
{
    public static partial class SPUtility
    {
        /// <summary>A new discussion (a list item with its title) in the discussion board; save it with Update.</summary>
        public static SPListItem CreateNewDiscussion(SPListItemCollection items, string title)
        {
            var item = items.Add();
            item["Title"] = title;
            return item;
        }
    }
}

namespace Microsoft.SharePoint.Workflow
{
    public partial class SPWorkflowManager
    {
        public SPWorkflowCollection GetItemWorkflows(SPListItem item) { return item.Workflows; }
    }
}
