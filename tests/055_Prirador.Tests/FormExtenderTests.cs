/*
 * Tests the form extender on the host's farm in two ways. In-process tests call Start, then reach
 * the internal FormExtenderHelper and non-public members of the user controls by reflection
 * through Call and H. Start prepares the host root, sets the ASP.NET application paths and an
 * SPContext, and builds an HttpContext for the settings page with the Orders list's id. Declared
 * fills a control's null control fields as its markup would, so reflected methods find their
 * children. The other tests go over HTTP with HostSite against the served pages and the
 * autocomplete service, finding the Orders id in the list index. Parallelization is turned off for
 * the assembly, since every test uses the one farm.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using Prirador.Licensing.Registration;
using Prirador.Tests.Common;
using SharePointHost;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Prirador.SharePoint.FormExtender.Tests
{
    /// <summary>
    /// The Form Extender's jobs on the host's farm (this part's features and settings lists). The licence check refuses
    /// here: it only turns the client extender off, so the server rules and the settings pages run as they are.
    /// </summary>
    public class FormExtenderTests
    {
        private static SPList Start()
        {
            // HostSite.Prepare supplies the root folder, which is then used for both the runtime
            // and the physical application path.
            var root = HostSite.Prepare();
            HostRuntime.Start(root, "http://127.0.0.1:8080");
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
            AppDomain.CurrentDomain.SetData(".appPath", root + Path.DirectorySeparatorChar);
            var web = HostRuntime.Site.RootWeb;
            var list = web.Lists["Orders"];
            SPContext.Current = new SPContext(HostRuntime.Site, web);
            // The query ListId=<Orders id> is the request the settings controls read to choose
            // their list.
            HttpContext.Current = new HttpContext(new HttpRequest("", "http://127.0.0.1:8080/_layouts/15/PriradorFormExtender/VFESettings.aspx", "ListId=" + list.ID), new HttpResponse(new StringWriter()));
            return list;
        }

        /// <summary>Makes each control the markup would declare for this control's fields.</summary>
        private static T Declared<T>(T control) where T : Control
        {
            // Walks from the concrete type up to, but not including, UserControl, and takes only
            // each level's own private instance fields (DeclaredOnly), so each field is handled
            // once at the type that declares it. Null fields of a concrete Control type get a new
            // instance whose ID is the field name, which lets FindControl("ltTrialMessage") find
            // it. Abstract types are skipped because Activator cannot create them.
            for (var type = control.GetType(); type != typeof(UserControl); type = type.BaseType)
                foreach (var field in type.GetFields(BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly).Where(f => typeof(Control).IsAssignableFrom(f.FieldType) && !f.FieldType.IsAbstract && f.GetValue(control) == null))
                {
                    var child = (Control)Activator.CreateInstance(field.FieldType);
                    child.ID = field.Name;
                    field.SetValue(control, child);
                    control.Controls.Add(child);
                }
            return control;
        }

        /// <summary>The product's internal helpers and members (FormExtenderHelper, the user control's rule pass).</summary>
        private static object Call(object target, string method, params object[] args)
        {
            var type = target as Type ?? target.GetType();
            // Picks the single method with this name and argument count from public and
            // non-public, static and instance members; two overloads with the same count make
            // Single throw.
            var info = type.GetMethods(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance).Single(m => m.Name == method && m.GetParameters().Length == args.Length);
            // A Type target means a static call, so no instance is passed; the
            // TargetInvocationException is unwrapped so that tests see the product's own
            // exception.
            try { return info.Invoke(target is Type ? null : target, args); }
            catch (TargetInvocationException ex) { throw ex.InnerException; }
        }

        /// <summary>
        /// FormExtenderHelper is internal, so it is loaded by name from the assembly that holds
        /// FeatureActivator.
        /// </summary>
        private static readonly Type Helper = typeof(FeatureActivator).Assembly.GetType("Prirador.SharePoint.FormExtender.FormExtenderHelper");

        private static object H(string method, params object[] args) { return Call(Helper, method, args); }

        private static bool SaveSalaryRule(SPList list, string editAllowedGroups)
        {
            // The arguments are positional: list id, field internal name and field id, then "Pay",
            // which is read back as VTooltip, and editAllowedGroups, which is read back as
            // VEditAllowedGroups. The other slots get fixed booleans, blanks or null, and the
            // result is cast to bool.
            return (bool)H("SaveFieldSettingsLarge", list.ID.ToString(), "Salary", list.Fields.GetFieldByInternalName("Salary").Id.ToString(), "", "Pay", false,
                true, true, true, false, false, "", "", "", "", "", "", "", editAllowedGroups, "", null, null, null, false, null, null, "", "", "", "");
        }

        [Fact]
        public void FieldHiddenForTheUsersGroupIsNotShown()
        {
            var list = Start();
            // The rule allows only Managers; the test expects Salary hidden for the current user,
            // while Title, which has no rule, stays visible.
            Assert.True(SaveSalaryRule(list, "Managers"));
            var page = new Page();
            var salary = new BaseFieldControl { ListId = list.ID, FieldName = "Salary", ControlMode = SPControlMode.Edit };
            var title = new BaseFieldControl { ListId = list.ID, FieldName = "Title", ControlMode = SPControlMode.Edit };
            var control = Declared(new PriradorFormExtenderUserControl());
            // A ListFormWebPart on the page is what makes IsListForm true, and that is asserted
            // before the visibility pass.
            page.Controls.Add(new ListFormWebPart());
            page.Controls.Add(salary);
            page.Controls.Add(title);
            page.Controls.Add(control);
            Assert.True(control.IsListForm);
            var web = list.ParentWeb;
            // The visibility pass gets the page's controls and the tab-field and tab tables that
            // the helper loads for this list.
            Call(control, "ApplyFieldVisibility", page.Controls, H("LoadTabFieldsWithNames", web, list.ID.ToString()), H("LoadTabsTableForList", web, list.ID.ToString()));
            Assert.False(salary.Visible);
            Assert.True(title.Visible);
        }

        [Fact]
        public void FormLoadsWhenAFieldRuleHasNoValidator()
        {
            var list = Start();
            Assert.True(SaveSalaryRule(list, ""));
            // The control reads the current list from SPContext. Page.Request has no request
            // outside the pipeline, so _request is set by reflection; the test passes if OnLoad
            // throws nothing.
            SPContext.Current.List = list;
            var control = Declared(new PriradorFormExtenderUserControl());
            var page = new Page();
            typeof(Page).GetField("_request", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(page, HttpContext.Current.Request);
            page.Controls.Add(control);
            Call(control, "OnLoad", EventArgs.Empty);
        }

        [Fact]
        public void UnlicensedExtenderShowsTheNoticeAndNoClientComponent()
        {
            Start();
            var control = Declared(new PriradorFormExtenderUserControl());
            control.AppRelativeTemplateSourceDirectory = "~/_controltemplates/15/PriradorFormExtender/";
            new Page { AppRelativeVirtualPath = "~/Lists/Orders/EditForm.aspx" }.Controls.Add(control);
            // CheckLicense returns false on this farm, the trial literal must contain "is
            // expired", and GetScriptDescriptors returns null, so no client component is
            // registered.
            Assert.False((bool)Call(control, "CheckLicense"));
            Assert.Contains("is expired", ((Literal)control.FindControl("ltTrialMessage")).Text);
            Assert.Null(control.GetScriptDescriptors());
        }

        [Fact]
        public void EnablingPutsTheWebPartOnTheThreeForms()
        {
            var list = Start();
            var web = list.ParentWeb;
            // One shared-scope web part manager each for the display, edit and new forms; each
            // gets a ListFormWebPart in zone Main before the extender is added.
            var forms = new[] { PAGETYPE.PAGE_DISPLAYFORM, PAGETYPE.PAGE_EDITFORM, PAGETYPE.PAGE_NEWFORM }
                .Select(t => web.GetFile(list.Forms[t].Url).GetLimitedWebPartManager(PersonalizationScope.Shared)).ToList();
            foreach (var form in forms) form.AddWebPart(new ListFormWebPart { ID = "ListForm" }, "Main", 0);
            var settings = Declared(new VFESettingsControl());
            // On the settings page's request (?ListId=), which the control reads.
            var page = new Page();
            typeof(Page).GetField("_request", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(page, HttpContext.Current.Request);
            page.Controls.Add(settings);
            // The add method is private and is invoked directly; afterwards each of the three
            // forms must hold exactly one FormExtenderWebPart.
            typeof(VFESettingsControl).GetMethod("AddExtenderToWPElevated", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(settings, null);
            Assert.Equal("Extender has been successfully added", ((Label)settings.FindControl("lbMessage")).Text);
            Assert.All(forms, form => Assert.Single(form.WebParts.Cast<object>().OfType<FormExtenderWebPart>()));
        }

        [Fact]
        public void SettingsPagesAreServed()
        {
            // The served farm's list id, as the host's list index shows it.
            var orders = Regex.Match(HostSite.Get("/ListPage.aspx"), @"Orders</a> \(\d+ items, id ([0-9a-f-]{36})").Groups[1].Value;
            // All four layouts pages take the same ListId; each check looks for content that only
            // the right list or page would render.
            Assert.Contains("Enable List Form Extender for this list", HostSite.Get("/_layouts/15/PriradorFormExtender/VFESettings.aspx?ListId=" + orders));
            Assert.Contains("Salary", HostSite.Get("/_layouts/15/PriradorFormExtender/VFETabSettings.aspx?ListId=" + orders));
            Assert.Contains("^\\d+$", HostSite.Get("/_layouts/15/PriradorFormExtender/VFEValidators.aspx?ListId=" + orders));
            Assert.Contains("Salary", HostSite.Get("/_layouts/15/PriradorFormExtender/VFEEditFieldSettings.aspx?ListId=" + orders));
        }

        /// <summary>The extender's licence notice (its image); the host's other parts show notices of their own.</summary>
        private const string Notice = "PriradorFormExtender/attention.gif";

        [Fact]
        public void EnableOnTheSettingsPagePutsTheExtenderOnTheItemForms()
        {
            // The Orders id is the 36-character Guid that follows "id " in the Orders entry of the
            // list index.
            var orders = Regex.Match(HostSite.Get("/ListPage.aspx"), @"Orders</a> \(\d+ items, id ([0-9a-f-]{36})").Groups[1].Value;
            var settings = "/_layouts/15/PriradorFormExtender/VFESettings.aspx?ListId=" + orders;
            // Before enabling, item 1's form must not show the notice image, so a later match can
            // only come from the extender.
            Assert.DoesNotContain(Notice, HostSite.Get("/ListPage.aspx?list=Orders&ID=1"));
            // Posting the status link switches the extender on; the same link then reads Disable.
            HostSite.Post(settings, HostSite.Get(settings), "$lbChangeFEStatus");
            Assert.Contains("Disable List Form Extender for this list", HostSite.Get(settings));
            // The item forms now hold the extender, which shows its own licence notice (unlicensed here).
            Assert.Contains(Notice, HostSite.Get("/ListPage.aspx?list=Orders&ID=1"));
            Assert.Contains(Notice, HostSite.Get("/ListPage.aspx?list=Orders"));
        }

        [Fact]
        public void NewTabIsStored()
        {
            var list = Start();
            // AddTab returns the new tab's id; a positive id plus a "Details" row from
            // LoadTabTable(listId, false) shows the tab was stored.
            var id = (int)H("AddTab", "Details", 1, list.ID.ToString());
            Assert.True(id > 0);
            Assert.Contains(((System.Data.DataTable)H("LoadTabTable", list.ID.ToString(), false)).Rows.Cast<System.Data.DataRow>(), r => (string)r["Title"] == "Details");
        }

        [Fact]
        public void ValidatorIsSaved()
        {
            Start();
            // AddValidator takes title, description and pattern; FindValidatorByTitle returns the
            // list item whose VValidatorRegex column must hold the pattern unchanged.
            Assert.True((bool)H("AddValidator", "Digits", "Digits only", "^[0-9]+$"));
            Assert.Equal("^[0-9]+$", ((SPListItem)H("FindValidatorByTitle", "Digits"))["VValidatorRegex"]);
        }

        [Fact]
        public void FieldSettingsAreReadBack()
        {
            var list = Start();
            Assert.True(SaveSalaryRule(list, "Managers"));
            // The rule's item id is found from the list id and field id, then read from the
            // settings list that GetSettingsList returns.
            var id = (int)H("GetFieldSettingsItemId", list.ID.ToString(), list.Fields.GetFieldByInternalName("Salary").Id.ToString());
            var item = ((SPList)H("GetSettingsList")).GetItemById(id);
            Assert.Equal("Managers", item["VEditAllowedGroups"]);
            Assert.Equal("Pay", item["VTooltip"]);
        }

        [Fact]
        public void AutocompleteFindsTheValuesThatBeginWithTheText()
        {
            // As the form's script calls it, on the served farm: its Orders list and the seeded Code column's id.
            var orders = Regex.Match(HostSite.Get("/ListPage.aspx"), @"Orders</a> \(\d+ items, id ([0-9a-f-]{36})").Groups[1].Value;
            // The JSON keys name the service's parameters; ASP.NET wraps the answer in {"d": ...},
            // and only "abc" and "abd", in that order, may come back for "ab".
            var found = HostSite.PostJson("/_vti_bin/PriradorFormExtender/VFEAutocomplete.asmx/SearchValues", "{\"searchString\":\"ab\",\"webUrl\":\"http://127.0.0.1:8080\",\"listId\":\""
                + orders + "\",\"fieldId\":\"{5a1c0de0-0000-4000-8000-000000000055}\",\"useAutosuggestion\":\"false\",\"showOnlyAllowedItems\":false}");
            Assert.Equal("{\"d\":[\"abc\",\"abd\"]}", found);
        }

        [Fact]
        public void FeatureAddsTheScriptHandlerAndDeactivationRemovesIt()
        {
            var list = Start();
            // Activation during Start must not have recorded any host errors.
            Assert.Empty(HostRuntime.Errors);
            var site = HostRuntime.Site;
            // Looks for web.config modifications owned by the extender's name; they must exist
            // after activation and be gone once the FeatureActivator feature is removed by id.
            Func<bool> has = () => site.WebApplication.WebConfigModifications.Any(m => m.Owner == "Prirador.SharePoint.FormExtender");
            Assert.True(has());
            Assert.Equal("Prirador List Form Extender", new ProductRegistration().GetProduct("Prirador.SharePoint.FormExtender.wsp").Name);
            site.Features.Remove(HostRuntime.Features.Single(f => f.ReceiverType == typeof(FeatureActivator)).Id);
            Assert.False(has());
        }
    }
}
