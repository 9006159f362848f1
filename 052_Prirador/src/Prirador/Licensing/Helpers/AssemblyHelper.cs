using System.Reflection;

namespace Prirador.Licensing.Helpers
{
	public static class AssemblyHelper
	{
		/// <summary>
		/// Gets assembly name of the currently executing code block
		/// </summary>
		public static string GetAssemblyName()
		{
			object[] attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyTitleAttribute), false);
			// Null unless exactly one AssemblyTitleAttribute is present.
			return attributes.Length == 1 ? ((AssemblyTitleAttribute)attributes[0]).Title : null;
		}
	}
}
