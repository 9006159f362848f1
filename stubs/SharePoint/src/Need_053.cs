// Stand-in for the SharePoint members that part 053 (Workflow Activities Kit v4) calls and the other stand-in files
// lack. In memory. Not SharePoint.
namespace Microsoft.SharePoint
{
    /// <summary>A geolocation field (SharePoint 2013).</summary>
    public partial class SPFieldGeolocation : SPField
    {
        public SPFieldGeolocation(SPFieldCollection fields, string name) : base(fields, SPFieldType.Text, name) { }
    }

    /// <summary>A point, written "POINT (longitude latitude)".</summary>
    public partial class SPFieldGeolocationValue
    {
        public SPFieldGeolocationValue(string value) { Value = value; }
        public string Value { get; private set; }
        public override string ToString() { return Value; }
    }
}

namespace Microsoft.SharePoint
{
    using System;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.Linq;
    using Microsoft.SharePoint.Workflow;

    public partial class SPList
    {
        private SPRoleAssignmentCollection uniqueAssignments;
        public bool HasUniqueRoleAssignments { get { return uniqueAssignments != null; } }
        /// <summary>The list's own assignments once inheritance is broken; until then its web's.</summary>
        public SPRoleAssignmentCollection RoleAssignments { get { return uniqueAssignments ?? ParentWeb.RoleAssignments; } }
        public void BreakRoleInheritance(bool copyRoleAssignments) { uniqueAssignments = copyRoleAssignments ? ParentWeb.RoleAssignments.Copy() : new SPRoleAssignmentCollection(); }
        public void ResetRoleInheritance() { uniqueAssignments = null; }
        /// <summary>A new item (or folder) in the folder at this URL; save it with Update.</summary>
        public SPListItem AddItem(string folderUrl, SPFileSystemObjectType underlyingObjectType) { return Items.Add(folderUrl, underlyingObjectType, null); }
        /// <summary>The permissions that the user's role assignments on the list give; all of them for a site admin.</summary>
        public SPBasePermissions GetUserEffectivePermissions(string userName) { return EffectivePermissions(ParentWeb, RoleAssignments, userName); }

        internal static SPBasePermissions EffectivePermissions(SPWeb web, SPRoleAssignmentCollection assignments, string userName)
        {
            var user = web.SiteUsers[userName];
            if (user != null && user.IsSiteAdmin) return SPBasePermissions.FullMask;
            var permissions = SPBasePermissions.EmptyMask;
            foreach (SPRoleAssignment a in assignments)
                if (user != null && (a.Member.ID == user.ID || (a.Member is SPGroup && ((SPGroup)a.Member).Users.Contains(user))))
                    foreach (SPRoleDefinition d in a.RoleDefinitionBindings) permissions |= d.BasePermissions;
            return permissions;
        }
    }

    public partial class SPListItem
    {
        /// <summary>The permissions that the user's role assignments on the item give; all of them for a site admin.</summary>
        public SPBasePermissions GetUserEffectivePermissions(string userName) { return SPList.EffectivePermissions(Web, RoleAssignments, userName); }
    }

    public partial class SPWeb
    {
        /// <summary>The users given permissions on the web: here the site's users.</summary>
        public SPUserCollection Users { get { return SiteUsers; } }
        public void BreakRoleInheritance(bool copyRoleAssignments) { HasUniqueRoleAssignments = true; if (!copyRoleAssignments) RoleAssignments.Clear(); }
        public void ResetRoleInheritance() { HasUniqueRoleAssignments = false; }
    }

    public partial class SPRoleAssignmentCollection
    {
        public void Remove(int index) { RemoveAt(index); }
    }

    public partial class SPListItem
    {
        /// <summary>The collection the item was last read through (its list's items otherwise).</summary>
        public SPListItemCollection ListItems { get { return collections.Select(w => w.Target).OfType<SPListItemCollection>().LastOrDefault() ?? ParentList.Items; } }
    }

    public partial class SPListItemCollection
    {
        /// <summary>The fields the query returns: every field of the list (the stand-in's queries return all).</summary>
        public StringCollection QueryFieldNames { get { var names = new StringCollection(); names.AddRange(List.Fields.Select(f => f.InternalName).ToArray()); return names; } }
    }

    public partial class SPFieldLookupValueCollection
    {
        /// <summary>"1;#One;#2;#Two".</summary>
        public SPFieldLookupValueCollection(string fieldValue)
        {
            var parts = (fieldValue ?? "").Split(new[] { ";#" }, StringSplitOptions.None);
            for (var i = 0; i + 1 < parts.Length; i += 2) Add(new SPFieldLookupValue(parts[i] + ";#" + parts[i + 1]));
        }
    }

    public partial class SPFileVersion
    {
        /// <summary>"_vti_history/&lt;id&gt;/&lt;file url&gt;", as SharePoint names a version (512 is version 1.0).</summary>
        public string Url { get { return "_vti_history/512/" + File.Url; } }
        public byte[] OpenBinary() { return File.OpenBinary(); }
    }

    public partial class SPFile
    {
        public SPWeb Web { get { return Item.Web; } }
        /// <summary>Copies the file to the folder of this absolute URL (in this site), under the URL's name.</summary>
        public void CopyTo(string strNewUrl, bool bOverWrite) { Web.GetFolder(strNewUrl.Substring(0, strNewUrl.LastIndexOf('/'))).Files.Add(strNewUrl, OpenBinary(), bOverWrite); }
        public void MoveTo(string newUrl, bool bOverWrite) { CopyTo(newUrl, bOverWrite); Delete(); }
    }

    public partial class SPFolder
    {
        public SPList DocumentLibrary { get { return ParentList; } }
        /// <summary>Deletes the folder's item (the stand-in has no recycle bin).</summary>
        public void Recycle() { ParentList.Items.First(i => i.Folder != null && i.Folder.Url == Url).Delete(); }
        /// <summary>Makes a folder of this name at the absolute URL's parent folder and copies the files into it.</summary>
        public void CopyTo(string strNewUrl)
        {
            var parent = ParentWeb.GetFolder(strNewUrl.Substring(0, strNewUrl.LastIndexOf('/')));
            var folder = parent.ParentList.Items.Add(parent.Url, SPFileSystemObjectType.Folder, strNewUrl.Substring(strNewUrl.LastIndexOf('/') + 1));
            folder.Update();
            foreach (var file in Files.ToList()) folder.Folder.Files.Add(file.Name, file.OpenBinary(), true);
        }
    }
}

namespace Microsoft.SharePoint.Workflow
{
    public partial class SPWorkflowAssociation
    {
        public bool AllowManual { get; set; }
    }
}
