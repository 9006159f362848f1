namespace Prirador.SharePoint.GanttView.Json
{
    /// <summary>Written from its caller (App.LoadSettings): reads the JSON of 058's configs over this part's JsonSerializer.</summary>
    internal static class JsonConvert
    {
        public static T DeserializeObject<T>(string json)
        {
            return JsonSerializer.FromJson<T>(json);
        }
    }
}
