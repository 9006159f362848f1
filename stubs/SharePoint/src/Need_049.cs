// Stand-in for the SharePoint member part 049 (Social Aggregator) names: the web part property's friendly name
// (WSS 2 attribute, kept by SharePoint for old web parts). Not SharePoint.
namespace Microsoft.SharePoint.WebPartPages
{
    [System.AttributeUsage(System.AttributeTargets.Property)]
    public sealed class FriendlyNameAttribute : System.Attribute
    {
        public FriendlyNameAttribute(string friendlyName) { FriendlyName = friendlyName; }
        public string FriendlyName { get; }
    }
}
