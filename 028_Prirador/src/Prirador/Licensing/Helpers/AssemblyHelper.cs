/*
 * Returns the Title from the executing assembly's AssemblyTitleAttribute, or null when that
 * attribute is not present exactly once.
 */
using System.Reflection;
using System.Reflection.Emit;
namespace Prirador.Licensing.Helpers
{
    public static class AssemblyHelper
    {
        public static string GetAssemblyName()
        {

            // GetExecutingAssembly is the assembly containing this helper, so any caller gets this
            // assembly's title, not its own.
            object[] attribs = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyTitleAttribute), false);
            if (attribs.Length == 1) {
                return ((AssemblyTitleAttribute) attribs[0]).Title;
            }
            return null;
        }

    }
}
