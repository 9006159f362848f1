/*
 * Contract for reading and changing calendar events through a web service. Dates are passed as
 * strings, update and delete find an event by uid, and every call also carries a calendarExtension
 * object.
 */
namespace Prirador.SharePoint.Calendar
{
    public interface IEventsWebServiceInterface
    {
        CalendarEvent[] LoadEvents(string startDate, string endDate, object calendarExtension);
        void DeleteEvent(string uid, object extentions, object calendarExtension);
        void CreateEvent(string title, string startDate, string endDate, string description, bool isAllDay, object extentions, object calendarExtension);
        void UpdateEvent(string uid, string title, string startDate, string endDate, string description, bool isAllDay, object extentions, object calendarExtension);
    }
}
