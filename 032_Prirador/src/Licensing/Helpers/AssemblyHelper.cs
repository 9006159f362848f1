/*
 * Reads the title from the AssemblyTitleAttribute of the assembly holding this code, and returns
 * null when that attribute is absent.
 */
using System.Reflection;

namespace Prirador.Licensing.Helpers
{
	public static class AssemblyHelper
	{
		internal static string GetAssemblyTitle()
		{
			Assembly assembly = Assembly.GetExecutingAssembly();
			object[] attributes = assembly.GetCustomAttributes(typeof(AssemblyTitleAttribute), false);
			if (attributes.Length == 1)
			{
				return ((AssemblyTitleAttribute)attributes[0]).Title;
			}
			return null;
		}
	}
}
