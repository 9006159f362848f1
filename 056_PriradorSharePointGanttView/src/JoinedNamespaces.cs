// Namespaces that this part's files import and whose classes are built in 042 under 042's namespaces (the Lists.asmx
// messages, from 029); each gets an empty marker so the imports resolve.
namespace Prirador.SharePoint.GanttView.Services.Lists { internal static class JoinedNamespace { } }
