/*
 * Reads and writes string values in the property bag of a SharePoint persisted object, such as the
 * farm, and encrypts or decrypts strings with fixed key material. Writes change the in-memory bag
 * and then call Update to persist it. Reads only look at the in-memory bag and return an empty
 * string for a missing key. Encrypt and Decrypt pass the same key bytes and IV bytes in the same
 * order, so a string from Encrypt round-trips through Decrypt.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace Prirador.Licensing.Helpers
{
    public static class PersistedStorage
    {
        private const string IV = "IV_PLACEHOLDER16";
        private const string Salt = "KEY_PLACEHOLDER_0000000000000000";

        public static void CreateOrUpdateProperty(SPPersistedUpgradableObject storage, string propertyName, string value)
        {
            // This records whether AllowUnsafeUpdates was turned on here, so the finally block
            // resets it only when a request context exists.
            bool requestContextCreated = false;
            try
            {
                if (SPContext.Current != null)
                {
                    requestContextCreated = true;
                    // Inside a web request, SharePoint rejects updates made without this flag;
                    // with no current context the flag is left alone.
                    SPContext.Current.Web.AllowUnsafeUpdates = true;
                }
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
            catch (Exception e)
            {
                // The entry is dropped from the in-memory bag, whether it was just added or
                // already existed, before the failure is traced and rethrown.
                storage.Properties.Remove(propertyName);
                PriradorTraceProvider.WriteTrace2("VLM: CreateOrUpdateProperty failed " + e.Message);
                throw e;
            }
            finally
            {
                if (requestContextCreated)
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
            // Update runs even when the key was absent, which persists the object unchanged.
            storage.Update();
        }

        public static bool IsPropertyExist(SPPersistedUpgradableObject storage, string propertyName)
        {
            if (storage.Properties.ContainsKey(propertyName))
            {
                return true;
            }
            return false;
        }

        public static string GetStringFromProperty(SPPersistedUpgradableObject storage, string propertyName)
        {
            string value = string.Empty;
            if (storage.Properties.ContainsKey(propertyName))
            {
                value = storage.Properties[propertyName].ToString();
            }
            return value;
        }

        internal static string Encrypt(string str)
        {
            byte[] dataToEncrypt = Encoding.UTF8.GetBytes(str);
            SymmetricAlgorithm sa = SymmetricAlgorithm.Create();
            MemoryStream memStream = new MemoryStream();
            byte[] key = Encoding.ASCII.GetBytes(IV);
            byte[] Iv = Encoding.ASCII.GetBytes(Salt);
            // CreateEncryptor takes the key first, so the ASCII bytes of Salt act as the key and
            // the ASCII bytes of IV act as the IV.
            CryptoStream encStream = new CryptoStream(memStream, sa.CreateEncryptor(Iv, key),
                                                 CryptoStreamMode.Write);
            encStream.Write(dataToEncrypt, 0, dataToEncrypt.Length);
            encStream.Close();
            // The ciphertext is returned as Base64 so it can be stored as a string property value.
            string result = Convert.ToBase64String(memStream.ToArray());
            return result;
        }

        internal static string Decrypt(string str)
        {
            // The input must be Base64 text produced by Encrypt; the decryptor writes plaintext
            // into memStream, and Close flushes the final padded block before the bytes are read.
            byte[] dataToDecrypt = Convert.FromBase64String(str);
            MemoryStream memStream = new MemoryStream();
            SymmetricAlgorithm decryptoSymmetric = SymmetricAlgorithm.Create();
            byte[] key = Encoding.ASCII.GetBytes(IV);
            byte[] Iv = Encoding.ASCII.GetBytes(Salt);
            CryptoStream decStream = new CryptoStream(memStream, decryptoSymmetric.CreateDecryptor(Iv, key),
                                                 CryptoStreamMode.Write);
            decStream.Write(dataToDecrypt, 0, dataToDecrypt.Length);
            decStream.Close();
            return Encoding.UTF8.GetString(memStream.ToArray());
        }
    }
}
