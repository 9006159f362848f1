namespace Prirador.SharePoint.TaskManager
{
	/// <summary>
	/// Written from its callers (GanttWebPart, the data source template's ddlNewFormMode, whose item index is
	/// DataSourceConfig.NewFormMode): how the Gantt adds a task; the three Add modes have the web part send
	/// the list's form schema (NewFormSchema).
	/// </summary>
	internal static class NewFormModeType
	{
		public const int Browser = 0;
		public const int AddAll = 1;
		public const int AddTitle = 2;
		public const int AddContentType = 3;
	}
}
