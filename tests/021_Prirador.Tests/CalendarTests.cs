using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Script.Serialization;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.Exchange.WebServices.Data;
using Microsoft.SharePoint;
using Prirador.Licensing.Registration;
using Prirador.SharePoint.Calendar;
using Prirador.SharePoint.Calendar.DataSources;
using Prirador.SharePoint.Calendar.Templates;
using Prirador.Tests.Common;
using SharePointHost;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Prirador.SharePoint.Calendar.Tests
{
    /// <summary>
    /// The Calendar's jobs, started on the host's farm. The licence check refuses here (the web part shows the
    /// expired banner), so the jobs begin behind it, with the controls the templates' markup gives.
    /// </summary>
    public class CalendarTests
    {
        private static readonly string HostRoot = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "Host");
        private const string PageUrl = "http://127.0.0.1:8080/WebPartPage.aspx";
        private static readonly DateTime EventDay = DateTime.Today.AddDays(3);

        /// <summary>The host's farm with an Events list holding one event, and a request for the web part page.</summary>
        private static SPList Start(string query = "")
        {
            HostRuntime.Start(HostRoot, "http://127.0.0.1:8080");
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
            AppDomain.CurrentDomain.SetData(".appPath", Path.GetFullPath(HostRoot) + Path.DirectorySeparatorChar);
            var web = HostRuntime.Site.RootWeb;
            SPContext.Current = new SPContext(HostRuntime.Site, web);
            HttpContext.Current = new HttpContext(new HttpRequest("", PageUrl, query), new HttpResponse(new StringWriter()));
            var list = web.Lists[web.Lists.Add("Events", "", SPListTemplateType.Events)];
            var item = list.AddItem();
            item["Title"] = "Board meeting";
            item["EventDate"] = EventDay.AddHours(10);
            item["EndDate"] = EventDay.AddHours(11);
            item.Update();
            return list;
        }

        /// <summary>A Calendar web part on the page whose one source is the Events list.</summary>
        private static CalendarWebPart PartOnPage(SPList list)
        {
            var web = list.ParentWeb;
            var source = new DataSourceSetting { Name = "Events", DataSourceType = DataSourceListType.SharePointList.ToString() };
            foreach (var p in new Dictionary<string, string> { { "Enabled", "True" }, { "SPSiteCollectionId", web.Site.Url }, { "SPWebId", web.ID.ToString() }, { "SPListId", list.ID.ToString() },
                { "SPListName", "Events" }, { "ListDisplayField", "Title" }, { "ListStartDateField", "EventDate" }, { "ListEndDateField", "EndDate" }, { "EventColoringField", "" }, { "PercentField", "" }, { "AudienceTargeting", "False" } })
                source.DataSourceParams[p.Key] = p.Value;
            var part = new CalendarWebPart { ID = "WebPart1", DataSourceConfig = new DataSourceConfig { DataSources = new List<DataSourceSetting> { source } } };
            CalendarHelpers.AddWebPartToPage("/WebPartPage.aspx", part, SPContext.Current);
            return part;
        }

        /// <summary>The client's calendar extension for the part, as the web part hands it to its views.</summary>
        private static string Extension(CalendarWebPart part)
        {
            return new JavaScriptSerializer().Serialize(new Dictionary<string, object> { { "StorageId", part.StorageKey }, { "PageUrl", "/WebPartPage.aspx" } });
        }

        /// <summary>Makes each control the markup would declare for this control's fields.</summary>
        private static T Declared<T>(T control) where T : Control
        {
            for (var type = control.GetType(); type != typeof(UserControl) && type != typeof(object); type = type.BaseType)
                foreach (var field in type.GetFields(BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly).Where(f => typeof(Control).IsAssignableFrom(f.FieldType) && f.GetValue(control) == null))
                {
                    var child = field.FieldType.IsSubclassOf(typeof(UserControl)) ? Declared((Control)Activator.CreateInstance(field.FieldType)) : (Control)Activator.CreateInstance(field.FieldType);
                    child.ID = field.Name;
                    field.SetValue(control, child);
                    control.Controls.Add(child);
                }
            return control;
        }

        [Fact]
        public void FeatureActivationRegistersTheCalendarProduct()
        {
            Start();
            var feature = HostRuntime.Features.Single(f => f.ReceiverType == typeof(Prirador.EventHandlers.Features.PriradorCalendarEventReceiver));
            new Prirador.EventHandlers.Features.PriradorCalendarEventReceiver().FeatureActivated(new SPFeatureReceiverProperties(feature, null));
            Assert.Contains(new ProductRegistration().GetProductsFromFarm(), p => p.Name == "Prirador Calendar Web Part");
        }

        [Fact]
        public void RegistrationFeatureRegistersTheCalendarProduct()
        {
            Start();
            var feature = HostRuntime.Features.Single(f => Path.GetFileName(f.RootDirectory) == "PriradorCalendarReg");
            var receiver = new Prirador.EventHandlers.Features.PriradorRegReceiver();
            receiver.FeatureUninstalling(new SPFeatureReceiverProperties(feature, null));
            Assert.DoesNotContain(new ProductRegistration().GetProductsFromFarm(), p => p.Name == "Prirador Calendar Web Part");
            receiver.FeatureInstalled(new SPFeatureReceiverProperties(feature, null));
            Assert.Contains(new ProductRegistration().GetProductsFromFarm(), p => p.Name == "Prirador Calendar Web Part");
        }

        [Fact]
        public void UnlicensedWebPartShowsTheExpiredBanner()
        {
            Start();
            var template = new CalendarTemplateBase();
            Assert.False(new VLicense().CheckLicense(template, true));
            Assert.Contains("is expired", ((System.Web.UI.HtmlControls.HtmlGenericControl)template.FindControl("divLicense")).InnerHtml);
        }

        [Fact]
        public void WebPartPageShowsTheBannerAndEditModeTheToolParts()
        {
            var type = Uri.EscapeDataString(typeof(CalendarWebPart).AssemblyQualifiedName);
            Assert.Contains("is expired", HostSite.Get("/WebPartPage.aspx?type=" + type));
            var edit = HostSite.Get("/WebPartPage.aspx?edit=1&type=" + type);
            Assert.Contains("txtWeeksInMonth", edit);
            Assert.Contains("grdSources", edit);
            Assert.Contains("\"d\"", HostSite.PostJson("/_vti_bin/Prirador.Calendar/SPListFieldsService.asmx/GetSiteGroups", "{}"));
        }

        [Fact]
        public void ToolPartsApplyFromTheHostsEditPage()
        {
            var page = "/WebPartPage.aspx?edit=1&type=" + Uri.EscapeDataString(typeof(CalendarWebPart).AssemblyQualifiedName);
            HostSite.PostBack(page, "Editor3$PropertiesTemplate$txtWeeksInMonth", "3", "Apply", "Apply");
            Assert.Contains("value=\"3\" name=\"Editor3$PropertiesTemplate$txtWeeksInMonth\"", HostSite.Get(page));
        }

        /// <summary>"Create a new data source" opens the form of a SharePoint list source, its site and list chosen.</summary>
        [Fact]
        public void DataToolPartOpensANewSourcesForm()
        {
            var page = "/WebPartPage.aspx?edit=1&type=" + Uri.EscapeDataString(typeof(CalendarWebPart).AssemblyQualifiedName);
            var form = HostSite.Post(page, HostSite.Get(page), "$lbCreateNewDS");
            Assert.Contains("value=\"SharePointList\" checked=\"checked\"", form);
            Assert.Matches("<select name=\"[^\"]*\\$ddSelectList\"[^>]*>\\s*<option selected=\"selected\" value=\"[0-9a-f-]{36}\"", form);
        }

        private static StateBag ViewStateOf(Control control)
        {
            return (StateBag)typeof(Control).GetProperty("ViewState", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(control);
        }

        private static object Call(object target, string method, params object[] args)
        {
            return target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Invoke(target, args);
        }

        /// <summary>
        /// The SQL password typed in the data tool part is not shown in its box. A stored SQL source's password and the typed
        /// one go through a postback: the view state the page gets holds neither, the next postback has both back (the stored
        /// one also when the server's cache has lost them); getting the databases again with the password box empty, as the
        /// browser sends it, keeps the typed one.
        /// </summary>
        [Fact]
        public void DataToolPartKeepsSqlPasswordsOutOfThePage()
        {
            var page = "/WebPartPage.aspx?edit=1&type=" + Uri.EscapeDataString(typeof(CalendarWebPart).AssemblyQualifiedName);
            var form = HostSite.Post(page, HostSite.Get(page), "$lbCreateNewDS");
            form = HostSite.Post(page, form, null, "$rbDataSourceType", "SQLList", "$txtServerName", "127.0.0.1,1", "$txtUserName", "calendar", "$txtSqlPassword", "Typed42", "$btnGetBases", "x");
            Assert.DoesNotContain("Typed42", form);
            var source = new DataSourceSetting { Name = "Orders", DataSourceType = DataSourceListType.SQLList.ToString() };
            source.DataSourceParams["SqlUserPassword"] = "Stored42";
            var stored = new Dictionary<string, object> { { "DataSourceConfig", new DataSourceConfig { DataSources = new List<DataSourceSetting> { source } } } };
            var table = new System.Data.DataTable();
            table.Columns.Add("ID");
            table.Columns.Add("Settings");
            table.Rows.Add(source.ID.ToString(), source.Serialize());
            var template = new CalendarDataToolPartTemplate();
            template.LoadProperties(stored);
            Call(template, "TrackViewState");
            ViewStateOf(template)["SourceGridTable"] = table;
            ViewStateOf(template)["__SqlPassword"] = "Typed42";
            var saved = Call(template, "SaveViewState");
            var state = new StringWriter();
            new LosFormatter().Serialize(state, saved);
            var sent = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(state.ToString()));
            Assert.DoesNotContain("Stored42", sent);
            Assert.DoesNotContain("Typed42", sent);
            foreach (var cacheLost in new[] { false, true })
            {
                if (cacheLost) HttpRuntime.Cache.Remove((string)ViewStateOf(template)["__SqlPasswords"]);
                var next = new CalendarDataToolPartTemplate();
                next.LoadProperties(stored);
                Call(next, "TrackViewState");
                Call(next, "LoadViewState", saved);
                var row = ((System.Data.DataTable)ViewStateOf(next)["SourceGridTable"]).Rows[0];
                Assert.Equal("Stored42", DataSourceSetting.Deserialize((string)row["Settings"]).DataSourceParams["SqlUserPassword"]);
                Assert.Equal(cacheLost ? null : "Typed42", ViewStateOf(next)["__SqlPassword"]);
            }
            var again = Declared(new CalendarDataToolPartTemplate());
            again.LoadProperties(stored);
            ViewStateOf(again)["__SqlServer"] = ViewStateOf(again)["__SqlUser"] = "";
            ViewStateOf(again)["__SqlPassword"] = "Typed42";
            Call(again, "OnSqlCredentialsChanged", null, EventArgs.Empty);
            Assert.Equal("Typed42", ViewStateOf(again)["__SqlPassword"]);
        }

        /// <summary>Choosing a colouring column lists the values its items hold, each with its colour picker.</summary>
        [Fact]
        public void DataToolPartListsTheValuesOfTheColouringColumn()
        {
            var page = "/WebPartPage.aspx?edit=1&type=" + Uri.EscapeDataString(typeof(CalendarWebPart).AssemblyQualifiedName);
            var form = HostSite.Post(page, HostSite.Get(page), "$lbCreateNewDS");
            var coloring = HostSite.Post(page, form, "$ddEventColoringField", "$ddEventColoringField", "Status");
            Assert.Matches("\\$hfId\" value=\"[^\"]+\"", coloring);
        }

        [Fact]
        public void WebPartBehindTheCheckShowsTheMonthOfItsSettings()
        {
            var part = PartOnPage(Start());
            part.MonthWeeksInMonth = 5;
            var template = Declared(new CalendarTemplateBase());
            typeof(CalendarWebPart).GetMethod("SetUpTemplate", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(part, new object[] { template });
            Assert.Equal(5, template.MonthWeeksInMonth);
            Assert.Contains("Events", template.DataSourceParametersServer);
            var calendar = (PriradorSharepointCalendar)template.FindControl("CalendarCtrl");
            calendar.ViewType = CalendarViewType.Month;
            calendar.SelectedDate = EventDay;
            calendar.MonthView.WeeksInMonth = template.MonthWeeksInMonth;
            calendar.CalendarDesignMode = true;
            var html = new StringWriter();
            calendar.RenderControl(new HtmlTextWriter(html));
            Assert.Contains("_" + EventDay.Day + "_" + EventDay.Month + "_" + EventDay.Year + "\"", html.ToString());
        }

        [Fact]
        public void DrillingIntoADayOpensTheMultiDayViewInDayMode()
        {
            Start();
            var calendar = new PriradorSharepointCalendar();
            new Page().Controls.Add(calendar);
            calendar.ViewMode = ViewModeType.Week;
            typeof(PriradorSharepointCalendar).GetMethod("ProcessEvents", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(calendar, new object[] { "OnSelectedViewChange," + EventDay.ToString("yyyy-MM-dd") + "," + (int)CalendarViewType.MultiDay });
            Assert.Equal(ViewModeType.Day, calendar.ViewMode);
        }

        [Fact]
        public void DataServiceLoadsTheListsEvent()
        {
            var part = PartOnPage(Start());
            var events = new DataService().LoadEvents(EventDay.AddDays(-1).ToString("yyyy.M.d"), EventDay.AddDays(1).ToString("yyyy.M.d"), Extension(part));
            Assert.Equal("Board meeting", Assert.Single(events).Title);
            // A source with no end date field (the tool part's "no end date field" choice) loads its events too.
            part.DataSourceConfig.DataSources[0].DataSourceParams["ListEndDateField"] = "";
            events = new DataService().LoadEvents(EventDay.AddDays(-1).ToString("yyyy.M.d"), EventDay.AddDays(1).ToString("yyyy.M.d"), Extension(part));
            Assert.Equal("Board meeting", Assert.Single(events).Title);
        }

        /// <summary>Deleting an event deletes it from its own source only: the item of the same ID in another source stays.</summary>
        [Fact]
        public void DataServiceDeletesTheEventFromItsOwnSourceOnly()
        {
            var list = Start();
            var part = PartOnPage(list);
            var holidays = list.ParentWeb.Lists[list.ParentWeb.Lists.Add("Holidays", "", SPListTemplateType.Events)];
            holidays.AddItem().Update();
            var other = new DataSourceSetting { Name = "Holidays", DataSourceType = DataSourceListType.SharePointList.ToString() };
            foreach (var p in part.DataSourceConfig.DataSources[0].DataSourceParams)
                other.DataSourceParams[p.Key] = p.Value;
            other.DataSourceParams["SPListId"] = holidays.ID.ToString();
            part.DataSourceConfig.DataSources.Add(other);
            new DataService().DeleteEvent("1", new Dictionary<string, object> { { "ID", other.ID.ToString() } }, Extension(part));
            Assert.Equal(0, holidays.ItemCount);
            Assert.Equal("Board meeting", list.GetItemById(1).Title);
        }

        /// <summary>A read-only group of the site collection with no role on the web: the events still load, not movable for its members.</summary>
        [Fact]
        public void ReadOnlyGroupWithNoRoleOnTheWebKeepsTheEventsNotMovable()
        {
            var list = Start();
            var part = PartOnPage(list);
            var web = list.ParentWeb;
            web.SiteGroups.Add("Readers", web.CurrentUser, null, "");
            web.SiteGroups["Readers"].AddUser(web.CurrentUser);
            part.DataSourceConfig.DataSources[0].DataSourceParams["UsersGroupsReadOnly"] = "Readers";
            var events = new DataService().LoadEvents(EventDay.AddDays(-1).ToString("yyyy.M.d"), EventDay.AddDays(1).ToString("yyyy.M.d"), Extension(part));
            Assert.Equal("1", ((DataSourceSetting)Assert.Single(events).Extensions).DataSourceParams["Notmove"]);
        }

        /// <summary>The current-user column filter shows an event assigned to the user's group, though the group has no role on the web.</summary>
        [Fact]
        public void UserColumnFilterShowsAnEventOfTheUsersGroupWithNoRoleOnTheWeb()
        {
            var list = Start();
            var part = PartOnPage(list);
            var web = list.ParentWeb;
            web.SiteGroups.Add("Board", web.CurrentUser, null, "");
            var board = web.SiteGroups["Board"];
            board.AddUser(web.CurrentUser);
            var field = (SPFieldUser)list.Fields[list.Fields.Add("AssignedTo", SPFieldType.User, false)];
            field.SelectionMode = SPFieldUserSelectionMode.PeopleAndGroups;
            var item = list.GetItemById(1);
            item["AssignedTo"] = board.ID + ";#" + board.Name;
            item.Update();
            part.DataSourceConfig.DataSources[0].DataSourceParams["SPListColumnUserFilter"] = field.Id.ToString();
            var events = new DataService().LoadEvents(EventDay.AddDays(-1).ToString("yyyy.M.d"), EventDay.AddDays(1).ToString("yyyy.M.d"), Extension(part));
            Assert.Equal("Board meeting", Assert.Single(events).Title);
        }
            [Fact]
        public void MonthToolPartAppliesTheTemplatesSettings()
        {
            var part = PartOnPage(Start());
            var toolPart = part.GetToolParts().Single(t => t.GetType().Name == "MonthToolPart");
            HostEditing.Bind(toolPart, part);
            var template = Declared(new CalendarMonthToolPartTemplate { ID = "PropertiesTemplate" });
            ((TextBox)template.FindControl("txtWeeksInMonth")).Text = "4";
            ((CheckBox)template.FindControl("cbShowWeekends")).Checked = false;
            typeof(Control).GetProperty("ChildControlsCreated", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(toolPart, true);
            toolPart.Controls.Add(template);
            toolPart.ApplyChanges();
            Assert.Equal(4, part.MonthWeeksInMonth);
            Assert.False(part.MonthShowWeekends);
        }

        /// <summary>A document's tooltip links its file; a quote in the file name stays inside the link's address.</summary>
        [Fact]
        public void TooltipLinksTheDocumentWithAQuoteInItsName()
        {
            var web = Start().ParentWeb;
            var library = web.Lists[web.Lists.Add("Papers", "", SPListTemplateType.DocumentLibrary)];
            var file = library.RootFolder.Files.Add("Bob's notes.txt", new byte[] { 1 }, true);
            var part = PartOnPage(library);
            var source = part.DataSourceConfig.DataSources[0];
            source.DataSourceParams["ListToolTipField"] = "FileLeafRef";
            var tooltip = new DataService().LoadTooltip(new Dictionary<string, object> { { "ID", source.ID.ToString() } }, file.Item.ID, Extension(part));
            var link = (string)((Dictionary<string, object>)((object[])new JavaScriptSerializer().DeserializeObject(tooltip)).Single())["Value"];
            Assert.Equal("<a href='" + web.Url + "/Papers/Bob&#39;s notes.txt'>Bob&#39;s notes.txt</a>", link);
        }

        [Fact]
        public void SpfxServiceListsTheWebsLists()
        {
            var list = Start();
            var lists = new SpfxService().GetSPLists(HostRuntime.Site.Url, list.ParentWeb.ID.ToString());
            Assert.Contains(lists, l => l.text == "Events");
        }

        [Fact]
        public void ListFieldsServiceGivesAChoiceFieldsValues()
        {
            var list = Start();
            list.Fields.AddFieldAsXml("<Field Name='Status' DisplayName='Status' Type='Choice'><CHOICES><CHOICE>Open</CHOICE><CHOICE>Done</CHOICE></CHOICES></Field>");
            var part = PartOnPage(list);
            var json = new SPListFieldsService().GetChoiceValues(Extension(part), part.DataSourceConfig.DataSources[0].ID.ToString(), "Status");
            Assert.Contains("Open", json);
            Assert.Contains("Done", json);
        }

        [Fact]
        public void ListFieldsServiceGivesLookupValuesWhenOneIsEmpty()
        {
            var list = Start();
            var projects = list.ParentWeb.Lists[list.ParentWeb.Lists.Add("Projects", "", SPListTemplateType.GenericList)];
            var item = projects.AddItem();
            item["Title"] = "Apollo";
            item.Update();
            projects.AddItem().Update();
            list.Fields.AddFieldAsXml("<Field Name='Project' DisplayName='Project' Type='Lookup' List='" + projects.ID.ToString("B") + "' ShowField='Title' />");
            var part = PartOnPage(list);
            var json = new SPListFieldsService().GetLookupValues(Extension(part), part.DataSourceConfig.DataSources[0].ID.ToString(), "Project");
            Assert.Contains("Apollo", json);
        }

        [Fact]
        public void ListFieldsServiceFindsUsersWhateverTheCase()
        {
            var part = PartOnPage(Start());
            var json = new SPListFieldsService().FindUsers(Extension(part), part.DataSourceConfig.DataSources[0].ID.ToString(), "Author", "ALICE");
            Assert.Contains("Alice", json);
        }

        [Fact]
        public void YearViewOfSixMonthsHoldsTheSelectedMonth()
        {
            var year = new YearCalendar { MonthInYear = 6, SelectedDate = new DateTime(2024, 8, 15) };
            Assert.InRange(year.SelectedDate, year.ViewStartDate, year.ViewEndDate);
        }

        private const string Services = "/_vti_bin/Prirador.Calendar/";
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

        /// <summary>Calls a service method on the host with these arguments and gives its result ("d").</summary>
        private static object Call(string method, object arguments, string cookie = null)
        {
            return ((Dictionary<string, object>)Json.DeserializeObject(HostSite.PostJson(Services + method, Json.Serialize(arguments), cookie)))["d"];
        }

        /// <summary>A Calendar web part that the set-up service puts on the host's page, its source the seeded Events list; gives the client's calendar extension.</summary>
        private static string HostCalendar(out string sourceId)
        {
            var config = (Dictionary<string, object>)Call("SpfxService.asmx/GetInitialConfig", new { pageUrl = "/WebPartPage.aspx" });
            var source = (Dictionary<string, object>)((System.Collections.IList)config["DataSources"])[0];
            var settings = (Dictionary<string, object>)source["DataSourceParams"];
            settings["ListDisplayField"] = "Title"; settings["ListStartDateField"] = "EventDate"; settings["ListEndDateField"] = "EndDate"; settings["ListToolTipField"] = "Title";
            settings["AudienceTargeting"] = "False"; settings["EventColoringField"] = ""; settings["PercentField"] = "";
            Call("SpfxService.asmx/SaveAsDraft", new { pageUrl = "/WebPartPage.aspx", config });
            sourceId = (string)source["ID"];
            return Json.Serialize(new { StorageId = config["StorageId"], PageUrl = "/WebPartPage.aspx", DataSources = new[] { new { ID = sourceId } } });
        }

        private static List<Dictionary<string, object>> HostEvents(string service, string calendarExtension, DateTime day, string cookie = null)
        {
            var events = (System.Collections.IEnumerable)Call(service + ".asmx/LoadEvents", new { startDate = day.ToString("yyyy.M.d"), endDate = day.ToString("yyyy.M.d"), calendarExtension }, cookie);
            return events.Cast<Dictionary<string, object>>().ToList();
        }

        [Fact]
        public void DataServiceCreatesUpdatesAndDeletesEventsOnTheHost()
        {
            string id, calendarExtension = HostCalendar(out id), day = EventDay.AddDays(1).ToString("yyyy.M.d");
            Call("DataService.asmx/CreateEvent", new { title = "Review", startDate = day + ".10.0.0", endDate = day + ".11.0.0", description = "", isAllDay = false, extensions = id, calendarExtension });
            var uid = (string)HostEvents("DataService", calendarExtension, EventDay.AddDays(1)).Single(e => (string)e["Title"] == "Review")["Uid"];
            Call("DataServiceMds.asmx/UpdateEvent", new { uid, title = "Review moved", startDate = day + ".14.0.0", endDate = day + ".15.0.0", description = "", isAllDay = false,
                extensions = new { ID = id, DataSourceParams = new { } }, sourceUid = id, calendarExtension });
            var moved = HostEvents("DataServiceMds", calendarExtension, EventDay.AddDays(1)).Single(e => (string)e["Uid"] == uid);
            Assert.Equal("Review moved", moved["Title"]);
            Assert.Contains("Review moved", (string)Call("DataService.asmx/LoadTooltip", new { extension = new { ID = id }, uid, calendarExtension }));
            Call("DataService.asmx/DeleteEvent", new { uid, extensions = new { ID = id }, calendarExtension });
            Assert.DoesNotContain(HostEvents("DataService", calendarExtension, EventDay.AddDays(1)), e => (string)e["Uid"] == uid);
        }

        /// <summary>Hiding all sources keeps their events out of the loads made with that cookie; showing all brings them back.
        /// (Hiding one source, ChangeDataSourceVisibility, sets the cookie's SameSite, which Mono's System.Web lacks.)</summary>
        [Fact]
        public void HiddenSourcesCookieKeepsTheirEventsOut()
        {
            string id, calendarExtension = HostCalendar(out id), day = EventDay.AddDays(2).ToString("yyyy.M.d");
            Call("DataService.asmx/CreateEvent", new { title = "Standup", startDate = day + ".9.0.0", endDate = day + ".9.15.0", description = "", isAllDay = false, extensions = id, calendarExtension });
            Assert.Equal(true, Call("DataService.asmx/DeselectAllDataSources", new { calendarExtension }));
            var hidden = HostSite.SetCookie.Split(';')[0];
            Assert.Contains(id, HttpUtility.UrlDecode(hidden));
            Assert.Empty(HostEvents("DataService", calendarExtension, EventDay.AddDays(2), hidden));
            Call("DataService.asmx/SelectAllDataSources", new { calendarExtension }, hidden);
            Assert.Contains(HostEvents("DataService", calendarExtension, EventDay.AddDays(2), HostSite.SetCookie.Split(';')[0]), e => (string)e["Title"] == "Standup");
        }

        private static DataSourceSetting ExchangeSource(CalendarWebPart part)
        {
            var source = new DataSourceSetting { Name = "Mail", DataSourceType = DataSourceListType.Exchange.ToString() };
            source.DataSourceParams["ExchangeWinAuth"] = "True";
            source.DataSourceParams["ExchangeServerUrl"] = "http://127.0.0.1/EWS/Exchange.asmx";
            source.DataSourceParams["ExchangeVersion"] = "";
            part.DataSourceConfig.DataSources.Add(source);
            return source;
        }

        private class Referred : System.Web.Hosting.SimpleWorkerRequest
        {
            public Referred(string query) : base("_layouts/15/Prirador.Calendar/ExchangeAttachmentHandler.ashx", query, new StringWriter()) { }
            public override string GetKnownRequestHeader(int index) { return index == HeaderReferer ? PageUrl : base.GetKnownRequestHeader(index); }
        }

        [Fact]
        public void AttachmentHandlerStreamsTheAppointmentsAttachment()
        {
            var part = PartOnPage(Start());
            var source = ExchangeSource(part);
            var appointment = new Appointment(new ExchangeService(ExchangeVersion.Exchange2010)) { Subject = "Review", Start = EventDay.AddHours(9), End = EventDay.AddHours(10) };
            var attachment = appointment.Attachments.AddFileAttachment("notes.txt", System.Text.Encoding.UTF8.GetBytes("agenda"));
            appointment.Save(WellKnownFolderName.Calendar);
            var output = new StringWriter();
            var request = new Referred(string.Format("wpid={0}&dsid={1}&appid={2}&attid={3}", part.StorageKey, source.ID, appointment.Id.UniqueId, attachment.Id));
            HttpContext.Current = new HttpContext(request);
            new ExchangeAttachmentHandler().ProcessRequest(HttpContext.Current);
            Assert.Equal("application/octet-stream", HttpContext.Current.Response.ContentType);
        }

        /// <summary>An Exchange source on the host's page holding one appointment; gives its edit form's address.</summary>
        private static string HostAppointmentForm(string title, DateTime day, out string calendarExtension)
        {
            var config = (Dictionary<string, object>)Call("SpfxService.asmx/GetInitialConfig", new { pageUrl = "/WebPartPage.aspx" });
            var id = Guid.NewGuid().ToString();
            config["DataSources"] = new[] { new { ID = id, Name = "Mail", DataSourceType = "Exchange", DataSourceParams = new Dictionary<string, string> {
                { "Enabled", "True" }, { "ExchangeWinAuth", "True" }, { "ExchangeServerUrl", "http://127.0.0.1/EWS/Exchange.asmx" }, { "ExchangeVersion", "" } } } };
            Call("SpfxService.asmx/SaveAsDraft", new { pageUrl = "/WebPartPage.aspx", config });
            calendarExtension = Json.Serialize(new { StorageId = config["StorageId"], PageUrl = "/WebPartPage.aspx" });
            var date = day.ToString("yyyy.M.d");
            Call("DataService.asmx/CreateEvent", new { title, startDate = date + ".13.0.0", endDate = date + ".14.0.0", description = "", isAllDay = false, extensions = id, calendarExtension });
            var uid = (string)HostEvents("DataService", calendarExtension, day).Single(e => (string)e["Title"] == title)["Uid"];
            return string.Format("/_layouts/15/Prirador.Calendar/ExchangeEditForm.aspx?ds={0}&sk={1}&source={2}&ID={3}", id, config["StorageId"],
                HttpUtility.UrlEncode("/WebPartPage.aspx?type=" + typeof(CalendarWebPart).AssemblyQualifiedName), HttpUtility.UrlEncode(uid));
        }

        [Fact]
        public void ExchangeEditFormShowsTheAppointmentOnTheHost()
        {
            string calendarExtension, page = HostAppointmentForm("Planning", EventDay.AddDays(3), out calendarExtension);
            var form = HostSite.Get(page);
            Assert.Contains("value=\"Planning\"", form);
            Assert.Contains("RequiredUsers", form);
            HostSite.PostBack(page, "ExchangeEditCtrl$TitleTextBox", "Planning moved", "ExchangeEditCtrl$RequiredUsers", "Alice", "ExchangeEditCtrl$SaveButton", "OK");
            Assert.Contains(HostEvents("DataService", calendarExtension, EventDay.AddDays(3)), e => (string)e["Title"] == "Planning moved");
            Assert.Contains("name='ExchangeEditCtrl$RequiredUsers' value='alice@localhost'", HostSite.Get(page));
        }

        /// <summary>Posts the form as a browser does when a file is chosen in it (multipart): its fields, the button pressed and the file.</summary>
        private static string PostFile(string path, string page, string button, string fileInput, string fileName, string content)
        {
            var boundary = Guid.NewGuid().ToString("N");
            var body = new System.Text.StringBuilder();
            Action<string, string, string> part = (name, file, value) => body.Append("--" + boundary + "\r\nContent-Disposition: form-data; name=\"" + name + "\"" +
                (file == null ? "" : "; filename=\"" + file + "\"\r\nContent-Type: text/plain") + "\r\n\r\n" + value + "\r\n");
            foreach (Match input in Regex.Matches(page, "<input [^>]*>"))
            {
                Func<string, string> attribute = name => Regex.Match(input.Value, " " + name + "=\"([^\"]*)\"").Groups[1].Value;
                if (Regex.IsMatch(input.Value, "type=\"(hidden|text)\"") || input.Value.Contains("checked=\"checked\""))
                    part(attribute("name"), null, input.Value.Contains(" value=\"") ? HttpUtility.HtmlDecode(attribute("value")) : input.Value.Contains("type=\"text\"") ? "" : "on");
            }
            foreach (Match select in Regex.Matches(page, "<select name=\"([^\"]+)\".*?</select>", RegexOptions.Singleline))
            {
                var option = Regex.Match(select.Value, "<option selected=\"selected\" value=\"([^\"]*)\"");
                if (!option.Success) option = Regex.Match(select.Value, "<option value=\"([^\"]*)\"");
                if (option.Success) part(select.Groups[1].Value, null, HttpUtility.HtmlDecode(option.Groups[1].Value));
            }
            part(button, null, "Save");
            part(Regex.Match(page, "name=\"([^\"]*" + fileInput + ")\"").Groups[1].Value, fileName, content);
            body.Append("--" + boundary + "--\r\n");
            var client = new System.Net.WebClient();
            client.Headers[System.Net.HttpRequestHeader.ContentType] = "multipart/form-data; boundary=" + boundary;
            return client.UploadString(HostSite.Url + path, body.ToString());
        }

        /// <summary>After Add, the attachment's Save takes the file (the list is bound before its button is found); Delete then drops it.</summary>
        [Fact]
        public void ExchangeEditFormAddsAndDeletesAnAttachment()
        {
            string calendarExtension, page = HostAppointmentForm("Retro", EventDay.AddDays(4), out calendarExtension);
            var form = HostSite.Post(page, HostSite.Get(page), null, "$btnAddAttachment", "Add attachment");
            form = PostFile(page, form, Regex.Match(form, "name=\"([^\"]*dlAttachments[^\"]*)\" value=\"Save\"").Groups[1].Value, "fuNewAttachment", "notes.txt", "agenda");
            HostSite.Post(page, form, null, "$SaveButton", "OK");
            form = HostSite.Get(page);
            Assert.Contains("notes.txt", form);
            form = HostSite.Post(page, form, Regex.Match(form, "__doPostBack\\(&#39;([^&]*dlAttachments[^&]*)&#39;").Groups[1].Value);
            Assert.DoesNotContain("notes.txt", form);
            HostSite.Post(page, form, null, "$SaveButton", "OK");
            Assert.DoesNotContain("notes.txt", HostSite.Get(page));
        }

        [Fact]
        public void PickerDialogFindsTheMailbox()
        {
            ExchangeService.Directory.Add(new EmailAddress("Carol Jones", "carol@localhost"));
            var source = new DataSourceSetting { Name = "Mail", DataSourceType = DataSourceListType.Exchange.ToString() };
            source.DataSourceParams["ExchangeWinAuth"] = "True";
            source.DataSourceParams["ExchangeServerUrl"] = "http://127.0.0.1/EWS/Exchange.asmx";
            source.DataSourceParams["ExchangeVersion"] = "";
            var dialog = new Prirador.SharePoint.Calendar.ExchangePicker.ExchangeUserPickerDialog { CustomProperty = source.Serialize() };
            var count = (int)dialog.QueryControl.GetType().GetMethod("IssueQuery", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(dialog.QueryControl, new object[] { "carol", null, 0, 10 });
            Assert.Equal(1, count);
            Assert.Equal("carol@localhost", dialog.QueryControl.GetEntity(dialog.Results.Rows[0]).Key);
        }

        [Fact]
        public void ExchangeEditFormFindsItsSource()
        {
            var part = PartOnPage(Start());
            var source = ExchangeSource(part);
            var form = new Prirador.SharePoint.Forms.ExchangeEditForm();
            HttpContext.Current = new HttpContext(new HttpRequest("", "http://127.0.0.1:8080/_layouts/15/Prirador.Calendar/ExchangeEditForm.aspx",
                string.Format("ds={0}&sk={1}&source=/WebPartPage.aspx", source.ID, part.StorageKey)), new HttpResponse(new StringWriter()));
            foreach (var field in typeof(Page).GetFields(BindingFlags.NonPublic | BindingFlags.Instance).Where(f => f.FieldType == typeof(HttpContext) || f.FieldType == typeof(HttpRequest)))
                field.SetValue(form, field.FieldType == typeof(HttpContext) ? (object)HttpContext.Current : HttpContext.Current.Request);
            Assert.Equal("Mail", form.DataSource.Name);
        }
    }
}
