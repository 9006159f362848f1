namespace Prirador.SharePoint.AlertsReceivers
{
    /// <summary>List and column names as SharePoint keeps them (static names without spaces, internal names with _x0020_); written from its callers.</summary>
    public static class ConfigListHelper
    {
        public static string DeleteSpaces(this string name)
        {
            return name.Replace(" ", "");
        }

        public static string ReplaceSpaces(this string name)
        {
            return name.Replace(" ", "_x0020_");
        }
    }
}
