using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using Xunit;

namespace Prirador.SharePoint.TaggingFeature.Tests
{
    /// <summary>Served by the host: the settings page makes a tag list, the column page adds a tag column over it, the item form tags an item.</summary>
    public class HostPagesTests
    {
        private const string Settings = "/_layouts/TaggingFeature/TaggingSettings.aspx";

        [Fact]
        public void CloudOverADeletedTagListShowsItsWarning()
        {
            const string edit = "/WebPartPage.aspx?type=Prirador.SharePoint.TagCloudWebPart,+Prirador.SharePoint.TaggingFeature&edit=1";
            foreach (var name in new[] { "First", "Gone", "After" })
                try { HostSite.Post(Settings, HostSite.Get(Settings), "btnAddTagsList", "tbTagsListName", name); } catch (WebException) { }
            HostSite.Post(edit, HostSite.Get(edit), null, "ddListName", "Gone", "Apply", "Apply");
            // The row's delete icon, clicked: its __doPostBack call posts the grid and "DeleteItem$id".
            System.Action<string, string> delete = (page, name) =>
            {
                var click = Regex.Match(WebUtility.HtmlDecode(page), "Lists/" + name + "/TagsList.aspx.*?__doPostBack\\('([^']+)','(DeleteItem\\$\\d+)'\\)", RegexOptions.Singleline);
                try { HostSite.Post(Settings, page, null, "__EVENTTARGET", click.Groups[1].Value, "__EVENTARGUMENT", click.Groups[2].Value); } catch (WebException) { }
            };
            var drawn = HostSite.Get(Settings);
            // Another user deletes a list above it before the icon is clicked.
            delete(HostSite.Get(Settings), "First");
            delete(drawn, "Gone");
            Assert.Contains("tags list has been deleted", HostSite.Get(edit));
            Assert.Contains("Lists/After/TagsList.aspx", HostSite.Get(Settings));
        }

        [Fact]
        public void SettingsPageAndColumnPageMakeATagColumnThatCountsTheTags()
        {
            var page = HostSite.Get(Settings);
            // Saving redirects to SharePoint's site settings page, which the host does not serve.
            try { HostSite.Post(Settings, page, null, "tbHelpString", "Pick tags", "btn_Submit", "Save"); } catch (WebException) { }
            page = HostSite.Get(Settings);
            Assert.Contains("value=\"Pick tags\"", page);
            try { HostSite.Post(Settings, page, "btnAddTagsList", "tbTagsListName", "Colors"); } catch (WebException) { }
            Assert.Contains(">Colors<", HostSite.Get(Settings));

            const string column = "/ListPage.aspx?list=Documents+to+tag&newfield=TagField";
            page = HostSite.Get(column);
            Assert.Contains("<option value=\"Colors\">Colors</option>", page);
            HostSite.Post(column, page, null, "ColumnName", "TagField", "AddColumn", "OK");

            page = HostSite.Get("/ListPage.aspx?list=Documents+to+tag");
            Assert.Contains("tbTest", page);
            HostSite.Post("/ListPage.aspx?list=Documents+to+tag", page, null, "F_Title", "Offer", "tbTest", "red;blue", "Save", "Save");
            var tags = HostSite.Get("/ListPage.aspx?list=Colors");
            Assert.Contains(">red<", tags);
            Assert.Contains(">blue<", tags);
            // The item forms list the tag list's tags (TagLinkControl) for the picker.
            Assert.Contains("<span>red;</span>", HostSite.Get("/ListPage.aspx?list=Documents+to+tag&ID=1"));

            // The tag pages: every tag with its count, the items with a tag; the cloud shows its licence notice.
            Assert.Contains(">red</a></td><td>1<", HostSite.Get("/_layouts/TaggingFeature/AllTags.aspx?TagsList=Colors"));
            Assert.Contains(">Offer<", HostSite.Get("/_layouts/TaggingFeature/TagsBrowser.aspx?tag=red&list=Colors"));
            const string cloud = "/WebPartPage.aspx?type=Prirador.SharePoint.TagCloudWebPart,+Prirador.SharePoint.TaggingFeature";
            Assert.Contains("is expired", HostSite.Get(cloud));
            // Its editor part (ToolPart.ascx): the tag list and count; then the cloud links the list's tags.
            page = HostSite.Get(cloud + "&edit=1");
            HostSite.Post(cloud + "&edit=1", page, null, "ddListName", "Colors", "tbTagCount", "5", "Apply", "Apply");
            Assert.Contains("TagsBrowser.aspx?tag=red", HostSite.Get(cloud));

            // The column editor's other choice: a new tag list, made for the new column.
            HostSite.Post(column, HostSite.Get(column), null, "ColumnName", "Size tags", "TagsListSource", "CreateNewListRadioButton", "TagsListNameTextBoxR2", "Sizes", "AddColumn", "OK");
            Assert.Contains(">Sizes</a>", HostSite.Get("/ListPage.aspx"));

            // Deleting on the list page fires the delete receivers: a deleted tag leaves the items that had it (CleanTagInstances),
            // a deleted item takes its references from its tags, and a tag left with none goes (TagsDeleteReceiver).
            const string colors = "/ListPage.aspx?list=Colors", documents = "/ListPage.aspx?list=Documents+to+tag";
            HostSite.Post(colors, HostSite.Get(colors), null, "Delete2", "Delete");
            Assert.DoesNotContain("blue", HostSite.Get(documents));
            HostSite.Post(documents, HostSite.Get(documents), null, "Delete2", "Delete");
            Assert.DoesNotContain(">red<", HostSite.Get(colors));
        }
    }
}
