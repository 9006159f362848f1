/*
 * Tests the client view classes with no server: reading the configs init parameter, batch update
 * commands, list rows and field schemas, task filters, time intervals, scale units, update scopes
 * and saved view settings. Each test builds its input inline and calls the class directly.
 * UpdateScope and ClientViewSettings keep static state that the tests rely on across calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Prirador.SharePoint.GanttView;
using Prirador.SharePoint.GanttView.Controls.Gantt;
using Prirador.SharePoint.GanttView.Filters;
using Prirador.SharePoint.ResourceUtilizationView;
using Prirador.SharePoint.ResourceUtilizationView.Controls.Gantt;
using Prirador.SharePoint.ResourceUtilizationView.Controls.Utils;
using Prirador.SharePoint.ResourceUtilizationView.Filters;
using Xunit;

public class ClientTests
{
    [Fact]
    public void App_ReadsTheConfigsInitParamAsWrittenBy041()
    {
        // 041 writes configs as base64 of the UTF-8 JSON of its DataSourceConfig.
        string json = "{\"ViewId\":\"v1\",\"StartDateFieldName\":\"StartDate\",\"ResourceFieldName\":\"AssignedTo\",\"Version\":3,"
            + "\"SelectedColumns\":[{\"InternalName\":\"Title\",\"Type\":\"Text\"}]}";
        string initParam = Convert.ToBase64String(Encoding.UTF8.GetBytes(json));

        // The JSON member names must match on both sides, for example Version 3 and a
        // SelectedColumns array holding one Title column.
        var config = JsonHelper.FromJson<DataSourceConfig>(Encoding.UTF8.GetString(Convert.FromBase64String(initParam)));

        Assert.Equal("StartDate", config.StartDateFieldName);
        Assert.Equal(3, config.Version);
        Assert.Equal("Title", config.SelectedColumns.Single().InternalName);
    }

    [Fact]
    public void MainPage_QueuedUpdateGetsItsBatchResultWithItselfAsSender()
    {
        var queue = new CommandQueue();
        // NextMethodId hands out increasing IDs, which become the batch Method's ID attribute.
        var cmd = new UpdateCommand { Method = new XElement("Method", new XAttribute("ID", UpdateCommand.NextMethodId()), new XAttribute("Cmd", "New")) };
        object sender = null;
        // The handler only records its sender, so the assert can check where the sender came from.
        cmd.Completed = (s, e) => sender = s;
        queue.Add(cmd);

        // The sender passed here is null, so the sender seen by the handler must come from the
        // command itself.
        foreach (UpdateCommand queued in queue)
            queued.RaiseCompleted(null, null);

        Assert.Same(cmd, sender);
        // Calling NextMethodId again returns one more than the ID this command took, so the IDs
        // count up by one.
        Assert.Equal(cmd.MethodId, UpdateCommand.NextMethodId() - 1);
    }

    [Fact]
    public void MainPage_ReadsListRowsAndBatchErrorCodes()
    {
        // List rows carry their columns as ows_-prefixed attributes.
        var row = XElement.Parse("<row ows_ID='7' ows_StartDate='2011-05-02 08:00:00' ows_OutlineLevel='2' />");

        Assert.Equal("7", XmlUtils.GetString(row, "ows_ID"));
        Assert.Equal(new DateTime(2011, 5, 2, 8, 0, 0), XmlUtils.GetDate(row, "ows_StartDate"));
        // The third argument is the default for a missing attribute; it is present here, so the
        // result is 2.
        Assert.Equal(2.0, XmlUtils.GetDouble(row, "ows_OutlineLevel", 1));
        long code;
        // Error codes in 0x hex form parse to a long.
        Assert.True(XmlUtils.TryParseReferenceValue("0x81020016", out code));
        Assert.Equal(0x81020016L, code);
        // The date is written in ISO form with a Z suffix and the same clock time, 08:00.
        Assert.Equal("2011-05-02T08:00:00Z", SPSerializationHelpers.DateToZuluTimeString(new DateTime(2011, 5, 2, 8, 0, 0)));
    }

    [Fact]
    public void NewTaskWindow_ReadsAFieldsSchema()
    {
        // Required is a TRUE/FALSE attribute, content types are a semicolon list in
        // _VContantTypes, and extra properties are Name/Value pairs under
        // Customization/ArrayOfProperty.
        var field = XElement.Parse("<Field Required='TRUE' _VContantTypes='0x0108;0x0100'><Customization><ArrayOfProperty>"
            + "<Property><Name>SspId</Name><Value>s1</Value></Property></ArrayOfProperty></Customization></Field>");

        Assert.True(field.GetAttributeValueChecked("Required", false));
        // MaxLength is missing, so the given default, 255, comes back.
        Assert.Equal(255, field.GetAttributeValueChecked("MaxLength", 255));
        Assert.Equal(new[] { "0x0108", "0x0100" }, field.GetArrayOfPropertyContentTypes());
        Assert.Equal("s1", field.GetPropertyValueChecked("SspId"));
        // A missing property gives an empty string, not null.
        Assert.Equal(string.Empty, field.GetPropertyValueChecked("TermSetId"));
    }

    [Fact]
    public void FilterPanel_AdvancedFilterPicksTasks()
    {
        var tasks = new List<TaskInfo> { new TaskInfo { Name = "Design" }, new TaskInfo { Name = "Build" }, new TaskInfo { Name = "Design review" } };
        var filters = new FilterExpressionCollection
        {
            new FilterExpression { Property = new PropertyData { PropertyName = "Name" }, FilterOperator = FilterOperatorType.Contains, FilterValue = "Design" }
        };

        // Contains matches anywhere in the name, and the matches keep the input order.
        Assert.Equal(new[] { "Design", "Design review" }, filters.GetFilteredData(tasks).Select(t => t.Name).ToArray());
    }

    [Fact]
    public void FilterPanel_OrdersTextAndSearchesNumbers()
    {
        var tasks = new List<TaskInfo> { new TaskInfo { Name = "Build", ProgressPercent = 30 }, new TaskInfo { Name = "Design", ProgressPercent = 50 } };
        // GreaterThan on text compares strings: Design sorts after C and Build before it.
        var afterC = new FilterExpressionCollection { new FilterExpression { Property = new PropertyData { PropertyName = "Name" }, FilterOperator = FilterOperatorType.GreaterThan, FilterValue = "C" } };
        // Contains on a number tests its text: 50 contains 5, but 30 doesn't.
        var fives = new FilterExpressionCollection { new FilterExpression { Property = new PropertyData { PropertyName = "ProgressPercent" }, FilterOperator = FilterOperatorType.Contains, FilterValue = "5" } };

        Assert.Equal(new[] { "Design" }, afterC.GetFilteredData(tasks).Select(t => t.Name).ToArray());
        Assert.Equal(new[] { "Design" }, fives.GetFilteredData(tasks).Select(t => t.Name).ToArray());
    }

    [Fact]
    public void FilterPanel_SkipsEmptyConditions()
    {
        var tasks = new List<TaskInfo> { new TaskInfo { Name = "Build" }, new TaskInfo { Name = "Design" } };
        var design = new FilterExpression { Property = new PropertyData { PropertyName = "Name" }, FilterOperator = FilterOperatorType.Equal, FilterValue = "Design" };

        // A null condition is skipped, so alone it lets both tasks through; next to a real
        // condition, only the real one applies.
        Assert.Equal(2, new FilterExpressionCollection { null }.GetFilteredData(tasks).Count());
        Assert.Equal(new[] { "Design" }, new FilterExpressionCollection { null, design }.GetFilteredData(tasks).Select(t => t.Name).ToArray());
    }

    [Fact]
    public void Gantt_AnIntervalCoveringSeveralMergesThemAll()
    {
        var day = new DateTime(2011, 1, 3);
        var busy = new TimeIntervalCollection(new[] { new TimeInterval(day.AddHours(8), day.AddHours(10)), new TimeInterval(day.AddHours(11), day.AddHours(12)), new TimeInterval(day.AddHours(13), day.AddHours(14)) });

        // The spans 8-10, 11-12 and 13-14 all lie inside 7-15, so they merge into one interval of
        // 8 hours.
        busy.Add(new TimeInterval(day.AddHours(7), day.AddHours(15)));

        Assert.Equal(1, busy.Count);
        Assert.Equal(TimeSpan.FromHours(8), busy.Duration);
    }

    [Fact]
    public void Gantt_CountsScaleUnitsAndBatchesUpdates()
    {
        // With no schedule, 1 to 4 January counts 3 whole days.
        Assert.Equal(3.0, TimeScaleCalculator.CountWorkUnitsBetween(TimeScaleType.Days, new DateTime(2011, 1, 1), new DateTime(2011, 1, 4), null));
        Assert.Equal(TimeSpan.FromHours(6), TimeScaleCalculator.ToTimeSpan(TimeScaleType.Hours, 6));

        var item = new Recorder();
        // Inside the scope, requests are held back; disposing it gives one TotalUpdate in place of
        // the two partial ones.
        using (new UpdateScope())
        {
            UpdateScope.RequestUpdate(item, "a");
            UpdateScope.RequestUpdate(item, "b");
            Assert.Empty(item.Calls);
        }
        // Once the scope is gone, a request goes straight through as a PartialUpdate with its tag.
        UpdateScope.RequestUpdate(item, "c");
        Assert.Equal(new[] { "total", "c" }, item.Calls);
    }

    [Fact]
    public void Gantt_DayWithoutWorkCountsOnlyWhenPassedWhole()
    {
        // 2011-01-01 is a Saturday, a day without work intervals in the 8x5 schedule.
        var schedule = WorkTimeSchedule.Schedule8X5;
        // Friday 31 December counts, but only half of Saturday has passed, so the result is 1.
        Assert.Equal(1.0, TimeScaleCalculator.CountWorkUnitsBetween(TimeScaleType.Days, new DateTime(2010, 12, 31), new DateTime(2011, 1, 1, 12, 0, 0), schedule));
        // Saturday and Sunday both pass whole before Monday midnight, so both count even without
        // work, giving 2.
        Assert.Equal(2.0, TimeScaleCalculator.CountWorkUnitsBetween(TimeScaleType.Days, new DateTime(2011, 1, 1), new DateTime(2011, 1, 3), schedule));
    }

    [Fact]
    public void Loaders_KeyRequestsAndKeepViewSettings()
    {
        var key = new ResourceKey { KeyPartOne = "a", KeyPartTwo = "b", KeyPartThree = "c", KeyPartFour = "d", KeyPartFive = "e", KeyPartSix = "f", KeyPartSeven = "g", KeyPartEight = "h" };
        // The parts are joined with '/' in the order one, two, three, four, seven, five, six,
        // eight, followed by a flag that is False here.
        Assert.Equal("a/b/c/d/g/e/f/h/False", key.BuildKey());

        ClientViewSettings.Initialize("list1");
        ClientViewSettings.Current.SetSplitterPosition(240);
        ClientViewSettings.Current.ViewId = "v2";
        ClientViewSettings.Current.Save();
        // Initializing again for the same list after Save reloads the saved splitter position and
        // view ID.
        ClientViewSettings.Initialize("list1");
        Assert.Equal(240, ClientViewSettings.Current.GetSplitterPosition());
        Assert.Equal("v2", ClientViewSettings.Current.ViewId);
    }

    /// <summary>
    /// Records calls in order, as a partial update's tag or "total".
    /// </summary>
    private class Recorder : Prirador.SharePoint.GanttView.Controls.Utils.IPartialUpdate
    {
        public readonly List<string> Calls = new List<string>();
        public void PartialUpdate(object tag) { Calls.Add((string)tag); }
        public void TotalUpdate() { Calls.Add("total"); }
    }
}
