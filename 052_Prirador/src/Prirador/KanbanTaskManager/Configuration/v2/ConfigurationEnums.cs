/*
 * Defines int-backed configuration enums for aggregate functions, double-click behaviour and how a
 * user is shown, each starting at zero.
 */
using System.Runtime.Serialization;

namespace Prirador.KanbanTaskManager.Configuration.v2
{
    public enum AggregateFunction : int
    {
        Sum = 0,
        Average = 1,
    }

    [DataContract]
    public enum DoubleClickBehaviour : int
    {
        None = 0,
        ViewForm = 1,
        EditForm = 2,
    }

    public enum ShowUserOptions : int
    {
        AvatarOnly = 0,
        FullNameOnly = 1,
        AvatarAndFullName = 2,
    }
}
