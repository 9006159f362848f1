// Stand-in for the SharePoint members that part 003 (List Form Designer) calls and the other stand-in
// files lack: web part tool parts, layouts pages, field controls and the people picker, list data
// tables. In memory, as the rest of this stand-in. Not SharePoint.
using System;
using System.Collections;
using System.Data;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint.WebControls;

namespace Microsoft.SharePoint
{
    public static partial class SPBuiltInFieldId
    {
        public static readonly Guid Attachments = new Guid("67df98f4-9dec-48ff-a553-29bece9c5bf4");
        public static readonly Guid fAllDayEvent = new Guid("7d95d1f4-f5fd-4a70-90cd-b35abc9b5bc8");
        public static readonly Guid RecurrenceData = new Guid("d12572d0-0a1e-4438-89b5-4d0430be7603");
        public static readonly Guid RecurrenceID = new Guid("dfcc8fff-7c4c-45d6-94ed-14ce0719efef");
    }

    public partial class SPField
    {
        /// <summary>The field's editor: a text box for every type here.</summary>
        public virtual BaseFieldControl FieldRenderingControl { get { return new BaseFieldControl(); } }
    }

    public partial class SPList
    {
        public string ParentWebUrl { get { return ParentWeb.ServerRelativeUrl; } }
    }

    public partial class SPListItemCollection
    {
        /// <summary>One row per item, one column per field (by internal name), as SharePoint's data table.</summary>
        public DataTable GetDataTable()
        {
            var table = new DataTable();
            // As SharePoint's table: dates as DateTime columns, Yes/No values as "1" and "0", the rest as text.
            foreach (var field in List.Fields) table.Columns.Add(field.InternalName, field.Type == SPFieldType.DateTime ? typeof(DateTime) : typeof(string));
            foreach (var item in this)
                table.Rows.Add(List.Fields.Select(f => item[f.InternalName] is bool ? ((bool)item[f.InternalName] ? "1" : "0")
                    : f.Type == SPFieldType.Boolean && item[f.InternalName] is string ? ((string)item[f.InternalName] == "1" || string.Equals((string)item[f.InternalName], "true", StringComparison.OrdinalIgnoreCase) ? "1" : "0")
                    : item[f.InternalName] ?? DBNull.Value).ToArray());
            return table;
        }
    }

    public partial class SPWeb
    {
        public bool DoesUserHavePermissions(string login, SPBasePermissions permissions) { return SiteUsers[login] != null; }
    }
}

namespace Microsoft.SharePoint.WebPartPages
{
    public enum Storage { None = 0, Personal = 1, Shared = 2 }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed partial class WebPartStorageAttribute : Attribute
    {
        public WebPartStorageAttribute(Storage storage) { Storage = storage; }
        public Storage Storage { get; }
    }

    /// <summary>SharePoint's web part: its tool parts are what the host's web part page edits it with.</summary>
    public partial class WebPart : System.Web.UI.WebControls.WebParts.WebPart
    {
        public virtual ToolPart[] GetToolParts() { return new ToolPart[] { new WebPartToolPart() }; }
        /// <summary>Mono's WebPart.Direction throws; SharePoint's web part keeps the value as .NET's does.</summary>
        public override ContentDirection Direction { get; set; }
    }

    /// <summary>The preview of a web part in the gallery; the host shows none.</summary>
    public sealed partial class WebPartPreview : Control { }

    public partial class ToolPane
    {
        public WebPart SelectedWebPart { get; internal set; }
    }

    /// <summary>A tool part: renders through RenderToolPart; the host hands it the web part and calls ApplyChanges.</summary>
    public abstract partial class ToolPart : Panel
    {
        public virtual string Title { get; set; }
        public ToolPane ParentToolPane { get; private set; }
        internal void SetWebPartToEdit(System.Web.UI.WebControls.WebParts.WebPart part) { ParentToolPane = new ToolPane { SelectedWebPart = part as WebPart }; }
        public virtual void ApplyChanges() { }
        public virtual void SyncChanges() { }
        public virtual void CancelChanges() { }
        /// <summary>The tool pane builds its tool parts before postback data is read, so their controls keep what was posted.</summary>
        protected override void OnLoad(EventArgs e) { EnsureChildControls(); base.OnLoad(e); }
        protected virtual void RenderToolPart(HtmlTextWriter output) { base.RenderContents(output); }
        protected override void RenderContents(HtmlTextWriter writer) { RenderToolPart(writer); }
    }

