/*
 * Declares internal handler signatures for client requests, errors, responses and progress, each
 * pairing a sender with its own event-args type.
 */
namespace Prirador.SharePoint.GanttView.Controls.Gantt
{
    internal delegate void ClientRequestEventHandler(object sender, ClientRequestEventArgs args);
    internal delegate void ClientErrorEventHandler(object sender, ClientErrorEventArgs args);
    internal delegate void ClientResponseEventHandler(object sender, ClientResponseEventArgs args);
    internal delegate void ClientProgressEventHandler(object sender, ClientProgressEventArgs args);
}
