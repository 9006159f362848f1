/*
 * Serves "licres" URIs by reading binary resources from the license that is currently being
 * validated. The host picks the store: "license" reads the license's own resources and
 * "licensefile" reads its license file's. Any other host, an unresolved context or a missing
 * resource gives null. The one-argument overload uses the manager's current context, and a null
 * context falls back to the resolve context.
 */
using System;
using System.IO;


namespace ZaltaVex.Licensing.v3
{
	internal sealed class LicResProtocol : ICustomProtocol
	{
		public LicResProtocol() {}

		#region Properties
		public string Scheme { get {return "licres";} }
		public bool Navigate { get {return true;} }
		#endregion
		
		#region Public Methods
		/// <summary>
		/// Any non-null URI is accepted; the scheme itself is not checked here.
		/// </summary>
		public bool CanProcessUri(Uri uri)	
		{
			Check.NotNull(uri,"uri");

			return true;
		}


		public Stream GetResourceStream(Uri uri, SecureLicenseContext context)
		{
			Check.NotNull(uri,"uri");
			
			// Until an application has used the license to activate itself we don't know yet
			// if the license is valid for the application so we just return null
			if (context == null) context = SecureLicenseContext.ResolveContext;
			if (context == null || context.ValidatingLicense == null)
				return null;
			SecureLicense license = context.ValidatingLicense;

			byte[] data;
			int n = 0;
			while(uri.LocalPath.Length > n && (uri.LocalPath[n] == '/' || uri.LocalPath[n] == '\\')) n++;
			string path = uri.LocalPath.Substring(n);

			if (String.Compare(uri.Host,"license",true) == 0)
				data = license.Resources.GetBinary(path);
			else if (license.LicenseFile != null && String.Compare(uri.Host,"licensefile",true) == 0)
				data = license.LicenseFile.Resources.GetBinary(path);
			else
				return null;

			// Each call wraps the found bytes in a new MemoryStream.
			return data != null ? new MemoryStream(data) : null;
		}

		public Stream GetResourceStream(Uri uri)
		{
			return this.GetResourceStream(uri,SecureLicenseManager.CurrentContext);
		}
		#endregion
	}
}
