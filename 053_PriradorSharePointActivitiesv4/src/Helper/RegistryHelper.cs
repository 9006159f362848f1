/*
 * Provides two small helpers over Microsoft.Win32.RegistryKey. DeleteRegistryTree opens the subkey
 * first only to check that it exists, returning false instead of calling DeleteSubKeyTree on a
 * missing key. SetRegistryValue creates or opens a subkey, writes one typed value and flushes it.
 */
using System;
using Microsoft.Win32;

namespace Prirador.SharePoint.Activities.v4.Helper
{
    class RegistryHelper
    {
        internal static Boolean DeleteRegistryTree(RegistryKey rootKey, String keyName)
        {
            Boolean retValue;

            using (RegistryKey rkey = rootKey.OpenSubKey(keyName))
            {
                if (rkey != null)
                {
                    // The subkey handle is still open inside the using block when its tree is
                    // deleted.
                    rootKey.DeleteSubKeyTree(keyName);
                    retValue = true;
                }
                else
                {
                    retValue = false;
                }
            }
            return retValue;
        }

        internal static void SetRegistryValue(RegistryKey rootKey, String keyName, String valueName, object value, RegistryValueKind valueKind)
        {
            using (RegistryKey rKey = rootKey.CreateSubKey(keyName))
            {
                if (rKey != null)
                {
                    rKey.SetValue(valueName, value, valueKind);
                    // Flush pushes the written value to the registry before the handle is
                    // disposed.
                    rKey.Flush();
                }
            }
        }
    }
}
