using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint;
using System.IO;
using System.Security.Cryptography;

namespace Prirador.Licensing.Helpers {
    public static class PersistedStorage {
        /// <summary>
        /// Creates or updates the property.
        /// </summary>
        /// <param name="persistedUpgradableObject">The persisted upgradable object.</param>
        /// <param name="key">The key.</param>
        /// <param name="value">The value.</param>
        internal static void CreateOrUpdateProperty(SPPersistedUpgradableObject persistedUpgradableObject, string key, string value) {
            // Records whether unsafe updates were switched on here, so finally resets them only in
            // that case.
            bool IW = false;
            try {
                if (SPContext.Current != null) {
                    IW = true;
                    SPContext.Current.Web.AllowUnsafeUpdates = true;
                }
                // The indexer replaces an existing value; Add would throw on a duplicate key.
                if(persistedUpgradableObject.Properties.ContainsKey(key)){
                    persistedUpgradableObject.Properties[key]=value;
                }else{
                    persistedUpgradableObject.Properties.Add(key,value);
                }

                persistedUpgradableObject.Update();
            } catch (Exception ex) {
                // On failure the key is dropped from the in-memory bag, so any earlier value for
                // it is gone as well.
                persistedUpgradableObject.Properties.Remove(key);
                PriradorTraceProvider.WriteLine( "VLM: CreateOrUpdateProperty failed " + ex.Message);
                throw ex;
            } finally {
                if (IW) {
                    SPContext.Current.Web.AllowUnsafeUpdates = false;
                }
            }
        }

        /// <summary>
        /// Deletes the property.
        /// </summary>
        /// <param name="persistedUpgradableObject">The persisted upgradable object.</param>
        /// <param name="key">The key.</param>
        internal static void RemoveProperty(SPPersistedUpgradableObject persistedUpgradableObject, string key) {

            // Update runs even when the key was absent.
            if (persistedUpgradableObject.Properties.ContainsKey(key)) {
                persistedUpgradableObject.Properties.Remove(key);
            }
            persistedUpgradableObject.Update();
        }


        /// <summary>
        /// Determines whether the specified persisted upgradable object has the property.
        /// </summary>
        /// <param name="persistedUpgradableObject">The persisted upgradable object.</param>
        /// <param name="key">The key.</param>
        /// <returns>
        ///   <c>true</c> if the property exists; otherwise, <c>false</c>.
        /// </returns>
        internal static bool HasProperty(SPPersistedUpgradableObject persistedUpgradableObject, string key) {

            bool exists=false;
            if (persistedUpgradableObject.Properties.ContainsKey(key)) {
                exists = true;
            }
            return exists;
        }

        /// <summary>
        /// Gets the property value.
        /// </summary>
        /// <param name="persistedUpgradableObject">The persisted upgradable object.</param>
        /// <param name="key">The key.</param>
        /// <returns></returns>
        internal static string GetProperty(SPPersistedUpgradableObject persistedUpgradableObject, string key) {
            // A missing key and a stored empty value both return an empty string; use HasProperty
            // to tell them apart.
            string val=string.Empty;
            if (persistedUpgradableObject.Properties.ContainsKey(key)) {
                val = persistedUpgradableObject.Properties[key].ToString();
            }
            return val;
        }

        #region Encryption/Decrypted
        /// <summary>
        /// SymmetricAlgorithm.Create() returns the machine's default algorithm. Decrypt must get
        /// the same algorithm, key and IV. The output is Base64 of the encrypted UTF-8 bytes.
        /// </summary>
        internal static string Encrypt(string clearText) {
            byte[] fullCipher = System.Text.Encoding.UTF8.GetBytes(clearText);
            SymmetricAlgorithm cipher = SymmetricAlgorithm.Create();
            var ms = new MemoryStream();
            byte[] iv = System.Text.Encoding.ASCII.GetBytes("IV_PLACEHOLDER__");
            byte[] key = System.Text.Encoding.ASCII.GetBytes("KEY_PLACEHOLDER_KEY_PLACEHOLDER_");
            var cs = new CryptoStream(ms, cipher.CreateEncryptor(key, iv), CryptoStreamMode.Write);
            cs.Write(fullCipher, 0, fullCipher.Length);
            cs.Close();
            return Convert.ToBase64String(ms.ToArray());
        }

        internal static string Decrypt(string cipherText) {
            // Bad Base64 throws FormatException. Data from another key or algorithm throws
            // CryptographicException when the stream closes.
            byte[] fullCipher = Convert.FromBase64String(cipherText);
            // create our output stream
            var ms = new MemoryStream();
            // create our crytpo algorithm
            SymmetricAlgorithm cypher = SymmetricAlgorithm.Create();
            byte[] iv = System.Text.Encoding.ASCII.GetBytes("IV_PLACEHOLDER__");
            byte[] key = System.Text.Encoding.ASCII.GetBytes("KEY_PLACEHOLDER_KEY_PLACEHOLDER_");
            // create our CryptoStream
            var cs = new CryptoStream(ms, cypher.CreateDecryptor(key, iv), CryptoStreamMode.Write);
            // write our inital cypher to the CryptoStream (and hense to our MemStream)
            cs.Write(fullCipher, 0, fullCipher.Length);
            // close the CryptoStream
            cs.Close();
            return System.Text.Encoding.UTF8.GetString(ms.ToArray());
        }
        #endregion
    }
}
