/*
 * Wraps the Properties bag of SharePoint persisted objects such as the farm or a server, with add,
 * update, remove, lookup and existence checks, and persists changes through Update. It also turns
 * strings into Base64 ciphertext and back with the default symmetric algorithm and a fixed key and
 * IV written in the code. Decrypt only round-trips values produced by Encrypt with the same key
 * and IV pair.
 */
using System;
using System.Linq;
using System.Text;
using Microsoft.SharePoint.Administration;
using System.Security.Cryptography;
using Microsoft.SharePoint;

namespace Prirador.Licensing.Helpers
{
	public static class PersistedStorage
	{
		public static void CreateOrUpdateProperty(SPPersistedUpgradableObject storage, string propertyName, string value)
		{
			bool flag = false;
			try
			{
				// Outside a request context there is no current web, so unsafe updates are
				// switched on, and later off, only when one exists.
				if (SPContext.Current != null)
				{
					flag = true;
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
			catch (Exception ex)
			{
				// On failure the property is dropped from the in-memory bag, even if it held a
				// value before this call. The exception is then rethrown after tracing.
				storage.Properties.Remove(propertyName);
				PriradorTraceProvider.WriteTrace("VLM: CreateOrUpdateProperty failed " + ex.Message);
				throw ex;
			}
			finally
			{
				if (flag)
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
			// Update runs even when the key was absent, so a missing property still causes a
			// write.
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
			string result = string.Empty;
			if (storage.Properties.ContainsKey(propertyName))
			{
				// Missing keys yield an empty string, so callers cannot tell an absent property
				// from an empty one.
				result = storage.Properties[propertyName].ToString();
			}
			return result;
		}

		internal static string Encrypt(string c)
		{
			byte[] array = Encoding.UTF8.GetBytes(c);
			SymmetricAlgorithm symmetricAlgorithm = SymmetricAlgorithm.Create();
			System.IO.MemoryStream memoryStream = new System.IO.MemoryStream();
			byte[] rgbIV = Encoding.ASCII.GetBytes("PLACEHOLDER_IV16");
			byte[] rgbKey = Encoding.ASCII.GetBytes("PLACEHOLDER_KEY_32_CHARACTERS___");
			CryptoStream cryptoStream = new CryptoStream(memoryStream, symmetricAlgorithm.CreateEncryptor(rgbKey, rgbIV), CryptoStreamMode.Write);
			cryptoStream.Write(array, 0, array.Length);
			cryptoStream.Close();
			return Convert.ToBase64String(memoryStream.ToArray());
		}

		internal static string Decrypt(string c)
		{
			byte[] array = Convert.FromBase64String(c);
			System.IO.MemoryStream memoryStream = new System.IO.MemoryStream();
			SymmetricAlgorithm symmetricAlgorithm = SymmetricAlgorithm.Create();
			byte[] rgbIV = Encoding.ASCII.GetBytes("PLACEHOLDER_IV16");
			byte[] rgbKey = Encoding.ASCII.GetBytes("PLACEHOLDER_KEY_32_CHARACTERS___");
			CryptoStream cryptoStream = new CryptoStream(memoryStream, symmetricAlgorithm.CreateDecryptor(rgbKey, rgbIV), CryptoStreamMode.Write);
			cryptoStream.Write(array, 0, array.Length);
			cryptoStream.Close();
			return Encoding.UTF8.GetString(memoryStream.ToArray());
		}
	}
}
