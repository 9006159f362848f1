/*
 * Resolves resource URIs to streams of resources embedded in an assembly: the host names the
 * assembly and the path names the resource.
 */
using System;
using System.IO;
using System.Reflection;

internal sealed class AssemblyResourceHandler : IResourceLoader
{
	public AssemblyResourceHandler()
	{
	}

	public string BaseAddress
		=> "asmres";

	public bool Navigate
		=> true;

	public bool Exists(Uri uri)
	{
		if (uri == null)
			throw new ArgumentNullException("uri");
		return true;
	}

	public Stream OpenStream(Uri uri)
	{
		if (uri == null)
			throw new ArgumentNullException("uri");

		Assembly assem = null;
		int num;
		string name;
		Stream stream;

		try {
			assem = Assembly.Load(uri.Host);
			if (assem == null)
				return null;
		}
		catch {
			// Assembly.Load throws for names it cannot resolve, so fall back to a case-insensitive
			// match among the assemblies already loaded.
			try {
				foreach (Assembly check in AppDomain.CurrentDomain.GetAssemblies()) {
					if (string.Compare(uri.Host, check.GetName().Name, true) == 0) {
						assem = check;
						break;
					}
				}
				if (assem == null)
					return null;
			}
			catch {
				return null;
			}
		}
		for (num = 0; uri.PathAndQuery.Length > num && (uri.PathAndQuery[num] == '/' || uri.PathAndQuery[num] == '\\'); num++)
		{
		}
		// Example: path /img/logo.png becomes img.logo.png; if no resource has that exact name,
		// the first one whose name ends with it, ignoring case, is used.
		name = uri.PathAndQuery.Substring(num);
		name = name.Replace('/', '.');
		name = name.Replace('\\', '.');

		stream = assem.GetManifestResourceStream(name);
		if (stream != null)
			return stream;
		foreach (string check in assem.GetManifestResourceNames()) {
			if (check.Length >= name.Length && string.Compare(check, check.Length - name.Length, name, 0, name.Length, true) == 0)
				return assem.GetManifestResourceStream(check);
		}
		return null;
	}
}
