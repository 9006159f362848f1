/*
 * Reads, writes and removes string properties in the property bag of a SharePoint persisted
 * object, such as the local farm, and saves each change by calling Update on that object. A write
 * briefly turns on AllowUnsafeUpdates for the current web when a request context exists, and turns
 * it off again afterwards. Reads return an empty string for a missing key instead of null. A
 * separate pair of methods turns a string into Base64 ciphertext and back, using one fixed key and
 * IV, so text encrypted by one can be read by the other.
 */
using System;
using System.IO;
using System.Text;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
namespace Prirador.Licensing.Helpers
{
    /// <summary>
    /// PersistedStorage helper class
    /// </summary>
    public static class PersistedStorage
    {

        /// <summary>
        /// Create or update property in storage
        /// </summary>
        /// <param name="storage">Target storage</param>
        /// <param name="propertyName">Property name</param>
        /// <param name="value">Property value</param>
        public static void CreateOrUpdateProperty(SPPersistedUpgradableObject storage, string propertyName, string value)
        {
            // Records whether this call turned AllowUnsafeUpdates on, so the finally block resets
            // it only in that case. Outside a request, such as in a timer job or a console
            // process, SPContext.Current is null and the web flag is left alone.
            bool isUnsafeWas = false;
            try
            {
                if (SPContext.Current != null)
                {
                    isUnsafeWas = true;
                    SPContext.Current.Web.AllowUnsafeUpdates = true;
                }
                // Overwrites an existing key and adds a missing one, so repeated calls with the
                // same name leave one entry holding the latest value.
                if (storage.Properties.ContainsKey(propertyName))
                {
                    storage.Properties[propertyName] = value;
                }
                else
                {
                    storage.Properties.Add(propertyName, value);
                }
                // Changes to Properties exist only in memory until Update persists the object. A
                // failure here is handled by the catch block below.
                storage.Update();
            }
            catch (Exception ex)
            {
                // On failure the key is removed from the in-memory bag, which also drops any value
                // it held before this call. The error is then traced and passed on to the caller.
                storage.Properties.Remove(propertyName);
                PriradorTraceProvider.WriteLicensingTrace($"VLM: CreateOrUpdateProperty failed {ex.Message}");
                throw ex;
            }
            finally
            {
                // The flag is reset only when this call set it, and this step expects
                // SPContext.Current to still be present.
                if (isUnsafeWas)
                {
                    SPContext.Current.Web.AllowUnsafeUpdates = false;
                }
            }
        }

        /// <summary>
        /// Removes property
        /// </summary>
        /// <param name="storage">Target storage</param>
        /// <param name="propertyName">Property name</param>
        public static void RemoveProperty(SPPersistedUpgradableObject storage, string propertyName)
        {
            // A missing key is not an error, and Update still runs, so the object is saved in
            // either case.
            if (storage.Properties.ContainsKey(propertyName))
            {
                storage.Properties.Remove(propertyName);

            }
            storage.Update();
        }

        /// <summary>
        /// Property validation
        /// </summary>
        /// <param name="storage">Target storage</param>
        /// <param name="propertyName">Property name</param>
        public static bool IsPropertyExist(SPPersistedUpgradableObject storage, string propertyName)
        {
            // True only when the key is present, whatever value it holds.
            bool result = false;
            if (storage.Properties.ContainsKey(propertyName))
            {
                result = true;

            }
            return result;
        }

        /// <summary>
        /// Gets strign property by key 
        /// </summary>
        /// <param name="storage">Target storage</param>
        /// <param name="propertyName">Property name</param>
        public static string GetStringFromProperty(SPPersistedUpgradableObject storage, string propertyName)
        {
            // A missing key yields an empty string rather than null, so callers cannot tell a
            // missing property from an empty one.
            string value = string.Empty;
            if (storage.Properties.ContainsKey(propertyName))
            {
                value = storage.Properties[propertyName].ToString();
            }
            return value;
        }

        /// <summary>
        /// Encodes the text as UTF-8 and encrypts it through a CryptoStream, using the default
        /// symmetric algorithm with a fixed ASCII key and IV. The ciphertext is returned as Base64,
        /// and DecryptString uses the same key and IV to reverse it.
        /// </summary>
        public static string EncryptString(string encr)
        {
            byte[] byIn = UTF8Encoding.UTF8.GetBytes(encr);
            System.Security.Cryptography.SymmetricAlgorithm sa = System.Security.Cryptography.SymmetricAlgorithm.Create();
            MemoryStream ms = new MemoryStream();
            byte[] IV = ASCIIEncoding.ASCII.GetBytes("IV_PLACEHOLDER16");
            byte[] Key = ASCIIEncoding.ASCII.GetBytes("KEY_PLACEHOLDER_32_CHARACTERS_00");
            System.Security.Cryptography.CryptoStream sw = new System.Security.Cryptography.CryptoStream(ms, sa.CreateEncryptor(Key, IV), System.Security.Cryptography.CryptoStreamMode.Write);
            sw.Write(byIn, 0, byIn.Length);
            // Closing the CryptoStream writes the final padded block into the memory stream.
            // Reading the memory stream before this point would miss that block.
            sw.Close();
            return Convert.ToBase64String(ms.ToArray());
        }

        /// <summary>
        /// Reverses EncryptString in three steps: it decodes the Base64, decrypts the bytes with
        /// the same algorithm, key and IV, and reads the result as UTF-8. Malformed Base64 makes
        /// FromBase64String throw a FormatException.
        /// </summary>
        public static string DecryptString(string data)
        {
            byte[] byIn = Convert.FromBase64String(data);
            MemoryStream ms = new MemoryStream();
            System.Security.Cryptography.SymmetricAlgorithm sa = System.Security.Cryptography.SymmetricAlgorithm.Create();
            byte[] IV = ASCIIEncoding.ASCII.GetBytes("IV_PLACEHOLDER16");
            byte[] Key = ASCIIEncoding.ASCII.GetBytes("KEY_PLACEHOLDER_32_CHARACTERS_00");
            System.Security.Cryptography.CryptoStream sw = new System.Security.Cryptography.CryptoStream(ms, sa.CreateDecryptor(Key, IV), System.Security.Cryptography.CryptoStreamMode.Write);
            sw.Write(byIn, 0, byIn.Length);
            // The final block is decrypted and its padding removed when the stream closes, so the
            // memory stream holds the complete plain text only after this call.
            sw.Close();
            return Encoding.UTF8.GetString(ms.ToArray());
        }
    }

}
