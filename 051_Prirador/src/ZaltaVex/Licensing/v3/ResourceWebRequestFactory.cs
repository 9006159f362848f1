/*
 * Serves "asmres" URIs as streams over resources embedded in an assembly. The URI host names the
 * assembly and the path names the resource. GetStream loads the assembly by name, and if that
 * throws it searches the assemblies already loaded in the current AppDomain, ignoring case. It
 * then turns the path into a dotted resource name and tries an exact match before a
 * case-insensitive suffix match. An assembly or resource that can't be found yields null rather
 * than an exception.
 */
using System;
using System.IO;
using System.Reflection;

namespace ZaltaVex.Licensing.v3
{
	/// <summary>
	/// This class allows resource files to be streamed from 
	/// an assembly prefixed with "asmres://".
	/// </summary>
	internal sealed class ResourceWebRequestFactory : IResourceStreamProvider
	{
		public ResourceWebRequestFactory()
		{
			
		}

		public string Scheme
		{
			get { return "asmres"; }
		}

		public bool Navigate
		{
			get { return true; }
		}

		/// <summary>
		/// Reports true for any non-null URI without looking anything up, so a missing resource
		/// only shows up as a null from GetStream.
		/// </summary>
		public bool CheckExists(Uri uri)
		{
			if(uri == null)
				throw new ArgumentNullException("uri");
			return true;
		}

		public Stream GetStream(Uri uri)
		{
			if(uri == null)
				throw new ArgumentNullException("uri");

			Assembly ass = null;
			try
			{
				ass = Assembly.Load(uri.Host);
				if(ass == null)
					return null;
			}
			catch
			{
				try
				{
					foreach(Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
					{
						if(String.Compare(uri.Host, asm.GetName().Name, true) == 0)
						{
							ass = asm;
							break;
						}
					}
					if(ass == null)
						return null;
				}
				catch
				{
					return null;
				}
			}

			int start = 0;
			while(uri.PathAndQuery.Length > start && (uri.PathAndQuery[start] == '/' || uri.PathAndQuery[start] == '\\'))
				start++;
			string resource = uri.PathAndQuery.Substring(start);
			resource = resource.Replace('/', '.');
			resource = resource.Replace('\\', '.');;
				
			Stream str = ass.GetManifestResourceStream(resource);
			if(str != null)
				return str;

			// Matches the name as a case-insensitive suffix, so "Images.logo.png" also finds a
			// resource stored with an extra prefix, such as "MyAsm.Images.logo.png"; the first
			// such name wins.
			foreach(string name in ass.GetManifestResourceNames())
			{
				if(name.Length >= resource.Length && String.Compare(name, name.Length - resource.Length, resource, 0, resource.Length, true) == 0)
					return ass.GetManifestResourceStream(name);
			}
			return null;
		}
	}
}
