/*
 * Precondition checks that throw when a test fails and do nothing otherwise, each raising its own
 * kind of exception.
 */
using Microsoft.SharePoint;
using System;
using System.IO;

namespace Prirador.ResourceManager.Helpers
{
    internal static class Guard
    {
        internal static void RequireCurrentUser(SPWeb web)
        {
            // A null web and a web with no current user both count as unauthorized.
            if (web == null || web.CurrentUser == null)
                throw new UnauthorizedAccessException();
        }
        internal static void RequireNotNull(object arg, string paramName)
        {
            if (arg == null)
                throw new ArgumentNullException(paramName);
        }

        internal static void RequireNotEmpty(string arg, string paramName)
        {
            // Rejects both null and "", but whitespace-only strings pass.
            if (string.IsNullOrEmpty(arg))
                throw new ArgumentException("Argument must not be null and not empty", paramName);
        }

        internal static void RequireFileExists(SPFile f)
        {
            // Throws a plain Exception that names the file URL, so callers can't catch it by a
            // narrower type.
            if (!f.Exists)
                throw new Exception(string.Format("File {0} not found", f.Url));
        }

        internal static void RequirePositive(Int32 arg, string paramName)
        {
            // Zero is rejected too, so only 1 and above pass.
            if (arg <= 0)
                throw new ArgumentException("The argument must be greater than 0", paramName);
        }
    }
}
