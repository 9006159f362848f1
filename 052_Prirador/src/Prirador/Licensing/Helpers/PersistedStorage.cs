/*
 * Reads and writes string properties in a SharePoint persisted object's Properties bag, and
 * separately turns text into Base64 ciphertext and back with a built-in key and IV. Writers add or
 * replace the entry and then call Update to persist it, while readers only consult the in-memory
 * Properties.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Prirador.Licensing.Helpers
{
    public static class PersistedStorage
    {
        public static void CreateOrUpdateProperty(SPPersistedUpgradableObject storage, string propertyName, string value)
        {
            // Records whether AllowUnsafeUpdates was switched on, so the finally block resets it
            // only when a current web context exists.
            bool isWebContext = false;
            try
            {
                if (SPContext.Current != null)
                {
                    isWebContext = true;
                    SPContext.Current.Web.AllowUnsafeUpdates = true;
                }

                // Add would throw on an existing key, so an existing entry is overwritten through
                // the indexer instead.
                if (storage.Properties.ContainsKey(propertyName))
                {
                    storage.Properties[propertyName] = value;
                }
                else
                {
                    storage.Properties.Add(propertyName, value);
                }
                storage.Update();
            }
            catch (Exception ex)
            {
                // On any failure, including one from Update, the key is removed from the in-memory
                // bag before the exception is logged and rethrown; this removal is not itself
                // persisted.
                storage.Properties.Remove(propertyName);
                PriradorTraceProvider.LogMessage("VLM: CreateOrUpdateProperty failed " + ex.Message);
                throw ex;
            }
            finally
            {
                if (isWebContext)
                {
                    SPContext.Current.Web.AllowUnsafeUpdates = false;
                }
            }
        }

        public static void RemoveProperty(SPPersistedUpgradableObject storage, string propertyName)
        {
            if (storage.Properties.ContainsKey(propertyName))
            {
                storage.Properties.Remove(propertyName);
            }
            // Update runs even when the key was absent.
            storage.Update();
        }

        public static bool IsPropertyExist(SPPersistedUpgradableObject storage, string propertyName)
        {
            bool result = false;
            if (storage.Properties.ContainsKey(propertyName))
            {
                result = true;
            }
            return result;
        }

        public static string GetStringFromProperty(SPPersistedUpgradableObject storage, string propertyName)
        {
            // A missing key yields an empty string rather than null.
            string result = string.Empty;
            if (storage.Properties.ContainsKey(propertyName))
            {
                result = storage.Properties[propertyName].ToString();
            }
            return result;
        }

        /// <summary>
        /// Output is the Base64 of the ciphertext; Decrypt must use the same algorithm and the same
        /// two byte arrays in the same argument order for a round trip.
        /// </summary>
        internal static string Encrypt(string plainText)
        {
            byte[] plainTextBytes = Encoding.UTF8.GetBytes(plainText);
            SymmetricAlgorithm symmAlgoritm = SymmetricAlgorithm.Create();
            MemoryStream ms = new MemoryStream();
            byte[] keyBytes = Encoding.ASCII.GetBytes("IV_PLACEHOLDER16");
            byte[] inVectorBytes = Encoding.ASCII.GetBytes("KEY_PLACEHOLDER_0000000000000000");
            CryptoStream cs = new CryptoStream(ms, symmAlgoritm.CreateEncryptor(inVectorBytes, keyBytes), CryptoStreamMode.Write);
            cs.Write(plainTextBytes, 0, plainTextBytes.Length);
            // Closing the CryptoStream flushes the final padded block into ms; reading ms before
            // this would lose it.
            cs.Close();
            return Convert.ToBase64String(ms.ToArray());
        }

        internal static string Decrypt(string encryptedText)
        {
            // Throws FormatException if the input is not valid Base64.
            byte[] encryptedTextBytes = System.Convert.FromBase64String(encryptedText);
            MemoryStream ms = new MemoryStream();
            SymmetricAlgorithm symmAlgoritm = SymmetricAlgorithm.Create();
            byte[] keyBytes = Encoding.ASCII.GetBytes("IV_PLACEHOLDER16");
            byte[] inVectorBytes = Encoding.ASCII.GetBytes("KEY_PLACEHOLDER_0000000000000000");
            CryptoStream cs = new CryptoStream(ms, symmAlgoritm.CreateDecryptor(inVectorBytes, keyBytes), CryptoStreamMode.Write);
            cs.Write(encryptedTextBytes, 0, encryptedTextBytes.Length);
            cs.Close();
            return Encoding.UTF8.GetString(ms.ToArray());
        }
    }
}
