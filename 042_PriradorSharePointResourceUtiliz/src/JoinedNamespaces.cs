// Namespaces that the joined 056 and 029 property controls import and from which this build uses nothing
// (their calls are pointed at this part's loaders); each gets an empty marker so the imports resolve.
namespace Prirador.WebPartLib { internal static class JoinedNamespace { } }
namespace Prirador.SharePoint.GanttView.Service { internal static class JoinedNamespace { } }
namespace Prirador.SharePoint.GanttView.CrossOriginAJAX { internal static class JoinedNamespace { } }
namespace Prirador.SharePoint.GanttView.Taxonomy { internal static class JoinedNamespace { } }
namespace Prirador.SharePoint.FileUploader.Taxonomy { internal static class JoinedNamespace { } }
namespace Microsoft.SharePoint.Client { internal static class JoinedNamespace { } }
