/*
 * Exposes the calendar data service to script clients as ASMX web methods that work with events
 * from several sources. Each method forwards to the shared base logic, and CreateDataSourceItem
 * wraps each loaded event in a MultiSourceCalendarEvent tagged with the ID of its source.
 */
using System.ComponentModel;
using System.Web;
using System.Web.Script.Serialization;
using System.Web.Services;
using System.Xml.Linq;

#region Using directives
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.Security;

#endregion

namespace Prirador.SharePoint.Calendar.DataSources
{
    [WebService(Namespace = "http://schemas.calendarvendor.example/calendar/2009")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [ToolboxItem(false)]
    [System.Web.Script.Services.ScriptService]
    public class DataServiceMds : DataServiceBase
    {
        public DataServiceMds() {}

		/// <summary>
		/// Copies each event field as is and adds the source ID string passed in by the base
		/// loader.
		/// </summary>
		protected override object CreateDataSourceItem(CalendarEvent item, string source)
		{
            return new MultiSourceCalendarEvent(item.Uid, item.Title, item.StartDate, item.EndDate, item.Description, item.IsAllDay, source, item.Extensions);
        }

        /// <summary>
        /// Only loading enables session state, which the base class's license check reads and
        /// writes.
        /// </summary>
        [WebMethod(EnableSession = true)]
        public MultiSourceCalendarEvent[] LoadEvents(
			string startDate,
			string endDate,
			object calendarExtension)
		{
			return base.LoadItemsInternal<MultiSourceCalendarEvent>(startDate, endDate, calendarExtension);
		}

        /// <summary>
        /// The target source comes from extensions: create compares it as a plain source ID string,
        /// while update and delete read its "ID" entry.
        /// </summary>
        [WebMethod]
        public void CreateEvent(
            string title,
            string startDate,
            string endDate,
            string description,
            bool isAllDay,
            object extensions,
            string sourceUid,
            object calendarExtension)
        {
            base.CreateItemInternal(title, startDate, endDate, description, isAllDay, extensions, calendarExtension);
        }

        [WebMethod]
        public void UpdateEvent(
			string uid,
			string title,
			string startDate,
			string endDate,
			string description,
			bool isAllDay,
			object extensions,
			string sourceUid,
			object calendarExtension)
        {
            base.UpdateItemInternal(uid, title, startDate, endDate, description, isAllDay, extensions, calendarExtension);
        }

        [WebMethod]
        public void DeleteEvent(string uid, object extensions, object calendarExtension)
        {
            DeleteItemInternal(uid, extensions, calendarExtension);
        }
    }
}
