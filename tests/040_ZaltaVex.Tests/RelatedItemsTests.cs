/*
 * Builds a Projects list with a Related column over a Work list, linked back through Work's
 * Project lookup. It then drives the field, its control, its grid and its add form directly. The
 * constructor starts the host, maps the application root, and creates both lists and the field,
 * then calls Request so each test starts with a fresh HttpContext and SPContext. Non-public
 * members are reached by reflection: the grid type by name, its static _data store of pending
 * children keyed by GetSessionKey, and the page's context fields set by OnPage. Tests run one at a
 * time because they all share these static contexts and the grid's static store.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using Prirador.Licensing.Registration;
using Prirador.RelatedItems.Model;
using SharePointHost;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Prirador.RelatedItems.Tests
{
    /// <summary>
    /// Related Items on the host's farm: a Projects list with a Related Items column over Tasks, whose lookup Project
    /// points at it. The licence refuses here, so the jobs are tried behind the check.
    /// </summary>
    public class RelatedItemsTests
    {
        /// <summary>
        /// Climbs four folders from the output directory to stubs/Host, which the host serves and
        /// which becomes the application's physical root below.
        /// </summary>
        private static readonly string HostRoot = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "Host");
        /// <summary>
        /// Non-public instance members: the tests call event handlers and set fields that are
        /// private to the page, control and grid types.
        /// </summary>
        private const BindingFlags Members = BindingFlags.NonPublic | BindingFlags.Instance;

        /// <summary>
        /// The grid type isn't public, so it is looked up by full name; the tests use its static
        /// members and its non-public constructor.
        /// </summary>
        private static readonly Type Grid = typeof(RelatedItemsField).Assembly.GetType("Prirador.RelatedItems.Model.RelatedGrid");
        private SPList projects, tasks;
        private RelatedItemsField field;

        /// <summary>
        /// xUnit runs the constructor again before every test, so each test gets its own Projects
        /// and Work lists and a new Related field.
        /// </summary>
        public RelatedItemsTests()
        {
            // The same loopback address is used for the request URL that Request builds.
            HostRuntime.Start(HostRoot, "http://127.0.0.1:8080");
            // Maps the virtual root "/" to HostRoot; the trailing separator makes the physical
            // path read as a folder.
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
            AppDomain.CurrentDomain.SetData(".appPath", Path.GetFullPath(HostRoot) + Path.DirectorySeparatorChar);
            var web = HostRuntime.Site.RootWeb;
            // Lists.Add returns the new list's ID, which is then used to index Lists and get the
            // SPList back.
            projects = web.Lists[web.Lists.Add("Projects", "", SPListTemplateType.GenericList)];
            tasks = web.Lists[web.Lists.Add("Work", "", SPListTemplateType.GenericList)];
            // The Project lookup on Work targets the Projects list by ID and shows its Title; this
            // is the column a child uses to point at its parent.
            tasks.Fields.AddFieldAsXml("<Field Name='Project' Type='Lookup' List='{" + projects.ID + "}' ShowField='Title' />");
            field = new RelatedItemsField(projects.Fields, "Related");
            // FieldId is read back by the lookup's internal name, so it must run after the lookup
            // is added; the child web, list and view are also named by ID.
            field.Settings = new Settings { WebId = web.ID, ListId = tasks.ID, FieldId = tasks.Fields.GetFieldByInternalName("Project").Id, ViewId = tasks.DefaultView.ID, AllowAdd = true, PerPage = 10 };
            // Adding the field stores its settings, which FieldKeepsItsSettingsAsJson later reads
            // back from the collection.
            projects.Fields.Add(field);
            // An empty query gives the constructor a context whose List is Projects.
            Request("");
        }

        /// <summary>
        /// Replaces both ambient contexts; any page built afterwards with OnPage picks up this
        /// request.
        /// </summary>
        private void Request(string query)
        {
            // Every request targets the add form's layouts URL and only the query differs; the
            // response writes to a StringWriter so tests can read Response.Output.
            HttpContext.Current = new HttpContext(new HttpRequest("", "http://127.0.0.1:8080/_layouts/15/prirador.relateditems/addform.aspx", query), new HttpResponse(new StringWriter()));
            // The context's List is always Projects here, so a test that needs another list sets
            // it afterwards.
            SPContext.Current = new SPContext(HostRuntime.Site, HostRuntime.Site.RootWeb) { List = projects };
        }

        /// <summary>
        /// A Page made with new has no request context, so this copies HttpContext.Current and its
        /// Request and Response into Page's private _context, _request and _response fields; call
        /// it after Request.
        /// </summary>
        private static T OnPage<T>(T page) where T : Page
        {
            foreach (var name in new[] { "_context", "_request", "_response" })
                typeof(Page).GetField(name, Members).SetValue(page, name == "_context" ? (object)HttpContext.Current : name == "_request" ? (object)HttpContext.Current.Request : HttpContext.Current.Response);
            return page;
        }

        [Fact]
        public void FieldKeepsItsSettingsAsJson()
        {
            // The field is fetched from the collection rather than reusing the constructor's
            // instance, so the check covers what was stored.
            var stored = (RelatedItemsField)projects.Fields.GetFieldByInternalName("Related");
            // Settings are stored as JSON in the JData custom property; only the quoted ListId
            // pair is checked.
            Assert.Contains("\"ListId\":\"" + tasks.ID + "\"", (string)stored.GetCustomProperty("JData"));
            Assert.Equal(tasks.ID, stored.GetRelatedList().ID);
            Assert.Equal("RelatedItems", stored.GetFieldValueAsText("x"));
        }

        [Fact]
        public void NewParentSavesItsPendingChildPointingAtIt()
        {
            // The parent is added but not updated, so its ID is still 0 when the control runs.
            var parent = projects.AddItem();
            parent["Title"] = "Launch";
            SPContext.Current.ListItem = parent;
            // _data may still be null; if so, a new dictionary is created and written back so the
            // pending child has a place to live.
            var data = (Dictionary<string, List<NewItem>>)Grid.GetField("_data", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null) ?? new Dictionary<string, List<NewItem>>();
            Grid.GetField("_data", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, data);
            // GetSessionKey gives the key for this parent list and field, the same key GetItems
            // reads below.
            var key = (string)Grid.GetMethod("GetSessionKey", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { projects.ID, field.Id });
            data[key] = new List<NewItem> { new NewItem { Fields = { new FieldData { Name = "Title", Value = "Book the hall" } } } };

            // The control is placed on a page that has a context before its handler runs.
            var control = new RelatedItemsControl { FieldName = "Related", ListId = projects.ID };
            OnPage(new Page()).Controls.Add(control);
            // SaveNewItems is an event handler, so it is called with a null sender and empty
            // arguments.
            typeof(RelatedItemsControl).GetMethod("SaveNewItems", Members).Invoke(control, new object[] { null, EventArgs.Empty });

            // The child's Project equals this nonzero ID, so the parent was saved before the
            // child's lookup was set.
            Assert.NotEqual(0, parent.ID);
            var child = tasks.Items.Cast<SPListItem>().Single();
            Assert.Equal("Book the hall", child["Title"]);
            Assert.Equal(parent.ID, Convert.ToInt32(child["Project"]));
            // Once saved, the pending list is gone: GetItems returns null for the key.
            Assert.Null(Grid.GetMethod("GetItems", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { projects.ID, field.Id }));
        }

        /// <summary>
        /// A fresh request, the page's context fields, and a ListFormWebPart over Work whose item
        /// already has Title "Order chairs", placed in the private _webPart field that
        /// AddParentLookup reads.
        /// </summary>
        private AddForm Form(string query)
        {
            Request(query);
            var form = OnPage(new AddForm());
            var part = new ListFormWebPart { ListName = tasks.ID.ToString() };
            part.ItemContext.ListItem["Title"] = "Order chairs";
            typeof(AddForm).GetField("_webPart", Members).SetValue(form, part);
            return form;
        }

        [Fact]
        public void AddFormSetsTheParentLookupOfASavedParent()
        {
            // Mode=1 with ParentId=7 is a parent that is already saved, so the child is written
            // with Project set to 7.
            var form = Form("list=" + tasks.ID + "&Mode=1&ParentFld=Project&ParentId=7");
            typeof(AddForm).GetMethod("AddParentLookup", Members).Invoke(form, new object[] { null, EventArgs.Empty });
            var child = tasks.Items.Cast<SPListItem>().Single();
            Assert.Equal(7, Convert.ToInt32(child["Project"]));
            // For a saved child, the response closes the dialog with commitPopup and an empty
            // object.
            Assert.Contains("commitPopup({})", HttpContext.Current.Response.Output.ToString());
        }

        [Fact]
        public void AddFormGivesTheFieldsBackWhileTheParentIsUnsaved()
        {
            // Mode=0 with ParentId=0 is an unsaved parent, so nothing may be written to Work yet.
            var form = Form("list=" + tasks.ID + "&Mode=0&ParentFld=Project&ParentId=0");
            SPContext.Current.List = tasks;
            typeof(AddForm).GetMethod("AddParentLookup", Members).Invoke(form, new object[] { null, EventArgs.Empty });
            Assert.Empty(tasks.Items.Cast<SPListItem>());
            // The form returns the item's fields as JSON Name/Value pairs, the same shape as the
            // FieldData the grid keeps for pending children.
            Assert.Contains("\"Name\":\"Title\",\"Value\":\"Order chairs\"", HttpContext.Current.Response.Output.ToString());
        }

        [Fact]
        public void UnlicensedGridListsTheChildrenWithoutAddNew()
        {
            // A saved parent with one saved child that points at it through Project.
            var parent = projects.AddItem();
            parent["Title"] = "Launch";
            parent.Update();
            var child = tasks.AddItem();
            child["Title"] = "Book the hall";
            child["Project"] = parent.ID;
            child.Update();
            tasks.DefaultView.ViewFields.AddRange(new[] { "Edit", "LinkTitle", "DocIcon" }); // a view of SharePoint's computed columns
            SPContext.Current.ListItem = parent;
            var page = OnPage(new Page());
            var container = new Panel();
            page.Controls.Add(container);
            // The constructor takes the container, field, control mode, a view-state bag and a
            // flag, and building it fills the container.
            var grid = Activator.CreateInstance(Grid, Members, null, new object[] { container, field, SPControlMode.Display, new StateBag(), false }, null);
            // The headers must be exactly Title and then Type; the computed view entries don't
            // show under their own names.
            Assert.Equal(new[] { "Title", "Type" }, container.Controls.OfType<SPGridView>().Single().Columns.Cast<DataControlField>().Select(c => c.HeaderText));
            // There is no ms-addnew link, even though the settings set AllowAdd.
            Assert.Empty(container.Controls.OfType<HyperLink>().Where(l => l.CssClass == "ms-addnew"));
        }

        [Fact]
        public void NewFormGridShowsAPendingChildThatHasNoAttachmentsValue()
        {
            // Attachments is in the view, but the pending child carries no value for it.
            tasks.DefaultView.ViewFields.AddRange(new[] { "Title", "Attachments" });
            SPContext.Current.ListItem = projects.AddItem();
            var page = OnPage(new Page());
            var container = new Panel();
            page.Controls.Add(container);
            // An unsaved context item with New mode: the rows come from the pending store, not
            // from Work.
            var grid = Activator.CreateInstance(Grid, Members, null, new object[] { container, field, SPControlMode.New, new StateBag(), false }, null);
            // GetItems returns a live, non-null list for this key after construction, so adding to
            // it changes what the grid renders.
            var pending = (List<NewItem>)Grid.GetMethod("GetItems", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { projects.ID, field.Id });
            pending.Add(new NewItem { Fields = { new FieldData { Name = "Title", Value = "Book the hall" } } });
            // PreRender binds the rows, so the pending child must be added before it runs.
            Grid.GetMethod("PreRender", Members).Invoke(grid, null);
            // Walks a control and all its descendants, so the Literal is found wherever it sits
            // inside the row's cells.
            IEnumerable<Control> All(Control c) => new[] { c }.Concat(c.Controls.Cast<Control>().SelectMany(All));
            var row = container.Controls.OfType<SPGridView>().Single().Rows.Cast<GridViewRow>().Single();
            Assert.Contains(All(row).OfType<Literal>(), l => l.Text == "Book the hall");
        }

        [Fact]
        public void RegistrationFeatureRegistersTheProduct()
        {
            // The package file name is the key under which the product's registration is found.
            Assert.Equal("Prirador Related Items", new ProductRegistration().GetProduct("Prirador.RelatedItems.wsp").Name);
        }
    }
}
