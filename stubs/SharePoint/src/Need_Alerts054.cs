// Stand-in for the SharePoint members that Prirador Alerts' web part (054) calls and the other stand-in
// files lack: the grid, its pager, menus, tool bar and list data source of SharePoint's web controls, and
// the attachment events of item receivers. In memory, as SharePoint would do them. Not SharePoint.
using System;
using System.Collections;
using System.ComponentModel;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Microsoft.SharePoint
{
    public partial class SPItemEventReceiver
    {
        public virtual void ItemAttachmentAdded(SPItemEventProperties properties) { }
        public virtual void ItemAttachmentDeleted(SPItemEventProperties properties) { }
    }
}

namespace Microsoft.SharePoint
{
    public partial class SPFieldCollection
    {
        public SPWeb Web { get { return List.ParentWeb; } }
    }

    public partial class SPWeb
    {
        /// <summary>
        /// This gives the web's regional locale; SharePoint gives the culture of the web's user
        /// interface language, which can differ from it.
        /// </summary>
        public System.Globalization.CultureInfo UICulture { get { return Locale; } }
    }
}

namespace Microsoft.SharePoint.Administration
{
    public partial class SPServiceInstance
    {
        /// <summary>The service's type name; SPWebServiceInstance gives SharePoint's name for the web front end.</summary>
        public virtual string TypeName { get { return this is SPWebServiceInstance ? ((SPWebServiceInstance)this).TypeName : GetType().Name; } }
    }
}

namespace Microsoft.SharePoint.WebControls
{
    public partial class SPGridView : GridView
    {
        public SPGridView() { AutoGenerateColumns = false; }
    }

    public class SPBoundField : BoundField { }

    public class SPLinkButton : LinkButton { }

    /// <summary>The title column: the text field, and a link per item of its menu template, which posts back to the control the item names.</summary>
    public class SPMenuField : BoundField
    {
        public string TextFields { get { return DataField; } set { DataField = value; } }
        // Kept in view state: the grid recreates its fields from it on postback.
        public string MenuTemplateId { get { return (string)ViewState["MenuTemplateId"]; } set { ViewState["MenuTemplateId"] = value; } }
        public string TokenNameAndValueFields { get { return (string)ViewState["TokenNameAndValueFields"]; } set { ViewState["TokenNameAndValueFields"] = value; } }

        /// <summary>
        /// Each menu item is shown as a link after the cell text; SharePoint's SPMenuField shows
        /// the items in a drop-down menu on the title.
        /// </summary>
        protected override void OnDataBindField(object sender, EventArgs e)
        {
            base.OnDataBindField(sender, e);
            var cell = (TableCell)sender;
            var row = (GridViewRow)cell.NamingContainer;
            var grid = (Control)row.NamingContainer;
            var menu = grid.NamingContainer.FindControl(MenuTemplateId);
            if (menu == null) return;
            foreach (MenuItemTemplate item in menu.Controls.OfType<MenuItemTemplate>())
            {
                var target = (item.ClientOnClickUsingPostBackEvent ?? "").Split(',');
                var control = grid.NamingContainer.FindControl(target[0]);
                var argument = target.Length > 1 ? target[1] : "";
                foreach (var token in (TokenNameAndValueFields ?? "").Split(',').Select(t => t.Split('=')).Where(t => t.Length == 2))
                    argument = argument.Replace("%" + token[0] + "%", Convert.ToString(DataBinder.Eval(row.DataItem, token[1])));
                var confirm = string.IsNullOrEmpty(item.ClientOnClickPostBackConfirmation) ? "" : "if (!confirm('" + item.ClientOnClickPostBackConfirmation.Replace("'", "\\'") + "')) return false; ";
                cell.Text += " <a href='#' onclick=\"" + confirm + "__doPostBack('" + (control == null ? target[0] : control.UniqueID) + "','" + argument + "'); return false;\">" + item.Text + "</a>";
            }
        }
    }

    /// <summary>A menu's items; it renders nothing itself.</summary>
    public class MenuTemplate : Control
    {
        protected override void Render(HtmlTextWriter writer) { }
    }

    public partial class MenuItemTemplate : Control
    {
        public MenuItemTemplate() { }
        public MenuItemTemplate(string text, string imageUrl) { Text = text; ImageUrl = imageUrl; }
        public string Text { get; set; }
        public string ImageUrl { get; set; }
        public string ClientOnClickUsingPostBackEvent { get; set; }
        public string ClientOnClickPostBackConfirmation { get; set; }
    }

    /// <summary>A tool bar (SharePoint's is a user control, ToolBar.ascx): its buttons come from the Template_Buttons template.</summary>
    [ParseChildren(true), PersistChildren(false)]
    public partial class ToolBar : UserControl
    {
        public string CssClass { get { return (string)ViewState["CssClass"]; } set { ViewState["CssClass"] = value; } }

