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
using Prirador.SharePoint.FilterExpression;
using Prirador.SharePoint.GridView;
using Prirador.SharePoint.GridView.Templates;
using Prirador.Tests.Common;
using SharePointHost;
using Xunit;

namespace Prirador.SharePoint.GridView.Tests
{
    public class GridViewTests
    {
        private static readonly string HostRoot = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "Host");
        private const BindingFlags Members = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
        private const string Page = "/WebPartPage.aspx?type=Prirador.SharePoint.GridView.GridWebPart%2c+Prirador.SharePoint.GridView";

        /// <summary>The host's farm with the prototype's list "dvslist4" (five presenters, or the first few) and a page of the current request.</summary>
        private static Page Start(int presenters = 5)
        {
            HostRuntime.Start(HostRoot, "http://127.0.0.1:8080");
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
            AppDomain.CurrentDomain.SetData(".appPath", Path.GetFullPath(HostRoot) + Path.DirectorySeparatorChar);
            var web = HostRuntime.Site.RootWeb;
            // A web holds one list of a title: the seed's is replaced by this test's own.
            web.Lists.TryGetList("dvslist4")?.Delete();
            var list = web.Lists[web.Lists.Add("dvslist4", "", SPListTemplateType.GenericList)];
            foreach (var name in new[] { "Ann", "Bob", "Cid", "Dan", "Eve" }.Take(presenters)) { var item = list.AddItem(); item["Title"] = name; item.Update(); }
            HttpContext.Current = new HttpContext(new HttpRequest("", "http://127.0.0.1:8080/WebPartPage.aspx", ""), new HttpResponse(new StringWriter()));
            SPContext.Current = new SPContext(HostRuntime.Site, web);
            var page = new Page { AppRelativeVirtualPath = "~/WebPartPage.aspx" };
            typeof(Page).GetField("_context", Members).SetValue(page, HttpContext.Current);
            typeof(Page).GetField("_request", Members).SetValue(page, HttpContext.Current.Request);
            return page;
        }

        /// <summary>A control holding a fresh control in each control field its .ascx declares.</summary>
        private static T Filled<T>(T owner) where T : Control
        {
            foreach (var field in owner.GetType().GetFields(Members).Where(f => typeof(Control).IsAssignableFrom(f.FieldType) && f.FieldType != typeof(GridWebPart)))
            {
                var control = (Control)Activator.CreateInstance(field.FieldType);
                control.ID = field.Name;
                field.SetValue(owner, control);
                owner.Controls.Add(control);
            }
            return owner;
        }

        private static object Field(object owner, string name) { return owner.GetType().GetField(name, Members).GetValue(owner); }

        /// <summary>A tool part bound to the web part as the host binds it, holding its template (as CreateChildControls loads it).</summary>
        private static TPart ToolPart<TPart>(Page page, GridWebPart grid, Control template, string id) where TPart : Control, new()
        {
            var part = new TPart();
            HostEditing.Bind(part, grid);
            page.Controls.Add(part);
            template.ID = id;
            part.Controls.Add(template);
            typeof(TPart).GetField("gridWebPart", Members).SetValue(part, grid);
            // The template is in place: what CreateChildControls would load from the .ascx.
            typeof(Control).GetProperty("ChildControlsCreated", Members).SetValue(part, true);
            return part;
        }

        [Fact]
        public void GridShowsTheItemsOfTheList()
        {
            var page = Start();
            var control = Filled(new GridWebPartUserControl());
            page.Controls.Add(control);
            typeof(Control).GetMethod("EnsureChildControls", Members).Invoke(control, null);
            var grid = (SPGridView)Field(control, "ctrlGridView");
            Assert.Equal(new[] { "Ann", "Bob", "Cid", "Dan", "Eve" }, grid.Rows.Cast<GridViewRow>().Select(r => r.Cells[1].Text.Split(' ')[0]));
            Assert.Equal("PresenterListMenu", ((HtmlGenericControl)Field(control, "divTemplateContainer")).Controls[0].ID);
        }

        [Fact]
        public void GridShowsAnEmptyList()
        {
            var page = Start(0);
            var control = Filled(new GridWebPartUserControl());
            page.Controls.Add(control);
            typeof(Control).GetMethod("EnsureChildControls", Members).Invoke(control, null);
            Assert.Empty(((SPGridView)Field(control, "ctrlGridView")).Rows);
        }

        [Fact]
        public void JsonHasARowForEachItemOfTheList()
        {
            Start(3);
            var source = Filled(new GridDataSource());
            typeof(Page).GetField("_context", Members).SetValue(source, HttpContext.Current);
            typeof(Page).GetField("_request", Members).SetValue(source, HttpContext.Current.Request);
            typeof(Control).GetMethod("EnsureChildControls", Members).Invoke(source, null);
            var json = (string)typeof(GridDataSource).GetMethod("GenerateJson", Members).Invoke(source, null);
            Assert.Equal(3, json.Split(new[] { "{\"id\":" }, StringSplitOptions.None).Length - 1);
            Assert.Contains("Cid", json);
            Assert.EndsWith("]}]}", json);
        }

