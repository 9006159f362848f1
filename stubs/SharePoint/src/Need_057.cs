// Stand-in for the SharePoint members that part 057 (Mini Calendar) calls and the other stand-in files
// lack: the entity editor with its picker dialog (query and result controls), the toolbar button, a
// control's context web, the service context scope, and Business Data Connectivity with an empty catalog
// (the host's farm runs no BCS service application). In memory, as the rest of this stand-in. Not SharePoint.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Xml.Linq;
using System.Web.UI.WebControls;
using Microsoft.BusinessData.MetadataModel;
using Microsoft.BusinessData.MetadataModel.Collections;
using Microsoft.BusinessData.Runtime;

namespace Microsoft.SharePoint
{
    public partial class SPServiceContext
    {
        public static SPServiceContext Current { get; internal set; }
    }

    public static partial class SPBuiltInFieldId
    {
        public static readonly Guid EndDate = new Guid("2684f9f2-54be-429f-ba06-76754fc056bf");
        public static readonly Guid EventType = new Guid("5d1d4e76-091a-4e03-ae83-6a59847731c0");
    }

    /// <summary>A file name field of a document library (FileLeafRef).</summary>
    public partial class SPFieldFile : SPField
    {
        public SPFieldFile(SPFieldCollection fields, string name) : base(fields, SPFieldType.File, name) { }
    }

    public partial class SPFeatureDefinition
    {
        public bool Hidden { get; set; }
    }

    public partial class SPQuery
    {
        public int MeetingInstanceId { get; set; }
    }

    public partial class SPListItem
    {
        /// <summary>The item's title, or its file name in a library.</summary>
        public string DisplayName { get { return Convert.ToString(this["Title"]) is string t && t.Length > 0 ? t : File != null ? File.Name : Convert.ToString(ID); } }
    }

    public partial class SPList
    {
        public bool NavigateForFormsPages { get; set; }
        /// <summary>What anonymous users may do: nothing, as the host allows no anonymous access.</summary>
        public SPBasePermissions AnonymousPermMask64 { get; set; }
    }

    public partial class SPWeb
    {
        private SPFieldCollection siteColumns;
        /// <summary>The web's site columns: the root web's begin with SharePoint's e-mail columns.</summary>
        public SPFieldCollection Fields
        {
            get
            {
                if (siteColumns != null) return siteColumns;
                siteColumns = new SPFieldCollection(null);
                if (IsRootWeb)
                    foreach (var column in new[] { "EmailSender:Note:" + SPBuiltInFieldId.EmailSender, "EmailTo:Note:" + SPBuiltInFieldId.EmailTo, "EmailCc:Note:" + SPBuiltInFieldId.EmailCc,
                        "EmailFrom:Text:" + SPBuiltInFieldId.EmailFrom, "EmailSubject:Text:" + SPBuiltInFieldId.EmailSubject })
                    {
                        var parts = column.Split(':');
                        siteColumns.AddFieldAsXml(new XElement("Field", new XAttribute("ID", parts[2]), new XAttribute("Name", parts[0]), new XAttribute("Type", parts[1]),
                            new XAttribute("DisplayName", parts[0].Replace("Email", "E-Mail "))).ToString());
                    }
                return siteColumns;
            }
        }
        public SPBasePermissions AnonymousPermMask64 { get; set; }
    }

    public partial class SPUser
    {
        /// <summary>The user's own regional settings: null, as no user here has set any (the web's apply).</summary>
        public SPRegionalSettings RegionalSettings { get { return null; } }
    }

    public partial class SPSite
    {
        public SPSite(Guid id, SPUrlZone zone) : this(id) { Zone = zone; }
        public SPUrlZone Zone { get; private set; }
        /// <summary>The absolute URL of a server-relative one, on this site's host.</summary>
        public string MakeFullUrl(string strUrl) { return new Uri(new Uri(Url), strUrl).ToString(); }
    }

    /// <summary>Makes the context current until disposed.</summary>
    public partial class SPServiceContextScope : IDisposable
    {
        private readonly SPServiceContext previous = SPServiceContext.Current;
        public SPServiceContextScope(SPServiceContext context) { SPServiceContext.Current = context; }
        public void Dispose() { SPServiceContext.Current = previous; }
    }
}

namespace Microsoft.SharePoint.WebControls
{
    public partial class PickerEntity
    {
        public string Description { get; set; }
        public string ToXmlData()
        {
            return string.Format("<Entity Key=\"{0}\" DisplayText=\"{1}\" IsResolved=\"{2}\" Description=\"{3}\" />", HttpUtility.HtmlAttributeEncode(Key),
                HttpUtility.HtmlAttributeEncode(DisplayText), IsResolved, HttpUtility.HtmlAttributeEncode(Description));
        }
    }

