/*
 * Event signature for status changes, passing StatusEventArgs with the sender.
 */
namespace ZaltaVex.Licensing.v3;

internal delegate void StatusChangedHandler(object sender, StatusEventArgs e);
