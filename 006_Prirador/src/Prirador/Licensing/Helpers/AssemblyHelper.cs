/*
 * Reads the title from the AssemblyTitleAttribute of the assembly that contains this code.
 */
using System.Reflection;
using System.Windows;

namespace Prirador.Licensing.Helpers
{
    public static class AssemblyHelper
    {
        internal static string AssemblyTitle
        {
            get
            {    
                Assembly assembly = Assembly.GetExecutingAssembly();
                object[] attributes = assembly.GetCustomAttributes(typeof(AssemblyTitleAttribute), false);
                // The result is null unless exactly one title attribute is declared directly on
                // the assembly.
                if (attributes.Length == 1)
                {
                    return ((AssemblyTitleAttribute)attributes[0]).Title;
                }
                return null;            
            }
        }       
    }
}
