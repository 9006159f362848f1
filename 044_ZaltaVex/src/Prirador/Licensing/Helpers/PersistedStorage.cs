/*
 * Wraps the Properties bag of a SharePoint persisted object with create-or-update, delete,
 * existence and read helpers. Writes call Update to save the change, and SPFarmUtility passes the
 * local farm here. Inside a request context, CreateOrUpdateProperty turns AllowUnsafeUpdates on
 * for the current web during the write and off afterwards. The region also holds an
 * Encrypt/Decrypt pair that produces and consumes Base64 text.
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
        internal static void CreateOrUpdateProperty(SPPersistedUpgradableObject persistedObject, string key, string value)
        {
            // Records whether this call set the flag, so the finally block only resets it in that
            // case. Outside a web request SPContext.Current is null and the flag is not touched.
            bool isUnsafeUpdatesEnabled = false;
            try
            {
                if ((SPContext.Current != null))
                {
                    isUnsafeUpdatesEnabled = true;
                    SPContext.Current.Web.AllowUnsafeUpdates = true;
                }
                        
                // Overwrites an existing key or adds a new one, so repeated calls with one key
                // leave a single entry holding the latest value.
                if (persistedObject.Properties.ContainsKey(key))
                    persistedObject.Properties[key] = value;
                else
                    persistedObject.Properties.Add(key, value);

                persistedObject.Update();

            }
            catch (Exception ex)
            {
                // On failure the key is removed from the in-memory bag, so an unsaved value is not
                // left behind. This also drops any earlier value under that key. The error is then
                // traced and rethrown.
                persistedObject.Properties.Remove(key);
                PriradorTraceProvider.WriteTrace("VLM: CreateOrUpdateProperty failed " + ex.Message);
                throw ex;

            }
            finally
            {
                if (isUnsafeUpdatesEnabled)
                    SPContext.Current.Web.AllowUnsafeUpdates = false;
            }
        }

        /// <summary>
        /// Removes the key only if present, but calls Update either way.
        /// </summary>
        internal static void DeleteProperty(SPPersistedUpgradableObject persistedObject, string key)
        {
            if (persistedObject.Properties.ContainsKey(key))
                persistedObject.Properties.Remove(key);
            persistedObject.Update();
        }

        internal static bool ContainsKey(SPPersistedUpgradableObject persistedObject, string key)
        {
            bool result = false;
            if (persistedObject.Properties.ContainsKey(key))
                result = true;
            return result;
        }

        /// <summary>
        /// A missing key yields an empty string, so callers cannot tell it apart from a stored
        /// empty value. Stored values come back through ToString.
        /// </summary>
        internal static string GetProperty(SPPersistedUpgradableObject persistedObject, string key)
        {
            string result = string.Empty;
            if (persistedObject.Properties.ContainsKey(key))
                result = persistedObject.Properties[key].ToString();
            return result;
        }

        
        #region Obsolete

        /// <summary>
        /// Encrypts UTF-8 text with the default SymmetricAlgorithm and fixed ASCII byte arrays,
        /// returning Base64. Decrypt uses the same arrays in the same argument positions, so the
        /// two only work as a pair.
        /// </summary>
        internal static string Encrypt(string plainText)
        {
            byte[] plainTextBArray = UTF8Encoding.UTF8.GetBytes(plainText);
            SymmetricAlgorithm sa = SymmetricAlgorithm.Create();
            MemoryStream stream = new MemoryStream();

            byte[] key = ASCIIEncoding.ASCII.GetBytes("PLACEHOLDER_0016");
            byte[] iv = ASCIIEncoding.ASCII.GetBytes("PLACEHOLDER_00000000000000000032");

            CryptoStream cs = new CryptoStream(stream, sa.CreateEncryptor(iv, key), CryptoStreamMode.Write);
            cs.Write(plainTextBArray, 0, plainTextBArray.Length);
            // Closing the CryptoStream flushes the final padded block into the memory stream, so
            // the buffer is complete only after this call.
            cs.Close();

            return Convert.ToBase64String(stream.ToArray());
        }

        /// <summary>
        /// Expects Base64 from Encrypt; invalid Base64 throws FormatException. Ciphertext made with
        /// other parameters fails when the stream is closed and padding is checked.
        /// </summary>
        internal static string Decrypt(string encryptedText)
        {
            byte[] cypherTextBArray = Convert.FromBase64String(encryptedText);
            MemoryStream stream = new MemoryStream();
          
            SymmetricAlgorithm sa = SymmetricAlgorithm.Create();
            byte[] key = ASCIIEncoding.ASCII.GetBytes("PLACEHOLDER_0016");
            byte[] iv = ASCIIEncoding.ASCII.GetBytes("PLACEHOLDER_00000000000000000032");
     
            CryptoStream cs = new CryptoStream(stream, sa.CreateDecryptor(iv, key), CryptoStreamMode.Write);
            cs.Write(cypherTextBArray, 0, cypherTextBArray.Length);
            cs.Close();

            return UTF8Encoding.UTF8.GetString(stream.ToArray());
        }
        
        #endregion
    }
}
