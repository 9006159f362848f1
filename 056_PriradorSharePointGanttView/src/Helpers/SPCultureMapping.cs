namespace Prirador.SharePoint.GanttView.Helpers
{
    using System.Globalization;

    /// <summary>Written from its caller (App.InitCulture): the culture name of a SharePoint locale id.</summary>
    internal static class SPCultureMapping
    {
        public static string GetWindowsCulture(int lcid)
        {
            return CultureInfo.GetCultureInfo(lcid).Name;
        }
    }
}
