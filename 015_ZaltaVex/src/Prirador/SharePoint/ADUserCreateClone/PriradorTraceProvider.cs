/*
 * Writes trace messages at Monitorable severity under the Web Parts category, with a tag derived
 * from "vucc". Each call creates and disposes its own TraceProvider. The two overloads differ only
 * in the fourth Write argument: either the caller's web part name or the fixed product name.
 */
namespace Prirador.SharePoint.ADUserCreateClone
{
	internal static class PriradorTraceProvider
	{
		private const string Tag = "vucc";
		private const string ExeName = "Prirador.SharePoint.ADUserCreateClone.dll";
		private const string ProductName = "Prirador AD User Create & Clone";
		private const string Category = "Web Parts";

		internal static void WriteTrace(string webPartName, string message)
		{
			using (TraceProvider provider = new TraceProvider())
			{
				provider.Write(TraceProvider.TagFromString(Tag), TraceProvider.TraceSeverity.Monitorable, ExeName, webPartName, Category, message);
			}
		}

		internal static void WriteTrace(string message)
		{
			using (TraceProvider provider = new TraceProvider())
			{
				provider.Write(TraceProvider.TagFromString(Tag), TraceProvider.TraceSeverity.Monitorable, ExeName, ProductName, Category, message);
			}
		}
	}
}
