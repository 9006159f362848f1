// Stand-in for the SharePoint members Related Items (040) calls: a list's related fields (the lookups of other lists
// of the web that point at it), a grid view's row type, a field's Sortable, a field control's DefaultTemplateName,
// and SPFieldText members that SharePoint has virtual on SPField. In memory, as the rest of this stand-in. Not SharePoint.
namespace Microsoft.SharePoint
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public class SPRelatedField
    {
        public Guid FieldId { get; internal set; }
        public Guid ListId { get; internal set; }
        public Guid WebId { get; internal set; }
    }

    public class SPRelatedFieldCollection : List<SPRelatedField> { }

    public partial class SPList
    {
        /// <summary>The lookup fields of the web's other lists whose lookup list is this list.</summary>
        public SPRelatedFieldCollection GetRelatedFields()
        {
            var result = new SPRelatedFieldCollection();
            foreach (var list in ParentWeb.Lists.Where(l => l != this))
                foreach (var field in list.Fields.Where(f => f.Type == SPFieldType.Lookup && string.Equals((f.LookupList ?? "").Trim('{', '}'), ID.ToString(), StringComparison.OrdinalIgnoreCase)))
                    result.Add(new SPRelatedField { FieldId = field.Id, ListId = list.ID, WebId = ParentWeb.ID });
            return result;
        }
    }

    public partial class SPField
    {
        public virtual bool Sortable { get { return true; } }
        /// <summary>The fields a computed field is made of (none here).</summary>
        public string[] FieldReferences { get; set; }
    }

    public partial class SPFieldAttachments : SPField { public SPFieldAttachments(SPFieldCollection fields, string name) : base(fields, SPFieldType.Attachments, name) { } }
    public partial class SPFieldCrossProjectLink : SPField { public SPFieldCrossProjectLink(SPFieldCollection fields, string name) : base(fields, SPFieldType.CrossProjectLink, name) { } }
    public partial class SPFieldRecurrence : SPField { public SPFieldRecurrence(SPFieldCollection fields, string name) : base(fields, SPFieldType.Recurrence, name) { } }

    public partial class SPView
    {
        /// <summary>The view's schema: its fields, query and row limit.</summary>
        public string GetViewXml()
        {
            return "<View><ViewFields>" + string.Concat(ViewFields.Select(f => "<FieldRef Name=\"" + f + "\" />")) + "</ViewFields><Query>" + Query + "</Query><RowLimit>" + RowLimit + "</RowLimit></View>";
        }
    }

    public partial class SPWeb
    {
        public string PortalUrl { get; set; } = "";
    }

    public partial class SPList
    {
        public string SendToLocationName { get; set; } = "";
        public string SendToLocationUrl { get; set; } = "";
        /// <summary>1: users may edit all items.</summary>
        public int WriteSecurity { get; set; } = 1;
    }

    public partial class SPContentType
    {
        public bool Sealed { get; set; }
    }

    public partial class SPContext
    {
        /// <summary>The fields of the context's list.</summary>
        public SPFieldCollection Fields { get { return List == null ? null : List.Fields; } }
        public bool UseDefaultCachePolicy { get; set; } = true;
    }

    /// <summary>
    /// SharePoint has these virtual on SPField; the stand-in's SPField members (Need_052, Need_056, Need_Alerts) are not,
    /// so a text field type's overrides reach them here.
    /// </summary>
    public partial class SPFieldText
    {
        public new virtual string GetFieldValueAsHtml(object value) { return base.GetFieldValueAsHtml(value); }
        public new virtual Type FieldValueType { get { return base.FieldValueType; } }
        public new virtual bool Filterable { get { return base.Filterable; } set { base.Filterable = value; } }
    }
}

namespace Microsoft.SharePoint.Administration.Claims
{
    public enum SPOriginalIssuerType { Unknown = 0, Windows = 1, TrustedProvider = 2, ClaimProvider = 3, Forms = 4, SecurityTokenService = 5 }

    /// <summary>The stand-in's claims are Windows claims ("i:0#.w|..."): their issuer is Windows.</summary>
    public partial class SPClaim
    {
        public string OriginalIssuer { get { return "Windows"; } }
    }

    public static class SPOriginalIssuers
    {
        public static SPOriginalIssuerType GetIssuerType(string originalIssuer)
        {
            return originalIssuer == "Windows" ? SPOriginalIssuerType.Windows : SPOriginalIssuerType.Unknown;
        }
    }
}

namespace Microsoft.SharePoint.Utilities
{
    public static partial class SPUtility
    {
        /// <summary>The compatibility level of the request's site: 15 (SharePoint 2013).</summary>
        public static int ContextCompatibilityLevel { get { return 15; } }
        public static string ContextImagesRoot { get { return "/_layouts/15/images/"; } }
    }

    public static partial class SPEncode
    {
        /// <summary>Encodes a URL's path segments, keeping its '/' and ':'.</summary>
        public static string UrlEncodeAsUrl(string url) { return System.Uri.EscapeUriString(url ?? ""); }
    }
}

namespace Microsoft.SharePoint.WebControls
{
    using System.Web.UI.WebControls;

