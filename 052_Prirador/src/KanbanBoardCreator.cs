/*
 * Creates a Kanban board from a web request. The request body is parsed into a new-board model,
 * and the user must hold ManageLists permission. A versioned SharePoint task list is then built
 * with three added fields and a welcome item. That list is wrapped in a BoardConfig, whose JSON is
 * saved through the board returned by CreateBoard, and the original request body is written back
 * as the response. When the board name has four '$'-separated parts, the Priority and Status
 * choices are also rewritten and numbered demo tasks are seeded.
 */
using System;
using System.Linq;
using System.Web;
using Microsoft.SharePoint;
using Prirador.KanbanTaskManager.Configuration.v3;

class KanbanBoardCreator : ApiHandlerBase
{
    /// <summary>
    /// These fixed field IDs are put into the field XML below, so every board list gets its
    /// comments, labels and projects fields under the same IDs.
    /// </summary>
    private string notes_ID = "{B0294BAA-98E3-47E6-ADF4-CFD28E5F9A1D}";
    private string labels_ID = "{cba7b30b-94c9-477f-af9b-c1948ebdc3f9}";
    private string projects_ID = "{A024659D-1C7C-4CF9-9593-07B884400B2C}";


    internal KanbanBoardCreator(HttpContext context)
        : base(context)
    { }

    protected override void ProcessRequest()
    {
        var BoardSettings = RequestBody;
        var newBoard = Prirador.KanbanTaskManager.Model.Boards.NewBoardModel.FromJson(BoardSettings);
        Guard.ThrowIfNull(newBoard, "NewBoardModel");
        SPWebExtensions.RunWithUnsafeUpdates(Web, () =>
        {
            // The permission check runs before anything is created. A user without ManageLists
            // gets a JSON error object and no list is made.
            if (!Web.DoesUserHavePermissions(SPBasePermissions.ManageLists))
            {
                WriteResponse("{\"err\":\"User does not have permissions to create a list\"}");
                return;
            }
            // The list must exist before the config, because BoardConfig is built around the new
            // SPList and its JSON is what gets saved next.
            var boardConfig = this.CreateNewBoardConfig(Web, newBoard.Name);
            this.CreateBoard(newBoard).SaveConfig(boardConfig.ToJson());
            // On success the response is the unchanged request body, not the saved config.
            WriteResponse(BoardSettings);
        });

    }



    private BoardConfig CreateNewBoardConfig(SPWeb web, string ListName)
    {
        Guard.ThrowIfNullOrEmpty(ListName, "ListName");

        return new BoardConfig(this.CreateBoardList(web, ListName));
    }


