// The host's own pages: the home page that lists the joined parts and their jobs, the web part page,
// the list pages (adding, editing and deleting items fires the receivers) and the timer job page.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Xml.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using WebPart = System.Web.UI.WebControls.WebParts.WebPart;

namespace SharePointHost
{
    public class HomePage : Page
    {
        protected override void Render(HtmlTextWriter writer)
        {
            writer.Write("<html><head><title>SharePoint host</title></head><body><h1>Joined parts</h1>");
            foreach (var error in HostRuntime.Errors)
                writer.Write("<p style='color:red'>{0}</p>", HttpUtility.HtmlEncode(error));
            foreach (var part in HostRuntime.Parts.OrderBy(p => p.GetName().Name))
            {
                writer.Write("<h2>{0}</h2><ul>", HttpUtility.HtmlEncode(part.GetName().Name));
                foreach (var feature in HostRuntime.Features.Where(f => f.ReceiverType != null && f.ReceiverType.Assembly == part))
                    writer.Write("<li>Feature {0}: {1}</li>", HttpUtility.HtmlEncode(feature.DisplayName),
                        HostRuntime.IsActivated(feature) ? "activated" : "not activated");
                foreach (var type in HostRuntime.TypesOf<WebPart>(part))
                    writer.Write("<li>Web part <a href='WebPartPage.aspx?type={0}'>{1}</a> (<a href='WebPartPage.aspx?type={0}&amp;edit=1'>edit</a>)</li>", HttpUtility.UrlEncode(type.AssemblyQualifiedName), HttpUtility.HtmlEncode(type.FullName));
                foreach (var type in HostRuntime.TypesOf<SPItemEventReceiver>(part))
                    writer.Write("<li>Item receiver {0} (runs when <a href='ListPage.aspx'>list items</a> change)</li>", HttpUtility.HtmlEncode(type.FullName));
                foreach (var type in HostRuntime.TypesOf<SPJobDefinition>(part))
                    writer.Write("<li>Timer job {0} (<a href='JobsPage.aspx'>timer jobs</a>)</li>", HttpUtility.HtmlEncode(type.FullName));
                foreach (var link in PageLinks.Of(part))
                    writer.Write("<li>{0} <a href='{1}'>{2}</a></li>", link.Key, link.Key == "Control" ? "ControlPage.aspx?path=" + HttpUtility.UrlEncode(link.Value) : HttpUtility.HtmlEncode(link.Value), HttpUtility.HtmlEncode(link.Value));
                writer.Write("</ul>");
            }
            writer.Write("<h2>Features without a receiver</h2><ul>");
            foreach (var feature in HostRuntime.Features.Where(f => f.ReceiverType == null))
                writer.Write("<li>Feature {0}: {1}</li>", HttpUtility.HtmlEncode(feature.DisplayName), HostRuntime.IsActivated(feature) ? "activated" : "not activated");
            writer.Write("</ul>");
            writer.Write("<p><a href='ListPage.aspx'>Lists</a> | <a href='JobsPage.aspx'>Timer jobs</a></p></body></html>");
        }
    }

    /// <summary>The application pages, controls and services whose markup names a part's class.</summary>
    public static class PageLinks
    {
        public static IEnumerable<KeyValuePair<string, string>> Of(Assembly part)
        {
            var root = System.IO.Path.Combine(HttpRuntime.AppDomainAppPath, "14");
            if (!System.IO.Directory.Exists(root)) yield break;
            var names = new HashSet<string>(HostRuntime.TypesOf<object>(part).Select(t => t.FullName));
            foreach (var file in System.IO.Directory.GetFiles(root, "*.as?x", System.IO.SearchOption.AllDirectories))
            {
                var text = System.IO.File.ReadAllText(file);
                var match = System.Text.RegularExpressions.Regex.Match(text, "(Inherits|Class)=\"([^\",]+)");
                if (!match.Success || !names.Contains(match.Groups[2].Value.Trim())) continue;
                var relative = file.Substring(root.Length + 1).Replace('\\', '/');
                var url = relative.StartsWith("TEMPLATE/LAYOUTS/") ? "/_layouts/" + relative.Substring(17)
                    : relative.StartsWith("TEMPLATE/CONTROLTEMPLATES/") ? "/_controltemplates/" + relative.Substring(26)
                    : relative.StartsWith("TEMPLATE/ADMIN/") ? HostModule.AdminUrl.TrimEnd('/') + "/_admin/" + relative.Substring(15)
                    : relative.StartsWith("ISAPI/") ? "/_vti_bin/" + relative.Substring(6) : "/14/" + relative;
                yield return new KeyValuePair<string, string>(url.EndsWith(".asmx") ? "Web service" : url.EndsWith(".ascx") ? "Control" : "Page", url);
            }
        }
    }

