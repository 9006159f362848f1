namespace Prirador.CA.WLM.Helpers
{
    /// <summary>The hidden helpers SubscriptionListProvisioning calls, written from its calls under their names (nothing decoded).</summary>
    internal static class ʦ
    {
        /// <summary>Runs the provisioning steps on the web with unsafe updates allowed.</summary>
        internal static void ɐ(Microsoft.SharePoint.SPWeb web, Extentions.LocalDelegate code)
        {
            web.UpdateAllowUnsafe(code);
        }
    }

    internal static class ʩ
    {
        /// <summary>Checks an argument for null.</summary>
        internal static void ɐ(object value, string name)
        {
            Checker.TestArgumentForNull(value, name);
        }
    }
}
