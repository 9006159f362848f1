using System.Text.RegularExpressions;
using Prirador.Tests.Common;
using Xunit;

namespace Prirador.RelatedItems.Tests
{
    /// <summary>
    /// From the host's list pages (the host's seed: Departments, and Staff items whose lookup Department points at one): the
    /// column added on the column page with its settings, then the item forms of Departments with the column's control.
    /// </summary>
    public class HostSiteTests
    {
        [Fact]
        public void ColumnAddedOnTheColumnPageShowsTheChildrenInTheItemForms()
        {
            var lists = HostSite.Get("/ListPage.aspx");
            var web = Regex.Match(lists, "Web id ([0-9a-f-]{36})").Groups[1].Value;
            var staff = Regex.Match(lists, @"Staff</a> \(\d+ items, id ([0-9a-f-]{36}), view ([0-9a-f-]{36})");
            var settings = "{\"WebId\":\"" + web + "\",\"ListId\":\"" + staff.Groups[1].Value + "\",\"FieldId\":\"3c9e1b7a-5d2f-4e60-9a8b-1f0d2c4e6a81\",\"ViewId\":\""
                           + staff.Groups[2].Value + "\",\"PerPage\":10,\"AllowAdd\":true}";
            const string column = "/ListPage.aspx?list=Departments&newfield=RelatedItemsField";
            HostSite.Post(column, HostSite.Get(column), null, "ColumnName", "Related", "P_JData", settings, "AddColumn", "OK");

            // The edit form of department 1: its child (Staff item 1) a row of the grid (the stand-in's default view has no
            // columns); unlicensed, the product's notice and no "add new".
            var edit = HostSite.Get("/ListPage.aspx?list=Departments&ID=1");
            Assert.Contains("relManager.editItem(event, this, &#39;Staff&#39;, &#39;Department&#39;,1,", edit);
            Assert.Contains("prirador-license", edit);
            Assert.DoesNotContain("ms-addnew", edit);

            // The grid alone, as the dialog opens it (?list=&fld=, and the item of ?ID=): in display mode, the child's row only.
            var departments = Regex.Match(lists, @"Departments</a> \(\d+ items, id ([0-9a-f-]{36})").Groups[1].Value;
            var grid = "/_layouts/15/prirador.relateditems/RelatedFieldList.aspx?list=" + departments + "&fld=Related&ID=1";
            const string row = "<tr class=\"[^\"]*ms-itmhover\">";
            Assert.Single(Regex.Matches(HostSite.Get(grid), row));

            // The "add new" dialog's page: the child list's form; its Save gives the new child the parent lookup.
            var add = "/_layouts/15/prirador.relateditems/addform.aspx?list=" + staff.Groups[1].Value + "&Mode=1&ParentFld=Department&ParentId=1";
            var dialog = HostSite.Get(add);
            Assert.DoesNotContain("ms-error", dialog);
            Assert.Contains("commitPopup({})", HostSite.Post(add, dialog, null, "F_Title", "Bo Lund", "SaveItem", "Save"));
            Assert.Equal(2, Regex.Matches(HostSite.Get(grid), row).Count);

            // The new form: Save runs the control's save handler (SaveNewItems), which saves the new parent.
            var form = HostSite.Get("/ListPage.aspx?list=Departments");
            Assert.Contains("prirador-license", form);
            HostSite.Post("/ListPage.aspx?list=Departments", form, null, "F_Title", "Design", "Save", "Save");
            Assert.Contains("Design", HostSite.Get("/ListPage.aspx?list=Departments"));
        }
    }
}
