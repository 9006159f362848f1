/*
 * Tests the tagging feature in-process on the host farm built from HostSite's prepared folder.
 * Each test calls Start, which brings up the runtime and sets the static HTTP and site contexts
 * that the feature code reads. The tests then work through Helper, TagField and the suggestion
 * service, and check the tags list and the tagged items. Parallel runs are disabled because these
 * contexts and the host runtime are shared by the whole process.
 */
using System;
using System.IO;
using System.Linq;
using System.Web;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Prirador.Licensing.Registration;
using Prirador.SharePoint.TaggingFeature;
using SharePointHost;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Prirador.SharePoint.TaggingFeature.Tests
{
    /// <summary>The Tagging feature's jobs on the host's farm (this part's features). The licence check only adds a banner.</summary>
    public class TaggingTests
    {
        /// <summary>
        /// Prepares the folder, starts the host at the address web.config was laid out with, and
        /// makes the root web current.
        /// </summary>
        private static SPWeb Start()
        {
            var root = HostSite.Prepare();
            HostRuntime.Start(root, "http://127.0.0.1:8080");
            // Points the app domain's virtual root "/" at the prepared folder for code that maps
            // virtual paths to files.
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
            AppDomain.CurrentDomain.SetData(".appPath", root + Path.DirectorySeparatorChar);
            SPContext.Current = new SPContext(HostRuntime.Site, HostRuntime.Site.RootWeb);
            // A request for the site root gives the feature code a current HttpContext; the
            // response writes into a buffer that nothing reads.
            HttpContext.Current = new HttpContext(new HttpRequest("", "http://127.0.0.1:8080/", ""), new HttpResponse(new StringWriter()));
            return HostRuntime.Site.RootWeb;
        }

        [Fact]
        public void ActivationMakesTheListsAndTheDelimiter()
        {
            var web = Start();
            // Errors here would come from feature activation during start, so none may be
            // recorded.
            Assert.Empty(HostRuntime.Errors);
            Assert.NotNull(web.Lists.TryGetList(TaggingResources.TagListsList));
            Assert.NotNull(web.Lists.TryGetList(TaggingResources.TaggingSettingsList));
            Assert.Equal(";", Helper.GetSettingsValueNoContext(TaggingResources.FldDelimitor, web));
            Assert.Equal("Prirador Tag Cloud Web Part", new ProductRegistration().GetProduct("Prirador.SharePoint.TaggingFeature.wsp").Name);
        }

        [Fact]
        public void SavingTwoTagsAddsTwoCountedTags()
        {
            var web = Start();
            var tags = new Helper().CreateTagsList("Topics", web, true);
            Helper.AddEditTagInstance("a;b", tags, ";", SPControlMode.New, "");
            // Splitting "a;b" on ";" gives two tags, and each is counted once.
            Assert.Equal(new[] { "a", "b" }, tags.Items.Cast<SPListItem>().Select(i => i.Title).OrderBy(t => t).ToArray());
            Assert.All(tags.Items.Cast<SPListItem>(), i => Assert.Equal("1", Convert.ToString(i[TaggingResources.TagsCounter])));
        }

        [Fact]
        public void TagListWithoutANameIsRefused()
        {
            var web = Start();
            var lists = web.Lists.Count;
            Assert.Throws<SPException>(() => new Helper().CreateTagsList("", web, false));
            // The list count is unchanged, so the refused call leaves no partial list behind.
            Assert.Equal(lists, web.Lists.Count);
        }

        /// <summary>A list with a tag column over the Topics tags, and one item tagged with these tags.</summary>
        private static SPListItem Tagged(SPWeb web, SPList tags, string value)
        {
            // The seeded list, which holds the single item "Plan".
            var list = web.Lists["Documents to tag"];
            var field = new TagField(list.Fields, "TagField", "TagField") { TagsListProperty = tags.Title };
            list.Fields.Add(field);
            // OnAdded is called explicitly after Add, so the field's own setup for being added
            // runs here.
            field.OnAdded(SPAddFieldOptions.Default);
            // The tags are registered in the tags list, which sets their counters, before the item
            // stores them.
            Helper.AddEditTagInstance(value, tags, ";", SPControlMode.New, "");
            var item = list.Items.Cast<SPListItem>().Single();
            // Two columns: the tags text first, then the list's default view URL.
            var tagValue = new SPFieldMultiColumnValue(2);
            tagValue[0] = value;
            tagValue[1] = list.DefaultViewUrl;
            item["TagField"] = tagValue;
            item.Update();
            return item;
        }

        /// <summary>
        /// Re-reads the item by ID, so the value shows what the tags list's handlers wrote rather
        /// than the copy the test holds.
        /// </summary>
        private static string TagsOf(SPListItem item) { return ((SPFieldMultiColumnValue)item.ParentList.GetItemById(item.ID)["TagField"])[0]; }

        [Fact]
        public void DeletedTagLeavesTheItems()
        {
            var web = Start();
            var tags = new Helper().CreateTagsList("Topics", web, true);
            var item = Tagged(web, tags, "a;b;");
            Helper.GetItemByTitle(tags, "a").Delete();
            // Deleting tag "a" from "a;b;" leaves the item with "b;".
            Assert.Equal("b;", TagsOf(item));
        }

        [Fact]
        public void RenamedTagIsRewrittenInTheItems()
        {
            var web = Start();
            var tags = new Helper().CreateTagsList("Topics", web, true);
            var item = Tagged(web, tags, "a;b;");
            var tag = Helper.GetItemByTitle(tags, "b");
            tag["Title"] = "zz";
            tag.Update();
            // Renaming "b" to "zz" turns "a;b;" into "a;zz;".
            Assert.Equal("a;zz;", TagsOf(item));
        }

        [Fact]
        public void DeletedItemLowersTheCounters()
        {
            var web = Start();
            var tags = new Helper().CreateTagsList("Topics", web, true);
            var item = Tagged(web, tags, "a;b;");
            // Saving "a;" again raises the counter of a to 2, while b stays at 1.
            Helper.AddEditTagInstance("a;", tags, ";", SPControlMode.New, "");
            // Deleting the item lowers each of its tags by one: a goes from 2 to 1 and b from 1 to
            // 0, and a tag at zero is expected to be gone.
            item.Delete();
            Assert.Equal("1", Convert.ToString(Helper.GetItemByTitle(tags, "a")[TaggingResources.TagsCounter]));
            Assert.Null(Helper.GetItemByTitle(tags, "b"));
        }

        [Fact]
        public void ItemWithoutTagsIsDeleted()
        {
            var web = Start();
            var list = web.Lists["Documents to tag"];
            var field = new TagField(list.Fields, "TagField", "TagField") { TagsListProperty = new Helper().CreateTagsList("Topics", web, true).Title };
            list.Fields.Add(field);
            field.OnAdded(SPAddFieldOptions.Default);
            // The item never received a tag value, and deleting it must still succeed with the tag
            // field present.
            list.Items.Cast<SPListItem>().Single().Delete();
            Assert.Empty(list.Items.Cast<SPListItem>());
        }

        [Fact]
        public void CloudTagSizeFollowsItsCount()
        {
            var tag = new WebPartTag { Count = 6, MinCount = 2, MaxCount = 10, MinFont = 10, MaxFont = 20 };
            // The count 6 lies halfway between 2 and 10, and the expected 15 lies halfway between
            // the fonts 10 and 20.
            Assert.Equal(15, tag.FontSize);
        }

        [Fact]
        public void SuggestionGivesTheTagsThatBeginWithTheText()
        {
            var web = Start();
            var tags = new Helper().CreateTagsList("Topics", web, true);
            Helper.AddEditTagInstance("abc;abd;xyz", tags, ";", SPControlMode.New, "");
            // Only the tags that begin with "ab" are expected, in order and within a limit of 10,
            // so "xyz" is left out.
            Assert.Equal(new[] { "abc", "abd" }, new TagsSuggestion().GetTags("ab", 10, new TagSuggestionContextKey("Topics", "10")));
        }
    }
}
