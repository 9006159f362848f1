/*
 * Reads the title attribute of the assembly that contains this code.
 */
using System.Reflection;
using System.Web.UI;


using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint;
using ZaltaVex.Licensing.v3;

namespace Prirador.Licensing.Helpers
{
    public static class AssemblyHelper
    {       
        /// <summary>
        /// Gets name of assembly.
        /// </summary>
        internal static string GetAssemblyName()
        {
            Assembly oAssembly = Assembly.GetExecutingAssembly();
            object[] assemblyFvi = oAssembly.GetCustomAttributes(typeof(AssemblyTitleAttribute), false);
            // The title is returned only when exactly one AssemblyTitleAttribute is found; an
            // assembly without one yields null.
            if (assemblyFvi.Length == 1)
                return ((AssemblyTitleAttribute)assemblyFvi[0]).Title;
            return null;
        }
    }
}
