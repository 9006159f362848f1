namespace Prirador.SharePoint.GanttView
{
    /// <summary>The keys of 056's TextResources (joined here) that only the Resource Utilization client reads.</summary>
    public partial class TextResources
    {
        public static string AppointmentsString => ResourceManager.GetString("AppointmentsString", resourceCulture);
        public static string DataSourceEditor_TitleName => ResourceManager.GetString("DataSourceEditor_TitleName", resourceCulture);
        public static string DataSourceEditor_DefaultDataSourceName => ResourceManager.GetString("DataSourceEditor_DefaultDataSourceName", resourceCulture);
    }
}
