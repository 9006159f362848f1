using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Prirador.KanbanTaskManager;
using Prirador.KanbanTaskManager.ControlTemplates;
using SharePointHost;
using Xunit;

namespace Prirador.KanbanTaskManager.Tests
{
    /// <summary>
    /// The Kanban board's jobs, started on the host's farm. The licence check refuses here, so the board's
    /// tests begin behind it: with a board page (a web part on a page of Documents) and the controls its
    /// markup declares.
    /// </summary>
    public class KanbanTests
    {
        private static readonly string HostRoot = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "Host");
        private const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
        private static readonly Assembly Product = typeof(KanbanWebPart).Assembly;

        private static SPWeb Start()
        {
            HttpContext.Current = null;
            Helpers.SerializeHelper.JSSerialize(""); // its serializer reads web.config, which needs no request here
            HostRuntime.Start(HostRoot, "http://127.0.0.1:8080");
            SPContext.Current = new SPContext(HostRuntime.Site, HostRuntime.Site.RootWeb);
            var web = HostRuntime.Site.RootWeb;
            var list = web.Lists[web.Lists.Add("Board Tasks", "", SPListTemplateType.Tasks)];
            list.Fields.Add(new SPFieldChoice(list.Fields, "KanbanProjects"));
            list.Fields["KanbanProjects"].Choices.Add("Internal project");
            web.SiteUsers.AddUser("HOST\\carol", "carol@localhost", "Carol", "");
            foreach (var title in new[] { "Plan", "Build" })
            {
                var item = list.AddItem();
                item["Title"] = title;
                item["Status"] = "Not Started";
                item.Update();
            }
            return web;
        }

        private static SPList Tasks(SPWeb web) { return web.Lists["Board Tasks"]; }

        /// <summary>A board page: a page in Documents holding a Kanban web part whose configuration is the default board of the task list.</summary>
        private static KanbanWebPart Board(SPWeb web)
        {
            var board = Product.GetType("Prirador.KanbanTaskManager.Configuration.v3.BoardConfig").GetConstructor(Any, null, new[] { typeof(SPList) }, null).Invoke(new object[] { Tasks(web) });
            var part = new KanbanWebPart { ID = "WebPart1", ConfigString = (string)Call(board, "ToJson") };
            web.Lists["Documents"].RootFolder.Files.Add("Board.aspx", new byte[0], false).GetLimitedWebPartManager(PersonalizationScope.Shared).SaveChanges(part);
            return part;
        }

        private const string BoardQuery = "kbSource=/Documents/Board.aspx&webPartId=WebPart1";

