/*
 * Defines three int-backed notification kinds, with General as the zero default.
 */
namespace Prirador.KanbanTaskManager.Notifications
{
    public enum NotificationType : int
    {
        General = 0,
        Comments = 1,
        Assignee = 2,
    }
}
