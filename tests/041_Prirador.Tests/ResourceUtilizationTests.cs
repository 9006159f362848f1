using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.UI;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebPartPages.Communication;
using Prirador.Licensing.Registration;
using Prirador.ResourceUtilization;
using Prirador.Tests.Common;
using Prirador.SharePoint.ResourceUtilization;
using Prirador.SharePoint.ResourceUtilization.Controls;
using SharePointHost;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Prirador.SharePoint.ResourceUtilization.Tests
{
    /// <summary>
    /// Resource Utilization's server jobs on the host's farm. The licence check refuses here, so the web part's
    /// XAP host is tested behind it, by calling the code that runs after it.
    /// </summary>
    public class ResourceUtilizationTests
    {
        private static readonly string HostRoot = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "Host");
        private const string WebPartPage = "/WebPartPage.aspx?type=Prirador.SharePoint.ResourceUtilization.Controls.ResourceUtilizationWebPart,+Prirador.SharePoint.ResourceUtilization";

        private static SPList Start()
        {
            HostRuntime.Start(HostRoot, "http://127.0.0.1:8080");
            // The host's web application: "/" served from its folder.
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
            AppDomain.CurrentDomain.SetData(".appPath", Path.GetFullPath(HostRoot) + Path.DirectorySeparatorChar);
            var web = HostRuntime.Site.RootWeb;
            SPContext.Current = new SPContext(HostRuntime.Site, web);
            HttpContext.Current = new HttpContext(new HttpRequest("", "http://127.0.0.1:8080/WebPartPage.aspx", ""), new HttpResponse(new StringWriter()));
            return web.Lists[web.Lists.Add("Plan", "", SPListTemplateType.Tasks)];
        }

        /// <summary>Runs a method of the part as its CreateChildControls does after the licence check.</summary>
        private static void Call(object target, string method)
        {
            typeof(Control).GetProperty("ChildControlsCreated", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(target, true);
            target.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(target, null);
        }

        private static string Decode(string base64) { return Encoding.UTF8.GetString(Convert.FromBase64String(base64)); }

        [Fact]
        public void WebPartWritesTheXapHostWithConfigsAndTheConnectedFilter()
        {
            var list = Start();
            var part = new ResourceUtilizationWebPart { ID = "WebPart1", ListId = list.ID.ToString() };
            part.SetFilter(this, new SetFilterEventArgs { FilterExpression = "FilterField1=Title&FilterValue1=Design" });
            new Page().Controls.Add(part);
            Call(part, "CreateHost");
            Call(part, "UpdateContent");

            var script = part.Controls.OfType<LiteralControl>().Last().Text;
            Assert.Contains("createSL('WebPart1_silverlightHost', '100%', '500', '/_LAYOUTS/Prirador.ResourceUtilization/Prirador.SharePoint.ResourceUtilizationView.xap?", script);
            var initParams = Regex.Match(script, "'([^']*)'\\);</script>").Groups[1].Value;
            var values = initParams.Split(',').Select(p => p.Split(new[] { '=' }, 2)).ToDictionary(p => p[0], p => p[1]);
            Assert.Equal(list.ID.ToString(), values["listid"]);
            Assert.Equal(HostRuntime.Site.RootWeb.Url, values["siteurl"]);
            Assert.Equal("False", values["isPriradorTaskList"]);
            var config = DataSourceConfig.Deserialize(Decode(values["configs"]));
            Assert.Contains(config.Views, v => v.Name == "All Items" && v.ID == list.DefaultView.ID);
            Assert.Equal(7, config.Permissions);
            Assert.Equal("500", ViewConfig.Deserialize(Decode(values["viewConfigs"])).Height);
            Assert.Equal("<Eq><FieldRef Name=\"Title\"></FieldRef><Value Type=\"Text\">Design</Value></Eq>", Decode(values["filters"]));

            part.ClearFilter(this, EventArgs.Empty);
            part.Controls.Clear();
            Call(part, "CreateHost");
            Call(part, "UpdateContent");
            Assert.Contains("filters=');", part.Controls.OfType<LiteralControl>().Last().Text);
        }

        [Fact]
        public void UnlicensedWebPartShowsItsBannerOnTheHostPage()
        {
            var page = HostSite.Get(WebPartPage);
            Assert.Contains("Your License of Prirador Resource Utilization Web Part is expired.", page);
            Assert.DoesNotContain("createSL(", page);
        }

        [Fact]
        public void EditorPartsApplyStoreTheListAndTheGanttSettings()
        {
            const string Edit = WebPartPage + "&edit=1", Form = "PropertiesTemplate$";
            var page = HostSite.Get(Edit);
            Assert.Contains("Gantt settings", page);
            Assert.Contains("Product Version=", page);
            page = HostSite.Post(Edit, page, Form + "ddlLibrary", Form + "ddlLibrary", HostSite.Option(page, Form + "ddlLibrary", "Sales"));
            HostSite.Post(Edit, page, null, Form + "txbGanttHeight", "640", Form + "tbRedThreshold", "5", "Apply", "Apply");
            page = HostSite.Get(Edit);
            Assert.Equal(HostSite.Option(page, Form + "ddlLibrary", "Sales"), Regex.Match(page, "<option selected=\"selected\" value=\"([^\"]*)\">Sales<").Groups[1].Value);
            Assert.Contains("value=\"640\"", page);
            Assert.Contains("value=\"5\"", page);
        }

        [Fact]
        public void SavedDurationColumnStaysInTheColumnList()
        {
            const string Edit = WebPartPage + "&edit=1";
            var page = HostSite.Get(Edit);
            page = HostSite.Post(Edit, page, "$ddlLibrary", "$ddlLibrary", HostSite.Option(page, "$ddlLibrary", "Sales"));
            page = HostSite.Post(Edit, page, "$lbCreateNewColumn");
            page = HostSite.Post(Edit, page, "$lbSave", "$ddlAvailabelFields", PriradorTaskFields.DurationFieldId.ToString(), "$txtWidth", "80");
            HostSite.Post(Edit, page, null, "Apply", "Apply");
            page = HostSite.Get(Edit);
            Assert.Matches("<td>Duration</td>\\s*<td>80</td>", page);
            // Edit on the duration row selects it in the field list.
            var duration = Regex.Matches(page, "[^;]*\\$lbEdit(?=&#39;)").Cast<Match>().Last().Value;
            page = HostSite.Post(Edit, page, duration);
            Assert.Contains("<option selected=\"selected\" value=\"" + PriradorTaskFields.DurationFieldId + "\">[Task.Duration]</option>", page);
            // A width that is not a number keeps the row's width.
            page = HostSite.Post(Edit, page, "$lbSave", "$txtWidth", "wide");
            HostSite.Post(Edit, page, null, "Apply", "Apply");
            Assert.Matches("<td>Duration</td>\\s*<td>80</td>", HostSite.Get(Edit));
        }

        [Fact]
        public void NewSubtaskGetsItsOutlineFields()
        {
            var list = Start();
            list.Fields.AddFieldAsXml("<Field ID='{50A43AA4-FF54-4B97-8D4D-0AF47A709241}' Name='OwningTaskID' Type='Lookup' />");
            list.Fields.AddFieldAsXml("<Field ID='{219A5BE2-15F0-44D1-B538-ED598C6AFE0D}' Name='OutlineNumber' Type='Text' />");
            list.Fields.AddFieldAsXml("<Field ID='{EB9395C7-953E-490E-8DAF-81751D37AB6B}' Name='OutlineLevel' Type='Number' />");
            list.Fields.AddFieldAsXml("<Field ID='{E162355F-39D0-4A16-BD9F-7A4CC419AA10}' Name='TaskIndex' Type='Number' />");
            list.Fields.AddFieldAsXml("<Field ID='{5C10E863-107A-4A7A-85C8-8FC75847E446}' Name='WBS' Type='Text' />");
            Assert.True(PriradorTaskFields.IsPriradorTaskList(list));

            var parent = list.AddItem();
            parent["Title"] = "Design";
            parent.Update();
            var subtask = list.AddItem();
            subtask["Title"] = "Sketch";
            subtask["OwningTaskID"] = parent.ID.ToString();
            subtask["TaskIndex"] = 2;
            subtask.Update();

            Assert.Equal("1", parent["OutlineNumber"]);
            Assert.Equal(1, Convert.ToInt32(parent["TaskIndex"]));
            Assert.Equal("1.1", subtask["OutlineNumber"]);
            Assert.Equal(2, Convert.ToInt32(subtask["OutlineLevel"]));
            Assert.Equal("1.1", subtask["WBS"]);
            Assert.Equal(parent.ID + ";#", subtask["OwningTaskID"]);

            parent.Delete();
            Assert.Empty(list.Items);
        }

        private static SPListItem AddTask(SPList list, string title, SPListItem parent)
        {
            if (list.Fields.TryGetFieldByStaticName("OutlineNumber") == null)
            {
                list.Fields.AddFieldAsXml("<Field ID='{50A43AA4-FF54-4B97-8D4D-0AF47A709241}' Name='OwningTaskID' Type='Lookup' />");
                list.Fields.AddFieldAsXml("<Field ID='{219A5BE2-15F0-44D1-B538-ED598C6AFE0D}' Name='OutlineNumber' Type='Text' />");
                list.Fields.AddFieldAsXml("<Field ID='{EB9395C7-953E-490E-8DAF-81751D37AB6B}' Name='OutlineLevel' Type='Number' />");
                list.Fields.AddFieldAsXml("<Field ID='{E162355F-39D0-4A16-BD9F-7A4CC419AA10}' Name='TaskIndex' Type='Number' />");
                list.Fields.AddFieldAsXml("<Field ID='{5C10E863-107A-4A7A-85C8-8FC75847E446}' Name='WBS' Type='Text' />");
            }
            var task = list.AddItem();
            task["Title"] = title;
            if (parent != null) task["OwningTaskID"] = parent.ID.ToString();
            task.Update();
            return task;
        }

        [Fact]
        public void TaskMovedUnderAnotherGoesRightAfterItsNewParent()
        {
            var list = Start();
            var design = AddTask(list, "Design", null);
            var build = AddTask(list, "Build", null);
            var test = AddTask(list, "Test", null);
            test["OwningTaskID"] = design.ID.ToString();
            test.Update();
            Assert.Equal("1.1", test["OutlineNumber"]);
            Assert.Equal(2, Convert.ToInt32(test["TaskIndex"]));
            Assert.Equal(3, Convert.ToInt32(build["TaskIndex"]));
        }

        [Fact]
        public void DeletingATaskWithSubtasksNumbersTheNextTaskOneLower()
        {
            var list = Start();
            var design = AddTask(list, "Design", null);
            AddTask(list, "Sketch", design);
            var build = AddTask(list, "Build", null);
            Assert.Equal("2", build["OutlineNumber"]);
            design.Delete();
            Assert.Equal("1", build["OutlineNumber"]);
        }

        [Fact]
        public void ListWithoutOutlineFieldsIsLeftAlone()
        {
            var list = Start();
            list.EventReceivers.Add(SPEventReceiverType.ItemAdding, typeof(OutlineSyncEventReceiver).Assembly.FullName, typeof(OutlineSyncEventReceiver).FullName);
            var item = list.AddItem();
            item["Title"] = "Design";
            item.Update();
            Assert.False(PriradorTaskFields.IsPriradorTaskList(list));
            Assert.Equal(1, list.ItemCount);
        }

        [Fact]
        public void SiteFeatureIsActivatedAndChangesNothing()
        {
            Start();
            var feature = HostRuntime.Features.Single(f => f.ReceiverType == typeof(FeatureReceiver));
            Assert.Equal(new Guid("9B941666-EBAB-4A17-8ED2-78B2DBA3E688"), feature.Id);
            Assert.True(HostRuntime.IsActivated(feature));
            var modifications = HostRuntime.Site.WebApplication.WebConfigModifications.Count;
            new FeatureReceiver().FeatureDeactivating(null);
            new FeatureReceiver().FeatureActivated(null);
            Assert.Equal(modifications, HostRuntime.Site.WebApplication.WebConfigModifications.Count);
        }

        [Fact]
        public void RegistrationFeatureRegistersTheProduct()
        {
            Start();
            Assert.Equal("Prirador Resource Utilization Web Part", new ProductRegistration().GetProduct("Prirador.SharePoint.ResourceUtilization.wsp").Name);
        }
    }
}
