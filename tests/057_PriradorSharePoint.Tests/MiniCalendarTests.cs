using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.Exchange.WebServices.Data;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Prirador.Licensing.Registration;
using Prirador.SharePoint.Exchange;
using Prirador.SharePoint.MiniCalendar;
using Prirador.SharePoint.MiniCalendar.Exchange.Controls;
using SharePointHost;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Prirador.SharePoint.MiniCalendar.Tests
{
    /// <summary>
    /// The Mini Calendar's jobs, started on the host's farm. The licence check refuses here, so the web part's
    /// tests begin behind it, with the controls its markup would give (each declared control made).
    /// </summary>
    public class MiniCalendarTests
    {
        private static readonly string HostRoot = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "Host");
        private const string PageUrl = "http://127.0.0.1:8080/WebPartPage.aspx";
        private static readonly DateTime EventDay = DateTime.Today.AddDays(3);

        /// <summary>The host's farm with an Events list holding one event, and a request for the web part page.</summary>
        private static SPList Start()
        {
            HostRuntime.Start(HostRoot, "http://127.0.0.1:8080");
            // The host's web application: "/" served from its folder.
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
            AppDomain.CurrentDomain.SetData(".appPath", Path.GetFullPath(HostRoot) + Path.DirectorySeparatorChar);
            var web = HostRuntime.Site.RootWeb;
            SPContext.Current = new SPContext(HostRuntime.Site, web);
            HttpContext.Current = new HttpContext(new HttpRequest("", PageUrl, "type=MiniCalendarWebPart"), new HttpResponse(new StringWriter()));
            var list = web.Lists[web.Lists.Add("Events", "", SPListTemplateType.Events)];
            var item = list.AddItem();
            item["Title"] = "Board meeting";
            item["EventDate"] = EventDay.AddHours(10);
            item["EndDate"] = EventDay.AddHours(11);
            item.Update();
            return list;
        }

        /// <summary>Makes each control the markup would declare for this control's fields.</summary>
        private static T Declared<T>(T control) where T : Control
        {
            for (var type = control.GetType(); type != typeof(UserControl); type = type.BaseType)
                foreach (var field in type.GetFields(BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly).Where(f => typeof(Control).IsAssignableFrom(f.FieldType) && f.GetValue(control) == null))
                {
                    var child = (Control)Activator.CreateInstance(field.FieldType);
                    child.ID = field.Name;
                    field.SetValue(control, child);
                    control.Controls.Add(child);
                }
            return control;
        }

        private static object Call(object target, string method, params object[] args)
        {
            return target.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(target, args);
        }

        /// <summary>The web part as the host shows it, past the licence check: its default list source and its calendar control.</summary>
        private static VMCWebPartUserControl ShowWebPart(MiniCalendarWebPart part)
        {
            var control = new VMCWebPartUserControl { ID = "VMCUserControl" };
            typeof(MiniCalendarWebPart).GetField("_userControl", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(part, control);
            Call(part, "DataSourceConfigPreprocessing");
            Call(part, "SetUserControlProperties");
            return control;
        }

        [Fact]
        public void WebPartMarksTheDayOfTheListsEvent()
        {
            var list = Start();
            var part = new MiniCalendarWebPart { ID = "WebPart1" };
            var control = ShowWebPart(part);
            Assert.Equal("Events", part.DataSourceConfig.DataSources.Single().DataSourceParams["SPListName"]);
            var days = control.GetEventDays();
            Assert.Equal(new[] { "Board meeting" }, days[EventDay]);
            Assert.Single(days);
        }

        [Fact]
        public void MonthStartingOnAHiddenSundayShowsItsEvents()
        {
            var list = Start();
            var item = list.AddItem();
            item["Title"] = "Review";
            item["EventDate"] = new DateTime(2024, 9, 10, 10, 0, 0);
            item["EndDate"] = new DateTime(2024, 9, 10, 11, 0, 0);
            item.Update();
            var control = ShowWebPart(new MiniCalendarWebPart { ID = "WebPart1" });
            control.WeekStartDate = Prirador.SharePoint.Calendar.CalendarWeekStartDay.Monday;
            control.ShowWeekends = false;
            control.SelectedDate = new DateTime(2024, 9, 1);
            Assert.Equal(new[] { "Review" }, control.GetEventDays()[new DateTime(2024, 9, 10)]);
        }

        [Fact]
        public void ClickedDayBecomesTheSelectedDateTheConnectionProvides()
        {
            Start();
            var part = new MiniCalendarWebPart { ID = "WebPart1" };
            var control = ShowWebPart(part);
            control.SelectedDateChange += (s, e) => typeof(MiniCalendarWebPart).GetMethod("_userControl_SelectedDateChange", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(part, new object[] { s, e });
            control.RaisePostBackEvent("d:2031-5-17");
            object provided = null;
            part.GetFieldValue(v => provided = v);
            Assert.Equal(new DateTime(2031, 5, 17), part.SelectedDate);
            Assert.NotNull(provided);
        }

        [Fact]
        public void WebServiceLoadItemsGivesTheSeededEvent()
        {
            Start();
            var part = new MiniCalendarWebPart { ID = "WebPart1" };
            var control = ShowWebPart(part);
            var items = new PriradorMiniCalendarWS().LoadItems(EventDay.AddDays(-1).ToString("yyyy.M.d"), EventDay.AddDays(1).ToString("yyyy.M.d"), control.CalendarExtension);
            var item = Assert.Single(items);
            Assert.Equal("Board meeting", item.Title);
            Assert.Equal(EventDay.AddHours(10).ToString("yyyy.M.d.H.m.s"), item.StartDate);
            // A source with no end date field (the tool part's "no end date field" choice) gives its events too.
            part.DataSourceConfig.DataSources.Single().DataSourceParams["ListEndDateField"] = "";
            items = new PriradorMiniCalendarWS().LoadItems(EventDay.AddDays(-1).ToString("yyyy.M.d"), EventDay.AddDays(1).ToString("yyyy.M.d"), control.CalendarExtension);
            Assert.Equal("Board meeting", Assert.Single(items).Title);
        }

        /// <summary>Deleting an item deletes it from its own source only: the item of the same ID in another source stays.</summary>
        [Fact]
        public void WebServiceDeletesTheItemFromItsOwnSourceOnly()
        {
            var list = Start();
            var holidays = list.ParentWeb.Lists[list.ParentWeb.Lists.Add("Holidays", "", SPListTemplateType.Events)];
            holidays.AddItem().Update();
            var part = new MiniCalendarWebPart { ID = "WebPart1" };
            var control = ShowWebPart(part);
            var other = new DataSourceSetting { Name = "Holidays", DataSourceType = Prirador.SharePoint.Calendar.DataSourceListType.SharePointList.ToString() };
            foreach (var p in part.DataSourceConfig.DataSources.Single().DataSourceParams)
                other.DataSourceParams[p.Key] = p.Value;
            other.DataSourceParams["SPListId"] = holidays.ID.ToString();
            part.DataSourceConfig.DataSources.Add(other);
            Call(part, "SetUserControlProperties");
            new PriradorMiniCalendarWS().DeleteItemInternal("1", new Dictionary<string, object> { { "ID", other.ID.ToString() } }, control.CalendarExtension);
            Assert.Equal(0, holidays.ItemCount);
            Assert.Equal("Board meeting", list.GetItemById(1).Title);
        }

        [Fact]
        public void WebServiceHidesASourceTheUserHid()
        {
            Start();
            var part = new MiniCalendarWebPart { ID = "WebPart1" };
            var control = ShowWebPart(part);
            var source = part.DataSourceConfig.DataSources.Single().ID.ToString();
            var service = new PriradorMiniCalendarWS();
            Assert.Equal(true, service.ChangeDataSourceVisibility(source, false, control.CalendarExtension));
            var cookie = HttpContext.Current.Response.Cookies[0];
            HttpContext.Current.Request.Cookies.Add(cookie);
            Assert.Empty(service.LoadItems(EventDay.AddDays(-1).ToString("yyyy.M.d"), EventDay.AddDays(1).ToString("yyyy.M.d"), control.CalendarExtension));
        }

        [Fact]
        public void DataToolPartAppliesTheListSourceItHolds()
        {
            Start();
            var part = new MiniCalendarWebPart { ID = "WebPart1" };
            ShowWebPart(part);
            var template = Declared(new DataToolPartTemplate());
            var grid = (DataGrid)typeof(DataToolPartTemplate).GetField("grdSources", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(template);
            grid.Columns.Add(new BoundColumn());
            grid.Columns.Add(new BoundColumn());
            template.LoadProperties(new Dictionary<string, object> { { "DataSourceConfig", part.DataSourceConfig } });
            Call(template, "CreateChildControls");
            var toolPart = new DataToolpart();
            HostEditing.Bind(toolPart, part);
            typeof(DataToolpart).GetField("_propertiesControl", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(toolPart, template);
            var before = part.DataSourceConfig.DataSources.Single();
            part.DataSourceConfig = null;
            toolPart.ApplyChanges();
            var kept = part.DataSourceConfig.DataSources.Single();
            Assert.Equal(before.ID, kept.ID);
            Assert.Equal(before.DataSourceParams["SPListId"], kept.DataSourceParams["SPListId"]);
        }

        /// <summary>A SQL source's password with a semicolon, as the source's events are read with it.</summary>
        [Fact]
        public void SqlConnectionStringKeepsAPasswordWithASemicolon()
        {
            var source = new DataSourceSetting();
            source.DataSourceParams = new Dictionary<string, string> { { "SqlServerName", "db1" }, { "SqlDatabaseName", "Sales" }, { "SqlWinAuth", "False" }, { "SqlUserName", "calendar" }, { "SqlUserPassword", "p;w" } };
            var connection = (string)typeof(DataToolPartTemplate).Assembly.GetType("Prirador.SharePoint.MiniCalendar.CalendarUtils")
                .GetMethod("BuildConnectionString", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { source });
            Assert.Equal("p;w", new System.Data.SqlClient.SqlConnectionStringBuilder(connection).Password);
        }

        /// <summary>
        /// The SQL password typed in the data tool part is not shown in its box, and getting the databases again with the box
        /// empty, as the browser sends it, keeps the password held for the same server and user.
        /// </summary>
        [Fact]
        public void DataToolPartKeepsTheSqlPasswordOutOfItsBox()
        {
            var page = "/WebPartPage.aspx?edit=1&type=" + Uri.EscapeDataString(typeof(MiniCalendarWebPart).AssemblyQualifiedName);
            var form = Prirador.Tests.Common.HostSite.Post(page, Prirador.Tests.Common.HostSite.Get(page), "$lbCreateNewDS");
            form = Prirador.Tests.Common.HostSite.Post(page, form, null, "$rbDataSourceType", "SQLList", "$txtServerName", "127.0.0.1,1", "$txtUserName", "calendar", "$txtSqlPassword", "Typed42", "$btnGetBases", "x");
            Assert.DoesNotContain("Typed42", form);
            Start();
            var template = Declared(new DataToolPartTemplate());
            var viewState = (StateBag)typeof(Control).GetProperty("ViewState", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(template);
            viewState["__SqlServer"] = viewState["__SqlUser"] = "";
            viewState["__SqlPassword"] = "Typed42";
            Call(template, "BtnGetBasesClick", null, EventArgs.Empty);
            Assert.Equal("Typed42", viewState["__SqlPassword"]);
        }

        [Fact]
        public void SettingsToolPartAppliesTheSettings()
        {
            Start();
            var part = new MiniCalendarWebPart { ID = "WebPart1" };
            new Page { AppRelativeVirtualPath = "~/WebPartPage.aspx" }.Controls.Add(part);
            var template = Declared(new SettingsToolpartTemplate());
            ((TextBox)template.FindControl("tbNumberOfRows")).Text = "2";
            ((TextBox)template.FindControl("tbNumberOfCols")).Text = "3";
            ((CheckBox)template.FindControl("cbShowWeekNumbers")).Checked = false;
            var navigation = (DropDownList)template.FindControl("ddlNavigationButtons");
            navigation.Items.Add(new ListItem("On tails only", ((int)NavigationButtonsMode.NavigationOnTails).ToString()));
            var toolPart = new SettingsToolpart();
            HostEditing.Bind(toolPart, part);
            typeof(SettingsToolpart).GetField("mwp", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(toolPart, template);
            toolPart.ApplyChanges();
            Assert.Equal(2, part.NumberOfRows);
            Assert.Equal(3, part.NumberOfColumns);
            Assert.False(part.ShowWeekNumbers);
            Assert.Equal((int)NavigationButtonsMode.NavigationOnTails, part.NavigationButtons);
        }

        /// <summary>A document's tooltip links its file; a quote in the file name stays inside the link's address.</summary>
        [Fact]
        public void TooltipLinksTheDocumentWithAQuoteInItsName()
        {
            var web = Start().ParentWeb;
            var library = web.Lists[web.Lists.Add("Papers", "", SPListTemplateType.DocumentLibrary)];
            var file = library.RootFolder.Files.Add("Bob's notes.txt", new byte[] { 1 }, true);
            var source = new DataSourceSetting { Name = "Papers", DataSourceType = "SharePointList" };
            source.DataSourceParams["SPWebId"] = web.ID.ToString();
            source.DataSourceParams["SPListId"] = library.ID.ToString();
            source.DataSourceParams["ListToolTipField"] = "FileLeafRef";
            var tooltip = (string)typeof(ListDataSourceHelper).GetMethod("GetItemTooltip", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { source, file.Item.ID.ToString() });
            var link = (string)((Dictionary<string, object>)((object[])new System.Web.Script.Serialization.JavaScriptSerializer().DeserializeObject(tooltip)).Single())["Value"];
            Assert.Equal("<a href='" + web.Url + "/Papers/Bob&#39;s notes.txt'>Bob&#39;s notes.txt</a>", link);
        }

        private static DataSourceSetting ExchangeSource()
        {
            var source = new DataSourceSetting { Name = "Mail", DataSourceType = "Exchange" };
            source.DataSourceParams["ExchangeWinAuth"] = "True";
            source.DataSourceParams["ExchangeServerUrl"] = "http://127.0.0.1/EWS/Exchange.asmx";
            source.DataSourceParams["ExchangeVersion"] = "";
            return source;
        }

        [Fact]
        public void ExchangeEditControlSavesTheTitle()
        {
            Start();
            var appointment = new Appointment(new ExchangeService(ExchangeVersion.Exchange2010)) { Subject = "Lunch", Start = EventDay.AddHours(12), End = EventDay.AddHours(13) };
            appointment.Save(WellKnownFolderName.Calendar);
            var context = new HttpContext(new HttpRequest("", "http://127.0.0.1:8080/_layouts/15/PriradorMiniCalendar/ExchangeEdit.aspx", "ID=" + appointment.Id.UniqueId), new HttpResponse(new StringWriter()));
            HttpContext.Current = context;
            var page = new Page();
            typeof(Page).GetField("_context", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(page, context);
            typeof(Page).GetField("_request", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(page, context.Request);
            var control = Declared(new ExchangeEditControl { DataSource = ExchangeSource() });
            page.Controls.Add(control);
            ((TextBox)control.FindControl("TitleTextBox")).Text = "Lunch with Bob";
            ((Microsoft.SharePoint.WebControls.DateTimeControl)control.FindControl("StartTimeDateTime")).SelectedDate = EventDay.AddHours(12);
            ((Microsoft.SharePoint.WebControls.DateTimeControl)control.FindControl("EndTimeDateTime")).SelectedDate = EventDay.AddHours(14);
            Call(control, "SaveButton_Command", null, new CommandEventArgs("Save", null));
            var saved = Appointment.Bind(new ExchangeService(ExchangeVersion.Exchange2010), appointment.Id);
            Assert.Equal("Lunch with Bob", saved.Subject);
        }

        [Fact]
        public void ExchangeEditCancelWithoutSourceGoesBackToTheWeb()
        {
            Start();
            var context = new HttpContext(new HttpRequest("", "http://127.0.0.1:8080/_layouts/15/PriradorMiniCalendar/ExchangeEdit.aspx", "ID=1"), new HttpResponse(new StringWriter()));
            HttpContext.Current = context;
            var page = new Page();
            typeof(Page).GetField("_context", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(page, context);
            typeof(Page).GetField("_request", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(page, context.Request);
            typeof(Page).GetField("_response", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(page, context.Response);
            var control = Declared(new ExchangeEditControl { DataSource = ExchangeSource() });
            page.Controls.Add(control);
            try { Call(control, "CancelButton_Command", null, new CommandEventArgs("Cancel", null)); }
            catch (TargetInvocationException e) when (e.InnerException is System.Threading.ThreadAbortException) { System.Threading.Thread.ResetAbort(); }
            Assert.Equal(SPContext.Current.Web.Url, context.Response.RedirectLocation);
        }

        [Fact]
        public void ExchangePrivateItemKeepsItsSubjectOutOfTheTimeString()
        {
            Start();
            var appointment = new Appointment(new ExchangeService(ExchangeVersion.Exchange2010)) { Subject = "Doctor visit", Start = EventDay.AddHours(9), End = EventDay.AddHours(9).AddMinutes(30), Sensitivity = Sensitivity.Private };
            appointment.Save(WellKnownFolderName.Calendar);
            var source = ExchangeSource();
            source.DataSourceParams["ExchangePrivateEventsProcessing"] = "1";
            source.DataSourceParams["ShowTimeString"] = "True";
            var items = (CalendarItem[])typeof(ExchangeDataSourceHelper).GetMethod("GetCalendarItemsFromExchange", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, new object[] { source, EventDay, EventDay.AddDays(1), false, null, null, null });
            var timeString = ((DataSourceSetting)items.Single(i => i.Uid == appointment.Id.UniqueId).Extensions).DataSourceParams["TimeString"];
            Assert.Contains(" - ", timeString);
            Assert.DoesNotContain("Doctor visit", timeString);
        }

        [Fact]
        public void ExchangeUserEditorResolvesAName()
        {
            Start();
            ExchangeService.Directory.Clear();
            ExchangeService.Directory.Add(new EmailAddress("Alice Smith", "alice@localhost"));
            ExchangeService.Directory.Add(new EmailAddress("Bob Jones", "bob@localhost"));
            var editor = new ExchangeUserEntityEditor { DataSource = ExchangeSource() };
            editor.SelectedValue = "ali";
            Assert.Equal("alice@localhost", editor.SelectedValue);
            Assert.Equal("Alice Smith", ((PickerEntity)editor.ResolvedEntities[0]).DisplayText);
        }

        [Fact]
        public void ExchangeUserQueryControlFindsTheMatches()
        {
            Start();
            ExchangeService.Directory.Clear();
            ExchangeService.Directory.Add(new EmailAddress("Alice Smith", "alice@localhost"));
            var dialog = new ExchangeUserPickerDialog { CustomProperty = ExchangeSource().Serialize() };
            var count = (int)dialog.QueryControl.GetType().GetMethod("IssueQuery", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(dialog.QueryControl, new object[] { "alice", null, 0, 10 });
            Assert.Equal(1, count);
            Assert.Equal("alice@localhost", dialog.QueryControl.GetEntity(dialog.Results.Rows[0]).Key);
        }

        [Fact]
        public void ActivationRegistersTheProduct()
        {
            Start();
            Assert.Empty(HostRuntime.Errors);
            Assert.Contains(HostRuntime.Features, f => f.ReceiverType == typeof(FeatureActivator) && HostRuntime.IsActivated(f));
            var product = new ProductRegistration().GetProduct("Prirador.SharePoint.MiniCalendar.wsp");
            Assert.Equal("Prirador Mini Calendar for SharePoint 2013", product.Name);
        }

        [Fact]
        public void UnlicensedWebPartShowsItsBannerAndNoCalendar()
        {
            Start();
            var page = new Page { AppRelativeVirtualPath = "~/WebPartPage.aspx" };
            var part = new MiniCalendarWebPart { ID = "WebPart1" };
            page.Controls.Add(part);
            Call(part, "CreateChildControls");
            Assert.NotNull(part.FindControl("divLicense"));
            Assert.DoesNotContain(part.Controls.Cast<Control>(), c => c is VMCWebPartUserControl);
        }
    }
}
