using System;
using System.IO;
using System.Reflection;

namespace ZaltaVex.Licensing.v3
{
	internal sealed class AsmResProtocol : ICustomProtocol
	{
		public AsmResProtocol()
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

		public bool CanProcessUri(Uri uri)
		{
			if (uri == null)
				throw new ArgumentNullException("uri");

			return true;
		}

		public Stream GetResourceStream(Uri uri)
		{
			if (uri == null)
				throw new ArgumentNullException("uri");

			Assembly asm = null;
			try
			{
				// Assembly.Load throws when the name cannot be resolved. The catch then falls back
				// to a case-insensitive name match against assemblies already loaded in the
				// current domain.
				asm = Assembly.Load(uri.Host);
				if (asm == null)
					return null;
			}
			catch
			{
				try
				{
					foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
					{
						if (string.Compare(uri.Host, a.GetName().Name, true) == 0)
						{
							asm = a;
							break;
						}
					}

					if (asm == null)
						return null;
				}
				catch { return null; }
			}

			int startPath = 0;
			// Skips every leading '/' or '\' so that "/a/b" and "\\a\\b" both start at "a".
			while (uri.PathAndQuery.Length > startPath && (uri.PathAndQuery[startPath] == '/' || uri.PathAndQuery[startPath] == '\\'))
				startPath++;

			string fileName = uri.PathAndQuery.Substring(startPath);
			fileName = fileName.Replace('/', '.');
			fileName = fileName.Replace('\\', '.');

			Stream result = asm.GetManifestResourceStream(fileName);
			if (result != null)
				return result;


			// Manifest resource names usually carry a namespace prefix. A suffix match lets
			// "images.logo.png" find "Lib.Res.images.logo.png"; the first such name in list order
			// wins.
			string[] names = asm.GetManifestResourceNames();
			foreach (string name in names)
				if (name.Length >= fileName.Length && string.Compare(name, name.Length - fileName.Length, fileName, 0, fileName.Length, true) == 0)
					return asm.GetManifestResourceStream(name);

			return null;
		}
	}
}