    /// <summary>Renders one web part in the host's own chrome; with edit=1 its tool/editor parts and Apply.</summary>
    public class WebPartPage : Page
    {
        /// <summary>Web part settings, kept per type as SharePoint keeps them per page.</summary>
        private static readonly Dictionary<string, Dictionary<string, object>> Settings = new Dictionary<string, Dictionary<string, object>>();

        private WebPart webPart;
        private List<Control> editors = new List<Control>();

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            var typeName = Request.QueryString["type"];
            var form = new HtmlForm { ID = "aspnetForm" };
            Controls.Add(new LiteralControl("<html>"));
            Controls.Add(new HtmlHead { Title = "Web part" });
            Controls.Add(new LiteralControl("<body><p><a href='Default.aspx'>Home</a></p>"));
            if (Request.QueryString["edit"] == "1")
                SPContext.Current.FormContext.FormMode = Microsoft.SharePoint.WebControls.SPControlMode.Edit;
            Controls.Add(form);
            // SharePoint's master page gives every page a script manager first in its form.
            form.Controls.Add(new ScriptManager { ID = "ScriptManager" });
            Controls.Add(new LiteralControl("</body></html>"));
            webPart = (WebPart)Activator.CreateInstance(Type.GetType(typeName, true));
            webPart.ID = "WebPart1";
            Restore(typeName);
            // The page's web parts, as SharePoint keeps them (handlers such as a viewer's data find the part by page and ID,
            // and may save its settings there): the part shown takes what the page keeps for it, and stands in its place.
            var manager = SPContext.Current.Web.GetLimitedWebPartManager(Request.Path, System.Web.UI.WebControls.WebParts.PersonalizationScope.Shared);
            var kept = manager.WebParts[webPart.ID];
            if (kept != null && kept.GetType() == webPart.GetType())
                foreach (var property in Personalizable(webPart.GetType()))
                    property.SetValue(webPart, property.GetValue(kept));
            if (webPart is Microsoft.SharePoint.WebPartPages.WebPart) manager.AddWebPart(webPart, "", 0);
            else
            {
                if (kept != null) manager.DeleteWebPart(kept);
                manager.SaveChanges(webPart);
            }
            form.Controls.Add(new LiteralControl("<div class='ms-WPBody' style='border:1px solid #ccc;padding:4px'>"));
            form.Controls.Add(new PartFrame(webPart));
            form.Controls.Add(new LiteralControl("</div>"));
            if (Request.QueryString["edit"] != "1") return;
            form.Controls.Add(new LiteralControl("<h3>Edit</h3>"));
            foreach (var editor in EditorsOf(webPart))
            {
                editors.Add(editor);
                // SharePoint's tool pane heads each tool part with its title, unless its chrome is none.
                var title = editor.GetType().GetProperty("Title")?.GetValue(editor) as string;
                if (!string.IsNullOrEmpty(title) && !Equals(editor.GetType().GetProperty("ChromeType")?.GetValue(editor), System.Web.UI.WebControls.WebParts.PartChromeType.None))
                    form.Controls.Add(new LiteralControl("<h4>" + HttpUtility.HtmlEncode(title) + "</h4>"));
                form.Controls.Add(editor);
                Invoke(editor, "EnsureChildControls", BindingFlags.NonPublic);
            }
            var apply = new Button { ID = "Apply", Text = "Apply" };
            apply.Click += (s, a) => Apply(typeName);
            form.Controls.Add(apply);
        }

        protected override void OnPreRender(EventArgs e)
        {
            // As ASP.NET's editor zone: when the part is opened for editing and after Apply, not on the editors' own postbacks.
            if (!IsPostBack || applied)
                foreach (var editor in editors)
                    Invoke(editor, "SyncChanges");
            base.OnPreRender(e);
        }

