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
    }
}
