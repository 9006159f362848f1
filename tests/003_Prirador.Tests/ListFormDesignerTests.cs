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
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;
using Prirador.BusinessFoundation.MetaForm;
using Prirador.SharePoint.ListFormDesigner;
using Prirador.SharePoint.ListFormDesigner.MetaForm;
using SharePointHost;
using Xunit;

namespace Prirador.SharePoint.ListFormDesigner.Tests
{
    /// <summary>
    /// The jobs of the List Form Designer, started on the host's farm. The licence check refuses here, so the
    /// web part's tests begin behind it, with the control its markup would give (the declared controls).
    /// </summary>
    public class ListFormDesignerTests
    {
        private static readonly string HostRoot = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "Host");
        private const int NewForm = (int)ListFormType.New;

        private static SPWeb Start()
        {
            HostRuntime.Start(HostRoot, "http://127.0.0.1:8080");
            SPContext.Current = new SPContext(HostRuntime.Site, HostRuntime.Site.RootWeb);
            return HostRuntime.Site.RootWeb;
        }

        /// <summary>A page at its place in the host, with the request the host would give it (Mono's Page keeps it in these fields).</summary>
        private static Page PageWith(string query = null)
        {
            var context = new HttpContext(new HttpRequest("", "http://127.0.0.1:8080/_layouts/Prirador.SharePoint.ListFormDesigner/VFDSettings.aspx", query), new HttpResponse(new StringWriter()));
            var page = new Page { AppRelativeVirtualPath = "~/_layouts/Prirador.SharePoint.ListFormDesigner/VFDSettings.aspx", EnableEventValidation = false };
            if (query == null) return page;
            typeof(Page).GetField("_context", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(page, context);
            typeof(Page).GetField("_request", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(page, context.Request);
            return page;
        }

        private static string TasksId(SPWeb web) { return web.Lists["Tasks"].ID.ToString("B"); }

        /// <summary>Saves a new form for Tasks, as FormDocumentEdit.aspx does; returns its settings item.</summary>
        private static SPListItem SaveNewForm(SPWeb web, string name)
        {
            var doc = SPFormController.CreateFormDocument(web.Url, TasksId(web), name, NewForm, "50%;*", Unit.Percentage(100), 0);
            SPDesignFormManager.Save(doc, web.Url, TasksId(web), NewForm);
            return web.Lists["PriradorFormDesignerSettings"].Items.Single(i => i.Title == name);
        }

        private static FormDocument Stored(SPWeb web, int id)
        {
            return FormDocument.LoadFromString((string)web.Lists["PriradorFormDesignerSettings"].GetItemById(id)["VXmlForm"]);
        }

        private static IEnumerable<Control> All(Control root)
        {
            foreach (Control child in root.Controls)
            {
                yield return child;
                foreach (var inner in All(child)) yield return inner;
            }
        }

        private static void Hand(Control toolPart, Control template)
        {
            // The tool part loads its template with Page.LoadControl; here it is handed in as loaded.
            toolPart.GetType().GetField("tb", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(toolPart, template);
            typeof(Control).GetProperty("ChildControlsCreated", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(toolPart, true);
        }

        [Fact]
        public void FormSubmitAddsTheItemToTheList()
        {
            var web = Start();
            var form = SaveNewForm(web, "Task form");
            var control = new FormControl { FormDocumentId = form.ID, SaveButtonText = "Save", CancelButtonText = "Cancel" };
            PageWith().Controls.Add(control);
            control.Show();
            All(control).OfType<BaseFieldControl>().Single(f => f.FieldName == "Title").Value = "Made by the form";
            ((IPostBackEventHandler)control.Ok).RaisePostBackEvent("");
            Assert.Contains(web.Lists["Tasks"].Items, i => i.Title == "Made by the form");
        }

        [Fact]
        public void ToolPartApplySetsListAndForm()
        {
            var web = Start();
            var form = SaveNewForm(web, "Task form");
            var part = new ListFormDesignerWebPart();
            PageWith().Controls.Add(part);
            var toolPart = new ListFormDesignerToolpart(part.ID);
            HostEditing.Bind(toolPart, part);
            var template = new Template();
            template.Show(part);
            template.Forms.SelectedValue = form.ID.ToString();
            Hand(toolPart, template);
            toolPart.ApplyChanges();
            Assert.Equal(web.Lists["Tasks"].ID.ToString(), part.ListId);
            Assert.Equal(form.ID, part.FormDocumentId);
        }

        [Fact]
        public void AboutShowsNoLicence()
        {
            Start();
            var part = new ListFormDesignerWebPart();
            PageWith().Controls.Add(part);
            var about = new About();
            HostEditing.Bind(about, part);
            Assert.Contains("<div style='color:red;padding:7px;'>", about.Html());
        }

        [Fact]
        public void SettingsShowTheFormToAnAdminAndDeleteRemovesIt()
        {
            var web = Start();
            var form = SaveNewForm(web, "Task form");
            var settings = new Settings();
            PageWith("ListId=" + HttpUtility.UrlEncode(TasksId(web))).Controls.Add(settings);
            settings.Show();
            Assert.Equal("Task form", ((System.Data.DataTable)settings.Grid.DataSource).Rows.Cast<System.Data.DataRow>().Single()["Title"]);
            settings.Grid.Command("Delete", form.ID.ToString());
            Assert.Empty(web.Lists["PriradorFormDesignerSettings"].Items);
        }

        [Fact]
        public void FormDocumentEditSavesANewForm()
        {
            var web = Start();
            var form = SaveNewForm(web, "Task form");
            Assert.Equal(TasksId(web), form["VListId"]);
            Assert.Equal("Task form", Stored(web, form.ID).Name);
        }

        [Fact]
        public void DesignerRemovingAnItemIsSaved()
        {
            var web = Start();
            var id = SaveNewForm(web, "Task form").ID;
            var doc = SPDesignFormManager.Load(id);
            doc.Id = id;
            var item = doc.FormTable.Rows[0].Cells[0].Sections[0].Control.Items[0];
            new SPFormController(doc).RemoveFormItem(new Guid(item.Uid));
            SPDesignFormManager.Save(doc, doc.Owner, doc.DocumentType, NewForm);
            Assert.DoesNotContain(Stored(web, id).FormTable.Rows[0].Cells[0].Sections[0].Control.Items, i => i.Uid == item.Uid);
        }

        [Fact]
        public void SectionEditIsSaved()
        {
            var web = Start();
            var id = SaveNewForm(web, "Task form").ID;
            var doc = SPDesignFormManager.Load(id);
            doc.Id = id;
            var section = new SPFormController(doc).GetSectionByUid(new Guid(doc.FormTable.Rows[0].Cells[0].Sections[0].Uid));
            section.Labels[0].Title = "Task details";
            SPDesignFormManager.Save(doc, doc.Owner, doc.DocumentType, NewForm);
            Assert.Equal("Task details", Stored(web, id).FormTable.Rows[0].Cells[0].Sections[0].Labels[0].Title);
        }

        [Fact]
        public void SectionMovesDownInACellOfTwoAddedSections()
        {
            var web = Start();
            var doc = SPFormController.CreateFormDocument(web.Url, TasksId(web), "Task form", NewForm, "50%;*", Unit.Percentage(100), 0);
            var controller = new SPFormController(doc);
            var first = BaseFormController.CreateSectionSTL(BorderType.None, true, "First", Unit.Percentage(100), "*", 0);
            var second = BaseFormController.CreateSectionSTL(BorderType.None, true, "Second", Unit.Percentage(100), "*", 0);
            controller.AddSection(first, "cell_21");
            controller.AddSection(second, "cell_21");
            controller.MoveSectionDown(new Guid(first.Uid));
            Assert.Equal(new[] { second, first }, doc.FormTable.Rows[1].Cells[0].Sections);
        }

        [Fact]
        public void ItemAddIsSaved()
        {
            var web = Start();
            var id = SaveNewForm(web, "Task form").ID;
            var doc = SPDesignFormManager.Load(id);
            doc.Id = id;
            var section = doc.FormTable.Rows[0].Cells[0].Sections[0];
            var item = SPFormController.CreateFormItemPrimitive(1, 1, 1, 1, true, "Title again", Unit.Pixel(120), 0, SPBuiltInFieldId.Title.ToString("N"), false);
            Assert.True(new SPFormController(doc).AddFormItem(item, new Guid(section.Uid)));
            SPDesignFormManager.Save(doc, doc.Owner, doc.DocumentType, NewForm);
            Assert.Contains(Stored(web, id).FormTable.Rows[0].Cells[0].Sections[0].Control.Items, i => i.Uid == item.Uid);
        }

        [Fact]
        public void FeatureAddsAndRemovesTheScriptResourceHandler()
        {
            Start();
            var app = HostRuntime.Site.WebApplication;
            Assert.Contains(app.WebConfigModifications, m => m.Owner == "Prirador.SharePoint.FormDesigner");
            HostRuntime.Site.Features.Remove(HostRuntime.Features.Single(f => f.ReceiverType == typeof(FeatureActivator)).Id);
            Assert.DoesNotContain(app.WebConfigModifications, m => m.Owner == "Prirador.SharePoint.FormDesigner");
        }

        [Fact]
        public void FeatureWritesTheScriptResourceHandlerIntoWebConfigAndTakesItOut()
        {
            Start();
            // A web application of its own, as the host's other parts write the same handler into the host's.
            var app = new SPWebApplication("SharePoint - 8130", new Uri("http://127.0.0.1:8130"));
            var site = app.Sites.Add("http://127.0.0.1:8130", "SHAREPOINT\\system", "");
            var definition = HostRuntime.Features.Single(f => f.ReceiverType == typeof(FeatureActivator));
            const string handler = "configuration/system.web/httpHandlers/add[@path='ScriptResource.axd']";
            site.Features.Add(definition);
            Assert.NotNull(app.WebConfig.SelectSingleNode(handler));
            site.Features.Remove(definition.Id);
            Assert.Null(app.WebConfig.SelectSingleNode(handler));
        }

        /// <summary>ListFormDesignerUserControl with the controls its .ascx declares.</summary>
        private class FormControl : ListFormDesignerUserControl
        {
            public FormControl()
            {
                lbMessage = Add(new Label { ID = "lbMessage" });
                btnOk = Add(new Button { ID = "btnOk" });
                btnCancel = Add(new Button { ID = "btnCancel" });
                fRenderer = Add(new FormRenderer { ID = "fRenderer" });
                btnOk2 = Add(new Button { ID = "btnOk2" });
                btnCancel2 = Add(new Button { ID = "btnCancel2" });
            }
            public Button Ok { get { return btnOk; } }
            private T Add<T>(T control) where T : Control { Controls.Add(control); return control; }
            public void Show() { OnInit(EventArgs.Empty); OnLoad(EventArgs.Empty); }
        }

        /// <summary>ToolpartTemplate with the controls its .ascx declares.</summary>
        private class Template : ToolpartTemplate
        {
            public Template()
            {
                Controls.Add(ddlList = new DropDownList { ID = "ddlList" });
                Controls.Add(ddlListForms = new DropDownList { ID = "ddlListForms" });
                Controls.Add(tbSaveButtonText = new TextBox { ID = "tbSaveButtonText" });
                Controls.Add(tbCancelButtonText = new TextBox { ID = "tbCancelButtonText" });
            }
            public DropDownList Forms { get { return ddlListForms; } }
            public void Show(ListFormDesignerWebPart part) { OnInit(EventArgs.Empty); BindToolpart(part); }
        }

        private class About : AboutToolPart
        {
            public string Html()
            {
                EnsureChildControls();
                var writer = new StringWriter();
                RenderToolPart(new HtmlTextWriter(writer));
                return writer.ToString();
            }
        }

        /// <summary>VFDSettingsControl with the controls its .ascx declares.</summary>
        private class Settings : VFDSettingsControl
        {
            public Settings()
            {
                Controls.Add(lbMessage = new Label { ID = "lbMessage" });
                Controls.Add(tbSettings = new HtmlTable { ID = "tbSettings" });
                Controls.Add(dgListForms = Grid = new CommandGrid { ID = "dgListForms" });
                Controls.Add(lbNewForm = new HyperLink { ID = "lbNewForm" });
                Controls.Add(pnPermissionsControls = new Panel { ID = "pnPermissionsControls" });
                Controls.Add(cblAllowedGroups = new CheckBoxList { ID = "cblAllowedGroups" });
                Controls.Add(peAllowedUsers = new PeopleEditor { ID = "peAllowedUsers" });
                Controls.Add(btnSave = new Button { ID = "btnSave" });
            }
            public CommandGrid Grid { get; }
            public void Show() { OnInit(EventArgs.Empty); OnLoad(EventArgs.Empty); }
        }

        private class CommandGrid : DataGrid
        {
            public void Command(string name, string argument) { OnItemCommand(new DataGridCommandEventArgs(null, this, new CommandEventArgs(name, argument))); }
        }
    }
}
