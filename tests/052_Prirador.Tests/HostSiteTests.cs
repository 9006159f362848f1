using System.Text.RegularExpressions;
using Prirador.Tests.Common;
using Xunit;

namespace Prirador.KanbanTaskManager.Tests
{
    /// <summary>Served by the host: a new board made for the part on the host's web part page, which is a page of the site.</summary>
    public class HostSiteTests
    {
        [Fact]
        public void NewBoardIsKeptInThePartOfTheWebPartPage()
        {
            HostSite.Get("/WebPartPage.aspx?type=Prirador.KanbanTaskManager.KanbanWebPart,+Prirador.KanbanTaskManager");
            const string board = "{\"listName\":\"Board1\",\"source\":\"/WebPartPage.aspx\",\"webpartID\":\"WebPart1\"}";
            Assert.Equal(board, HostSite.PostJson("/_layouts/15/Prirador.KanbanTaskManager/api/boards.ashx", board));
            // The board's data is read through the configuration kept in the page's part.
            var rows = HostSite.PostJson("/_layouts/15/Prirador.KanbanTaskManager/api/kanbandata.ashx?c=GetRows&kbSource=/WebPartPage.aspx&webPartId=WebPart1",
                "{\"filter\":{\"filters\":[],\"swimlane\":{\"InternalName\":\"\"}},\"connection\":{\"connectionClause\":\"\"},\"searchKey\":\"\"}");
            Assert.StartsWith("{\"rows\":[{\"IsDefault\":true,", rows);
        }

        [Fact]
        public void WelcomeCardOfANewBoardNamesTheCurrentUser()
        {
            HostSite.Get("/WebPartPage.aspx?type=Prirador.KanbanTaskManager.KanbanWebPart,+Prirador.KanbanTaskManager");
            HostSite.PostJson("/_layouts/15/Prirador.KanbanTaskManager/api/boards.ashx", "{\"listName\":\"Board2\",\"source\":\"/WebPartPage.aspx\",\"webpartID\":\"WebPart1\"}");
            // The new board's task list and its view, as the list page names them.
            var list = Regex.Match(HostSite.Get("/ListPage.aspx"), @"Board2</a> \(1 items, id ([\w-]+), view ([\w-]+)\)");
            Assert.True(list.Success);
            var items = HostSite.Get("/_layouts/Prirador.KanbanTaskManager/services/GetItems.aspx?listId=" + list.Groups[1] + "&viewId=" + list.Groups[2]
                + "&includeFolder=false&choicesFieldId=c15b34c3-ce7d-490a-b133-3f4de8801b76&titleFieldId=fa564e0f-0c70-4ab9-b863-0177e6ddd247&userFieldId=53101f38-dd2e-458c-b245-0c236cc13d1a&shortDescFieldId=null");
            // Its one card, the welcome card, is assigned to the user who made the board (set by the user's ID).
            Assert.EndsWith("\"Users\":[\"System Account\"]}]", items);
        }
    }
}
