/*
 * Fetches, stores and checks a signed subscription key for one SharePoint server. The constructors
 * resolve the server and derive a machine id from it. RefreshSubscription posts the serial number
 * and machine id to the activation service, and SaveSubscriptionKey stores the returned Base64
 * text in the server property PriradorSubscriptionKey. Validate and GetSubscriptionExpiration read
 * that property back, decode it to XML and check it with RsaLicenseValidator, allowing a 60-day
 * grace period, so a key must be saved before either is called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.UI;
using ZaltaVex.Licensing.v3;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Prirador.Licensing.Helpers;
using System.Xml;
using System.Xml.Linq;

namespace Rhino.Licensing
{
	internal class SubscriptionManager
	{
		/// <summary>
		/// RSA public key in XML key format, given to every validator this class creates.
		/// </summary>
		private const string LicensePublicKey = "<RSAKeyValue><Modulus>pehnjE0xsRDwVQCXUOe8nFbfZrzwgfNcAtWKy4GcdHSdO+CLOjC11T1VVuspDCCOLJiNasTIano+5+6v7JaBvZEdV0MMlepmln0kJQDqb7BXHRXOGRjNTDuVXji+VqOu5c/yBOGesDRk40LUmRjPQ03dpBIgnqFp/94uBFRex1E=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

		private string _serialNo;
		/// <summary>
		/// Derived from the server by MachineIdentity; sent to the service as mn and compared with
		/// the license's mc attribute.
		/// </summary>
		private string _machineId;
		private SPServer _spServer;

		/// <summary>
		/// Create a new subscription manager
		/// </summary>
		/// <param name="serialNo">Serial Number which is available after place an order</param>
		/// <param name="machineCode">MachineCode (unique SP server ID value)</param>
		public SubscriptionManager(string serialNo, string machineCode)
		{
			if (string.IsNullOrEmpty(serialNo))
				throw new ArgumentNullException("Serial Number");
			if (string.IsNullOrEmpty(machineCode))
				throw new ArgumentNullException("Machine code");

			_serialNo = serialNo;
			// machineCode must be the GUID string of a server in the local farm; GetSPServer
			// throws otherwise.
			_spServer = GetSPServer(machineCode);
			_machineId = new MachineIdentity(_spServer).Value;
		}

		/// <summary>
		/// Create a new subscription manager
		/// </summary>
		/// <param name="serialNo">Serial Number which is available after place an order</param>
		/// <param name="spServer">SharePoint Server where a subscription is being uploaded</param>
		public SubscriptionManager(string serialNo, SPServer spServer)
		{
			if (string.IsNullOrEmpty(serialNo))
				throw new ArgumentNullException("Serial Number");
			if (spServer == null)
				throw new ArgumentNullException("SPServer");

			_serialNo = serialNo;
			_spServer = spServer;
			_machineId = new MachineIdentity(_spServer).Value;
		}

		/// <summary>
		/// Gets a subscription from the web and uploads it to the server
		/// </summary>
		internal void RefreshSubscription()
		{
			bool validate;
			
			// Refreshing without validation stores whatever the service returns, as long as it is
			// Base64 and not one of the literal failure replies.
			validate = false;

			RefreshSubscription(validate);
		}

		/// <summary>
		/// Gets a subscription from the web and uploads it to the server
		/// </summary>
		/// <param name="validate">If true, the subscription is validated before it is stored</param>
		internal void RefreshSubscription(bool validate)
		{
			var subscription = GetSubscriptionFromWeb();
			SaveSubscriptionKey(subscription, validate);
		}

		/// <summary>
		/// Uploads a subscription without validating it
		/// </summary>
		/// <param name="subscription">Subscription string</param>
		internal void ApplySubscriptionKey(string subscription)
		{
			SaveSubscriptionKey(subscription, false);
		}

		/// <summary>
		/// Uploads a subscription and validates it if validate is true
		/// </summary>
		/// <param name="subscription">Subscription string</param>
		/// <param name="validate">If true, the subscription is validated before it is stored</param>
		internal void SaveSubscriptionKey(string subscription, bool validate)
		{
			if (string.IsNullOrEmpty(subscription))
			{
				throw new ArgumentNullException("Subscription License");
			}
			else if (subscription == "NOT FOUND" || subscription == "EXPIRED")
			{
				// The literal replies NOT FOUND and EXPIRED both become this exception and leave
				// the stored key unchanged.
				throw new LicenseNotFoundException("Your subscription is not found or expired.");
			}

			// Decoding happens even without validation, so non-Base64 input throws FormatException
			// before anything is stored.
			var license = LicenseAsXml(subscription);
			// Validation here passes withDelay false, so a key that fails for any reason is
			// rejected with no grace period.
			if (validate)
			{
				//Just run it through the validator to make sure it's valid
				Validate(license, false);
			}

			// Reached only when no exception was thrown; it overwrites any earlier key for this
			// server.
			PersistedStorage.CreateOrUpdateProperty(_spServer, "PriradorSubscriptionKey", subscription);
		}

		/// <summary>
		/// Validates a current license
		/// </summary>
		internal void Validate()
		{
			// Throws LicenseNotFoundException when no key is stored, and FormatException when the
			// stored text is not Base64.
			var license = LicenseAsXml(GetCurrentLicense());
			Validate(license, true);
		}

		/// <summary>
		/// Removes a subscription key from the SharePoint's server. The current subscription key should be present
		/// </summary>
		/// <param name="serverId"></param>
		internal static void ClearSubscriptionKey(string serverId)
		{
			var spServer = GetSPServer(serverId);
			RemoveSubscriptionKey(spServer);
		}

		internal static void RemoveSubscriptionKey(SPServer spServer)
		{
			if (spServer == null)
				throw new ArgumentNullException("SPServer");
			PersistedStorage.RemoveProperty(spServer, "PriradorSubscriptionKey");
		}

		/// <summary>
		/// Validates the subscrption
		/// </summary>
		/// <param name="license">The Xml subscription</param>
		private void Validate(string license, bool withDelay)
		{
			var validator = new RsaLicenseValidator(LicensePublicKey, license, _machineId, _serialNo);
			try
			{
				validator.AssertValidLicense();
			}
			catch
			{
				// The catch has no filter, so the grace rule covers whatever AssertValidLicense
				// threw. For example, a license that expired 30 days ago gives 30 <= 60 and
				// returns quietly; at 61 days the exception is rethrown.
				if (withDelay)
				{
					if ((DateTime.Now - validator.ExpirationDate) <= TimeSpan.FromDays(60))
					{
						return;
					}
				}

				// throw; keeps the original exception and its stack trace.
				throw;
			}
		}

		/// <summary>
		/// Method to validate the xml subscription. If valid returns true
		/// can't use the above method as it thows an error we have to catch and does not return a value
		/// thus this one.
		/// </summary>
		/// <param name="license">Xml string</param>
		/// <returns></returns>
		private bool ValidLicense(string license)
		{
			if (string.IsNullOrEmpty(license))
			{
				throw new ArgumentNullException("Subscription license xml");
			}

			// Only the signature is checked here; machine id, serial number and expiry are not
			// compared. Malformed XML makes LoadXml throw.
			var validator = new RsaLicenseValidator(LicensePublicKey, license, _machineId, _serialNo);
			var xml = new XmlDocument();
			xml.LoadXml(license);

			return validator.HasMatchingSignature(xml);
		}

		/// <summary>
		/// Xml string from Base64 encoded string
		/// </summary>
		/// <param name="stuff">Base64 encoded string</param>
		/// <returns>Decoded string</returns>
		private string LicenseAsXml(string stuff)
		{
			byte[] data = Convert.FromBase64String(stuff);

			return Encoding.UTF8.GetString(data);
		}

		/// <summary>
		/// Sends a post request to CheckSubscription.asmx
		/// </summary>
		/// <returns>The web subscription file</returns>
		private string GetSubscriptionFromWeb()
		{
			// PostRequest appends the method name to the service URL and posts sn and mn as form
			// fields.
			var request = ActivationClient.PostRequest("http://activation.vendor.example/CheckSubscription.asmx", "GetSubscription",
				new Dictionary<string, string> { { "sn", _serialNo }, { "mn", _machineId } });

			XDocument license = XDocument.Parse(request);
			// The body is an XML document whose first element's text is the Base64 key; for
			// example, <string>xyz</string> yields xyz.
			return (license.FirstNode as XElement).Value;
		}

		/// <summary>
		/// Uses the stored subscription string from SharePoint
		/// </summary>
		/// <returns>Returns subscription or throws an exception if not found</returns>
		private string GetCurrentLicense()
		{
			var subscription = PersistedStorage.GetStringFromProperty(_spServer, "PriradorSubscriptionKey");
			// Null and empty both mean that no key has been saved.
			if (string.IsNullOrEmpty(subscription))
				throw new LicenseNotFoundException();
			return subscription;
		}

		/// <summary>
		/// Get's the SPServer from an SPServerId
		/// </summary>
		/// <param name="serverId">SPServerId string</param>
		/// <returns>SPServer object</returns>
		private static SPServer GetSPServer(string serverId)
		{
			if(string.IsNullOrEmpty(serverId))
			{
				throw new ArgumentNullException("Server ID");
			}
			SPServer spServer = null;
			SPServerCollection servers = SPFarm.Local.Servers;

			// new Guid throws FormatException for a string that is not a GUID.
			var specifiedId = new Guid(serverId);
			foreach (SPServer item in servers)
			{
				if (item.Id.Equals(specifiedId))
				{
					spServer = item;
					break;
				}
			}
			if (spServer == null)
			{
				// An unknown id raises a plain Exception rather than a licensing exception.
				throw new Exception("Server not found");
			}
			return spServer;
		}

		/// <summary>
		/// Returns expiration date based on a mass storage saved key
		/// </summary>
		/// <returns></returns>
		internal DateTime GetSubscriptionExpiration()
		{
			// MinValue is what callers receive when the signature does not match or the values
			// cannot be loaded; a missing key throws instead.
			var defaultValue = DateTime.MinValue;
			var subscriptionKey = GetCurrentLicense();
			var license = LicenseAsXml(subscriptionKey);

			if (ValidLicense(license))
			{
				// A second validator is built to load the values; the expiry is returned without
				// checking the machine id, the serial number or whether the date has passed.
				var validator = new RsaLicenseValidator(LicensePublicKey, license, _machineId, _serialNo);
				if (validator.TryLoadingLicenseValuesFromValidatedXml())
				{
					return validator.ExpirationDate;
				}
			}

			return defaultValue;
		}
	}
}
