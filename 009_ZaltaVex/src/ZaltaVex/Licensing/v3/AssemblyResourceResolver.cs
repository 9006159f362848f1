/*
 * Resolves a URI whose host names an assembly and whose path names an embedded resource, returning
 * a stream over that manifest resource. OpenStream loads the assembly by the host name. If that
 * load throws, it falls back to a case-insensitive scan of the assemblies already loaded in the
 * current AppDomain. It then turns the path into a dotted resource name and tries an exact lookup,
 * followed by a case-insensitive suffix match over every resource name. A missing assembly or
 * resource yields null; only a null URI throws.
 */
using System;
using System.IO;
using System.Reflection;

namespace ZaltaVex.Licensing.v3
{
    internal sealed class AssemblyResourceResolver : IWebResourceLoader
    {
        public AssemblyResourceResolver() { }

        public string Address => "asmres";

        public bool Navigate => true;

        /// <summary>
        /// Any non-null URI is accepted; whether the resource exists is only known when OpenStream
        /// runs.
        /// </summary>
        public bool TryNavigate(Uri uri)
        {
            if (uri == null)
                throw new ArgumentNullException(nameof(uri));
            return true;
        }

        public Stream OpenStream(Uri uri)
        {
            if (uri == null)
                throw new ArgumentNullException(nameof(uri));
            Assembly assembly = null;
            try
            {
                assembly = Assembly.Load(uri.Host);
                if (assembly == null)
                    return null;
            } catch { // Try the slower method if loading by name fails.
                try
                {
                    // A null from Assembly.Load returns null straight away; this scan runs only
                    // when the load throws.
                    var allAssemblies = AppDomain.CurrentDomain.GetAssemblies();
                    for (int i = 0; i < allAssemblies.Length; i++)
                    {
                        Assembly testAssembly = allAssemblies[i];
                        if (String.Compare(uri.Host, testAssembly.GetName().Name, true) == 0)
                        {
                            assembly = testAssembly;
                            break;
                        }
                    }
                    if (assembly == null)
                        return null;
                } catch {
                    return null;
                }
            }

            // Leading slashes and backslashes are skipped so that "/Images/logo.png" becomes
            // "Images/logo.png". The separators then become dots, giving "Images.logo.png", the
            // dotted form that manifest resource names use.
            int start = 0;
            for (; uri.PathAndQuery.Length > start && (uri.PathAndQuery[start] == '/' || uri.PathAndQuery[start] == '\\'); start++) { }
            string resourceName = uri.PathAndQuery.Substring(start);
            resourceName = resourceName.Replace('/', '.');
            resourceName = resourceName.Replace('\\', '.');
            var match = assembly.GetManifestResourceStream(resourceName);
            if (match != null)
                return match;
            // If no resource has that exact name, any resource whose name ends with it, ignoring
            // case, is accepted. For example, "Images.logo.png" finds "App.Images.logo.png". The
            // ending need not start at a dot, and the first match in GetManifestResourceNames
            // order wins.
            var allNames = assembly.GetManifestResourceNames();
            for (int i = 0; i < allNames.Length; i++)
            {
                if (allNames[i].Length >= resourceName.Length && String.Compare(allNames[i], allNames[i].Length - resourceName.Length, resourceName, 0, resourceName.Length, true) == 0)
                    return assembly.GetManifestResourceStream(allNames[i]);
            }
            return null;
        }
    }
}
