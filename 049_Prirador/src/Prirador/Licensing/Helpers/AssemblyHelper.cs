/*
 * Reads the Title attribute of the assembly running this code, returning null when it carries no
 * title attribute or more than one.
 */
using ZaltaVex.Licensing.v3;
using System.Reflection;

namespace Prirador.Licensing.Helpers
{
	public static class AssemblyHelper
	{

		public static string GetAssemblyName()
		{
			Assembly executingAssembly = Assembly.GetExecutingAssembly();
			object[] customAttributes = executingAssembly.GetCustomAttributes(typeof(AssemblyTitleAttribute), false);
			if (customAttributes.Length == 1)
			{
				return ((AssemblyTitleAttribute)customAttributes[0]).Title;
			}
			return null;
		}
	}
}