        [Fact]
        public void SourceToolPartApplySetsListAndVisibleFields()
        {
            var page = Start();
            var grid = new GridWebPart();
            var template = Filled(new ToolpartSourceSettingsTemplate());
            var part = ToolPart<ToolpartSourceSettings>(page, grid, template, "DataSourceSettings");
            template.SiteName = HostRuntime.Site.Url;
            template.ListName = "dvslist4";
            template.ListVisibleItems = new List<SerializableOrderedListItem> { new SerializableOrderedListItem("Title", "Title") };
            ((DropDownList)Field(template, "ddlPaging")).Items.Add(new ListItem("10") { Selected = true });
            part.ApplyChanges();
            Assert.Equal("dvslist4", grid.ListName);
            Assert.Equal(HostRuntime.Site.Url, grid.SiteName);
            Assert.Equal("Title", grid.VisibleFields.Single().ItemValue);
            Assert.Equal(GridDataSourceType.SharepointList, grid.DataSourceType);
            Assert.Equal("10", HostRuntime.Site.RootWeb.Properties["priradorGridViewDefault"]);
        }

        [Fact]
        public void SourceToolPartUpWithNoColumnSelectedKeepsTheOrder()
        {
            var page = Start();
            var template = Filled(new ToolpartSourceSettingsTemplate());
            page.Controls.Add(template);
            template.ListVisibleItems = new List<SerializableOrderedListItem> { new SerializableOrderedListItem("Title", "Title", 0), new SerializableOrderedListItem("Created", "Created", 1) };
            var visible = (ListBox)Field(template, "lbVisibleColumns");
            visible.Items.AddRange(new[] { new ListItem("Title"), new ListItem("Created") });
            typeof(ToolpartSourceSettingsTemplate).GetMethod("BtnUpClick", Members).Invoke(template, new object[] { null, EventArgs.Empty });
            Assert.Equal(new[] { "Title", "Created" }, visible.Items.Cast<ListItem>().Select(i => i.Value));
        }

        [Fact]
        public void SqlSettingsMakeTheConnectionStringAndConnectShowsTheErrorWhenNoServerAnswers()
        {
            var page = Start();
            var template = Filled(new ToolpartSourceSettingsTemplate());
            page.Controls.Add(template);
            ((TextBox)Field(template, "tbServerName")).Text = "127.0.0.1,1";
            ((TextBox)Field(template, "tbSqlUsername")).Text = "grid";
            ((TextBox)Field(template, "tbPass")).Text = "secret";
            var connection = (string)typeof(ToolpartSourceSettingsTemplate).GetMethod("CreateConnection", Members, null, new[] { typeof(string) }, null).Invoke(template, new object[] { "Sales" });
            Assert.Equal("Data Source=127.0.0.1,1;Initial Catalog=Sales;User ID=grid;Password=secret", connection);
            typeof(ToolpartSourceSettingsTemplate).GetMethod("BtnConnectClick", Members).Invoke(template, new object[] { null, EventArgs.Empty });
            Assert.NotEmpty(((Label)Field(template, "lblError")).Text);
        }

        /// <summary>A SQL password with a semicolon, as the nested tool part and the helper put it in the connection.</summary>
        [Fact]
        public void SqlConnectionStringsKeepAPasswordWithASemicolon()
        {
            var page = Start();
            var source = Filled(new ToolpartSourceSettingsTemplate());
            page.Controls.Add(source);
            page.Items[typeof(ToolpartSourceSettingsTemplate)] = source;
            source.SqlServerName = "db1";
            source.SqlDatabaseName = "Sales";
            source.SqlUserName = "grid";
            source.SqlPassword = "p;w";
            var nested = Filled(new ToolpartNestedSettingsTemplate());
            page.Controls.Add(nested);
            var connections = new[] { (string)typeof(ToolpartNestedSettingsTemplate).GetMethod("GetSqlConnectionString", Members).Invoke(nested, null),
                PriradorHelper.GetSqlConnectionString("Sales", "db1", "grid", "p;w", false) };
            foreach (var connection in connections)
                Assert.Equal("p;w", new System.Data.SqlClient.SqlConnectionStringBuilder(connection).Password);
        }

        [Fact]
        public void FilterToolPartApplyStoresTheFilter()
        {
            var page = Start();
            var grid = new GridWebPart { SiteName = HostRuntime.Site.Url, ListName = "dvslist4" };
            var template = Filled(new ToolpartFilterSettingsTemplate());
            template.fBuilder = new FilterExpressionBuilder { ID = "fBuilder" };
            template.Controls.Add(template.fBuilder);
            var part = ToolPart<ToolpartFilterSettings>(page, grid, template, "FilterSettings");
            const string caml = "<Where><BeginsWith><FieldRef Name=\"Title\" /><Value Type=\"Text\">A</Value></BeginsWith></Where>";
            ((CamlFilterExpressionProvider)template.fBuilder.Provider).CamlSource = caml;
            template.fBuilder.DataSource = CamlFilterExpressionProvider.CreateExpressionPlace(grid.SiteName, grid.ListName) + ";";
            template.fBuilder.DataBind();
            part.ApplyChanges();
            Assert.Equal(caml, grid.FilterSettings);
        }

