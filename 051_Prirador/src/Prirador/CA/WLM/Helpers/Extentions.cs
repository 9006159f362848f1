/*
 * Runs a delegate against an SPWeb with AllowUnsafeUpdates switched on, then restores the flag to
 * its prior value whether the delegate returns or throws.
 */
using System;
using Microsoft.SharePoint;

namespace Prirador.CA.WLM.Helpers
{
    internal static class Extentions
    {
        internal static void UpdateAllowUnsafe(this SPWeb web, LocalDelegate code)
        {
            Checker.TestArgumentForNull(web, "web");
            Checker.TestArgumentForNull(code, "code");
            // The flag is saved here so that nested calls put back the outer setting instead of
            // forcing false.
            bool acc = web.AllowUnsafeUpdates;
            web.AllowUnsafeUpdates = true;
            try
            {
                code();
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                web.AllowUnsafeUpdates = acc;
            }
        }

        internal delegate void LocalDelegate();
    }
}