    /// <summary>An entity editor: keys typed in, separated by EntitySeparator, kept as entities and resolved by ValidateEntity.</summary>
    public partial class EntityEditor : WebControl, IPostBackDataHandler
    {
        public ArrayList Entities { get; private set; } = new ArrayList();
        public ArrayList ResolvedEntities { get { return new ArrayList(Entities.Cast<PickerEntity>().Where(e => e.IsResolved).ToArray()); } }
        /// <summary>Kept in view state, so a postback still has it when the posted entities are validated.</summary>
        public string CustomProperty { get { return (string)ViewState["CustomProperty"]; } set { ViewState["CustomProperty"] = value; } }
        public string ErrorMessage { get; set; }
        public char EntitySeparator { get; set; } = ';';
        public int MaximumHeight { get; set; } = 3;
        public bool UseContentEditableControl { get; set; }
        public bool IsValid { get; set; } = true;
        protected bool IsChanged { get; private set; }

        public void UpdateEntities(ArrayList entities) { Entities = new ArrayList(entities); }

        public virtual PickerEntity ValidateEntity(PickerEntity needsValidation) { return needsValidation; }

        /// <summary>Resolves each unresolved entity that has a key; the editor is valid when all are resolved.</summary>
        public virtual void Validate()
        {
            for (int i = 0; i < Entities.Count; i++)
                if (!((PickerEntity)Entities[i]).IsResolved && !string.IsNullOrEmpty(((PickerEntity)Entities[i]).Key)) Entities[i] = ValidateEntity((PickerEntity)Entities[i]);
            IsValid = ResolvedEntities.Count == Entities.Count;
        }

        private string Keys { get { return string.Join(EntitySeparator + " ", Entities.Cast<PickerEntity>().Select(e => e.Key).ToArray()); } }

        protected virtual bool LoadPostData(string postDataKey, NameValueCollection values)
        {
            string text = values[postDataKey] ?? string.Empty;
            IsChanged = text != Keys;
            if (IsChanged)
            {
                Entities = new ArrayList(text.Split(new[] { EntitySeparator }, StringSplitOptions.RemoveEmptyEntries).Select(k => new PickerEntity { Key = k.Trim() }).ToArray());
                Validate();
            }
            return IsChanged;
        }

        bool IPostBackDataHandler.LoadPostData(string postDataKey, NameValueCollection postCollection) { return LoadPostData(postDataKey, postCollection); }
        void IPostBackDataHandler.RaisePostDataChangedEvent() { }

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
            if (Page != null) Page.RegisterRequiresPostBack(this);
        }

        protected override void Render(HtmlTextWriter writer)
        {
            writer.Write("<input type='text' name='{0}' value='{1}' />", UniqueID, HttpUtility.HtmlAttributeEncode(Keys));
            foreach (PickerEntity entity in Entities)
                writer.Write(entity.IsResolved ? " <span>{0}</span>" : " <span style='color:red'>{0}: {1}</span>", HttpUtility.HtmlEncode(entity.DisplayText ?? entity.Key), HttpUtility.HtmlEncode(entity.Description));
        }
    }

    public partial class EntityEditorWithPicker : EntityEditor
    {
        public bool EnableBrowse { get; set; } = true;
        public Type PickerDialogType { get; set; }
        public string DialogTitle { get; set; }
        public string DialogImage { get; set; }
    }

    /// <summary>The external content type picker: valid when an entity is picked (this farm's catalog has none).</summary>
    public partial class EntityPicker : EntityEditorWithPicker
    {
        public Microsoft.BusinessData.Infrastructure.Pair<ILobSystemInstance, IEntity> PickedValue { get; set; }
        public override void Validate() { IsValid = PickedValue != null && !PickedValue.IsNullOrEmpty; }
    }

    /// <summary>The picker dialog: its query control runs the query into Results, its result control shows them.</summary>
    public partial class PickerDialog : Control
    {
        public PickerDialog(PickerQueryControlBase query, PickerResultControlBase result, EntityEditorWithPicker editor)
        {
            QueryControl = query;
            ResultControl = result;
            EditorControl = editor;
            query.PickerDialog = this;
            Controls.Add(query);
            Controls.Add(result);
        }

        public PickerQueryControlBase QueryControl { get; }
        public PickerResultControlBase ResultControl { get; }
        public EntityEditorWithPicker EditorControl { get; }
        public string CustomProperty { get; set; }
        public DataTable Results { get; set; }

        /// <summary>The script that opens SharePoint's picker page; the host serves no such page, so none.</summary>
        public static string PickerActivateScript(EntityEditorWithPicker editor, string webUrl, string title, string image) { return string.Empty; }
    }

    public abstract partial class PickerQueryControlBase : WebControl
    {
        public PickerDialog PickerDialog { get; set; }
        protected virtual int IssueQuery(string search, string groupName, int pageIndex, int pageSize) { return 0; }
        public virtual PickerEntity GetEntity(DataRow dr) { return null; }
    }

    public partial class SimpleQueryControl : PickerQueryControlBase
    {
        protected DropDownList mColumnList;
        protected override void CreateChildControls() { mColumnList = new DropDownList { ID = "queryColumn" }; Controls.Add(mColumnList); }
    }

    public abstract partial class PickerResultControlBase : WebControl
    {
        public int PageSize { get; set; }
    }

    public partial class TableResultControl : PickerResultControlBase
    {
        public ArrayList ColumnDisplayNames { get; } = new ArrayList();
        public ArrayList ColumnNames { get; } = new ArrayList();
        public ArrayList ColumnWidths { get; } = new ArrayList();
    }

    /// <summary>A toolbar button: a link that posts back and raises Click.</summary>
    public partial class ToolBarButton { }

    public partial class SPControl
    {
        public static SPWeb GetContextWeb(HttpContext context) { return SPContext.Current.Web; }
    }

    public partial class ScriptLink
    {
        /// <summary>Registers SharePoint's own script file (served by SharePoint under /_layouts/15).</summary>
        public static void Register(Page page, string name, bool localizable) { page.ClientScript.RegisterClientScriptInclude(typeof(ScriptLink), name, "/_layouts/15/" + name); }
    }

    public static partial class HtcMenuClientFiles
    {
        public static void RegisterScript(Page page) { ScriptLink.Register(page, "menu.js", true); }
    }
}

