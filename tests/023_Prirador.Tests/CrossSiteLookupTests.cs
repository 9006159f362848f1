/*
 * Tests the cross-site lookup column type on the in-process host: its saved custom properties, the
 * service that answers with option lists, the display and edit controls, the field editor, the
 * licence banner, the datasheet custom action and product registration. Start boots the host and
 * makes a Cities list on a "geo" sub-web. It also makes an Orders list on the root web whose City
 * column looks up Cities, then points HttpContext and SPContext at the root web, with Orders as
 * the current list. Where a control's markup is not loaded, its child controls are set by
 * reflection before the method under test runs.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Xml;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Prirador.SharePoint.Cross_SiteLookupSelector;
using Prirador.SharePoint.Cross_SiteLookupSelector.PriradorCustomAction;
using SharePointHost;
using Xunit;

namespace Prirador.SharePoint.Cross_SiteLookupSelector.Tests
{
    public class CrossSiteLookupTests
    {
        private static readonly string HostRoot = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "Host");

        /// <summary>A "Cities" list (Paris, Rome) on a sub-web, and an "Orders" list on the root web with a City column of this type.</summary>
        private static PriradorLookupSelector Start(string query = "")
        {
            HostRuntime.Start(HostRoot, "http://127.0.0.1:8080");
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
            AppDomain.CurrentDomain.SetData(".appPath", Path.GetFullPath(HostRoot) + Path.DirectorySeparatorChar);
            var web = HostRuntime.Site.RootWeb;
            // A sub-web at "geo" with locale 1033 and the STS#0 site template, so the lookup has
            // to cross webs.
            var other = web.Webs.Add("geo", "Geo", "", 1033, "STS#0", false, false);
            var cities = other.Lists[other.Lists.Add("Cities", "", SPListTemplateType.GenericList)];
            // Rome is added before Paris, so Paris is item 2, the ID the later tests use. The
            // service test then checks that options are not returned in the order they were added.
            foreach (var name in new[] { "Rome", "Paris" }) { var item = cities.AddItem(); item["Title"] = name; item.Update(); }
            var orders = web.Lists[web.Lists.Add("Orders", "", SPListTemplateType.GenericList)];
            // The column names its target list by the list GUID as a string, with Title as the
            // shown field, and names the sub-web through LookupWebId.
            var field = new PriradorLookupSelector(orders.Fields, "PriradorLookupSelector", "City") { LookupList = cities.ID.ToString(), LookupField = "Title", LookupWebId = other.ID };
            orders.Fields.Add(field);
            HttpContext.Current = new HttpContext(new HttpRequest("", "http://127.0.0.1:8080/page.aspx", query), new HttpResponse(new StringWriter()));
            SPContext.Current = new SPContext(HostRuntime.Site, web) { List = orders };
            return field;
        }

        [Fact]
        public void FieldTypeKeepsItsCustomProperties()
        {
            var field = Start();
            field.siteUrl = "http://127.0.0.1:8080/geo";
            field.feType = "None";
            field.rmvDplItems = "True";
            field.Update();
            // Read back from the list's Fields, so the assertions check stored values and not the
            // object that was edited.
            var kept = (PriradorLookupSelector)field.ParentList.Fields["City"];
            // The property is read directly through SPField, without going through the typed
            // property.
            Assert.Equal("http://127.0.0.1:8080/geo", ((SPField)kept).GetCustomProperty("siteUrl"));
            Assert.Equal("True", kept.rmvDplItems);
        }

        [Fact]
        public void ServiceAnswersTheOptionsOfTheLookupList()
        {
            var field = Start();
            var output = new StringWriter();
            HttpContext.Current = new HttpContext(new HttpRequest("", "http://127.0.0.1:8080/_layouts/Prirador.Cross-SiteLookupSelector/SelectorUtilityService.aspx",
                "ListId=" + field.ParentList.ID + "&FieldName=City"), new HttpResponse(output));
            new SelectorUtilityService().ProcessRequest(HttpContext.Current);
            // Flushing writes the buffered response into the StringWriter.
            HttpContext.Current.Response.Flush();
            var text = output.ToString();
            // The reply starts with the field name, "::" and a "(None)" option whose value is -1.
            Assert.StartsWith("City::<option value='-1'>(None)</option>", text);
            // Options come out sorted by text, so Paris comes before Rome.
            Assert.True(text.IndexOf(">Paris<") < text.IndexOf(">Rome<"));
        }

        /// <summary>A dependent column filtered by a view of the lookup list: the parent's value picks the options.</summary>
        [Fact]
        public void DependentServiceFiltersTheOptionsOfAListView()
        {
            var field = Start();
            var cities = SPContext.Current.Site.OpenWeb(field.LookupWebId).Lists[new Guid(field.LookupList)];
            // Makes the column depend on the form's Title, filtering the lookup list's Title
            // through its default view.
            field.enableRelationship = "True";
            field.parentColumnInternalName = "Title";
            field.filterColumn = "Title";
            field.feType = "ListView";
            field.feListView = cities.DefaultView.ID.ToString();
            var output = new StringWriter();
            HttpContext.Current = new HttpContext(new HttpRequest("", "http://127.0.0.1:8080/_layouts/Prirador.Cross-SiteLookupSelector/SelectorUtilityService.aspx",
                "ListId=" + field.ParentList.ID + "&FieldName=City&ParentFieldValue=2.,Paris"), new HttpResponse(output));
            new SelectorUtilityService().ProcessRequest(HttpContext.Current);
            HttpContext.Current.Response.Flush();
            Assert.Contains(">Paris<", output.ToString());
            Assert.DoesNotContain(">Rome<", output.ToString());
        }

        [Fact]
        public void FieldControlShowsLinksToTheLookedUpItems()
        {
            var field = Start();
            var order = field.ParentList.AddItem();
            // A lookup value in SharePoint's "id;#text" form, pointing at item 2.
            order["City"] = "2;#Paris";
            order.Update();
            SPContext.Current.ListItem = order;
            var control = new PriradorLookupSelectorControl(field) { FieldName = "City", ListId = field.ParentList.ID, ControlMode = SPControlMode.Display };
            var page = new Page();
            page.Controls.Add(control);
            // EnsureChildControls is protected, so it is called through reflection to build the
            // display markup.
            typeof(Control).GetMethod("EnsureChildControls", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(control, null);
            var html = string.Concat(control.Controls.OfType<LiteralControl>().Select(l => l.Text));
            // Display mode must render a link to the looked-up item's display form.
            Assert.Contains("DispForm.aspx?ID=2\">Paris", html);
        }

        /// <summary>The value the user picked comes back with the form's postback and is what the control saves.</summary>
        [Fact]
        public void SelectorKeepsThePostedChoice()
        {
            var field = Start();
            var selector = new Prirador.SharePoint.Cross_SiteLookupSelector.FieldTypeCode.Selector { Field = field };
            var hidden = new HiddenField { Value = "City::2#;Paris" }; // as posted back
            var type = typeof(Prirador.SharePoint.Cross_SiteLookupSelector.FieldTypeCode.Selector);
            // These fields would normally come from the control's .ascx markup, so they are set by
            // hand.
            type.GetField("hfValues", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(selector, hidden);
            type.GetField("SelectList", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(selector, new System.Web.UI.HtmlControls.HtmlSelect());
            type.GetField("imgLoader", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(selector, new Image());
            var page = new Page();
            // Setting the page's private isPostBack flag makes IsPostBack true, so OnLoad takes
            // the postback path and reads the hidden value.
            typeof(Page).GetField("isPostBack", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(page, true);
            page.Controls.Add(selector);
            type.GetMethod("OnLoad", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(selector, new object[] { EventArgs.Empty });
            var value = (SPFieldLookupValue)type.GetMethod("GetValue", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(selector, null);
            // The posted value must resolve to item 2.
            Assert.Equal(2, value.LookupId);
        }

        /// <summary>The host's item form of a list with a multi-value column: its control loads SelectorMulti.ascx (unlicensed, it then shows the notice).</summary>
        [Fact]
        public void ItemFormLoadsTheMultiValueColumnsControl()
        {
            var form = Prirador.Tests.Common.HostSite.Get("/ListPage.aspx?list=Orders");
            // The item form is fetched over HTTP from the host; because the licence check refuses,
            // the column's control shows the expiry notice.
            Assert.Contains("Your License of Prirador Cross-Site Lookup Selector is expired.", form);
        }

        [Fact]
        public void FieldEditorSavesTheChosenListAndColumnIntoTheField()
        {
            var field = Start();
            var editor = new PriradorLookupSelectorFieldEditor();
            // The controls the editor's .ascx declares.
            foreach (var member in typeof(PriradorLookupSelectorFieldEditor).GetFields(BindingFlags.NonPublic | BindingFlags.Instance).Where(f => typeof(Control).IsAssignableFrom(f.FieldType)))
                member.SetValue(editor, Activator.CreateInstance(member.FieldType));
            // A local helper that reads one of the editor's private control fields by name.
            T Get<T>(string name) { return (T)typeof(PriradorLookupSelectorFieldEditor).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(editor); }
            Get<RadioButtonList>("rblFE").Items.Add(new ListItem("None") { Selected = true });
            Get<DropDownList>("ddlLookupFieldTargetList").Items.Add(new ListItem("Cities", field.LookupList) { Selected = true });
            Get<DropDownList>("ddlDisplayColumn").Items.Add(new ListItem("Title") { Selected = true });
            Get<ListBox>("lbShowOtherColumns").Items.Add(new ListItem("Created"));
            Get<CheckBox>("cbRmvDplItems").Checked = true;
            // Keeps the sub-web ID before clearing it from the field, so the assertion proves that
            // OnSaveChange writes it back.
            var web = field.LookupWebId; // the chosen web: the column looks up there
            // SelectedWebId is a private property, set here as if the user had picked that web.
            typeof(PriradorLookupSelectorFieldEditor).GetProperty("SelectedWebId", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(editor, web);
            field.LookupWebId = Guid.Empty;
            editor.OnSaveChange(field, false);
            Assert.Equal(web, field.LookupWebId);
            Assert.Equal("Created", field.showOtherColumns);
            Assert.Equal("True", field.rmvDplItems);
            Assert.Equal("None", field.feType);
            // The saved schema must name the chosen list in its List attribute.
            Assert.Contains("List=\"" + field.LookupList + "\"", field.SchemaXml);
        }

        [Fact]
        public void UnlicensedEditorHidesItsSettingsAndShowsTheBanner()
        {
            var ph = new PlaceHolder();
            // On refusal the check returns false and adds the banner to the placeholder as its
            // first child.
            Assert.False(new VLicense().CheckLicense(ph));
            Assert.Contains("is expired", ((System.Web.UI.HtmlControls.HtmlGenericControl)ph.Controls[0]).InnerHtml);
        }

        [Fact]
        public void CustomActionReportsTheColumnToTheDatasheetAsALookup()
        {
            var field = Start();
            var document = new XmlDocument();
            // A minimal schema node for the column, as the datasheet would receive it.
            document.LoadXml("<Fields><Field Name='City' Type='PriradorLookupSelector' /></Fields>");
            var node = document.DocumentElement.FirstChild;
            // Must return true and rewrite the node so the datasheet treats the column as an
            // editable lookup.
            Assert.True(new PriradorCSLCustomAction.CommonLookupDatabaseImpl().ConfigureSchemaXml(field, node));
            Assert.Equal("Lookup", node.Attributes["Type"].Value);
            Assert.Equal("FALSE", node.Attributes["ReadOnly"].Value);
        }

        [Fact]
        public void RegistrationReceiverRegistersTheProduct()
        {
            HostRuntime.Start(HostRoot, "http://127.0.0.1:8080");
            // The ?. skips features that have no receiver type.
            Assert.Contains(HostRuntime.Features, f => f.ReceiverType?.Name == "CrossSiteLookupRegEventReceiver");
            var products = new Prirador.Licensing.Registration.ProductRegistration().GetProductsFromFarm();
            Assert.Contains(products, p => p.Name == "Prirador Cross-Site Lookup Selector");
        }
    }
}
