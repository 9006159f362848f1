/*
 * Reads the title attribute of the executing assembly, for callers that need a display name for
 * this library.
 */
namespace Prirador.Licensing.Helpers
{
    using System.Reflection;
    using Microsoft.SharePoint.Administration;

    public static class AssemblyHelper
    {
        public static string GetAssemblyName()
        {
            var attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyTitleAttribute), false);
            // Null is returned unless exactly one title attribute is present.
            if (attributes.Length == 1)
            {
                return ((AssemblyTitleAttribute)attributes[0]).Title;
            }
            return null;
        }
    }
}