namespace Microsoft.SharePoint.WebPartPages
{
    /// <summary>A tool part is a naming container, as SharePoint's (an EditorPart) is: two tool parts may hold controls of one ID.</summary>
    public abstract partial class ToolPart : INamingContainer { }

    public partial class WebPart
    {
        /// <summary>Set to have the part's properties stored; the host stores them at Apply.</summary>
        public bool SaveProperties { get; set; }
        /// <summary>Mono's WebPart.SetPersonalizationDirty throws; the host stores a part's properties at Apply.</summary>
        protected new void SetPersonalizationDirty() { }
    }
}

namespace Microsoft.BusinessData.Infrastructure
{
    public partial class Pair<TFirst, TSecond>
    {
        public Pair(TFirst first, TSecond second) { First = first; Second = second; }
        public TFirst First { get; set; }
        public TSecond Second { get; set; }
        public bool IsNullOrEmpty { get { return First == null || Second == null; } }
    }
}

namespace Microsoft.BusinessData.Infrastructure.Collections
{
    public interface IReadOnlyCollection<T> : IEnumerable<T>
    {
        int Count { get; }
        T this[int index] { get; }
    }
}

namespace Microsoft.BusinessData.MetadataModel
{
    public enum MethodInstanceType { Finder = 0, SpecificFinder = 1, IdEnumerator = 2 }

    public partial interface IMetadataCatalog { IEntity GetEntity(string entityNamespace, string entityName); }
    public interface ILobSystem { INamedLobSystemInstanceDictionary GetLobSystemInstances(); }
    public interface ILobSystemInstance { string Name { get; } }
    public interface IMethodInstance { IFilterCollection GetFilters(); }
    public interface IDataClass { IMethodInstance GetMethodInstance(string methodInstanceName, MethodInstanceType methodInstanceType); }
    public partial interface IView { IFieldCollection Fields { get; } }
    public interface ITypeDescriptor { string TypeName { get; } bool ContainsIdentifier { get; } }
    public interface IField { string Name { get; } ITypeDescriptor TypeDescriptor { get; } }

    public partial interface IEntity
    {
        string Name { get; }
        string Namespace { get; }
        ILobSystem GetLobSystem();
        IView GetFinderView(string methodInstanceName);
        IEntityInstanceEnumerator FindFiltered(IFilterCollection filters, ILobSystemInstance lobSystemInstance);
    }
}

namespace Microsoft.BusinessData.MetadataModel.Collections
{
    public partial interface INamedLobSystemInstanceDictionary : IEnumerable<KeyValuePair<string, ILobSystemInstance>> { }
    public interface IFieldCollection : IEnumerable<IField> { }
    public interface IFilterCollection : IEnumerable { }
}

namespace Microsoft.BusinessData.Runtime
{
    public partial interface IEntityInstance { object this[string fieldDotNotation] { get; set; } }
    public interface IEntityInstanceEnumerator : IEnumerator<IEntityInstance> { }
}

namespace Microsoft.SharePoint.BusinessData.MetadataModel
{
    /// <summary>The BDC catalog of the farm: it holds no external content types here.</summary>
    public partial class DatabaseBackedMetadataCatalog : IMetadataCatalog
    {
        public IEntity GetEntity(string entityNamespace, string entityName)
        {
            throw new InvalidOperationException(string.Format("The external content type '{0}' in namespace '{1}' does not exist in the catalog.", entityName, entityNamespace));
        }
    }
}

namespace Microsoft.SharePoint.BusinessData.SharedService
{
    /// <summary>The Business Data Connectivity service; the host's farm registers none in SPFarm.Local.Services.</summary>
    public partial class BdcService : Microsoft.SharePoint.Administration.SPService
    {
        public IMetadataCatalog GetDatabaseBackedMetadataCatalog(SPServiceContext context) { return new MetadataModel.DatabaseBackedMetadataCatalog(); }
    }
}
