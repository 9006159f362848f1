/*
 * Contract for board settings that are set up from a SharePoint SPWeb through Initialize; it
 * exposes names, title, a read-only priority, board configurations and a notification type.
 */
using System.Collections.Generic;
using Microsoft.SharePoint;
using Prirador.KanbanTaskManager.Configuration.v3;
using Prirador.KanbanTaskManager.Notifications;

internal interface IBoardSettings
{
    IEnumerable<string> Names { get; set; }

    string Title { get; set; }

    void Initialize(SPWeb web);

    int Priority { get; }

    List<BoardConfig> Boards { get; set; }

    NotificationType Notification { get; set; }
}