    public class SPGridViewRow : GridViewRow
    {
        public SPGridViewRow(int rowIndex, int dataItemIndex, DataControlRowType rowType, DataControlRowState rowState)
            : base(rowIndex, dataItemIndex, rowType, rowState) { }
    }

    public partial class BaseFieldControl
    {
        protected virtual string DefaultTemplateName { get { return null; } }
    }

    /// <summary>A named template in a .ascx under CONTROLTEMPLATES; field controls instantiate it (BaseFieldControl.TemplateContainer).</summary>
    [System.Web.UI.ParseChildren(true)]
    public class RenderingTemplate : System.Web.UI.Control
    {
        [System.Web.UI.PersistenceMode(System.Web.UI.PersistenceMode.InnerProperty), System.Web.UI.TemplateContainer(typeof(BaseFieldControl))]
        public System.Web.UI.ITemplate Template { get; set; }
    }

    /// <summary>
    /// A form's context: its mode, and the handlers that replace the form's default save (SharePoint's SaveButton runs
    /// them). For SPContext.FormContext to be one, Utility.cs's FormContext must be of this type (lead; report 21).
    /// </summary>
    public partial class SPFormContext
    {
        public SPControlMode FormMode { get; set; }
        public event System.EventHandler OnSaveHandler;
        public WebPartPages.ListFormWebPart ListFormWebPart { get; private set; }
        public void SetListFormWebPart(WebPartPages.ListFormWebPart listFormWebPart) { ListFormWebPart = listFormWebPart; }

        /// <summary>What the form's Save button does: the handlers if any are set, else the item's own update.</summary>
        public void Save(object sender, SPListItem item)
        {
            if (OnSaveHandler != null) OnSaveHandler(sender, System.EventArgs.Empty);
            else if (item != null) item.Update();
        }
    }
}

namespace Microsoft.SharePoint.WebPartPages
{
    using System;
    using System.Linq;
    using Microsoft.SharePoint.Utilities;

    public partial class ListFormWebPart
    {
        private SPContext itemContext;
        /// <summary>The list's id.</summary>
        public string ListName { get; set; }
        public PAGETYPE PageType { get; set; }
        public int ListItemId { get; set; }
        public string TemplateName { get; set; }

        /// <summary>The form's own context: its list and item (a new item on a new form), on the current web.</summary>
        public SPContext ItemContext
        {
            get
            {
                if (itemContext != null) return itemContext;
                var web = SPContext.Current.Web;
                var list = web.Lists[new Guid(ListName)];
                return itemContext = new SPContext(web.Site, web) { List = list, ListItem = ListItemId > 0 ? list.GetItemById(ListItemId) : list.AddItem() };
            }
        }

        /// <summary>
        /// With a rendering template named (TemplateName, as a form page names "ListForm"): a text box for each field the
        /// form shows and Save, which sets them on the item and saves it through the form's context (its save handlers,
        /// else the item's update). The host's item pages draw their own form around a part without one.
        /// </summary>
        protected override void CreateChildControls()
        {
            if (string.IsNullOrEmpty(TemplateName)) return;
            var context = ItemContext;
            var boxes = new System.Collections.Generic.Dictionary<string, System.Web.UI.WebControls.TextBox>();
            foreach (var field in context.List.Fields.Where(f => !f.ReadOnlyField && !f.Hidden && (PageType == PAGETYPE.PAGE_NEWFORM ? f.ShowInNewForm != false : f.ShowInEditForm)))
            {
                Controls.Add(new System.Web.UI.LiteralControl("<br/>" + System.Web.HttpUtility.HtmlEncode(field.Title) + " "));
                var box = new System.Web.UI.WebControls.TextBox { ID = "F_" + field.InternalName, Text = Convert.ToString(context.ListItem[field.InternalName]) };
                boxes[field.InternalName] = box;
                Controls.Add(box);
            }
            var save = new System.Web.UI.WebControls.Button { ID = "SaveItem", Text = "Save" };
            save.Click += (sender, e) =>
            {
                foreach (var pair in boxes)
                    if (pair.Value.Text.Length > 0) context.ListItem[pair.Key] = pair.Value.Text;
                context.FormContext.Save(sender, context.ListItem);
            };
            Controls.Add(save);
        }
    }
}

// ---- Part B: once SPGridView and SPDataSource (Need_Alerts054) are partial (report 21). ----
namespace Microsoft.SharePoint.WebControls
{
    using System.Web.UI.WebControls;

    /// <summary>The grid's column filter (SharePoint's filter menu); the chosen field and value are kept here.</summary>
    public partial class SPGridView
    {
        public bool AllowFiltering { get; set; }
        public string FilteredDataSourcePropertyName { get; set; }
        public string FilteredDataSourcePropertyFormat { get; set; }
        public string FilterDataFields { get; set; }
        public string FilterFieldName { get; set; }
        public string FilterFieldValue { get; set; }

        /// <summary>Its rows are SPGridViewRows, as SharePoint's grid makes them.</summary>
        protected override GridViewRow CreateRow(int rowIndex, int dataSourceIndex, DataControlRowType rowType, DataControlRowState rowState)
        {
            return new SPGridViewRow(rowIndex, dataSourceIndex, rowType, rowState);
        }
    }

    public partial class SPDataSource
    {
        public bool UseInternalName { get; set; }
    }
}
