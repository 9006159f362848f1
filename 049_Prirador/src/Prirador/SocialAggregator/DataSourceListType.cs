namespace Prirador.SocialAggregator
{
    /// <summary>The kinds of feed source (written: no copy holds it; 021's DataSourceListType is another).</summary>
    public enum DataSourceListType
    {
        RSS,
        Twitter
    }
}
