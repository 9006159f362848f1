/*
 * Reads and writes string values in the property bag of a SharePoint persisted object such as the
 * farm, saving with Update after each change, and turns strings into Base64 ciphertext and back
 * with a symmetric algorithm. Writes made during a web request switch on unsafe updates for the
 * current web and always switch them off again.
 */
using System;
using System.Text;
using System.IO;
using System.Security.Cryptography;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint;

namespace Prirador.Licensing.Helpers
{
    /// <summary>
    /// Methods to work with the list of objects which persist in SharePoint.
    /// </summary>
    public static class PersistedStorage
    {

        /// <summary>
        /// Create property in SPPersistedObject or update if exist
        /// </summary>
        /// <param name="storage">object where we store configuration items</param>
        /// <param name="propertyName">Key</param>
        /// <param name="value">Value</param>
        public static void CreateOrUpdateProperty(SPPersistedUpgradableObject storage, string propertyName, string value)
        {
            // Records whether this call turned AllowUnsafeUpdates on, so the finally block resets
            // it only when a request context exists.
            bool isContext = false;
            try
            {
                if (SPContext.Current != null)
                {
                    isContext = true;
                    SPContext.Current.Web.AllowUnsafeUpdates = true;
                }

                //Check the existing properties with the specified name
                if (storage.Properties.ContainsKey(propertyName))
                {
                    //if it is equal, then update solution and properties
                    storage.Properties[propertyName] = value;
                }
                else //else, it is not found then add solution and properties
                {
                    storage.Properties.Add(propertyName, value);
                }

                // Both branches leave the key holding the new value, and Update then saves the
                // whole property bag.
                storage.Update();
            }
            catch (Exception e)
            {
                // On failure the key is removed from the in-memory bag before the error is traced
                // and rethrown.
                storage.Properties.Remove(propertyName);
                PriradorTraceProvider.TraceToDeveloper("VLM: CreateOrUpdateProperty failed " + e.Message);
                throw e;
            }
            finally
            {
                if (isContext)
                {
                    SPContext.Current.Web.AllowUnsafeUpdates = false;
                }
            }
        }

        /// <summary>
        /// Remove a property from SPPersistedObject
        /// </summary>
        /// <param name="storage">Storage</param>
        /// <param name="propertyName">property key</param>
        public static void RemoveProperty(SPPersistedUpgradableObject storage, string propertyName)
        {
            // Update runs even when the key was absent, so every call saves the object.
            if (storage.Properties.ContainsKey(propertyName))
            {
                storage.Properties.Remove(propertyName);
            }
            storage.Update();
        }

        public static bool IsPropertyExist(SPPersistedUpgradableObject storage, string propertyName)
        {
            bool isexist = false;
            if (storage.Properties.ContainsKey(propertyName))
            {
                isexist = true;
            }
            return isexist;
        }

        /// <summary>
        /// Gets string value of property 
        /// </summary>
        /// <param name="storage">SPPersistedObject</param>
        /// <param name="propertyName">key</param>
        /// <returns>string</returns>
        public static string GetStringFromProperty(SPPersistedUpgradableObject storage, string propertyName)
        {
            // A missing key returns an empty string, not null.
            string value = string.Empty;

            if (storage.Properties.ContainsKey(propertyName))
            {
                value = storage.Properties[propertyName].ToString();
            }
            return value;
        }

        /// <summary>
        /// Encodes the text as UTF-8, encrypts it through a CryptoStream using the algorithm from
        /// SymmetricAlgorithm.Create() and returns Base64; DecryptString reverses each step and
        /// needs the same algorithm, key and vector.
        /// </summary>
        internal static string EncryptString(string toEncrypt)
        {
            byte[] toEncryptBytes = Encoding.UTF8.GetBytes(toEncrypt);

            //Create new instance of SymmetricAlgorithm class
            SymmetricAlgorithm cryptoAlg = SymmetricAlgorithm.Create();

            //Create a memory stream for encrypted data
            MemoryStream memoryStrm = new MemoryStream();

            //Key used for encryption
            byte[] key = Encoding.ASCII.GetBytes("KEY_PLACEHOLDER_");

            //Initialization Vector (loading vector) used in encryption
            byte[] iv = Encoding.ASCII.GetBytes("IV_PLACEHOLDER_0123456789ABCDEFG");

            //Create new CryptStream object which will write encrypted data
            CryptoStream encryptCrStream = new CryptoStream(memoryStrm, cryptoAlg.CreateEncryptor(iv, key),
            CryptoStreamMode.Write);

            //Write encrypted data to memory stream
            encryptCrStream.Write(toEncryptBytes, 0, toEncryptBytes.Length);

            //Close the crypto stream
            encryptCrStream.Close();

            // Closing the CryptoStream above writes the final padded block into memoryStrm, so
            // ToArray must run after it or the last block is lost.
            return Convert.ToBase64String(memoryStrm.ToArray());
        }

        internal static string DecryptString(string toDecrypt)
        {
            // The input must be valid Base64, otherwise FromBase64String throws FormatException.
            byte[] toDecryptBytes = Convert.FromBase64String(toDecrypt);

            //Create memory stream to write decrypted data to.
            MemoryStream memoryStrm = new MemoryStream();

            //Create new instance of SymmetricAlgorithm class
            SymmetricAlgorithm cryptoAlg = SymmetricAlgorithm.Create();

            //Key used for encryption - should be the same as the key used for encryption
            byte[] key = Encoding.ASCII.GetBytes("KEY_PLACEHOLDER_");

            //Initialization Vector (loading vector) used in encryption - should be the same as the key used for encryption
            byte[] iv = Encoding.ASCII.GetBytes("IV_PLACEHOLDER_0123456789ABCDEFG");

            //Create new CryptStream object which will write decrypted data
            CryptoStream decryptCrStream = new CryptoStream(memoryStrm, cryptoAlg.CreateDecryptor(iv, key),
            CryptoStreamMode.Write);

            //Write decrypted data to memory stream
            decryptCrStream.Write(toDecryptBytes, 0, toDecryptBytes.Length);

            //Close the crypto stream
            decryptCrStream.Close();

            //Return decrypted data as UTF encoded string.
            return Encoding.UTF8.GetString(memoryStrm.ToArray());
        }
    }
}
