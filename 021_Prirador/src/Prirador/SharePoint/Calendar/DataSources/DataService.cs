/*
 * Exposes calendar events as an ASP.NET web service that browser script can call. Each load,
 * create, update and delete request is passed straight to the matching inherited ...Internal
 * method, together with the raw date strings and the untyped extension objects. This class does no
 * parsing or checking of its own.
 */
using System.Web.Services;
using Microsoft.SharePoint;
using System.Web.Script.Serialization;
using System.Web.Script.Services;
using System.ComponentModel;
using Prirador.SharePoint.Calendar.Spfx;
using System.Web;

namespace Prirador.SharePoint.Calendar.DataSources
{
	[WebService(Namespace = "http://schemas.example/calendar/2009")]
	[WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
	[ToolboxItem(false)]
	[ScriptService]
	public class DataService : DataServiceBase, IEventsWebServiceInterface
	{
		public DataService()
		{
		}

		#region DataService Internals

		/// <summary>
		/// Ignores source and returns the event unchanged, with no conversion to another item type.
		/// </summary>
		protected override object CreateDataSourceItem(CalendarEvent item, string source) { return item; }


		#endregion


		#region IEventsWebServiceInterface Members
        /// <summary>
        /// Only this method enables session state. The three write methods run without access to
        /// the ASP.NET session.
        /// </summary>
        [WebMethod(EnableSession = true)]
        public CalendarEvent[] LoadEvents(string startDate, string endDate, object calendarExtension)
		{
			return LoadItemsInternal<CalendarEvent>(startDate, endDate, calendarExtension);
		}
		[WebMethod]
		public void CreateEvent(string title, string startDate, string endDate, string description, bool isAllDay, object extensions, object calendarExtension)
		{
			CreateItemInternal(title, startDate, endDate, description, isAllDay, extensions, calendarExtension);
		}
		[WebMethod]
		public void UpdateEvent(string uid, string title, string startDate, string endDate, string description, bool isAllDay, object extensions, object calendarExtension)
		{
			UpdateItemInternal(uid, title, startDate, endDate, description, isAllDay, extensions, calendarExtension);
		}
		[WebMethod]
		public void DeleteEvent(string uid, object extensions, object calendarExtension)
		{
			DeleteItemInternal(uid, extensions, calendarExtension);
		}
		#endregion
	}
}
