using System;
using System.IO;

namespace ZaltaVex.Licensing.v3
{
    /// <summary>
    /// Implements the "licres" <see cref="System.Uri">Uri</see> scheme.
    /// </summary>
    internal sealed class LicenseResourceHandler : IContentProtocol
    {
        /// <summary>
        /// Core Constructor.
        /// </summary>
        public LicenseResourceHandler() 
        { 
        }

        #region IContentProtocol Members

        /// <summary>
        /// Gets the name of the scheme.
        /// </summary>
        public string Scheme
        {
            get { return "licres"; }
        }

        /// <summary>
        /// Gets whether navigation is allowed.
        /// </summary>
        public bool Navigate
        {
            // Links using this scheme may be followed.
            get { return true; }
        }

        /// <summary>
        /// Checks the given URI.
        /// </summary>
        public bool ValidateUri(Uri url)
        {
            // Only null is rejected; every other address is accepted, and unknown hosts are
            // handled when the stream is resolved.
            LicenseEnvironment.CheckNotNull(url, "uri");
            return true;
        }

        /// <summary>
        /// Resolves a URI to a resource of the license.
        /// </summary>
        /// <param name="uri">The URI to resolve</param>
        /// <param name="products">The session whose license can be referenced by the URI</param>
        /// <returns>The data as a stream</returns>
        public Stream ResolveStream(Uri uri, LicenseSession products)
        {
            LicenseEnvironment.CheckNotNull(uri, "uri");
            // With no session given, the default session is used; with neither, or with no
            // license, the result is null rather than an exception.
            if (products == null)
                products = LicenseSession.Default;
            if (products == null || products.SecureLicense == null)
                return null;
            SecureLicense lic = products.SecureLicense;
            byte[] ret;
            int pos = 0;
            for (; uri.LocalPath.Length > pos && (uri.LocalPath[pos] == '/' || uri.LocalPath[pos] == '\\'); pos++) ;
            var fileName = uri.LocalPath.Substring(pos);
            // The host decides where to look: "license" uses the license's own resources, and
            // "licensefile" uses those of the file that contains it. Both are compared without
            // regard to case.
            if (string.Compare(uri.Host, "license", true) == 0)
                ret = lic.Resources.GetResourceData(fileName);
            else if (lic.LicenseFile != null && string.Compare(uri.Host, "licensefile", true) == 0)
                ret = lic.LicenseFile.Resources.GetResourceData(fileName);
            else
                return null;
            // A missing resource gives null, not an empty stream.
            if (ret != null)
                return new MemoryStream(ret);
            else
                return null;
        }

        /// <summary>
        /// Resolves a URI for the current session.
        /// </summary>
        public Stream OpenStream(Uri uri)
        {
            // Resolves against the current session, which may be null; ResolveStream then falls
            // back to the default session.
            return ResolveStream(uri, SecureLicenseProvider.CurrentSession);
        }
        #endregion
    }
}