    private SPList CreateBoardList(SPWeb web, string ListName)
    {
        Guard.ThrowIfNullOrEmpty(ListName, "ListName");

        var guid = web.Lists.Add(ListName, string.Empty, SPListTemplateType.TasksWithTimelineAndHierarchy);
        var list = web.Lists[guid];
        list.EnableVersioning = true;
        // Display names are picked by culture name: "pl" gives Polish, "de" gives German, and any
        // other culture falls back to English. Internal names stay fixed, so later code can
        // address the fields the same way in every language.
        var KanbanCommentsTitle = (KanbanCulture.Culture.Name == "pl") ? "Komentarze do kart": (KanbanCulture.Culture.Name == "de") ? "Kanban Kommentare" : "Kanban Comments" ;
        var KanbanLabelsTitle = (KanbanCulture.Culture.Name == "pl") ? "Etykiety" : (KanbanCulture.Culture.Name == "de") ? "Etiketten" : "Labels";
        var KanbanDefaultLabel = (KanbanCulture.Culture.Name == "pl") ? "Domyślna" : (KanbanCulture.Culture.Name == "de") ? "Standard" : "Default";
        var KanbanProjectsTitle = (KanbanCulture.Culture.Name == "pl") ? "Projekt" : (KanbanCulture.Culture.Name == "de") ? "Projekt" : "Project";

        list.Fields.AddFieldAsXml("<Field Type='Note' RichText='TRUE'  RichTextMode='FullHtml'  AppendOnly='TRUE'  Name='KanbanComments' DisplayName='" + KanbanCommentsTitle + "' InternalName='KanbanComments' StaticName='KanbanComments' ID='" + notes_ID + "' AllowDeletion='TRUE' />", false, SPAddFieldOptions.AddFieldInternalNameHint);
        list.Fields.AddFieldAsXml("<Field Type='MultiChoice' DisplayName='"+KanbanLabelsTitle+"' Required='FALSE' FillInChoice='FALSE' ID='" + labels_ID + "' InternalName='KanbanLabels'  StaticName='KanbanLabels' Name='KanbanLabels'><Default></Default><CHOICES><CHOICE>" + KanbanDefaultLabel + " </CHOICE></CHOICES></Field>", false, SPAddFieldOptions.AddFieldInternalNameHint);
        list.Fields.AddFieldAsXml("<Field Type='Choice' DisplayName='" + KanbanProjectsTitle + "' Required='FALSE' FillInChoice='TRUE' ID='" + projects_ID + "' InternalName='KanbanProjects' StaticName='KanbanProjects' Name='KanbanProjects'><Default></Default><CHOICES><CHOICE>Internal project</CHOICE><CHOICE>External project</CHOICE></CHOICES></Field>", false, SPAddFieldOptions.AddFieldInternalNameHint);


        if (list.Fields.ContainsField("ParentID"))
        {
            var parentLookupField = FieldHelper.GetFieldByInternalName(list.Fields, "ParentID") as SPFieldLookup;

            // The built-in parent lookup is pointed at Title, so a parent shows as its task title.
            parentLookupField.LookupField = "Title";
            parentLookupField.Update();
        }
        list.Update();
        var demoItem = list.AddItem();
        demoItem["Title"] = (KanbanCulture.Culture.Name == "pl") ? "Przykładowe zadanie" : (KanbanCulture.Culture.Name == "de") ? "Willkommen bei Prirador Kanban" : "Welcome To Prirador Kanban";
        // AssignedTo is filled only when a current user is known, so the welcome item can still be
        // saved without one.
        if (web.CurrentUser != null)
        {
            demoItem["AssignedTo"] = web.CurrentUser.ID;
        }
        demoItem["KanbanLabels"] = KanbanDefaultLabel;
        demoItem["KanbanProjects"] = "Internal project";
        demoItem["Body"] = "To access the advanced functionality, open the Board Settings via Edit Board button.<br/>\r\n" +
                                "                                    <br/>\r\n" +
                                "                                    You can:<br/>\r\n" +
                                "                                    1.Change the column and Swimlane field, apply the specific SharePoint View as a Default task filter(Board settings)<br/>\r\n" +
                                "                                    2.Remove specific Swimlanes or columns, change the order(Board settings)<br/>\r\n" +
                                "                                    3.Create flexible color-coding rules(Card settings)<br/>\r\n" +
                                "                                    4.Create custom notifications, turn the notifications off(Advanced)<br/>\r\n" +
                                "                                    5.Create automated conditional Actions(Advanced)<br/>\r\n" +
                                "                                    6.Change a field that is selected as a Parent(Advanced).";
        demoItem.Update();

        // A name such as "10$3$x$y" gives tasksCount 10 and columnsCount 3. Only the first two
        // parts are read.
        if (ListName.Split('$').Length == 4)
        {
            var newBoardInfoHeader = ListName.Split('$');
            try
            {
                int tasksCount = Convert.ToInt32(newBoardInfoHeader[0]);
                int columnsCount = Convert.ToInt32(newBoardInfoHeader[1]);

                var priority = (SPFieldChoice)list.Fields.TryGetFieldByStaticName("Priority");
                priority.Choices.Clear();
                var Id = 1;
                // This maps an array of columnsCount empty slots to "Priority1".."PriorityN". Id
                // counts up once per element as ToArray runs. With columnsCount 3 the choices are
                // Priority1, Priority2 and Priority3.
                var prioritychoices = new[] { new string[columnsCount] }[0].Select(a => a = "Priority" + Id++).ToArray();
                priority.Choices.AddRange(prioritychoices);
                priority.Update();

                var status = (SPFieldChoice)list.Fields.TryGetFieldByStaticName("Status");
                status.Choices.Clear();
                Id = 1;
                var statuschoices = new[] { new string[columnsCount] }[0].Select(a => a = "Status" + Id++).ToArray();
                status.Choices.AddRange(statuschoices);
                status.Update();

                // With columnsCount 3, task i=4 gets Status index 4%3=1 ("Status2") and Priority
                // index (4/3)%3=1 ("Priority2"). Status cycles every task, and Priority steps once
                // per full row of columns.
                for (int i = 0; i < tasksCount; i++)
                {
                    var newTask = list.AddItem();
                    newTask["Title"] = "Demo task " + i + " (" + ListName + ")";
                    newTask["AssignedTo"] = web.CurrentUser.ID;
                    newTask["Priority"] = prioritychoices[i / columnsCount % columnsCount];
                    newTask["Status"] = statuschoices[i % columnsCount];
                    newTask.Update();
                }
            }
            catch { }
        }
        return list;
    }



}
