/*
 * Builds the subject and body of the e-mail sent to a task's newly assigned user. The constructor
 * fixes the single recipient and marks the notification as an assignee one. BuildMessage then
 * takes one of two paths. If the global configuration holds a template, it replaces each editable
 * span in it with the recipient name, board link, task link or editor name. If no template is set,
 * BuildEmail assembles a localized default text instead, and SetTestMessage supplies fixed
 * placeholder text.
 */
using System;
using System.Linq;
using System.Text;
using Microsoft.SharePoint;
using Prirador.KanbanTaskManager.Configuration;
using Prirador.KanbanTaskManager.Configuration.v3;
using Prirador.KanbanTaskManager.Helpers;
using Prirador.KanbanTaskManager.Notifications;

internal class AssigneeEmailNotification : ESPSendEmailHelper
{
    private BoardConfig _board;
    private SPItemEventProperties _itemProperties;
    private SPListItem _item;
    /// <summary>
    /// Only BuildEmail writes this flag, and it always sets it to false.
    /// </summary>
    private bool IsCustomTemplate;

    internal AssigneeEmailNotification(BoardConfig board, SPItemEventProperties itemEventProperties, SPListItem item, string toEmail, string baseUrl, bool notSend)
        : base(board, itemEventProperties, item, baseUrl, NotificationType.General)
    {
        Guard.ThrowIfNullOrEmpty(toEmail, "toEmail");
        // Names holds exactly this one address; BuildMessage and BuildEmail read it back with
        // First() as the recipient.
        base.Names = new[] { toEmail };
        _board = board;
        _itemProperties = itemEventProperties;
        _item = item;
        CancelSend = notSend;
        Boards = new System.Collections.Generic.List<BoardConfig>();
        // The base constructor received NotificationType.General, so this assignment replaces it
        // with Assignee after base construction.
        Notification = NotificationType.Assignee;
    }

    protected override void SetTestMessage(SPWeb SPWeb)
    {
        Body = "Test body";
        Subject = "Test subjct";
    }

    protected override void BuildMessage(SPWeb web)
    {
        Guard.ThrowIfNull(web, "SPWeb");
        GlobalConfigProvider userSettingsHelper = new GlobalConfigProvider(web);
        GlobalConfig globalSettings = userSettingsHelper.GetGlobalConfig();

        // A null, empty or whitespace-only template selects the built-in localized text in
        // BuildEmail.
        if (string.IsNullOrWhiteSpace(globalSettings.AssigneeNotificationMsg))
        {
            BuildEmail(web);
            return;
        }

        string itemName = GetSimpleTitleItemValue();
        Subject = string.Format(KanbanCulture.Localize("AssignedNotification_Subject", web.Language), itemName);
        Body = globalSettings.AssigneeNotificationMsg;

        // Each pass replaces one placeholder span. The loop ends when no marker remains, or when
        // SetSubject yields an empty label; that label returns at once, leaving any later
        // placeholders in Body unreplaced.
        while (Body.IndexOf("<span contenteditable") > -1)
        {
            string label = SetSubject(Body);
            string value = label;
            switch (label)
            {
                case "":
                    return;
                case "RecipientName":
                    value = GetRecipientName(web, this.Names.First());
                    break;
                case "BoardLink":
                    value = GetKanbanBoardLink(web, _board.Name);
                    break;
                case "TaskLink":
                    value = GetTaskLink();
                    break;
                case "EditorName":
                    value = _itemProperties.UserDisplayName;
                    break;
                // Unknown labels are still removed from the body, but their span becomes the
                // literal text "not defined".
                default:
                    value = "not defined";
                    break;
            }

            // The inherited start and end fields mark the text cut out. For example, with start 10
            // and end 40, the first 10 characters are kept, then the value, then everything from
            // index 40 onward.
            Body = Body.Substring(0, this.start) + value +
                   Body.Substring(end);

        }
    }


    protected void BuildEmail(SPWeb web)
    {
        string dbgStr = "BuildEmail Start; ";
        try
        {
            IsCustomTemplate = false;

            Guard.ThrowIfNull(web, "SPWeb");
            dbgStr += "GetItemTitle; ";
            string itemName = GetSimpleTitleItemValue();

            dbgStr += "Subject; ";
            Subject = string.Format(KanbanCulture.Localize("AssignedNotification_Subject", web.Language), itemName);

            dbgStr += "recipientName; ";
            String recipientName = GetRecipientName(web, this.Names.First());

            dbgStr += "editor; ";
            String editor = _itemProperties.UserDisplayName;


            dbgStr += "builder; ";
            StringBuilder sb = new StringBuilder();
            sb.Append(string.Format(KanbanCulture.Localize("AssignedNotification_Body_Hello", web.Language), recipientName));
            sb.Append(string.Format(KanbanCulture.Localize("AssignedrNotification_Body_Text", web.Language),
                GetTaskLink(), editor, GetKanbanBoardLink(web, _board.Name)));
            dbgStr += "Body; ";
            Body = sb.ToString();

            TraceProvider.WriteLogInfo(dbgStr);
        }
        catch (Exception exc)
        {
            // On any failure the body becomes the exception message and stack trace and the
            // subject a fixed error text, so the exception does not escape. The logged dbgStr
            // shows the last step reached.
            TraceProvider.WriteLogInfo("ErrLog:" + dbgStr);
            TraceProvider.WriteTrace(exc);
            Body = exc.Message + ": " + exc.StackTrace;
            Subject = "Error BuildEmail";
        }
    }
}
