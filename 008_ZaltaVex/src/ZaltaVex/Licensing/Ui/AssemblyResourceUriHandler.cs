using System;
using System.IO;
using System.Reflection;

namespace ZaltaVex.Licensing.Ui
{
	/// <summary>
	/// Serves embedded resources for asmres URIs. The host names the assembly and the path names
	/// the resource.
	/// </summary>
	sealed class AssemblyResourceUriHandler : UriHandlerBase
	{
		public AssemblyResourceUriHandler ()
		{
		}
		#region UriHandlerBase Members

		public string Scheme
		{
			get { return "asmres"; }
		}

		public bool Navigate
		{
			get { return true; }
		}

		public bool CanNavigate (Uri uri)
		{
			if (uri == null)
				throw new ArgumentNullException ("uri");
			return true;
		}

		public Stream OpenResource (Uri uri)
		{
			if (uri == null)
				throw new ArgumentNullException ("uri");

			Assembly assembly = null;
			try
			{
				assembly = Assembly.Load (uri.Host);
				if (assembly == null)
					return null;
			}
			catch
			{
				try
				{
					Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies ();
					foreach (Assembly asm in assemblies)
					{
						if (string.Compare (uri.Host, asm.GetName ().Name, true) == 0)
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

			// Determine the name of the resource within the assembly
			int index = 0;
			// Leading slashes are stripped and separators become dots, so /Images/logo.png becomes
			// Images.logo.png.
			while (uri.PathAndQuery.Length > index && (uri.PathAndQuery[index] == '/' || uri.PathAndQuery[index] == '\\'))
				index++;
			string name = uri.PathAndQuery.Substring (index);
			name = name.Replace ('/', '.');
			name = name.Replace ('\\', '.');

			Stream stream = assembly.GetManifestResourceStream (name);
			if (stream != null)
				return stream;

			// If we're here, there's a chance that, for example because of namespaces, the resource
			// requested is not the complete resource name - go through all resources and see which
			// one matches the requested name
			string[] resources = assembly.GetManifestResourceNames ();
			foreach (string r in resources)
			{
				// A case-insensitive suffix match is accepted, so Lib.Images.logo.png matches. The
				// first match in manifest order wins.
				if (r.Length >= name.Length && string.Compare (r, r.Length - name.Length, name, 0, name.Length, true) == 0)
					return assembly.GetManifestResourceStream (r);
			}
			return null;
		}

		#endregion
	}
}
