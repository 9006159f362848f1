/*
 * Reads the executing assembly's AssemblyTitle attribute and returns its Title when exactly one is
 * present, otherwise null.
 */
using System.Reflection;

namespace Prirador.Licensing.Helpers
{
    public static class AssemblyHelper 
    {
        public static string GetAssemblyName()
        {
            var assemblyName =
                Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyTitleAttribute), false);

            return assemblyName.Length == 1 ? ((AssemblyTitleAttribute) assemblyName[0]).Title : null;
        }
    }
}
