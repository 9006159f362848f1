using System;
using System.Diagnostics;
using System.Reflection;

namespace ZaltaVex.Licensing.v3
{
    /// <summary>
    /// Assembly name and version helpers. No copy holds the class; written from its callers
    /// (SecureLicenseManager, VersionLimit).
    /// </summary>
    public static class TypeHelper
    {
        /// <summary>The assembly's display name without its version, e.g. "Asm, Culture=neutral, PublicKeyToken=null".</summary>
        public static string GetNonVersionedAssemblyName(Assembly assembly)
        {
            AssemblyName name = assembly.GetName();
            name.Version = null;
            return name.FullName;
        }

        /// <summary>The assembly's file version, for limits that check it instead of the assembly version.</summary>
        public static LicenseVersion GetAssemblyVersion(Assembly assembly)
        {
            FileVersionInfo info = FileVersionInfo.GetVersionInfo(assembly.Location);
            return new LicenseVersion(new Version(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart, info.FilePrivatePart));
        }
    
        /// <summary>The type by its (assembly-qualified) name, looked for in every loaded assembly.</summary>
        public static Type FindType(string name, bool throwOnError)
        {
            Type type = Type.GetType(name, false);
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                if (type == null)
                    type = assembly.GetType(name, false);
            if (type == null && throwOnError)
                throw new TypeLoadException(name);
            return type;
        }
}
}