        protected override void Render(HtmlTextWriter writer)
        {
            if (ID != null) writer.AddAttribute(HtmlTextWriterAttribute.Id, ClientID);
            if (!string.IsNullOrEmpty(CssClass)) writer.AddAttribute(HtmlTextWriterAttribute.Class, CssClass);
            writer.RenderBeginTag(HtmlTextWriterTag.Span);
            base.Render(writer);
            writer.RenderEndTag();
        }

        private readonly PlaceHolder buttons = new PlaceHolder();

        [PersistenceMode(PersistenceMode.InnerProperty), TemplateInstance(TemplateInstance.Single)]
        public ITemplate Template_Buttons { get; set; }

        public Control Buttons { get { EnsureChildControls(); return buttons; } }

        protected override void CreateChildControls()
        {
            if (Template_Buttons != null) Template_Buttons.InstantiateIn(buttons);
            Controls.Add(buttons);
        }

        protected override void OnInit(EventArgs e) { EnsureChildControls(); base.OnInit(e); }
    }

    /// <summary>Previous and next links for a grid: they move its page and raise ClickPrevious or ClickNext.</summary>
    public class SPGridViewPager : WebControl, IPostBackEventHandler
    {
        public string GridViewId { get; set; }
        public event EventHandler ClickNext;
        public event EventHandler ClickPrevious;

        public void RaisePostBackEvent(string eventArgument)
        {
            var grid = (GridView)NamingContainer.FindControl(GridViewId);
            grid.PageIndex += eventArgument == "next" ? 1 : -1;
            var handler = eventArgument == "next" ? ClickNext : ClickPrevious;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        protected override void RenderContents(HtmlTextWriter writer)
        {
            // Only two arrow links are drawn here, whatever the page; SharePoint's pager also
            // shows which rows the page holds.
            writer.Write("<a href=\"javascript:{0}\">&lt;</a> <a href=\"javascript:{1}\">&gt;</a>",
                Page.ClientScript.GetPostBackEventReference(this, "prev"), Page.ClientScript.GetPostBackEventReference(this, "next"));
        }
    }

    public enum SPDataSourceMode { List, ListItem, Webs, ListOfLists, CrossList }

    /// <summary>One item of a list data source; its fields are its properties, by title or internal name.</summary>
    public class SPDataSourceViewResultItem : CustomTypeDescriptor
    {
        internal SPDataSourceViewResultItem(SPListItem item) { ResultItem = item; }

        public object ResultItem { get; }

        public override PropertyDescriptorCollection GetProperties() { return GetProperties(null); }

        public override PropertyDescriptorCollection GetProperties(Attribute[] attributes)
        {
            var item = (SPListItem)ResultItem;
            return new PropertyDescriptorCollection(item.Fields.Cast<SPField>().SelectMany(f => new[] { f.Title, f.InternalName }).Concat(new[] { "ID" })
                .Distinct().Select(n => (PropertyDescriptor)new FieldDescriptor(n)).ToArray());
        }

        private class FieldDescriptor : PropertyDescriptor
        {
            public FieldDescriptor(string name) : base(name, null) { }
            public override Type ComponentType { get { return typeof(SPDataSourceViewResultItem); } }
            public override bool IsReadOnly { get { return true; } }
            public override Type PropertyType { get { return typeof(object); } }
            public override bool CanResetValue(object component) { return false; }
            public override object GetValue(object component) { return ((SPListItem)((SPDataSourceViewResultItem)component).ResultItem)[Name]; }
            public override void ResetValue(object component) { }
            public override void SetValue(object component, object value) { }
            public override bool ShouldSerializeValue(object component) { return false; }
        }
    }

    /// <summary>The items of a list that its SelectCommand query (&lt;Query&gt;...&lt;/Query&gt;) selects.</summary>
    public partial class SPDataSource : DataSourceControl
    {
        public SPDataSourceMode DataSourceMode { get; set; }
        public SPList List { get; set; }
        public SPViewScope Scope { get; set; }
        public string SelectCommand { get; set; }

        /// <summary>
        /// The view name is ignored and every call gets a new view over the same list.
        /// </summary>
        protected override DataSourceView GetView(string viewName) { return new ItemsView(this); }

        private class ItemsView : DataSourceView
        {
            private readonly SPDataSource source;
            public ItemsView(SPDataSource source) : base(source, "") { this.source = source; }

            /// <summary>
            /// DataSourceMode, Scope and the select arguments (paging, sorting, row count) are
            /// ignored here; only List and the query text count, while SharePoint's SPDataSource
            /// uses its mode and scope to pick what it reads.
            /// </summary>
            protected override IEnumerable ExecuteSelect(DataSourceSelectArguments arguments)
            {
                var query = new SPQuery { Query = (source.SelectCommand ?? "").Replace("<Query>", "").Replace("</Query>", "") };
                return source.List.GetItems(query).Cast<SPListItem>().Select(i => new SPDataSourceViewResultItem(i)).ToList();
            }
        }
    }
}