        [Fact]
        public void NestedToolPartApplySetsTheChildList()
        {
            var page = Start();
            var grid = new GridWebPart();
            var template = Filled(new ToolpartNestedSettingsTemplate());
            var part = ToolPart<ToolpartNestedSettings>(page, grid, template, "NestedSettings");
            template.NestedEnabled = true;
            template.NestedListName = "Orders";
            template.NestedParentColumnName = "ID";
            template.NestedChildColumnName = "Presenter";
            part.ApplyChanges();
            Assert.True(grid.NestedEnabled);
            Assert.Equal(new[] { "Orders", "ID", "Presenter" }, new[] { grid.NestedListName, grid.NestedParentColumnName, grid.NestedChildColumnName });
        }

        [Fact]
        public void FeaturesAddTheScriptResourceHandlerAndRegisterTheProduct()
        {
            Start();
            Assert.Empty(HostRuntime.Errors);
            var app = HostRuntime.Site.WebApplication;
            Assert.Contains(app.WebConfigModifications, m => m.Owner == "Prirador.TaggingFeature" && m.Name == "add[@path='ScriptResource.axd']");
            Assert.Contains(new Prirador.Licensing.Registration.ProductRegistration().GetProductsFromFarm(), p => p.Name == "Prirador DataGrid Web Part");
            HostRuntime.Site.Features.Remove(new Guid("9b2f4c61-7d3e-4a85-b1c0-6e2d8f5a3b47"));
            Assert.DoesNotContain(app.WebConfigModifications, m => m.Owner == "Prirador.TaggingFeature");
        }

        private static string Get(string path)
        {
            try { return HostSite.Get(path); }
            catch (System.Net.WebException ex) when (ex.Response != null) { throw new Exception(path + ": " + new StreamReader(ex.Response.GetResponseStream()).ReadToEnd()); }
        }

        /// <summary>
        /// The source tool part's list chosen (its drop-down posts back) and Apply posted as the tool pane does: the filter
        /// tool part starts over for the new list, and a new edit page holds the list.
        /// </summary>
        [Fact]
        public void ToolPanesApplyStoresTheChosenList()
        {
            var edit = Page + "&edit=1";
            var page = HostSite.Post(edit, Get(edit), "ddSelectList", "ddSelectList", "Sessions");
            HostSite.Post(edit, page, null, "Apply", "Apply");
            Assert.Contains("<option selected=\"selected\" value=\"Sessions\">Sessions</option>", Get(edit));
        }

        /// <summary>
        /// A SQL password typed in the source tool part is written neither into the page nor into its view state, and a later
        /// postback, its box empty as the browser sends it, still connects with it.
        /// </summary>
        [Fact]
        public void SourceToolPartKeepsTheSqlPasswordOutOfThePage()
        {
            var edit = Page + "&edit=1";
            var page = HostSite.Post(edit, Get(edit), "rblList", "rblList", "SQLTable");
            page = HostSite.Post(edit, page, null, "tbServerName", "127.0.0.1,1", "tbSqlUsername", "grid", "tbPass", "Secret42", "btnConnect", "Connect");
            var state = System.Text.RegularExpressions.Regex.Match(page, "id=\"__VIEWSTATE\" value=\"([^\"]*)\"").Groups[1].Value;
            Assert.DoesNotContain("Secret42", page + System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(state)));
            var form = Filled(new ToolpartSourceSettingsTemplate());
            Start().Controls.Add(form);
            form.SqlPassword = "Secret42";
            ((TextBox)Field(form, "tbServerName")).Text = "127.0.0.1,1";
            ((TextBox)Field(form, "tbSqlUsername")).Text = "grid";
            var connection = (string)typeof(ToolpartSourceSettingsTemplate).GetMethod("CreateConnection", Members, null, new[] { typeof(string) }, null).Invoke(form, new object[] { "Sales" });
            Assert.Equal("Secret42", new System.Data.SqlClient.SqlConnectionStringBuilder(connection).Password);
        }

        [Fact]
        public void HostPagesServeTheGridPartAndTheJsonRows()
        {
            Assert.Contains("Your License of Prirador DataGrid Web Part is expired", Get(Page));
            var json = Get("/_layouts/Prirador.SharePoint.GridView/GridDataSource.aspx?menuid=m1");
            Assert.Contains("{\"page\":\"1\",\"total\":2,\"records\":\"13\",\"rows\":[{\"id\":\"0\",\"cell\":[\"Ann\"", json);
            Assert.Contains("Eve", json);
            Assert.EndsWith("]}", json);
        }
    }
}
