/*
 * Reads the title of the assembly that contains this code from its AssemblyTitle attribute.
 */
using Microsoft.SharePoint.Administration;

namespace Prirador.Licensing.Helpers
{
    public static class AssemblyHelper
    {
        /// <summary>
        /// Gets current assembly name 
        /// </summary>
        public static string GetAssemblyName()
        {
            // AssemblyTitleAttribute cannot be applied twice, so the length is 0 or 1, and 0
            // returns null.
            object[] attributes = System.Reflection.Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(System.Reflection.AssemblyTitleAttribute), false);
            // If exactly one title attribute was found on the assembly 
            if (attributes.Length == 1)
            {
                return ((System.Reflection.AssemblyTitleAttribute)attributes[0]).Title;
            }
            return null;
        }
    }
}