        /// <summary>The web part's tool parts (GetToolParts) and editor parts (CreateEditorParts), each bound to it.</summary>
        private static IEnumerable<Control> EditorsOf(WebPart part)
        {
            var index = 0;
            // SharePoint's tool pane also lists a part's [WebBrowsable] text properties (Mono has no PropertyGridEditorPart).
            if (part.GetType().GetMethod("GetToolParts", Type.EmptyTypes) == null && BrowsablePropertiesEditor.Properties(part).Any())
            {
                var grid = new BrowsablePropertiesEditor { ID = "PropertyGrid" };
                HostEditing.Bind(grid, part);
                yield return grid;
            }
            foreach (var method in new[] { "GetToolParts", "CreateEditorParts" })
            {
                var info = part.GetType().GetMethod(method, BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
                // Editor parts through IWebEditable where the web part implements it explicitly.
                info = part.GetType().GetMethod(typeof(System.Web.UI.WebControls.WebParts.IWebEditable).FullName + "." + method, BindingFlags.NonPublic | BindingFlags.Instance) ?? info;
                var parts = info == null ? null : (System.Collections.IEnumerable)info.Invoke(part, null);
                if (parts == null) continue;
                foreach (Control editor in parts)
                {
                    editor.ID = editor.ID ?? "Editor" + index++;
                    HostEditing.Bind(editor, part);
                    yield return editor;
                }
            }
        }

        private bool applied;

        private void Apply(string typeName)
        {
            applied = true;
            foreach (var editor in editors)
                Invoke(editor, "ApplyChanges");
            var values = new Dictionary<string, object>();
            foreach (var property in Personalizable(webPart.GetType()))
                values[property.Name] = property.GetValue(webPart);
            Settings[typeName] = values;
        }

        private void Restore(string typeName)
        {
            Dictionary<string, object> values;
            if (!Settings.TryGetValue(typeName, out values)) return;
            foreach (var property in Personalizable(webPart.GetType()))
                if (values.ContainsKey(property.Name)) property.SetValue(webPart, values[property.Name]);
        }

        private static IEnumerable<PropertyInfo> Personalizable(Type type)
        {
            return type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0 && p.DeclaringType != typeof(WebPart) && p.DeclaringType.Assembly != typeof(Control).Assembly
                            && (p.IsDefined(typeof(System.Web.UI.WebControls.WebParts.PersonalizableAttribute), true) || p.GetCustomAttributes(true).Any(a => a.GetType().Name == "WebPartStorageAttribute")));
        }

