/*
 * Stores string settings in the property bag of a SharePoint persisted object, and turns strings
 * into Base64 cipher text and back. The property helpers all work by property name.
 * CreateOrUpdateProperty and DeleteProperty write through Update(), while IsPropertySaved and
 * GetProperty only read the in-memory Properties. Encrypt and Decrypt build the same fixed ASCII
 * key and IV, so text from Encrypt can only be read back through Decrypt.
 */
using System;
using System.Security.Cryptography;
using System.IO;
using System.Security.Permissions;

using Microsoft.Win32;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using System.Text;

namespace Prirador.Licensing.Helpers
{
    public static class PersistedStorage
    {
        /// <summary>
        /// Adds the key if it is missing, otherwise overwrites it, then persists with Update().
        /// When a request context exists, the current web's AllowUnsafeUpdates is raised for the
        /// call. The finally block sets it back to false only when this method raised it, so calls
        /// outside a web request never touch SPContext.
        /// </summary>
        internal static void CreateOrUpdateProperty(SPPersistedUpgradableObject persistedObject, string propertyName, string value)
        {
            bool unsafeUpdates = false;
            try
            {
                if ((SPContext.Current != null))
                {
                    unsafeUpdates = true;
                    SPContext.Current.Web.AllowUnsafeUpdates = true;
                }
                if (persistedObject.Properties.ContainsKey(propertyName))
                {
                    persistedObject.Properties[propertyName] = value;
                }
                else
                {
                    persistedObject.Properties.Add(propertyName, value);
                }
                persistedObject.Update();
            }
            catch (Exception ex)
            {
                // This drops the key from the in-memory bag entirely, including any value it held
                // before the call, and Update() is not called again. The message is traced and the
                // exception is rethrown to the caller.
                persistedObject.Properties.Remove(propertyName);
                PriradorTraceProvider.WriteLicenseTrace("VLM: CreateOrUpdateProperty failed " + ex.Message);
                throw ex;
            }
            finally
            {
                if (unsafeUpdates)
                    SPContext.Current.Web.AllowUnsafeUpdates = false;
            }
        }

        /// <summary>
        /// Update() runs even when the key was absent, so the object is persisted either way.
        /// </summary>
        internal static void DeleteProperty(SPPersistedUpgradableObject persistedObject, string propertyName)
        {
            if (persistedObject.Properties.ContainsKey(propertyName))
            {
                persistedObject.Properties.Remove(propertyName);
            }
            persistedObject.Update();
        }

        internal static bool IsPropertySaved(SPPersistedUpgradableObject persistedObject, string propertyName)
        {
            bool result = false;
            if (persistedObject.Properties.ContainsKey(propertyName))
            {
                result = true;
            }
            return result;
        }

        /// <summary>
        /// A missing key gives string.Empty, so a stored empty string and a missing key look the
        /// same here. Use IsPropertySaved to tell them apart.
        /// </summary>
        internal static string GetProperty(SPPersistedUpgradableObject persistedObject, string propertyName)
        {
            string result = string.Empty;
            if (persistedObject.Properties.ContainsKey(propertyName))
            {
                result = persistedObject.Properties[propertyName].ToString();
            }
            return result;
        }


        /// <summary>
        /// Encodes the text as UTF-8 and writes it through an encrypting CryptoStream into memory,
        /// using the default algorithm that SymmetricAlgorithm.Create() returns. The cipher bytes
        /// are returned as Base64.
        /// </summary>
        internal static string Encrypt(string original)
        {
            byte[] data = Encoding.UTF8.GetBytes(original);
            SymmetricAlgorithm crypter = SymmetricAlgorithm.Create();
            MemoryStream ms = new MemoryStream();
            byte[] aesIV128 = Encoding.ASCII.GetBytes("IV_PLACEHOLDER16");
            byte[] aesKey256 = Encoding.ASCII.GetBytes("KEY_PLACEHOLDER_32_CHARACTERS___");
            CryptoStream cs = new CryptoStream(ms, crypter.CreateEncryptor(aesKey256, aesIV128), CryptoStreamMode.Write);
            cs.Write(data, 0, data.Length);
            // Closing the crypto stream flushes the final padded block. Reading ms before this
            // would lose the tail of the cipher text.
            cs.Close();
            return Convert.ToBase64String(ms.ToArray());
        }

        /// <summary>
        /// Mirrors Encrypt: it Base64-decodes the input, writes the bytes through a decryptor into
        /// memory and UTF-8 decodes the result. Input that is not valid Base64 throws
        /// FormatException before any decryption starts.
        /// </summary>
        internal static string Decrypt(string encrypted)
        {
            byte[] data = Convert.FromBase64String(encrypted);
            MemoryStream source = new MemoryStream();
            SymmetricAlgorithm crypter = SymmetricAlgorithm.Create();
            byte[] aesIV128 = Encoding.ASCII.GetBytes("IV_PLACEHOLDER16");
            byte[] aesKey256 = Encoding.ASCII.GetBytes("KEY_PLACEHOLDER_32_CHARACTERS___");
            CryptoStream cs = new CryptoStream(source, crypter.CreateDecryptor(aesKey256, aesIV128), CryptoStreamMode.Write);
            cs.Write(data, 0, data.Length);
            cs.Close();
            return Encoding.UTF8.GetString(source.ToArray());
        }


    }
}
