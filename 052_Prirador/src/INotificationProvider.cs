using System.Collections.Generic;
using Prirador.KanbanTaskManager.Configuration.v3;

/// <summary>Builds the notifications of one item event for a board (InternalContracts.cs holds it among licensing contracts that stay out).</summary>
internal interface INotificationProvider
{
    IEnumerable<IBoardSettings> BuildNotifications(string listName, BoardConfig config);
}
