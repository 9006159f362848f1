using System;
using System.IO;
using System.Reflection;

namespace ZaltaVex.Licensing.v3
{
	/// <summary>
	/// Internal class to support a resource URI that references the manifest
	/// resources of an assembly.
	/// </summary>
	internal sealed class AssemblyResourceHandler :
		ResourceUriScheme
	{
		/// <summary>
		/// Initializes a new instance of <see cref="AssemblyResourceHandler" />.
		/// </summary>
		public AssemblyResourceHandler()
		{}

		/// <summary>
		/// Gets the scheme name handled.
		/// </summary>
		public string Scheme 
		{ 
			get 
			{ 
				return "asmres"; 
			} 
		} 

		/// <summary>
		/// Indicates whether we need to permit uri navigation.
		/// </summary>
		/// <value>
		/// <see langword="true" />. This handler always returns true.
		/// </value>
		public bool Navigate
		{
			get
			{
				return true;
			}
		}

		/// <summary>
		/// Indicates whether the given URI is accepted.
		/// </summary>
		/// <param name="uri">The uri to check.</param>
		/// <returns>This method always returns true.</returns>
		/// <exception cref="ArgumentNullException">
		/// The <paramref name="uri" /> parameter is <see langword="null" />.
		/// </exception>
		public bool IsValidUri(Uri uri)
		{
			if(uri == null)
				throw new ArgumentNullException("uri");
			return true;
		}

		/// <summary>
		/// Opens the manifest resource.
		/// </summary>
		/// <param name="uri">The uri to get the resource for.</param>
		/// <returns>
		///		A <see cref="System.IO.Stream" /> object containing the manifest
		///		resource, or <see langword="null" /> if the <paramref name="uri"
		///		/> could not be resolved.
		///	</returns>
		public Stream GetResourceStream(Uri uri)
		{
			if(uri == null)
				throw new ArgumentNullException("uri");

			Assembly assembly = null;
			try
			{
				// The host is tried first as an assembly name to load. If the load throws, the
				// assemblies already loaded into the app domain are searched by name, ignoring
				// case.
				assembly = Assembly.Load(uri.Host);
				if (assembly == null)
					return null;
			}
			catch
			{
				// Could not be loaded so try to find in application domain.
				try
				{
					foreach(Assembly check in AppDomain.CurrentDomain.GetAssemblies())
					{
						if (string.Compare(uri.Host,check.GetName().Name,true) == 0)
						{
							assembly = check;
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

			int c=0;
			// Leading forward and back slashes are stripped. Separators are then turned into dots
			// to match manifest resource naming, so /Images/a.png becomes Images.a.png.
			while(uri.PathAndQuery.Length > c && 
				 (uri.PathAndQuery[c] == '/' || uri.PathAndQuery[c] == '\\'))
				c++;
			string path = uri.PathAndQuery.Substring(c);

			path = path.Replace('/','.');
			path = path.Replace('\\','.');

			Stream res = assembly.GetManifestResourceStream(path);
			if(res != null)
				return res;

			// If there is no exact match, the first resource whose name ends with the path,
			// ignoring case, is returned. For example, Images.a.png matches MyApp.Images.a.png.
			string[] names = assembly.GetManifestResourceNames();
			foreach(string s in names)
				if (s.Length >= path.Length)
				{
					if (string.Compare(s,s.Length-path.Length,
						path,0,path.Length,true) == 0)
						return assembly.GetManifestResourceStream(s);
				}
			return null;
		}
	}
}
