namespace Prirador.SocialAggregator.Helpers
{
    /// <summary>
    /// The part's localized texts by their keys (the web part's tool part titles), nowhere in the code: written from
    /// its callers. Read from the part's resources ($Resources:Prirador.SocialAggregator,Key) as ResourceHelper reads them.
    /// </summary>
    internal static class Feed
    {
        internal static string GetLocalizedValueString(string key)
        {
            return ResourceHelper.GetLocalizedString(key);
        }
    }
}
