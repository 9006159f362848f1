/*
 * Maps URIs to embedded resource streams: the host names an assembly and the path names a manifest
 * resource inside it. OpenStream loads the assembly by name. If loading throws, it falls back to a
 * case-insensitive search of the assemblies already loaded in the AppDomain. It then tries an
 * exact resource name before accepting a name that ends with the path.
 */
using System;
using System.IO;
using System.Reflection;

namespace ZaltaVex.Licensing.v3
{
    internal sealed class AssemblyResourceResolver : ILicenseSource
    {
        public AssemblyResourceResolver()
        { }

        public string Identifier
        {
            get { return "asmres"; }
        }

        public bool Navigate
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Accepts any non-null URI. OpenStream does the real filtering and returns null for an
        /// unknown assembly or resource.
        /// </summary>
        public bool CanHandle(Uri uri)
        {
            if (uri == null) throw new ArgumentNullException(nameof(uri));
            return true;
        }

        public Stream OpenStream(Uri uri)
        {
            if (uri == null) throw new ArgumentNullException(nameof(uri));
            Assembly assembly = null;
            try
            {
                // Assembly.Load throws when the name can't be resolved, which moves control to the
                // loaded-assembly search in the catch block.
                assembly = Assembly.Load(uri.Host);
                if (assembly == null)
                    return null;
            }
            catch
            {
                try
                {
                    var assemblies = AppDomain.CurrentDomain.GetAssemblies();
                    for (int i = 0; i < assemblies.Length; i++)
                    {
                        var asm = assemblies[i];
                        if (string.Compare(uri.Host, asm.GetName().Name, true) == 0)
                        {
                            assembly = asm;
                            break;
                        }
                    }
                    if (assembly == null)
                        return null;
                }
                catch
                {
                    return null;
                }
            }
            var pos = 0;
            while (pos < uri.PathAndQuery.Length && (uri.PathAndQuery[pos] == '/' || uri.PathAndQuery[pos] == '\\')) pos++;
            var resource = uri.PathAndQuery.Substring(pos);
            resource = resource.Replace('/', '.');
            resource = resource.Replace('\\', '.');
            var result = assembly.GetManifestResourceStream(resource);
            if (result != null)
                return result;

            // The fallback accepts any resource name that ends with the converted path, ignoring
            // case. For example, App.Data.key.xml matches Data.key.xml, and the first match in
            // manifest order wins.
            var names = assembly.GetManifestResourceNames();
            for (int i = 0; i < names.Length; i++)
            {
                var name = names[i];
                if (name.Length >= resource.Length && string.Compare(name, name.Length - resource.Length, resource, 0, resource.Length, true) == 0)
                    return assembly.GetManifestResourceStream(name);
            }
            return null;
        }
    }
}