        private static object Invoke(object target, string method, BindingFlags visibility = BindingFlags.Public)
        {
            var info = target.GetType().GetMethod(method, visibility | BindingFlags.Instance, null, Type.EmptyTypes, null);
            return info == null ? null : info.Invoke(target, null);
        }
    }

    /// <summary>The tool pane's property grid: a text box for each [WebBrowsable] text property of the edited part; Apply sets them.</summary>
    public class BrowsablePropertiesEditor : System.Web.UI.WebControls.WebParts.EditorPart
    {
        private readonly Dictionary<PropertyInfo, TextBox> boxes = new Dictionary<PropertyInfo, TextBox>();

        public static IEnumerable<PropertyInfo> Properties(WebPart part)
        {
            return part.GetType().GetProperties().Where(p => p.CanWrite && p.PropertyType == typeof(string) && p.DeclaringType.Assembly != typeof(WebPart).Assembly
                && p.GetCustomAttributes(typeof(System.Web.UI.WebControls.WebParts.WebBrowsableAttribute), true).Cast<System.Web.UI.WebControls.WebParts.WebBrowsableAttribute>().Any(a => a.Browsable));
        }

        protected override void CreateChildControls()
        {
            foreach (var property in Properties(WebPartToEdit))
            {
                Controls.Add(new LiteralControl(HttpUtility.HtmlEncode(property.Name) + " "));
                Controls.Add(boxes[property] = new TextBox { ID = property.Name });
            }
        }

        public override bool ApplyChanges()
        {
            EnsureChildControls();
            foreach (var box in boxes) box.Key.SetValue(WebPartToEdit, box.Value.Text);
            return true;
        }

        public override void SyncChanges()
        {
            EnsureChildControls();
            foreach (var box in boxes) box.Value.Text = (string)box.Key.GetValue(WebPartToEdit);
        }
    }

    /// <summary>
    /// Holds a web part in the page. Mono's WebPart throws from Direction while rendering its own tag, so a part that
    /// does not override Direction is rendered by its contents, inside the host's chrome.
    /// </summary>
    public class PartFrame : Control
    {
        private readonly WebPart part;
        public PartFrame(WebPart part) { this.part = part; Controls.Add(part); }

        protected override void Render(HtmlTextWriter writer)
        {
            if (part.GetType().GetProperty("Direction").DeclaringType != typeof(WebPart)) { part.RenderControl(writer); return; }
            if (!part.Visible) return;
            typeof(WebPart).GetMethod("RenderContents", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(part, new object[] { writer });
        }
    }

    /// <summary>Shows one user control by its path (?path=/_controltemplates/...), as a page that holds it would.</summary>
    public class ControlPage : Page
    {
        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            var form = new HtmlForm { ID = "aspnetForm" };
            Controls.Add(new LiteralControl("<html><head><title>Control</title></head><body><p><a href='Default.aspx'>Home</a></p>"));
            Controls.Add(form);
            form.Controls.Add(new ScriptManager { ID = "ScriptManager" });
            Controls.Add(new LiteralControl("</body></html>"));
            form.Controls.Add(LoadControl(Request.QueryString["path"]));
        }
    }

    /// <summary>Hands the edited web part to a tool or editor part, as the web part manager would.</summary>
    public static class HostEditing
    {
        public static void Bind(Control editor, WebPart part)
        {
            var setter = editor.GetType().GetMethod("SetWebPartToEdit", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
            if (setter != null) setter.Invoke(editor, new object[] { part });
            // Mono's EditorPart keeps its web part and zone in private fields that only a zone would set.
            for (var type = editor.GetType(); type != null; type = type.BaseType)
                if (type == typeof(System.Web.UI.WebControls.WebParts.EditorPart))
                {
                    var webPartField = type.GetField("webPartToEdit", BindingFlags.NonPublic | BindingFlags.Instance);
                    var zoneField = type.GetField("zone", BindingFlags.NonPublic | BindingFlags.Instance);
                    if (webPartField != null) webPartField.SetValue(editor, part);
                    var zoneType = zoneField == null ? null : type.Assembly.GetTypes().FirstOrDefault(t => zoneField.FieldType.IsAssignableFrom(t) && !t.IsAbstract);
                    if (zoneType != null && zoneField.GetValue(editor) == null) zoneField.SetValue(editor, System.Runtime.Serialization.FormatterServices.GetUninitializedObject(zoneType));
                }
        }
    }

    /// <summary>Lists, their items, and forms that add, edit and delete an item (firing the receivers).</summary>
    public class ListPage : Page
    {
        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            var web = SPContext.Current.Web;
            var form = new HtmlForm { ID = "aspnetForm" };
            // A head control (Page.Header), as SharePoint's master page has, for the styles and scripts field controls put there.
            Controls.Add(new LiteralControl("<html>"));
            Controls.Add(new HtmlHead { Title = "Lists" });
            Controls.Add(new LiteralControl("<body><p><a href='Default.aspx'>Home</a></p>"));
            Controls.Add(form);
            Controls.Add(new LiteralControl("</body></html>"));
            form.Controls.Add(new ScriptManager { ID = "ScriptManager" });
            var title = Request.QueryString["list"];
            if (title == null)
            {
                // The web's and lists' ids, as SharePoint's settings pages show them (some column settings name them).
                form.Controls.Add(new LiteralControl(string.Format("<p>Web id {0}</p>", web.ID)));
                foreach (var l in web.Lists)
                    form.Controls.Add(new LiteralControl(string.Format("<p><a href='ListPage.aspx?list={0}'>{1}</a> ({2} items, id {3}, view {4})</p>", HttpUtility.UrlEncode(l.Title), HttpUtility.HtmlEncode(l.Title), l.ItemCount, l.ID, l.DefaultView.ID)));
                return;
            }
            var list = web.Lists[title];
            SPContext.Current.List = list;
            var fields = list.Fields.Where(f => !f.ReadOnlyField && !f.Hidden).ToList();
            var error = new Label { ForeColor = System.Drawing.Color.Red };
            form.Controls.Add(error);
            var table = new Table { BorderWidth = 1 };
            var header = new TableRow();
            header.Cells.Add(new TableHeaderCell());
            header.Cells.Add(new TableHeaderCell { Text = "ID" });
            foreach (var f in fields) header.Cells.Add(new TableHeaderCell { Text = HttpUtility.HtmlEncode(f.Title) });
            table.Rows.Add(header);
            foreach (var item in list.Items)
            {
                var row = new TableRow();
                // SharePoint's item check box, whose checked ones are the view's selection (SP.ListOperation.Selection).
                row.Cells.Add(new TableCell { Text = string.Format("<input type='checkbox' class='s4-itm-cbx' value='{0}' />", item.ID) });
                row.Cells.Add(new TableCell { Text = item.ID.ToString() });
                foreach (var f in fields) row.Cells.Add(new TableCell { Text = HttpUtility.HtmlEncode(Convert.ToString(item[f.InternalName])) });
                var delete = new Button { ID = "Delete" + item.ID, Text = "Delete", CommandArgument = item.ID.ToString() };
                delete.Click += (s, a) => Run(error, () => list.GetItemById(int.Parse(((Button)s).CommandArgument)).Delete());
                var cell = new TableCell();
                cell.Controls.Add(delete);
                row.Cells.Add(cell);
                table.Rows.Add(row);
            }
            // The list view: SharePoint 2010's ListViewWebPart within 2013's XsltListViewWebPart, so a menu control finds either.
            var listView = new Microsoft.SharePoint.WebPartPages.ListViewWebPart { ID = "ListView", ListName = list.ID.ToString(), ViewGuid = list.DefaultView.ID.ToString() };
            var xsltListView = new Microsoft.SharePoint.WebPartPages.XsltListViewWebPart { ID = "XsltListView", ListName = list.ID.ToString("B"), ListId = list.ID, ViewGuid = list.DefaultView.ID.ToString("B"), WebId = web.ID };
            foreach (var action in FeatureControls(x => x.Name.LocalName == "CustomAction")) listView.Controls.Add(action);
            foreach (var head in FeatureControls(x => x.Name.LocalName == "Control" && (string)x.Attribute("Id") == "AdditionalPageHead")) form.Controls.Add(head);
            listView.Controls.Add(table);
            xsltListView.Controls.Add(new PartFrame(listView));
            form.Controls.Add(new PartFrame(xsltListView));
            form.Controls.Add(new LiteralControl("<h3>Add or edit (ID empty adds)</h3>ID "));
            var id = new TextBox { ID = "ItemId" };
            form.Controls.Add(id);
            if (Request.QueryString["ID"] != null)
            {
                id.Text = Request.QueryString["ID"];
                SPContext.Current.ListItem = list.GetItemById(int.Parse(id.Text));
            }
            var boxes = new Dictionary<string, TextBox>();
            var controls = new Dictionary<string, Microsoft.SharePoint.WebControls.BaseFieldControl>();
            foreach (var f in fields)
            {
                form.Controls.Add(new LiteralControl("<br/>" + HttpUtility.HtmlEncode(f.Title) + " "));
                // A field type's own control (FieldRenderingControl), as SharePoint's item forms place it; else a text box.
                var control = f.FieldRenderingControl;
                if (control.GetType() != typeof(Microsoft.SharePoint.WebControls.BaseFieldControl))
                {
                    control.ID = "C_" + f.InternalName;
                    control.FieldName = f.InternalName;
                    control.ListId = list.ID;
                    control.ControlMode = SPContext.Current.ListItem == null ? Microsoft.SharePoint.WebControls.SPControlMode.New : Microsoft.SharePoint.WebControls.SPControlMode.Edit;
                    controls[f.InternalName] = control;
                    form.Controls.Add(control);
                    continue;
                }
                var box = new TextBox { ID = "F_" + f.InternalName };
                boxes[f.InternalName] = box;
                form.Controls.Add(box);
            }
            // SharePoint's item forms are web part pages: the list's form web part and the other parts kept for that form page.
            var formPage = list.Forms[SPContext.Current.ListItem == null ? PAGETYPE.PAGE_NEWFORM : PAGETYPE.PAGE_EDITFORM].ServerRelativeUrl;
            form.Controls.Add(new Microsoft.SharePoint.WebPartPages.ListFormWebPart { ID = "ListForm", ListName = list.ID.ToString("B") });
            foreach (WebPart kept in web.GetLimitedWebPartManager(formPage, System.Web.UI.WebControls.WebParts.PersonalizationScope.Shared).WebParts)
                if (!(kept is Microsoft.SharePoint.WebPartPages.ListFormWebPart))
                {
                    var part = (WebPart)Activator.CreateInstance(kept.GetType());
                    part.ID = kept.ID;
                    form.Controls.Add(new PartFrame(part));
                }
            var save = new Button { ID = "Save", Text = "Save" };
            save.Click += (s, a) => Run(error, () =>
            {
                // SharePoint's Save button validates the form once more before it saves (field controls act on that pass).
                Validate();
                var item = string.IsNullOrEmpty(id.Text) ? list.AddItem() : list.GetItemById(int.Parse(id.Text));
                foreach (var pair in boxes)
                    if (pair.Value.Text.Length > 0) item[pair.Key] = pair.Value.Text;
                foreach (var pair in controls)
                    if (pair.Value.Value != null) item[pair.Key] = pair.Value.Value.ToString();
                // The form's Save: the handlers a control set on the form context (SPFormContext.OnSaveHandler), else the item's update.
                SPContext.Current.ListItem = item;
                SPContext.Current.FormContext.Save(s, item);
            });
            form.Controls.Add(new LiteralControl("<br/>"));
            form.Controls.Add(save);
            AddColumn(form, list, error);
            if (list.BaseType != SPBaseType.DocumentLibrary) return;
            form.Controls.Add(new LiteralControl("<h3>Upload a file</h3>"));
            var file = new FileUpload { ID = "File" };
            form.Enctype = "multipart/form-data";
            var upload = new Button { ID = "Upload", Text = "Upload" };
            upload.Click += (s, a) => Run(error, () => list.RootFolder.Files.Add(file.FileName, file.FileBytes, true));
            form.Controls.Add(file);
            form.Controls.Add(upload);
        }

        /// <summary>
        /// The column page: the field types of 14\TEMPLATE\XML\fldtypes*.xml, and for the chosen one (?newfield=) a name and
        /// the type's editor control (FieldEditorUserControl); OK makes the field class (FieldTypeClass), lets the editor
        /// save into it and adds it to the list, as SharePoint's fldnew.aspx does.
        /// </summary>
        private void AddColumn(HtmlForm form, SPList list, Label error)
        {
            var root = SPUtility.GetGenericSetupPath(@"TEMPLATE\XML");
            if (!Directory.Exists(root)) return;
            var typeXml = Directory.GetFiles(root, "fldtypes*.xml").SelectMany(f => XElement.Load(f).Elements("FieldType")).ToList();
            var types = typeXml
                .Select(t => t.Elements("Field").ToDictionary(f => (string)f.Attribute("Name"), f => f.Value)).ToList();
            form.Controls.Add(new LiteralControl("<h3>Add a column</h3>"));
            foreach (var t in types)
                form.Controls.Add(new LiteralControl(string.Format("<a href='ListPage.aspx?list={0}&amp;newfield={1}'>{2}</a> ", HttpUtility.UrlEncode(list.Title), HttpUtility.UrlEncode(t["TypeName"]), HttpUtility.HtmlEncode(t["TypeDisplayName"]))));
            var type = types.FirstOrDefault(t => t["TypeName"] == Request.QueryString["newfield"]);
            if (type == null) return;
            form.Controls.Add(new LiteralControl("<br/>Column name "));
            var title = new TextBox { ID = "ColumnName" };
            form.Controls.Add(title);
            string editorPath;
            var editor = type.TryGetValue("FieldEditorUserControl", out editorPath) ? LoadControl(editorPath) : null;
            if (editor != null)
            {
                editor.ID = "FieldEditor";
                form.Controls.Add(editor);
                Load += (s, a) => ((Microsoft.SharePoint.WebControls.IFieldEditor)editor).InitializeWithField(null);
            }
            // The type's custom properties (PropertySchema) that are not hidden, each a text box, as fldnew.aspx shows them.
            var properties = new Dictionary<string, TextBox>();
            foreach (var p in typeXml[types.IndexOf(type)].Elements("PropertySchema").Descendants("Field").Where(p => (string)p.Attribute("Hidden") != "TRUE"))
            {
                form.Controls.Add(new LiteralControl("<br/>" + HttpUtility.HtmlEncode((string)p.Attribute("DisplayName")) + " "));
                form.Controls.Add(properties[(string)p.Attribute("Name")] = new TextBox { ID = "P_" + (string)p.Attribute("Name") });
            }
            var ok = new Button { ID = "AddColumn", Text = "OK" };
            ok.Click += (s, a) => Run(error, () =>
            {
                var field = (SPField)Activator.CreateInstance(System.Type.GetType(type["FieldTypeClass"], true), list.Fields, type["TypeName"], title.Text);
                if (editor != null) ((Microsoft.SharePoint.WebControls.IFieldEditor)editor).OnSaveChange(field, true);
                foreach (var p in properties)
                    field.GetType().GetMethod("SetCustomProperty", new[] { typeof(string), typeof(object) }).Invoke(field, new object[] { p.Key, p.Value.Text });
                list.Fields.Add(field);
                field.OnAdded(SPAddFieldOptions.Default);
            });
            form.Controls.Add(ok);
        }

        /// <summary>
        /// The controls (ControlAssembly, ControlClass) that the features' elements place: CustomAction elements in a list
        /// view's menus, Control elements of the AdditionalPageHead delegate in the page's head.
        /// </summary>
        private static IEnumerable<Control> FeatureControls(Func<XElement, bool> where)
        {
            var root = SPUtility.GetGenericSetupPath(@"TEMPLATE\FEATURES");
            if (!Directory.Exists(root)) yield break;
            foreach (var file in Directory.GetFiles(root, "*.xml", SearchOption.AllDirectories).OrderBy(f => f))
                foreach (var action in XElement.Load(file).Descendants().Where(x => where(x) && x.Attribute("ControlClass") != null))
                {
                    var assembly = HostRuntime.Parts.FirstOrDefault(p => p.GetName().Name == ((string)action.Attribute("ControlAssembly")).Split(',')[0].Trim());
                    var type = assembly?.GetType((string)action.Attribute("ControlClass"));
                    if (type != null) yield return (Control)Activator.CreateInstance(type);
                }
        }

        private void Run(Label error, Action action)
        {
            // Done, the page redirects and its form is not rendered (as SharePoint's forms end the response after saving).
            try { action(); Response.Redirect(Request.RawUrl, false); Form.Visible = false; }
            catch (Exception ex) { error.Text = HttpUtility.HtmlEncode((ex.InnerException ?? ex).Message); Console.Error.WriteLine(ex); }
        }
    }

    /// <summary>SharePoint's list settings page (listedit.aspx?List=) and site settings page (settings.aspx): the list or site, and links on.</summary>
    public class SettingsPage : IHttpHandler
    {
        public bool IsReusable { get { return true; } }

        public void ProcessRequest(HttpContext context)
        {
            var list = SPContext.Current.List;
            context.Response.ContentType = "text/html";
            context.Response.Write("<html><head><title>Settings</title></head><body><p><a href='/Default.aspx'>Home</a></p>");
            context.Response.Write(list == null ? "<h1>Site settings</h1><p><a href='/ListPage.aspx'>Lists</a> | <a href='/JobsPage.aspx'>Timer jobs</a></p>"
                : string.Format("<h1>List settings: {0}</h1><p><a href='/ListPage.aspx?list={1}'>{0}</a></p>", HttpUtility.HtmlEncode(list.Title), HttpUtility.UrlEncode(list.Title)));
            context.Response.Write("</body></html>");
        }
    }

    /// <summary>The registered timer jobs, each with a button that runs it now.</summary>
    public class JobsPage : Page
    {
        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            var form = new HtmlForm { ID = "aspnetForm" };
            Controls.Add(new LiteralControl("<html><head><title>Timer jobs</title></head><body><p><a href='Default.aspx'>Home</a></p>"));
            Controls.Add(form);
            Controls.Add(new LiteralControl("</body></html>"));
            var result = new Label();
            form.Controls.Add(result);
            var jobs = SPWebService.ContentService.WebApplications.SelectMany(a => a.JobDefinitions)
                .Concat(SPFarm.Local.Services.SelectMany(s => s.JobDefinitions)).ToList();
            foreach (var job in jobs)
            {
                form.Controls.Add(new LiteralControl(string.Format("<p>{0} ({1}) last run {2} ", HttpUtility.HtmlEncode(job.Title ?? job.Name), job.GetType().FullName, job.LastRunTime)));
                var run = new Button { ID = "Run" + job.Id.ToString("N"), Text = "Run now" };
                var target = job;
                run.Click += (s, a) =>
                {
                    try { target.RunNow(); result.Text = HttpUtility.HtmlEncode(target.Name) + " ran."; }
                    catch (Exception ex) { result.Text = HttpUtility.HtmlEncode((ex.InnerException ?? ex).ToString()); }
                };
                form.Controls.Add(run);
                form.Controls.Add(new LiteralControl("</p>"));
            }
        }
    }
}