    public sealed partial class WebPartToolPart : ToolPart { }
}

namespace Microsoft.SharePoint.WebControls
{
    /// <summary>An application page under /_layouts.</summary>
    public partial class LayoutsPageBase : Page { }

    /// <summary>A field's label or editor, bound to a list field by ListId and FieldName.</summary>
    public partial class FieldMetadata : CompositeControl
    {
        public SPControlMode ControlMode { get; set; }
        public Guid ListId { get; set; }
        public string FieldName { get; set; }
        public SPField Field
        {
            get
            {
                var list = SPContext.Current.Site.AllWebs.SelectMany(w => w.Lists).FirstOrDefault(l => l.ID == ListId);
                return list == null ? null : list.Fields.TryGetFieldByStaticName(FieldName);
            }
        }
    }

    public partial class FieldLabel : FieldMetadata
    {
        protected override void RenderContents(HtmlTextWriter writer) { writer.WriteEncodedText(Field == null ? FieldName : Field.Title + (Field.Required ? " *" : "")); }
    }

    /// <summary>A field's editor: a text box whose text is the value.</summary>
    public partial class BaseFieldControl : FieldMetadata
    {
        private readonly TextBox box = new TextBox { ID = "TextField" };
        protected override void CreateChildControls() { Controls.Add(box); }
        public virtual object Value
        {
            get { EnsureChildControls(); return box.Text; }
            set { EnsureChildControls(); box.Text = Convert.ToString(value); }
        }
    }

    public partial class RecurrenceField : BaseFieldControl { }

    public partial class PickerEntity
    {
        public string Key { get; set; }
        public string DisplayText { get; set; }
        public bool IsResolved { get; set; }
    }

    /// <summary>The people picker: logins typed in, separated by ';', resolved against the site's users (and, where SelectionSet names SPGroup, its groups by name).</summary>
    public partial class PeopleEditor : TextBox
    {
        public bool AllowEmpty { get; set; }
        public bool AllowTypeIn { get; set; }
        public string SelectionSet { get; set; }
        public bool ValidatorEnabled { get; set; }

        public ArrayList ResolvedEntities
        {
            get { return new ArrayList(Text.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(k => ValidateEntity(new PickerEntity { Key = k.Trim() })).ToArray()); }
        }

        public PickerEntity ValidateEntity(PickerEntity entity)
        {
            var user = SPContext.Current.Web.SiteUsers[entity.Key];
            var group = user == null && (SelectionSet ?? "").Split(',').Contains("SPGroup") ? SPContext.Current.Web.SiteGroups.FirstOrDefault(g => string.Equals(g.Name, entity.Key, StringComparison.OrdinalIgnoreCase)) : null;
            var resolved = new PickerEntity { Key = entity.Key, DisplayText = user == null ? entity.Key : user.Name, IsResolved = user != null || group != null };
            if (group != null) resolved.EntityData["PrincipalType"] = "SharePointGroup";
            return resolved;
        }

        public void UpdateEntities(ArrayList entities) { Text = string.Join(";", entities.Cast<PickerEntity>().Select(e => e.Key)); }
    }
}

namespace Microsoft.SharePoint.Security
{
    [AttributeUsage(AttributeTargets.All, AllowMultiple = true)]
    public sealed partial class SharePointPermissionAttribute : System.Security.Permissions.CodeAccessSecurityAttribute
    {
        public SharePointPermissionAttribute(System.Security.Permissions.SecurityAction action) : base(action) { }
        public bool ObjectModel { get; set; }
        public override System.Security.IPermission CreatePermission() { return null; }
    }
}
