using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Script.Serialization;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using SharePointHost;
using Prirador.Tests.Common;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Prirador.SharePoint.ADConfigFeature.Tests
{
    /// <summary>
    /// The AD User Service's jobs on the host's farm, against a small in-process directory (FakeDirectory) that the
    /// part's settings point at. The licence check refuses here: the web part tests begin behind it.
    /// </summary>
    public class ADUserServiceTests
    {
        private static readonly string HostRoot = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "Host");

        private static SPWeb Start()
        {
            HostRuntime.Start(HostRoot, "http://127.0.0.1:8080");
            var web = HostRuntime.Site.RootWeb;
            SPContext.Current = new SPContext(HostRuntime.Site, web);
            return web;
        }

        /// <summary>A directory with one OU, two users (one disabled) and a group.</summary>
        private static FakeDirectory Directory()
        {
            var d = new FakeDirectory();
            d.Add("DC=example,DC=test", "objectClass", "domainDNS", "structuralObjectClass", "domainDNS", "name", "example");
            d.Add("OU=Sales,DC=example,DC=test", "objectClass", "organizationalUnit", "structuralObjectClass", "organizationalUnit", "objectCategory", "organizationalUnit", "name", "Sales", "ou", "Sales",
                "distinguishedName", "OU=Sales,DC=example,DC=test");
            d.Add("CN=John Doe,OU=Sales,DC=example,DC=test", "objectClass", "user", "structuralObjectClass", "user", "objectCategory", "Person", "sAMAccountName", "jdoe", "name", "John Doe",
                "displayName", "John Doe", "givenName", "John", "sn", "Doe", "title", "Clerk", "userAccountControl", "512",
                "distinguishedName", "CN=John Doe,OU=Sales,DC=example,DC=test");
            d.Add("CN=Jane Roe,OU=Sales,DC=example,DC=test", "objectClass", "user", "structuralObjectClass", "user", "objectCategory", "Person", "sAMAccountName", "jroe", "name", "Jane Roe",
                "displayName", "Jane Roe", "givenName", "Jane", "sn", "Roe", "title", "Manager", "userAccountControl", "514",
                "distinguishedName", "CN=Jane Roe,OU=Sales,DC=example,DC=test");
            return d;
        }

        /// <summary>The admin web part, on a page of the site, pointed at the directory.</summary>
        private static ADConfigWebPart PartOnPage(SPWeb web, FakeDirectory directory)
        {
            var part = new ADConfigWebPart { DomainName = "127.0.0.1:" + directory.Port, AccountName = "EXAMPLE\\admin", Password = "secret" };
            web.GetLimitedWebPartManager("/Users.aspx", PersonalizationScope.Shared).AddWebPart(part, "", 0);
            return part;
        }

        [Fact]
        public void SearchServiceFindsOneActiveUser()
        {
            var web = Start();
            using (var directory = Directory())
            {
                var part = PartOnPage(web, directory);
                var settings = new JavaScriptSerializer().Serialize(new SearchSettings(web.ID, "/Users.aspx", part.StorageKey, "", "", "", "", ""));
                var found = (string)new SearchUsersService().SearchUser("Jo", settings);
                Assert.Equal("[{\"Name\":\"John Doe\",\"Login\":\"jdoe\",\"IsActive\":true}]", found);
            }
        }

        /// <summary>A page holding the control, at a page of the site, with the request the host would give it.</summary>
        private static T OnPage<T>(T control, string query = "") where T : Control
        {
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
            AppDomain.CurrentDomain.SetData(".appPath", Path.GetFullPath(HostRoot) + Path.DirectorySeparatorChar);
            HttpContext.Current = new HttpContext(new HttpRequest("", "http://127.0.0.1:8080/Users.aspx", query), new HttpResponse(new StringWriter()));
            var page = control as Page ?? new Page();
            typeof(Page).GetField("_context", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(page, HttpContext.Current);
            typeof(Page).GetField("_request", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(page, HttpContext.Current.Request);
            typeof(Page).GetField("_response", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(page, HttpContext.Current.Response);
            if (control is Page) return control;
            page.Controls.Add(control);
            return control;
        }

        /// <summary>The controls its .ascx declares, each in the field of its ID, as the markup would give them.</summary>
        private static T Declared<T>(T control) where T : Control
        {
            foreach (var field in typeof(T).GetFields(BindingFlags.NonPublic | BindingFlags.Instance).Where(f => typeof(Control).IsAssignableFrom(f.FieldType) && !f.FieldType.IsAbstract))
            {
                var child = (Control)Activator.CreateInstance(field.FieldType);
                child.ID = field.Name;
                field.SetValue(control, child);
                control.Controls.Add(child);
            }
            return control;
        }

        /// <summary>The users list's item, as WebPartControl.ascx declares it.</summary>
        private class UserLink : ITemplate
        {
            public void InstantiateIn(Control container)
            {
                var link = new LinkButton { ID = "lbUser", CommandName = "Edit" };
                link.DataBinding += (s, e) => link.CommandArgument = (string)DataBinder.Eval(((DataListItem)container).DataItem, "sAMAccountName");
                container.Controls.Add(link);
            }
        }

        private static void Call(object target, string method, params object[] args)
        {
            target.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance).Invoke(target, args);
        }

        [Fact]
        public void AdminSaveWritesAUsersTitle()
        {
            Start();
            using (var directory = Directory())
            {
                var control = OnPage(Declared(new WebPartControl { DomainName = "127.0.0.1:" + directory.Port, AccountName = "EXAMPLE\\admin", Password = "secret", CurrentFieldset = "Default Fieldset" }));
                ((DataList)control.FindControl("dlUsers")).ItemTemplate = new UserLink();
                Call(control, "Page_Init", control, EventArgs.Empty);
                Call(control, "Page_Load", control, EventArgs.Empty);
                var tree = control.Controls.OfType<TreeView>().Single().Nodes.Cast<TreeNode>();
                Assert.Contains(tree.SelectMany(n => n.ChildNodes.Cast<TreeNode>()), n => n.Text.EndsWith("John Doe"));
                control.CurrentUser = "jdoe";
                Call(control, "EnsureChildControls");
                Call(control, "FillTabData");
                var title = (TextBox)control.FindControl("AboutMePanel").FindControl("tbValue_Default Fieldset_title");
                Assert.Equal("Clerk", title.Text);
                title.Text = "Sales Manager";
                Call(control, "btnSave_Click", control, EventArgs.Empty);
                Assert.Equal("Sales Manager", directory.Get("CN=John Doe,OU=Sales,DC=example,DC=test", "title"));
            }
        }

        [Fact]
        public void SelfServiceSaveWritesTheUsersOwnTitle()
        {
            Start();
            using (var directory = Directory())
            {
                var domain = "127.0.0.1:" + directory.Port;
                var control = OnPage(Declared(new SSWebPartControl { DomainName = domain, AccountName = "EXAMPLE\\admin", Password = "secret", CurrentFieldset = "Default Fieldset" }));
                control.CurrentDomain = domain;
                control.CurrentUser = "jdoe";
                Call(control, "EnsureChildControls");
                control.BindFilledControl();
                var title = (TextBox)control.FindControl("AboutMePanel").FindControl("tbValue_Default Fieldset_title");
                Assert.Equal("Clerk", title.Text);
                title.Text = "Senior Clerk";
                Call(control, "btnSave_Click", control, EventArgs.Empty);
                Assert.Equal("Senior Clerk", directory.Get("CN=John Doe,OU=Sales,DC=example,DC=test", "title"));
            }
        }

        [Fact]
        public void ToolPartApplyStoresTheSettings()
        {
            Start();
            using (var directory = Directory())
            {
                var part = OnPage(new ADConfigWebPart { Password = "secret" });
                part.userControl = Declared(new WebPartControl());
                ((DataList)part.userControl.FindControl("dlUsers")).ItemTemplate = new UserLink();
                part.Controls.Add(part.userControl);
                typeof(Control).GetProperty("ChildControlsCreated", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(part, true);
                var toolPart = part.GetToolParts()[0];
                HostEditing.Bind(toolPart, part);
                var template = Declared(new ToolpartTemplate());
                var source = (RadioButtonList)template.FindControl("upSource");
                source.Items.Add("UseDefault");
                source.Items.Add(new ListItem("UseSpecific") { Selected = true });
                ((TextBox)template.FindControl("tbDomainName")).Text = "127.0.0.1:" + directory.Port;
                ((TextBox)template.FindControl("tbAccountName")).Text = "EXAMPLE\\admin";
                ((TextBox)template.FindControl("tbOrganizationUnitPath")).Text = "Sales";
                // The tool part loads its template with Page.LoadControl; here it is handed in as loaded.
                toolPart.GetType().GetField("templateControl", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(toolPart, template);
                typeof(Control).GetProperty("ChildControlsCreated", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(toolPart, true);
                toolPart.ApplyChanges();
                Assert.False(part.UseDefaultProfile);
                Assert.Equal("127.0.0.1:" + directory.Port, part.DomainName);
                Assert.Equal("Sales", part.OrganizationUnitPath);
                // The password box came back empty (the page holds no stored password): the stored one stays.
                Assert.Equal("secret", part.Password);
            }
        }

        /// <summary>
        /// ADImage finds the part by its key on the page and reads the user's photo with the part's credentials. Mono's
        /// System.DirectoryServices hands every value over as text (binary ones too), so the JPEG cannot be rebuilt
        /// here: the page finds the user and answers empty.
        /// </summary>
        [Fact]
        public void ImagePageReadsTheUsersPhotoWithThePartsCredentials()
        {
            var web = Start();
            using (var directory = Directory())
            {
                var part = PartOnPage(web, directory);
                directory.Entries["CN=John Doe,OU=Sales,DC=example,DC=test"]["thumbnailPhoto"] = new System.Collections.Generic.List<byte[]> { new byte[] { 0xff, 0xd8, 0xff, 0xd9 } };
                var page = OnPage(new ADImage(), "purl=/Users.aspx&wpid=" + part.StorageKey + "&pn=thumbnailPhoto&cus=jdoe&wpt=us");
                Call(page, "OnPreRender", EventArgs.Empty);
                Assert.Contains("CN=John Doe,OU=Sales,DC=example,DC=test", directory.Found);
            }
        }

        private const string Layouts = "/14/TEMPLATE/LAYOUTS/15/ADConfigFeature/";

        [Fact]
        public void SettingsPageSavesTheDefaultLogin()
        {
            var page = HostSite.Get(Layouts + "ADSettings.aspx");
            Assert.Contains("mydomain.local", page);
            HostSite.Post(Layouts + "ADSettings.aspx", page, null, "tbDomainName", "127.0.0.1:3890", "btnDefaultLoginInfoSave", "Save");
            Assert.Contains("value=\"127.0.0.1:3890\"", HostSite.Get(Layouts + "ADSettings.aspx"));
        }

        [Fact]
        public void SettingsPageDoesNotShowTheStoredPassword()
        {
            HostSite.Post(Layouts + "ADSettings.aspx", HostSite.Get(Layouts + "ADSettings.aspx"), null, "tbPassword", "Stored-Pw-1", "btnDefaultLoginInfoSave", "Save");
            Assert.DoesNotContain("Stored-Pw-1", HostSite.Get(Layouts + "ADSettings.aspx"));
        }

        [Fact]
        public void FieldsPageSavesANewFieldFormat()
        {
            var page = HostSite.Post(Layouts + "ADFields.aspx", HostSite.Get(Layouts + "ADFields.aspx"), "$lbNewFieldFormat");
            HostSite.Post(Layouts + "ADFields.aspx", page, "$lbSave", "tbffName", "Zip code", "tbffComment", "Five digits", "tbffRegEx", "^\\d{5}$");
            Assert.Contains("Zip code", HostSite.Get(Layouts + "ADFields.aspx"));
        }

        [Fact]
        public void FieldEditSavesANewField()
        {
            var path = Layouts + "FieldEdit.aspx?FieldSet=Default+Fieldset";
            HostSite.Post(path, HostSite.Get(path), null, "tbDisplayName", "Pager", "tbPropertyName", "pager", "tbSortOrder", "40", "btnSave", "OK");
            Assert.Contains("pager", HostSite.Get(Layouts + "ADFields.aspx"));
        }

        [Fact]
        public void WebPartsShowTheLicenceBannerInTheHost()
        {
            foreach (var type in new[] { "Prirador.SharePoint.ADConfigWebPart", "Prirador.SharePoint.ADConfigFeature.AdWebPart" })
            {
                var page = HostSite.Get("/WebPartPage.aspx?type=" + type + "%2c+Prirador.SharePoint.ADConfigFeature&edit=1");
                Assert.Contains("spanPriradorLicense", page);
                Assert.Contains("tbDomainName", page);
            }
        }

        /// <summary>Unlicensed, as here, the tool pane's Apply stores the settings and the page shows the banner again.</summary>
        [Fact]
        public void ToolPaneApplyWithoutALicenceShowsTheBanner()
        {
            foreach (var type in new[] { "Prirador.SharePoint.ADConfigWebPart", "Prirador.SharePoint.ADConfigFeature.AdWebPart" })
            {
                var edit = "/WebPartPage.aspx?type=" + type + "%2c+Prirador.SharePoint.ADConfigFeature&edit=1";
                Assert.Contains("spanPriradorLicense", HostSite.Post(edit, HostSite.Get(edit), null, "Apply", "Apply"));
            }
        }

        /// <summary>The directory password applied in the tool pane: opened again, neither the page nor its view state holds it.</summary>
        [Fact]
        public void ToolPaneDoesNotShowTheStoredPassword()
        {
            foreach (var type in new[] { "Prirador.SharePoint.ADConfigWebPart", "Prirador.SharePoint.ADConfigFeature.AdWebPart" })
            {
                var edit = "/WebPartPage.aspx?type=" + type + "%2c+Prirador.SharePoint.ADConfigFeature&edit=1";
                HostSite.Post(edit, HostSite.Get(edit), null, "tbPassword", "Directory-Pw-1", "Apply", "Apply");
                var page = HostSite.Get(edit);
                var viewState = Convert.FromBase64String(HttpUtility.HtmlDecode(Regex.Match(page, "id=\"__VIEWSTATE\" value=\"([^\"]*)\"").Groups[1].Value));
                Assert.Contains("tbPassword", page);
                Assert.DoesNotContain("Directory-Pw-1", page + System.Text.Encoding.UTF8.GetString(viewState));
            }
        }

        [Fact]
        public void RegistrationPutsTheProductInTheFarm()
        {
            Start();
            Assert.Contains(new Prirador.Licensing.Registration.ProductRegistration().GetProductsFromFarm(), p => p.Name == "Prirador Active Directory User Service");
        }

        [Fact]
        public void FeatureCreatesTheConfigAndSettingsLists()
        {
            var web = Start();
            Assert.Empty(HostRuntime.Errors);
            Assert.Contains(HostRuntime.Features, f => f.Id == new Guid("E99D3F32-E468-4127-B281-A4A10646FA5F") && HostRuntime.IsActivated(f));
            Assert.True(web.Lists["Configuration List"].ItemCount > 0);
            Assert.Contains("mydomain.local", (string)web.Lists["Configuration List Name"].Items.Cast<SPListItem>().Single()["Value"]);
        }
    }
}
