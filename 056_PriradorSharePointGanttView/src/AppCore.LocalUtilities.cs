/*
 * Opens SharePoint list forms for a task from the Silverlight Gantt view by building a form
 * address and handing a JavaScript snippet to the host page through HtmlWindow.Eval. Each of the
 * three methods builds the address a different way. All three then inject the same script with a
 * different dialog title. That script defines onReturnCallback, which refreshes the page when the
 * dialog closes with OK. It then asks the page-scope function UseDialogsForFormsPages whether to
 * open an SP.UI.ModalDialog or to navigate the whole window with STSNavigate. The host page must
 * already have those SharePoint script functions loaded, or the evaluated script fails.
 */
using System;
using System.Windows.Browser;
using Prirador.SharePoint.GanttView.Controls.Gantt;

namespace Prirador.SharePoint.GanttView
{
	internal static class AppCore
	{
		/// <summary>
		/// Opens the form at DataSourceConfig.DispFormUrl for the given task, titled "Task View".
		/// </summary>
		public static void RequestTaskEdit(TaskInfo selectedTask)
		{
			if (selectedTask == null)
				throw new ArgumentNullException("selectedTask");

			// The owning MainPage is read from the task's "__RootVisual" entry, so the task must
			// carry that entry with a MainPage in it, or the cast throws.
			MainPage mpage = (MainPage)selectedTask["__RootVisual"];
			// The address has the form DispFormUrl?ID=<task ID>&source=<URL-encoded current page
			// address>, so the form returns to this page when it is closed.
			String callUrl = String.Format("{2}?ID={0}&source={1}", selectedTask.ID, HttpUtility.UrlEncode(HtmlPage.Document.DocumentUri.ToString()), mpage.DataSourceConfig.DispFormUrl);

			HtmlWindow hWnd = HtmlPage.Window;
			// Backslashes are doubled before quotes are escaped, so that the address can sit
			// inside a double-quoted JavaScript string literal without ending it early. Each call
			// redefines the global onReturnCallback.
			hWnd.Eval("function onReturnCallback(dialogResult, returnValue)" + Environment.NewLine +
"{" + Environment.NewLine +
"	if(dialogResult === SP.UI.DialogResult.OK)" + Environment.NewLine +
"	{" + Environment.NewLine +
"         SP.UI.ModalDialog.RefreshPage(SP.UI.DialogResult.OK);" + Environment.NewLine +
"    }" + Environment.NewLine +
"}" + Environment.NewLine +
@"var pageUrl = """ + callUrl.Replace("\\", "\\\\").Replace("\"", "\\\"") + @""";" + Environment.NewLine +
@"if(UseDialogsForFormsPages(pageUrl))" + Environment.NewLine +
"{" + Environment.NewLine +
@"var options = {
					url: pageUrl,
					autoSize: true,
					title: ""Task View"",
					showMaximized: false,
					allowMaximize: true,
					dialogReturnValueCallback: onReturnCallback
					};
					SP.UI.ModalDialog.showModalDialog(options);" + "} else {" + Environment.NewLine +
		@"	STSNavigate(pageUrl);" + Environment.NewLine +
"}");
		}

		/// <summary>
		/// Same flow as RequestTaskEdit, but it uses DataSourceConfig.EditFormUrl and the dialog
		/// title "Task Edit".
		/// </summary>
		public static void RequestTaskCreate(TaskInfo selectedTask)
		{
			if (selectedTask == null)
				throw new ArgumentNullException("selectedTask");

			MainPage mpage = (MainPage)selectedTask["__RootVisual"];
			String callUrl = String.Format("{2}?ID={0}&source={1}", selectedTask.ID, HttpUtility.UrlEncode(HtmlPage.Document.DocumentUri.ToString()), mpage.DataSourceConfig.EditFormUrl);

			HtmlWindow hWnd = HtmlPage.Window;
			hWnd.Eval("function onReturnCallback(dialogResult, returnValue)" + Environment.NewLine +
"{" + Environment.NewLine +
"	if(dialogResult === SP.UI.DialogResult.OK)" + Environment.NewLine +
"	{" + Environment.NewLine +
"         SP.UI.ModalDialog.RefreshPage(SP.UI.DialogResult.OK);" + Environment.NewLine +
"    }" + Environment.NewLine +
"}" + Environment.NewLine +
@"var pageUrl = """ + callUrl.Replace("\\", "\\\\").Replace("\"", "\\\"") + @""";" + Environment.NewLine +
@"if(UseDialogsForFormsPages(pageUrl))" + Environment.NewLine +
"{" + Environment.NewLine +
@"var options = {
					url: pageUrl,
					autoSize: true,
					title: ""Task Edit"",
					showMaximized: false,
					allowMaximize: true,
					dialogReturnValueCallback: onReturnCallback
					};
					SP.UI.ModalDialog.showModalDialog(options);" + "} else {" + Environment.NewLine +
		@"	STSNavigate(pageUrl);" + Environment.NewLine +
"}");
		}

		/// <summary>
		/// Opens the new-item form at newFormUrl, titled "New Task", optionally targeting a folder
		/// and a content type. Only newFormUrl is required.
		/// </summary>
		public static void RequestTaskAdd(String newFormUrl, String rootFolder, String contentTypeId)
		{
			if (newFormUrl == null)
				throw new ArgumentNullException("newFormUrl");

			// Only format slots 1 and 2 are used here, so the result is newFormUrl?Source=<encoded
			// page address>, with no ID.
			String callUrl = String.Format("{2}?Source={1}", string.Empty, HttpUtility.UrlEncode(HtmlPage.Document.DocumentUri.ToString()), newFormUrl);

			if (!String.IsNullOrEmpty(rootFolder))
			{
				// A leading slash is added when missing, so "Lists/Tasks/Sub" becomes
				// "/Lists/Tasks/Sub" before it is encoded into RootFolder.
				if (!rootFolder.StartsWith("/"))
					rootFolder = "/" + rootFolder;

				callUrl = callUrl + "&RootFolder=" + HttpUtility.UrlEncode(rootFolder);
			}

			// An empty or null content type adds nothing, and the form then uses the list's
			// default.
			if (!String.IsNullOrEmpty(contentTypeId))
			{
				callUrl = callUrl + "&ContentTypeId=" + HttpUtility.UrlEncode(contentTypeId);
			}

			HtmlWindow hWnd = HtmlPage.Window;
			hWnd.Eval("function onReturnCallback(dialogResult, returnValue)" + Environment.NewLine +
"{" + Environment.NewLine +
"	if(dialogResult === SP.UI.DialogResult.OK)" + Environment.NewLine +
"	{" + Environment.NewLine +
"         SP.UI.ModalDialog.RefreshPage(SP.UI.DialogResult.OK);" + Environment.NewLine +
"    }" + Environment.NewLine +
"}" + Environment.NewLine +
@"var pageUrl = """ + callUrl.Replace("\\", "\\\\").Replace("\"", "\\\"") + @""";" + Environment.NewLine +
@"if(UseDialogsForFormsPages(pageUrl))" + Environment.NewLine +
"{" + Environment.NewLine +
@"var options = {
					url: pageUrl,
					autoSize: true,
					title: ""New Task"",
					showMaximized: false,
					allowMaximize: true,
					dialogReturnValueCallback: onReturnCallback
					};
					SP.UI.ModalDialog.showModalDialog(options);" + "} else {" + Environment.NewLine +
		@"	STSNavigate(pageUrl);" + Environment.NewLine +
"}");
		}
	}
}
