namespace Prirador.Helpers
{
    /// <summary>As declared in this part's src/ZaltaVex/Licensing/v3/EnterpriseLicensing.cs (whose other types are the
    /// licensing runtime's, built by 035; that file stays out).</summary>
    internal enum ValueMode : int
    {
        None = 0,
        Value = 1,
    }
}
