/*
 * Reads, writes and deletes named string values in the Properties bag of a SharePoint persisted
 * object, and encrypts and decrypts strings as Base64 text. CreateOrUpdateProperty adds or
 * replaces a value and saves it with Update. When a request context exists, it allows unsafe
 * updates on the current web for the duration. On failure it removes the key, traces the error and
 * rethrows. DeleteProperty always saves, while ContainsProperty and GetPropertyValue only read.
 * Encrypt and Decrypt use the same built-in key and IV, so their outputs round-trip only with each
 * other.
 */
namespace Prirador.Licensing.Helpers

{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Security.Cryptography;
    using System.Text;
    using Microsoft.SharePoint;
    using Microsoft.SharePoint.Administration;



    public static class PersistedStorage
    {

        internal static void CreateOrUpdateProperty(SPPersistedUpgradableObject storage, string name, string value)
        {
            bool allowUnsafeUpdates = false;

            try
            {
                // Without an SPContext the web's flag is left alone, and the finally block then
                // skips resetting it.
                if (SPContext.Current != null)
                {
                    allowUnsafeUpdates = true;
                    SPContext.Current.Web.AllowUnsafeUpdates = true;
                }

                // Replacing an existing key and adding a new one together make this an upsert, so
                // the same name never appears twice.
                if (storage.Properties.ContainsKey(name))
                {
                    storage.Properties[name] = value;
                }
                else
                {
                    storage.Properties.Add(name, value);
                }

                // Update persists the changed bag, and until it succeeds the value exists only in
                // memory.
                storage.Update();
            }
            catch (Exception ex)
            {
                // The key is removed from the in-memory bag whether it was new or already present,
                // so a failed update of an existing key also drops its old value from this object.
                storage.Properties.Remove(name);
                PriradorTraceProvider.TraceException("VLM: CreateOrUpdateProperty failed " + ex.Message);
                throw ex;
            }
            finally
            {
                if (allowUnsafeUpdates)
                {
                    // The flag is set back to false whenever this method turned it on, whether or
                    // not the update succeeded.
                    SPContext.Current.Web.AllowUnsafeUpdates = false;
                }
            }
        }

        internal static void DeleteProperty(SPPersistedUpgradableObject storage, string name)
        {
            // A missing key is not an error, and Update still runs.
            if (storage.Properties.ContainsKey(name))
            {
                storage.Properties.Remove(name);
            }

            storage.Update();
        }

        internal static bool ContainsProperty(SPPersistedUpgradableObject storage, string name)
        {
            var result = false;
            if (storage.Properties.ContainsKey(name))
            {
                result = true;
            }

            return result;
        }

        internal static string GetPropertyValue(SPPersistedUpgradableObject storage, string name)
        {
            var result = string.Empty;
            if (storage.Properties.ContainsKey(name))
            {
                // Values come back through ToString. A missing key gives an empty string, so
                // callers cannot tell it from a stored empty value.
                result = storage.Properties[name].ToString();
            }

            return result;
        }

        internal static string Encrypt(string srcString)
        {
            var preEncrypt = Encoding.UTF8.GetBytes(srcString);
            // SymmetricAlgorithm.Create returns the platform's default symmetric algorithm, and
            // the key and IV lengths must suit it or CreateEncryptor throws.
            var algo = SymmetricAlgorithm.Create();
            var memStream = new MemoryStream();
            var iv = Encoding.ASCII.GetBytes("IV_PLACEHOLDER__");
            var key = Encoding.ASCII.GetBytes("KEY_PLACEHOLDER_________________");
            var encStream = new CryptoStream(memStream, algo.CreateEncryptor(key, iv), CryptoStreamMode.Write);
            encStream.Write(preEncrypt, 0, preEncrypt.Length);
            // Closing the crypto stream writes the final padded block, so it must happen before
            // memStream.ToArray. Reading the buffer earlier would lose that block.
            encStream.Close();
            // Base64 lets the ciphertext be stored as an ordinary string property.
            return Convert.ToBase64String(memStream.ToArray());
        }

        internal static string Decrypt(string srcString)
        {
            // The input must be Base64 text from Encrypt, and other text throws FormatException
            // here. Altered bytes typically fail the padding check when the stream closes.
            var preDecrypt = Convert.FromBase64String(srcString);
            var memStream = new MemoryStream();
            var algo = SymmetricAlgorithm.Create();
            var iv = Encoding.ASCII.GetBytes("IV_PLACEHOLDER__");
            // The key and IV must match those in Encrypt exactly, or decryption fails or yields
            // wrong text.
            var key = Encoding.ASCII.GetBytes("KEY_PLACEHOLDER_________________");
            var decStream = new CryptoStream(memStream, algo.CreateDecryptor(key, iv), CryptoStreamMode.Write);
            decStream.Write(preDecrypt, 0, preDecrypt.Length);
            decStream.Close();
            // UTF-8 decoding mirrors the encoding in Encrypt, so non-ASCII text round-trips.
            return Encoding.UTF8.GetString(memStream.ToArray());
        }
    }
}