        private static object Call(object target, string method, params object[] args)
        {
            var type = target as Type ?? target.GetType();
            var info = type.GetMethods(Any).First(m => m.Name == method && m.GetParameters().Length == args.Length);
            try { return info.Invoke(target is Type ? null : target, args); }
            catch (TargetInvocationException ex) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex.InnerException).Throw(); throw; }
        }

        private static void Set(object target, string property, object value) { target.GetType().GetProperty(property, Any).SetValue(target, value); }

        /// <summary>A request as the host hands it on (Mono keeps the method and body in these fields).</summary>
        private static HttpContext Request(string path, string query, string body = null)
        {
            var request = new HttpRequest("", "http://127.0.0.1:8080" + path, query);
            if (body != null)
            {
                typeof(HttpRequest).GetField("http_method", Any).SetValue(request, "POST");
                typeof(HttpRequest).GetField("input_stream", Any).SetValue(request, new MemoryStream(Encoding.UTF8.GetBytes(body)));
            }
            Output = new StringWriter();
            HttpContext.Current = new HttpContext(request, new HttpResponse(Output));
            return HttpContext.Current;
        }

        private static StringWriter Output;

        /// <summary>Runs a handler's URL through the .ashx entry point; returns what it wrote.</summary>
        private static string Api(string handler, string query, string body = null)
        {
            var context = Request("/_layouts/15/Prirador.KanbanTaskManager/api/" + handler, query, body);
            new KanbanApiHandler().ProcessRequest(context);
            return Output.ToString();
        }

        /// <summary>A page with the request, holding the control in a panel, as a page in the host would.</summary>
        private static T OnPage<T>(T control, string path = "/Documents/Board.aspx", string query = "") where T : Control
        {
            HttpContext.Current = null;
            var page = new Page { AppRelativeVirtualPath = "~" + path, ClientIDMode = ClientIDMode.AutoID };
            var context = Request(path, query);
            typeof(Page).GetField("_context", Any).SetValue(page, context);
            typeof(Page).GetField("_request", Any).SetValue(page, context.Request);
            var panel = new Zone { ID = "zone" };
            page.Controls.Add(panel);
            panel.Controls.Add(control);
            return control;
        }

        /// <summary>A web part zone: the naming container of the parts on a page.</summary>
        private class Zone : Panel, INamingContainer { }

        /// <summary>The controls a markup file declares: each control field of the class gets its control.</summary>
        private static T Declared<T>(T control) where T : Control
        {
            foreach (var field in control.GetType().GetFields(Any).Where(f => typeof(Control).IsAssignableFrom(f.FieldType) && !f.IsInitOnly && f.GetValue(control) == null))
            {
                var child = (Control)Activator.CreateInstance(field.FieldType);
                child.ID = field.Name;
                field.SetValue(control, child);
                control.Controls.Add(child);
            }
            return control;
        }

        [Fact]
        public void WebPartShowsOnlyTheLicenceCheckWhenRefused()
        {
            Start();
            var part = OnPage(new KanbanWebPart { ID = "WebPart1", ConfigString = "{}" });
            Call(part, "EnsureChildControls");
            Assert.False((bool)typeof(LicensePartBase).GetProperty("License_is_valid", Any).GetValue(part));
            Assert.Single(part.Controls.Cast<Control>());
            Assert.Contains("License of Prirador Kanban Task Manager is expired", ((System.Web.UI.HtmlControls.HtmlGenericControl)part.FindControl("divLicense")).InnerHtml);
        }

        /// <summary>The board as its web part shows it (behind the licence check): the control in the part, in a zone.</summary>
        private static KanbanControl ShowBoard(SPWeb web, KanbanWebPart part)
        {
            var control = Declared(new KanbanControl());
            OnPage(part).Controls.Add(control);
            Set(control, "Config", Call(Product.GetType("KanbanConfigLoader"), "LoadConfig", web.Url, part.ConfigString, part.ID));
            Set(control, "ScriptConfig", new Configuration.ScriptConfig { AddjQuery = true });
            Call(control, "OnInit", EventArgs.Empty);
            Call(control, "OnPreRender", EventArgs.Empty);
            return control;
        }

        [Fact]
        public void BoardControlPassesTheBoardAndUserToTheAppAndInstallsTheListReceivers()
        {
            var web = Start();
            var control = ShowBoard(web, Board(web));
            var page = (HiddenField)control.FindControl("kanbanPageInfo");
            Assert.Contains("\"login\":\"SHAREPOINT\\\\system\"", page.Value);
            Assert.Contains("fabric.min.css", ((System.Web.UI.HtmlControls.HtmlGenericControl)control.FindControl("divCSS")).InnerHtml);
            Assert.Equal(4, Tasks(web).EventReceivers.Count(r => r.Name.StartsWith("PriradorKanbanEventReceiver")));
        }

        [Fact]
        public void NewBoardControlRegistersTheWelcomeApp()
        {
            Start();
            var control = OnPage(Declared(new NewKanbanControl()));
            typeof(NewKanbanControl).GetProperty("ClientDataPath", Any).SetValue(control, "WebPart1");
            typeof(NewKanbanControl).GetProperty("BoardName", Any).SetValue(control, "/Documents/Board.aspx");
            Call(control, "OnInit", EventArgs.Empty);
            Call(control, "OnPreRender", EventArgs.Empty);
            Assert.Contains("welcome.css", ((System.Web.UI.HtmlControls.HtmlGenericControl)control.FindControl("divCSS")).InnerHtml);
            Assert.Equal("", ((System.Web.UI.HtmlControls.HtmlGenericControl)control.FindControl("msgErrorDiv")).InnerHtml);
        }
    
        [Fact]
        public void ScriptEditorPartAppliesTheScriptSettingsToTheWebPart()
        {
            Start();
            HttpContext.Current = null;
            var editor = (EditorPart)Activator.CreateInstance(Product.GetType("ScriptEditorEditPart"), "WebPart1_script", "Scripts");
            var part = OnPage(new KanbanWebPart { ID = "WebPart1" });
            var control = Declared(new ScriptEditorPartControl());
            Call(control, "OnLoad", EventArgs.Empty);
            ((CheckBox)control.FindControl("cbAddAngular")).Checked = false;
            editor.GetType().GetField("scriptEditorPartControl", Any).SetValue(editor, control);
            typeof(Control).GetProperty("ChildControlsCreated", Any).SetValue(editor, true);
            typeof(EditorPart).GetField("webPartToEdit", Any).SetValue(editor, part);
            Assert.True(editor.ApplyChanges());
            Assert.Contains("\"AddAngularJS\":false", part.ScriptConfigString);
            Assert.Contains("\"AddjQuery\":true", part.ScriptConfigString);
        }

        [Fact]
        public void AboutPartShowsTheProductVersion()
        {
            Start();
            var about = OnPage(Declared(new AboutKanbanControl()));
            Call(about, "OnInit", EventArgs.Empty);
            Call(about, "OnLoad", EventArgs.Empty);
            Assert.Equal(typeof(KanbanWebPart).Assembly.GetName().Version.ToString(), ((Label)about.FindControl("lblVersion")).Text);
        }
    
        [Fact]
        public void EditorControlOffersTheListsViewsAndTheColumnsOfTheChoiceField()
        {
            var web = Start();
            var editor = OnPage(Declared(new KanbanEditorPartControl()));
            var columns = Declared((ColumnCustomizer)editor.FindControl("ccFields"));
            var view = (ListView)columns.FindControl("lvFields");
            view.LayoutTemplate = new CompiledTemplateBuilder(c => c.Controls.Add(new PlaceHolder { ID = "itemPlaceholder" }));
            view.ItemTemplate = new CompiledTemplateBuilder(c =>
            {
                c.Controls.Add(new CheckBox { ID = "cbDisplay", Checked = true });
                var title = new Label { ID = "lblTitle" };
                title.DataBinding += (sender, e) => title.Text = (string)DataBinder.Eval(((ListViewDataItem)title.NamingContainer).DataItem, "Title");
                c.Controls.Add(title);
                c.Controls.Add(new TextBox { ID = "wipLimit" });
                c.Controls.Add(new DropDownList { ID = "ddlPosition" });
            });
            Call(editor, "OnInit", EventArgs.Empty);
            Call(editor, "OnLoad", EventArgs.Empty);
            var lists = (DropDownList)editor.FindControl("ddlLists");
            lists.SelectedValue = Tasks(web).ID.ToString();
            Call(editor, "DdlLists_SelectedIndexChanged", lists, EventArgs.Empty);
            Assert.Equal(Tasks(web).DefaultView.ID.ToString(), ((DropDownList)editor.FindControl("ddlViews")).SelectedValue);
            var fields = (DropDownList)editor.FindControl("ddlFields");
            fields.SelectedValue = Tasks(web).Fields["Status"].Id.ToString(); // the task list's Status, beside its Priority
            Call(editor, "DdlFields_SelectedIndexChanged", fields, EventArgs.Empty);
            Assert.Equal(5, view.Items.Count);
            HttpContext.Current = null; // Mono's XmlSerializer reads web.config through a hosted context
            Assert.True((bool)Call(editor, "GetSetting"));
            Assert.Contains("In Progress", editor.Setting.ColumnConfig);
        }
    
        /// <summary>The settings page with the request.</summary>
        private static Page ConfigPage(string query)
        {
            HttpContext.Current = null;
            var page = Declared((Page)Activator.CreateInstance(Product.GetType("Prirador.KanbanTaskManager.Layouts.Prirador.KanbanTaskManager.Pages.Config")));
            var context = Request("/_layouts/15/Prirador.KanbanTaskManager/Pages/Config.aspx", query);
            typeof(Page).GetField("_context", Any).SetValue(page, context);
            typeof(Page).GetField("_request", Any).SetValue(page, context.Request);
            Call(page, "OnInit", EventArgs.Empty);
            return page;
        }

        /// <summary>What Save and Remove do before SharePoint's redirect (which needs a hosted request): store the form's settings, or none.</summary>
        private static void Save(Page page, bool remove = false)
        {
            var farm = !string.IsNullOrEmpty(page.Request.QueryString["isFarm"]);
            Call(page.GetType().GetField("m_settingsHelper", Any).GetValue(page), "SaveGlobalConfig", farm, remove ? null : Call(page, "CollectFormFields"));
        }

        [Fact]
        public void ConfigSaveKeepsTheSiteSettingsAndTheFarmPageTheFarmSettingsAndRemoveClearsThem()
        {
            var web = Start();
            var site = ConfigPage("");
            ((TextBox)site.FindControl("tbCustomCSS")).Text = "/kanban/site.css";
            Save(site);
            var farm = ConfigPage("isFarm=1");
            ((TextBox)farm.FindControl("tbCustomCSS")).Text = "/kanban/farm.css";
            Save(farm);
            Assert.Contains("site.css", (string)web.AllProperties["PriradorKanban.Configuration"]);
            Assert.Contains("farm.css", (string)SPFarm.Local.Properties["PriradorKanban.Configuration"]);
            Save(ConfigPage(""), remove: true);
            Assert.False(web.AllProperties.ContainsKey("PriradorKanban.Configuration"));
        }

        [Fact]
        public void ViewsServiceListsTheViewsOfTheList()
        {
            var web = Start();
            var service = new Services.GetViews();
            var query = new System.Collections.Specialized.NameValueCollection { { "listId", Tasks(web).ID.ToString() } };
            var parameters = typeof(Services.RequestParameter).GetConstructors(Any)[0].Invoke(new object[] { query, Services.ServicesType.Views });
            typeof(Services.ServiceBase).GetField("_parameters", Any).SetValue(service, parameters);
            Assert.Contains("\"ViewTitle\":\"All Items\"", (string)Call(service, "GenerateResponse"));
        }
    
        [Fact]
        public void LicenceHandlerReportsTheRefusal()
        {
            Start();
            Assert.Contains("\"Status\":false", Api("licenses.ashx", "c=CheckLicense"));
        }

        [Fact]
        public void KanbanDataGivesTheBoardRowsAndMovesACard()
        {
            var web = Start();
            Board(web);
            var rows = Api("kanbandata.ashx", "c=GetRows&" + BoardQuery, "{\"filter\":{\"filters\":[],\"swimlane\":{\"InternalName\":\"\"}},\"connection\":{\"connectionClause\":\"\"},\"searchKey\":\"\"}");
            Assert.Contains("\"displayName\":[\"1\",\"Plan\",null]", rows);
            // Lanes chosen on the board: a text column (no lanes of its own), and a multi-user column whose user is gone.
            Assert.Contains("\"displayName\":[\"1\",\"Plan\",null]", Api("kanbandata.ashx", "c=GetRows&" + BoardQuery, LaneRows("Title", "Text")));
            Tasks(web).Fields.Add(new SPFieldUser(Tasks(web).Fields, "Team") { AllowMultipleValues = true });
            var card = Tasks(web).GetItemById(1);
            card["Team"] = "999;#Gone";
            card.Update();
            Assert.Contains("\"displayName\":[\"1\",\"Plan\",null]", Api("kanbandata.ashx", "c=GetRows&" + BoardQuery, LaneRows("Team", "UserMulti")));
            var list = Tasks(web).ID;
            Assert.Contains("\"rowValue\":\"999;#Gone\"", Api("kanbandata.ashx", "c=GetCard&siteURL=/&listID=" + list + "&itemID=1&swimlane=Team&" + BoardQuery));
            Api("kanbandata.ashx", "c=ItemMove&" + BoardQuery, "{\"info\":{\"siteURL\":\"/\",\"listID\":\"" + list + "\",\"itemID\":1},\"columnValue\":\"In Progress\",\"rowValue\":\"\",\"order\":5}");
            Assert.Equal("In Progress", Tasks(web).GetItemById(1)["Status"]);
            for (var i = 3; i <= 60; i++) { var task = Tasks(web).AddItem(); task["Title"] = "Task " + i; task.Update(); }
            // The board's export (ShowBoardTemplates), short of its JSON: Mono's serializer writes no int-keyed dictionary in the simple format.
            Request("/_layouts/15/Prirador.KanbanTaskManager/api/kanbandata.ashx", BoardQuery);
            var state = Activator.CreateInstance(Product.GetType("KanbanCommandHandler+BoardState"), true);
            state.GetType().GetField("Owner").SetValue(state, Activator.CreateInstance(Product.GetType("KanbanCommandHandler"), Any, null, new object[] { HttpContext.Current }, null));
            var export = Activator.CreateInstance(Product.GetType("KanbanCommandHandler+CommandContext"), true);
            export.GetType().GetField("Owner").SetValue(export, state);
            var template = new Model.Dto.BoardTemplateData();
            export.GetType().GetField("BoardTemplateSource").SetValue(export, template);
            Call(export, "ExportBoard", web, Tasks(web));
            Assert.Equal(60, template.Content.Count); // every card of the list
        }

        private static string LaneRows(string field, string type)
        {
            return "{\"filter\":{\"filters\":[],\"swimlane\":{\"InternalName\":\"" + field + "\",\"Type\":\"" + type + "\"}},\"connection\":{\"connectionClause\":\"\"},\"searchKey\":\"\"}";
        }

        [Fact]
        public void BoardsHandlerMakesTheNewBoardsTaskListAndKeepsItsConfigurationInTheBoardPagesWebPart()
        {
            var web = Start();
            var part = new KanbanWebPart { ID = "WebPart1" }; // a board page whose part has no board yet (the welcome app)
            web.Lists["Documents"].RootFolder.Files.Add("Board.aspx", new byte[0], false).GetLimitedWebPartManager(PersonalizationScope.Shared).SaveChanges(part);
            Api("boards.ashx", "", "{\"listName\":\"Sprint\",\"source\":\"/Documents/Board.aspx\",\"webpartID\":\"WebPart1\"}");
            var list = web.Lists["Sprint"];
            Assert.Equal("Welcome To Prirador Kanban", list.GetItemById(1)["Title"]);
            Assert.Contains(list.ID.ToString(), part.ConfigString, StringComparison.OrdinalIgnoreCase);
            // The template's task columns: the first card takes the status column's default, and the items service reads it.
            HttpContext.Current = null;
            var service = new Services.GetItems();
            var query = new System.Collections.Specialized.NameValueCollection { { "listId", list.ID.ToString() }, { "viewId", list.DefaultView.ID.ToString() }, { "includeFolder", "false" },
                { "choicesFieldId", SPBuiltInFieldId.TaskStatus.ToString() }, { "titleFieldId", SPBuiltInFieldId.Title.ToString() }, { "userFieldId", SPBuiltInFieldId.AssignedTo.ToString() }, { "shortDescFieldId", "null" } };
            typeof(Services.ServiceBase).GetField("_parameters", Any).SetValue(service, typeof(Services.RequestParameter).GetConstructors(Any)[0].Invoke(new object[] { query, Services.ServicesType.Items }));
            Assert.Contains("\"Status\":\"Not Started\"", (string)Call(service, "GenerateResponse"));
            var card = list.GetItemById(1); // a card whose status is cleared is still listed
            card["Status"] = null;
            card.Update();
            Assert.Contains("\"Status\":\"\"", (string)Call(service, "GenerateResponse"));
        }

        [Fact]
        public void ChartHandlersCountTheCardsOfEachColumn()
        {
            var web = Start();
            Board(web);
            var grouped = Api("charts.ashx", "listID=" + Tasks(web).ID + "&columnValues=Not Started,Completed&columnField=Status&userField=Author");
            Assert.Contains("\"count\":2", grouped);
            var data = Api("chartsdata.ashx", "c=getchartsdata&" + BoardQuery, "{\"filters\":[]}");
            Assert.Contains("\"name\":\"Not Started\"", data);
        }
    
        [Fact]
        public void PersonaImageOfAnUnknownUserIsTheDefaultPicture()
        {
            Start();
            var context = Request("/_layouts/15/Prirador.KanbanTaskManager/api/images.ashx", "UserID=999");
            new KanbanApiHandler().ProcessRequest(context);
            Assert.Equal("application/octet-stream", context.Response.ContentType);
        }

        /// <summary>An SMTP server on this machine that takes one mail; gives its recipients and text.</summary>
        private static Thread MailSink(int port, List<string> mail)
        {
            var listener = new TcpListener(IPAddress.Any, port);
            listener.Start();
            var thread = new Thread(() =>
            {
                using (var client = listener.AcceptTcpClient())
                using (var stream = client.GetStream())
                using (var reader = new StreamReader(stream))
                using (var writer = new StreamWriter(stream) { AutoFlush = true, NewLine = "\r\n" })
                {
                    writer.WriteLine("220 localhost");
                    for (string line; (line = reader.ReadLine()) != null && !line.StartsWith("QUIT");)
                    {
                        mail.Add(line);
                        if (line == "DATA") { writer.WriteLine("354 go on"); while ((line = reader.ReadLine()) != ".") mail.Add(line); }
                        writer.WriteLine(line.StartsWith("EHLO") ? "250 localhost" : "250 OK");
                    }
                    writer.WriteLine("221 bye");
                }
                listener.Stop();
            });
            thread.IsBackground = true;
            thread.Start();
            return thread;
        }

        [Fact]
        public void ItemReceiverMailsTheNewAssigneeOfABoardCard()
        {
            var web = Start();
            ShowBoard(web, Board(web));
            var app = HostRuntime.Site.WebApplication;
            app.OutboundMailServiceInstance = new SPOutboundMailServiceInstance();
            app.OutboundMailPort = 2525;
            var mail = new List<string>();
            var sink = MailSink(app.OutboundMailPort, mail);
            HttpContext.Current = null; // a change made outside a page request
            var item = Tasks(web).GetItemById(1);
            item["AssignedTo"] = web.SiteUsers["HOST\\carol"].ID + ";#Carol";
            item.Update();
            Assert.True(sink.Join(10000));
            Assert.Contains("RCPT TO:<carol@localhost>", mail);
        }

        [Fact]
        public void FeatureKeepsItsStoresWhileActiveAndRemovesThemAndTheListReceiversOnDeactivation()
        {
            var web = Start();
            ShowBoard(web, Board(web));
            Assert.NotNull(web.Lists.TryGetList("Prirador Kanban Event Receivers List"));
            Assert.NotNull(web.Lists.TryGetList("Prirador Kanban Watchers List"));
            Assert.Equal("1048576", HostRuntime.Site.WebApplication.WebConfig.SelectSingleNode("configuration/system.web/httpRuntime/@maxRequestLength").Value);
            HostRuntime.Site.Features.Remove(new Guid("727726de-1510-4a8e-9de8-cbd70235cb02"));
            Assert.Null(web.Lists.TryGetList("Prirador Kanban Event Receivers List"));
            Assert.Null(web.Lists.TryGetList("Prirador Kanban Watchers List"));
            Assert.DoesNotContain(Tasks(web).EventReceivers, r => r.Assembly.StartsWith("Prirador.KanbanTaskManager"));
        }
    }
}
