/*
 * Reads the title attribute of the assembly running this code and returns its text, or null when
 * that assembly has no title attribute or has more than one.
 */
using System.Reflection;

namespace Prirador.Licensing.Helpers
{
    /// <summary>
    /// AssemblyHelper helper class
    /// </summary>
    public static class AssemblyHelper
    {
        /// <summary>
        /// Gets assembly name
        /// </summary>
        public static string GetAssemblyName()
        {
            object[] attributes = System.Reflection.Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyTitleAttribute), false);
            if (attributes.Length == 1)
            {
                return ((AssemblyTitleAttribute)attributes[0]).Title;
            }
            return null;
        }
    }
}
