/*
 * Returns the Title from the executing assembly's own AssemblyTitleAttribute, ignoring inherited
 * attributes; null comes back when the attribute is absent, since only an array of exactly one is
 * read.
 */
using System.Reflection;

namespace Prirador.Licensing.Helpers {
    public static class AssemblyHelper {

        internal static string GetAssemblyTitle() {
            // Get all Title attributes on this assembly
            Assembly assembly = Assembly.GetExecutingAssembly();
            object[] attributes;

            attributes = assembly.GetCustomAttributes(
                typeof(AssemblyTitleAttribute), false);
            if (attributes.Length == 1) {
                return ((AssemblyTitleAttribute)attributes[0]).Title;
            }
            return null;
        }
    }
}
