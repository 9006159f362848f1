/*
 * Checks that the client assembly reads the configuration the server assembly writes, turns task
 * rows and edits into list requests, and filters tasks. The extern alias server lets types with
 * the same names from both sides, such as DataSourceConfig, live side by side, and the using
 * aliases fix which side each short name means. Config gives the column mapping that ReadTask and
 * Changes share.
 */
extern alias server;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Prirador.SharePoint.GanttView;
using Prirador.SharePoint.GanttView.Filters;
using Prirador.SharePoint.GanttView.Json;
using Prirador.SharePoint.ResourceUtilizationView.Controls.Gantt;
using Prirador.SharePoint.ResourceUtilizationView.Filters;
using Xunit;
using ClientConfig = Prirador.SharePoint.GanttView.DataSourceConfig;
using ServerConfig = server::Prirador.SharePoint.TaskManager.DataSourceConfig;
using FlagType = server::Prirador.SharePoint.GanttView.FlagType;
using FilterOperatorType = server::Prirador.SharePoint.GanttView.Filters.FilterOperatorType;

public class ClientTests
{
    private static ClientConfig Config()
    {
        // Maps task name, start, end and percent complete to the column names used in the row XML
        // below.
        return new ClientConfig { TaskNameFieldName = "Title", StartDateFieldName = "StartDate", EndDateFieldName = "DueDate", PercentCompletedFieldName = "PercentComplete" };
    }

    [Fact]
    public void App_ReadsTheConfigsThat058Writes()
    {
        var server = new ServerConfig { ViewId = "{A1}", StartDateFieldName = "StartDate", Permissions = 7, TaskIndexFieldName = "TaskIndex" };
        server.Views = new List<server::Prirador.SharePoint.TaskManager.ViewInfo> { new server::Prirador.SharePoint.TaskManager.ViewInfo { ID = Guid.NewGuid(), Name = "All Items" } };
        server.SelectedColumns.Add(new server::Prirador.SharePoint.ResourceUtilization.TaskColumnInfo { ID = Guid.NewGuid(), InternalName = "Title", Width = 120 });
        server.ColorCodings.Add(new server::Prirador.SharePoint.TaskManager.ColorCodingInfo { Name = "Late", Flag = server::Prirador.SharePoint.GanttView.FlagType.Red, TaskColor = 0xCC3333 });
        server.ColorCodings[0].Conditions.Add(new server::Prirador.SharePoint.TaskManager.ColorCodingCondition { FieldName = "DueDate", FilterOperator = server::Prirador.SharePoint.GanttView.Filters.FilterOperatorType.LessThan, FilterValue = "[Today]" });
        // As GanttWebPart writes the configs initParam and App.LoadSettings reads it.
        var initParam = Convert.ToBase64String(Encoding.UTF8.GetBytes(server.Serialize()));
        var bytes = Convert.FromBase64String(initParam);

        var client = JsonConvert.DeserializeObject<ClientConfig>(Encoding.UTF8.GetString(bytes, 0, bytes.Length));

        Assert.Equal("StartDate", client.StartDateFieldName);
        Assert.Equal(7, client.Permissions);
        Assert.Equal("TaskIndex", client.TaskIndexFieldName);
        Assert.Equal(server.Views[0].ID, client.Views.Single().ID);
        Assert.Equal(120, client.SelectedColumns.Single().Width);
        // The expected enum values come from the server assembly through the aliases, so both
        // sides must agree on them.
        Assert.Equal(FlagType.Red, client.ColorCodings.Single().Flag);
        Assert.Equal(0xCC3333, client.ColorCodings[0].TaskColor);
        Assert.Equal(FilterOperatorType.LessThan, client.ColorCodings[0].Conditions.Single().FilterOperator);
        // GroupBy1 is never set on the server config, yet the client must read it as ascending.
        Assert.True(client.GroupBy1.Asc);
    }

    [Fact]
    public void MainPage_AnEditReachesTheTaskElement()
    {
        // A z:row with ows_-prefixed attributes; start and due two days apart give an Effort of
        // two days, and a PercentComplete of 0.5 gives a ProgressPercent of 50.
        var row = XElement.Parse("<z:row xmlns:z='#RowsetSchema' ows_ID='7' ows_Title='Design' ows_StartDate='2011-05-02 08:00:00' ows_DueDate='2011-05-04 08:00:00' ows_PercentComplete='0.5' />");
        var task = MainPageRequests.ReadTask(Config(), row, 1);
        Assert.Equal(TimeSpan.FromDays(2), task.Effort);
        Assert.Equal(50, task.ProgressPercent);

        task.StartTime = new DateTime(2011, 5, 3, 8, 0, 0);
        // Start is moved one day later and only StartTime is named as changed; the update must
        // still carry a DueDate also one day later, so the two-day effort is kept, with both dates
        // written as UTC "Z" strings.
        var update = MainPageRequests.Edit(task.SharePointID, MainPageRequests.Changes(Config(), task, "StartTime"));

        var fields = update.TaskElement.Elements("Field").ToDictionary(f => (string)f.Attribute("Name"), f => f.Value);
        // The update is an Update command whose ID field is the row's ows_ID of 7.
        Assert.Equal("Update", (string)update.TaskElement.Attribute("Cmd"));
        Assert.Equal("7", fields["ID"]);
        Assert.Equal("2011-05-03T08:00:00Z", fields["StartDate"]);
        Assert.Equal("2011-05-05T08:00:00Z", fields["DueDate"]);
        // The Method element that Batch builds must take its ID from the update's TaskIdRefrence.
        Assert.Equal(update.TaskIdRefrence, (string)MainPageRequests.Batch(update).Element("Method").Attribute("ID"));
    }

    [Fact]
    public void FilterPanel_AFilterExpressionPicksTasks()
    {
        // Select's index gives the tasks IDs 0, 1 and 2.
        var tasks = new[] { "Design", "Build", "Design review" }.Select((name, i) => new TaskInfo { ID = i, Name = name }).ToList();
        var filters = new FilterExpressionCollection
        {
            new FilterExpression { Property = new PropertyData { PropertyName = "Name" }, FilterOperator = FilterOperatorType.StartsWith, FilterValue = "Design" }
        };

        // StartsWith "Design" keeps both names that begin with it, in input order, and drops
        // Build.
        Assert.Equal(new[] { "Design", "Design review" }, filters.GetFilteredData(tasks).Select(t => t.Name).ToArray());
        // The connected filter web parts' CAML (058) narrows the query MainPage sends.
        Assert.Equal("Design", MainPageRequests.Query("<Eq><FieldRef Name='Title' /><Value Type='Text'>Design</Value></Eq>").Element("Where").Element("Eq").Element("Value").Value);
    }
}
