/*
 * Exercises the AD User Create & Clone part in the host runtime against a FakeDirectory. The
 * create test fills the user control's boxes and runs its create handler, and the tool part test
 * applies a hand-built template. The last two tests check the hosted edit page and feature
 * activation. OnPage always wraps the control in a new Page and also sets a localization item and
 * an app-relative page path. Parallelization is off because the host runtime and
 * HttpContext.Current are shared statics.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using SharePointHost;
using Prirador.Tests.Common;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Prirador.SharePoint.ADUserCreateClone.Tests
{
    /// <summary>
    /// The AD User Create &amp; Clone jobs on the host's farm, against a small in-process directory (FakeDirectory).
    /// The licence check refuses here: the web part tests begin behind it.
    /// </summary>
    public class ADUserCreateCloneTests
    {
        /// <summary>
        /// Four levels up from the output folder, then stubs/Host. The host and the app path set in
        /// OnPage share this root.
        /// </summary>
        private static readonly string HostRoot = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "Host");

        private static SPWeb Start()
        {
            // Each test restarts the host on the local address and sets the root web as the
            // current SPContext.
            HostRuntime.Start(HostRoot, "http://127.0.0.1:8080");
            var web = HostRuntime.Site.RootWeb;
            SPContext.Current = new SPContext(HostRuntime.Site, web);
            return web;
        }

        /// <summary>A domain with the Users container, a template user and a group.</summary>
        private static FakeDirectory Directory()
        {
            var d = new FakeDirectory();
            d.Add("DC=example,DC=test", "objectClass", "domainDNS", "structuralObjectClass", "domainDNS", "name", "example");
            // The Users container is where the create test expects the new user to land. The
            // template user and the Sales group sit in it.
            d.Add("CN=Users,DC=example,DC=test", "objectClass", "container", "structuralObjectClass", "container", "name", "Users");
            d.Add("CN=Template User,CN=Users,DC=example,DC=test", "objectClass", "user", "structuralObjectClass", "user", "objectCategory", "Person",
                "sAMAccountName", "template", "name", "Template User", "displayName", "Template User", "department", "Sales", "userAccountControl", "512");
            d.Add("CN=Sales,CN=Users,DC=example,DC=test", "objectClass", "group", "structuralObjectClass", "group", "objectCategory", "Group", "name", "Sales", "sAMAccountName", "Sales");
            return d;
        }

        /// <summary>A page holding the control, with the request the host would give it.</summary>
        private static T OnPage<T>(T control) where T : Control
        {
            // These AppDomain entries give ASP.NET the app's virtual and physical paths, so
            // app-relative paths map onto the host root.
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
            AppDomain.CurrentDomain.SetData(".appPath", Path.GetFullPath(HostRoot) + Path.DirectorySeparatorChar);
            HttpContext.Current = new HttpContext(new HttpRequest("", "http://127.0.0.1:8080/Users.aspx", ""), new HttpResponse(new StringWriter()));
            // The item is set as an English (1033) page would carry it.
            HttpContext.Current.Items["__CurrentLocalization"] = "1033.English";
            var page = new Page { AppRelativeVirtualPath = "~/Users.aspx" };
            // Page.Context and Page.Request read these private fields, which are otherwise set
            // only while a request is processed. The response field is left unset here.
            typeof(Page).GetField("_context", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(page, HttpContext.Current);
            typeof(Page).GetField("_request", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(page, HttpContext.Current.Request);
            page.Controls.Add(control);
            return control;
        }

        /// <summary>The controls its .ascx declares, each in the field of its ID, as the markup would give them.</summary>
        private static T Declared<T>(T control) where T : Control
        {
            // Every non-public field of T with a concrete Control type gets a new instance and an
            // ID equal to the field name, which FindControl uses. Each instance also joins the
            // control's children.
            foreach (var field in typeof(T).GetFields(BindingFlags.NonPublic | BindingFlags.Instance).Where(f => typeof(Control).IsAssignableFrom(f.FieldType) && !f.FieldType.IsAbstract))
            {
                var child = (Control)Activator.CreateInstance(field.FieldType);
                child.ID = field.Name;
                field.SetValue(control, child);
                control.Controls.Add(child);
            }
            return control;
        }

        private static void Call(object target, string method, params object[] args)
        {
            // Finds the method by name, public or not. A missing method gives a
            // NullReferenceException.
            target.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance).Invoke(target, args);
        }

        /// <summary>
        /// Returns null when no control has that ID, so a wrong ID fails at the next .Text access.
        /// </summary>
        private static TextBox Box(Control control, string id) { return (TextBox)control.FindControl(id); }

        /// <summary>
        /// Create: the new user is added in the Users container; Mono's DirectoryEntry.Invoke("SetPassword") is not
        /// implemented, so the code removes the entry again and says the user was not created (where Mono stops).
        /// </summary>
        [Fact]
        public void CreateAddsTheUserAndRemovesItWhenThePasswordCannotBeSet()
        {
            Start();
            using (var directory = Directory())
            {
                var control = OnPage(Declared(new WebPartUserControl()));
                // Properties replaces the control's settings with a connection to the fake
                // directory plus the account flags the create handler applies.
                control.Properties = new Dictionary<string, object> { { "DomainName", "127.0.0.1:" + directory.Port }, { "UserName", "EXAMPLE\\admin" }, { "Password", "secret" },
                    { "EnableUserAccount", true }, { "PasswordChangeOnNextLogon", false }, { "PasswordNeverExpires", false } };
                Box(control, "tbAccountName").Text = "asmith";
                // The chained assignment gives the password and its confirmation the same text, so
                // they match.
                Box(control, "tbPassword").Text = Box(control, "tbConfirmPassword").Text = "Secret-123";
                Box(control, "tbFirstName").Text = "Ann";
                Box(control, "tbLastName").Text = "Smith";
                Box(control, "tbEmail").Text = "asmith@example.test";
                Call(control, "btnCreate_Click", control, EventArgs.Empty);
                // The new entry's DN puts first and last name as the CN inside the Users
                // container, and it is the only entry added.
                Assert.Equal(new[] { "CN=Ann Smith,CN=Users,DC=example,DC=test" }, directory.Added);
                // Deleted equalling Added means that same entry, and nothing else, was removed
                // again.
                Assert.Equal(directory.Added, directory.Deleted);
                // The message label's text must begin with UserHasNotBeenCreated.
                Assert.StartsWith("UserHasNotBeenCreated", ((Label)control.FindControl("ltMessage")).Text);
            }
        }

        [Fact]
        public void ToolPartApplyStoresTheSettings()
        {
            Start();
            // No directory is needed here, because Apply only copies the template's values into
            // the part's properties.
            var part = OnPage(new ADUserCCWebPart());
            var toolPart = part.GetToolParts()[0];
            HostEditing.Bind(toolPart, part);
            var template = Declared(new ToolpartTemplate());
            Box(template, "tbDomainName").Text = "127.0.0.1:3890";
            Box(template, "tbUserName").Text = "EXAMPLE\\admin";
            Box(template, "tbEmailText").Text = "Welcome";
            ((CheckBox)template.FindControl("cbSendEmailAfterCreating")).Checked = true;
            // The tool part loads its template with Page.LoadControl; here it is handed in as loaded.
            toolPart.GetType().GetField("toolPart", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(toolPart, template);
            // Setting ChildControlsCreated keeps EnsureChildControls from building the tool part's
            // controls over the template set above.
            typeof(Control).GetProperty("ChildControlsCreated", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(toolPart, true);
            toolPart.ApplyChanges();
            // Each box's text, and the checkbox, must come back as the matching part property.
            Assert.Equal("127.0.0.1:3890", part.DomainName);
            Assert.Equal("EXAMPLE\\admin", part.UserName);
            Assert.True(part.SendEmailAfterCreating);
            Assert.Equal("Welcome", part.EmailText);
        }

        [Fact]
        public void WebPartShowsTheLicenceBannerInTheHost()
        {
            // The type is given assembly-qualified, with %2c+ as the comma and space. With edit=1
            // the page must carry both the banner and tbDomainName.
            var page = HostSite.Get("/WebPartPage.aspx?type=Prirador.SharePoint.ADUserCreateClone.ADUserCCWebPart%2c+Prirador.SharePoint.ADUserCreateClone&edit=1");
            Assert.Contains("spanPriradorLicense", page);
            Assert.Contains("tbDomainName", page);
        }

        [Fact]
        public void FeatureIsActivatedAndRegistrationPutsTheProductInTheFarm()
        {
            Start();
            Assert.Empty(HostRuntime.Errors);
            // After Start the host must report no errors and the feature with this ID must be
            // activated. The farm must also list the product under its display name.
            Assert.Contains(HostRuntime.Features, f => f.Id == new Guid("B5C9E460-E4F6-463e-84D5-840200E56054") && HostRuntime.IsActivated(f));
            Assert.Contains(new Prirador.Licensing.Registration.ProductRegistration().GetProductsFromFarm(), p => p.Name == "Prirador AD User Create & Clone");
        }
    }
}
