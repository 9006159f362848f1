/*
 * Extension methods that sort an SPList by its BaseTemplate into libraries, task lists and
 * calendars. Each is a switch that returns true only for the template values it lists, so lists
 * built on any other template, custom ones included, give false.
 */
using Microsoft.SharePoint;

namespace Prirador.SharePoint.FileDownloader
{
	public static class ListExtension
	{
		public static bool IsLibrary(this SPList list)
		{
			switch (list.BaseTemplate)
			{
				case SPListTemplateType.DocumentLibrary:
				case SPListTemplateType.PictureLibrary:
				case SPListTemplateType.WebPageLibrary:
				case (SPListTemplateType)700: // MySiteDocumentLibrary
					return true;
				default: return false;
			}
		}

		public static bool IsTasks(this SPList list)
		{
			switch (list.BaseTemplate)
			{
				case SPListTemplateType.Tasks:
				case SPListTemplateType.TasksWithTimelineAndHierarchy:
				case SPListTemplateType.GanttTasks:
				case SPListTemplateType.AdminTasks:
					return true;
				default: return false;
			}
		}

		public static bool IsCalendar(this SPList list)
		{
			switch (list.BaseTemplate)
			{
				case SPListTemplateType.Events:
				case (SPListTemplateType)421: // Holidays
					return true;
				default: return false;
			}
		}
	}
}
