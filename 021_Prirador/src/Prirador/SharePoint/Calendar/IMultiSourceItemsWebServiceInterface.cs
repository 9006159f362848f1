/*
 * The same pattern for items taken from several sources. LoadItems returns
 * MultiSourceCalendarEvent entries, create and update also take a sourceUid, and DeleteItem takes
 * no extentions argument.
 */
namespace Prirador.SharePoint.Calendar
{
    public interface IMultiSourceItemsWebServiceInterface
    {
        MultiSourceCalendarEvent[] LoadItems(string startDate, string endDate, object calendarExtension);
        void DeleteItem(string uid, object calendarExtension);
        void CreateItem(string title, string startDate, string endDate, string description, bool isAllDay, object extentions, string sourceUid, object calendarExtension);
        void UpdateItem(string uid, string title, string startDate, string endDate, string description, bool isAllDay, object extentions, string sourceUid, object calendarExtension);
    }
}
