/*
 * Serves resource bytes from the current secure license as streams. GetStream takes the resource
 * set from the URI host and the resource name from the path, then wraps the bytes in a
 * MemoryStream, returning null when the context, license, host or resource does not resolve. The
 * one-argument overload passes ContextDefaults.DefaultContext as the context.
 */
namespace ZaltaVex.Licensing.v3
{
    using System;
    using System.IO;

    internal sealed class LicenseResourceHandler : ResourceHandlerBase
    {
        public LicenseResourceHandler() : base()
        {
        }

        public string Scheme
        {
            get
            {
                return "licres";
            }
        }

        public bool Navigate
        {
            get
            {
                return true;
            }
        }

        public bool AcceptUri(Uri uri)
        {
            Guard.NotNull(uri, "uri");
            return true;
        }

        public Stream GetStream(Uri uri, ProtectedLicenseContext context)
        {
            Guard.NotNull(uri, "uri");
            // A null context falls back to ProtectedLicenseContext.Current, and if that still has
            // no license there is nothing to read.
            if (context == null)
            {
                context = ProtectedLicenseContext.Current;
            }
            if (context == null || context.CurrentSecureLicense == null)
            {
                return null;
            }

            SecureLicense license = context.CurrentSecureLicense;
            byte[] data;
            int index = 0;
            // Skips any mix of leading slashes and backslashes, so a path of "/\logo.png" gives
            // the name "logo.png".
            for (; uri.LocalPath.Length > index && (uri.LocalPath[index] == '/' || uri.LocalPath[index] == '\\'); index++)
            {
            }
            string resourceName = uri.LocalPath.Substring(index);
            // The host is compared case-insensitively: "license" reads the license's own
            // resources, "licensefile" reads those of its attached license file, and any other
            // host gives null.
            if (string.Compare(uri.Host, "license", true) == 0)
            {
                data = license.Resources.GetResourceBytes(resourceName);
            }
            else if (license.LicenseFile != null && string.Compare(uri.Host, "licensefile", true) == 0)
            {
                data = license.LicenseFile.Resources.GetResourceBytes(resourceName);
            }
            else
            {
                return null;
            }
            // A missing resource gives null rather than an empty stream.
            if (data != null)
            {
                return new MemoryStream(data);
            }

            return null;
        }

        public Stream GetStream(Uri uri)
        {
            return GetStream(uri, ContextDefaults.DefaultContext);
        }
    }
}
