/*
 * Four event handler signatures, each taking a sender plus LicenseValidationEventArgs,
 * ContextLimitEventArgs, CollectionChangeEventArgs or CollectionChangeArgs respectively.
 */
namespace ZaltaVex.Licensing.v3
{
    internal delegate void TrialEventHandler(object sender, LicenseValidationEventArgs e);
    internal delegate void ExpiryEventHandler(object sender, ContextLimitEventArgs e);
    internal delegate void ItemEventHandler(object sender, CollectionChangeEventArgs e);
    internal delegate void FeatureEventHandler(object sender, CollectionChangeArgs e);
}
