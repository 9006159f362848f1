/*
 * Activates, stores and checks a per-server subscription license for a SharePoint farm server. A
 * machine code is taken from the server's fingerprint at construction. Activation either fetches
 * the subscription from the activation web service or takes a key supplied by the caller,
 * optionally validates it, and stores the base64 text as a property on the server. Validate reads
 * that stored key back, decodes it and checks it through SubscriptionLicenseValidator, tolerating
 * an expired license for 60 days. ClearStoredKey and DeactivateServer remove the stored property.
 */
using System;
using ZaltaVex.Licensing.v3;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Prirador.Licensing.Helpers;
using System.Xml;
using System.Text;
using System.Collections.Generic;
using System.Xml.Linq;

namespace Rhino.Licensing
{
	internal class SubscriptionLicense
	{
		/// <summary>
		/// RSA public key in .NET XML key format, handed to every SubscriptionLicenseValidator as
		/// its key.
		/// </summary>
		private const string XmlPublicKey = "<RSAKeyValue><Modulus>pehnjE0xsRDwVQCXUOe8nFbfZrzwgfNcAtWKy4GcdHSdO+CLOjC11T1VVuspDCCOLJiNasTIano+5+6v7JaBvZEdV0MMlepmln0kJQDqb7BXHRXOGRjNTDuVXji+VqOu5c/yBOGesDRk40LUmRjPQ03dpBIgnqFp/94uBFRex1E=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

		private string _serialNumber;
		/// <summary>
		/// Fingerprint-derived code of _server, which must equal the license's "mc" attribute for
		/// validation to pass.
		/// </summary>
		private string _machineCode;
		private SPServer _server;

		/// <summary>
		/// Initializes a new instance of the <see cref="SubscriptionLicense"/> class.
		/// </summary>
		/// <param name="serial">Serial of license.</param>
		/// <param name="machineId">Server ID</param>
		public SubscriptionLicense(string serial, string machineId)
		{
			if (string.IsNullOrEmpty(serial))
			{
				throw new ArgumentNullException("Serial Number");
			}
			if (string.IsNullOrEmpty(machineId))
			{
				throw new ArgumentNullException("Machine code");
			}
			_serialNumber = serial;
			// GetServer throws if machineId is not a GUID or matches no farm server, so a
			// constructed instance always holds a server.
			_server = GetServer(machineId);
			_machineCode = new MachineFingerprint(_server).MachineCode;
		}

		public SubscriptionLicense(string serial, SPServer server)
		{
			if (string.IsNullOrEmpty(serial))
			{
				throw new ArgumentNullException("Serial Number");
			}
			if (server == null)
			{
				throw new ArgumentNullException("SPServer");
			}
			_serialNumber = serial;
			_server = server;
			_machineCode = new MachineFingerprint(_server).MachineCode;
		}

		/// <summary>
		/// Gets the subscription and store.
		/// </summary>
		internal void Activate()
		{
			ActivateFromServer(false);
		}

		/// <summary>
		/// Gets the subscription and store.
		/// </summary>
		/// <param name="validate">if set to <c>true</c> the subscription is validated before it is stored.</param>
		/// <exception cref="LicenseNotFoundException">
		/// </exception>
		internal void ActivateFromServer(bool validate)
		{
			var subscriptionXml = GetSubscription();
			ApplyLicenseKey(subscriptionXml, validate);
		}

		/// <summary>
		/// Saves the subscription.
		/// </summary>
		/// <param name="subscriptionXml">The subscription XML.</param>
		internal void ActivateWithKey(string subscriptionXml)
		{
			ApplyLicenseKey(subscriptionXml, false);
		}

		internal void ApplyLicenseKey(string subscriptionXml, bool validate)
		{
			if (string.IsNullOrEmpty(subscriptionXml))
			{
				throw new ArgumentNullException("Subscription License");
			}

			// These plain replies mark a missing or lapsed subscription and are never stored.
			if (subscriptionXml == "NOT FOUND" || subscriptionXml == "EXPIRED")
			{
				throw new LicenseNotFoundException("Your subscription is not found or expired.");
			}

			// Decoding runs even when validate is false, so text that is not valid base64 throws
			// FormatException before anything is stored.
			var subscriptionLicense = ConvertBase64ToPlainText(subscriptionXml);

			if (validate)
			{
				Validate(subscriptionLicense, false);
			}

			// The original base64 text is stored, not the decoded XML, so every reader decodes it
			// again.
			PersistedStorage.CreateOrUpdateProperty(_server, "PriradorSubscriptionKey", subscriptionXml);
		}

		/// <summary>
		/// Validates the stored subscription, allowing a grace period after it expires.
		/// </summary>
		internal void Validate()
		{
			var subscriptionLicense = ConvertBase64ToPlainText(GetStoredSubscription());
			Validate(subscriptionLicense, true);
		}

		internal static void DeactivateServer(string serverId)
		{
			ClearStoredKey(GetServer(serverId));
		}

		internal static void ClearStoredKey(SPServer server)
		{
			if (server == null)
			{
				throw new ArgumentNullException("SPServer");
			}
			PersistedStorage.RemoveProperty(server, "PriradorSubscriptionKey");
		}

		/// <summary>
		/// With withDelay false, every assertion failure propagates. With withDelay true, a failure
		/// is swallowed unless more than 60 days have passed since ExpirationDate. For example, an
		/// expiry 30 days ago gives 30 days, which is not over 60, so there is no exception, while
		/// an expiry 61 days ago rethrows. The check looks only at the date, whichever assertion
		/// failed.
		/// </summary>
		private void Validate(string license, bool withDelay)
		{
			var subscriptionLicenseValidator = new SubscriptionLicenseValidator(XmlPublicKey, license, _machineCode, _serialNumber);
			try
			{
				subscriptionLicenseValidator.AssertValidLicense();
			}
			catch
			{
				if (withDelay)
				{
					if (DateTime.Now - subscriptionLicenseValidator.ExpirationDate > TimeSpan.FromDays(60))
					{
						throw;
					}
				}
				else
				{
					throw;
				}
			}
		}

		private bool CheckIfExists(string subscriptionLicenseXml)
		{
			if (string.IsNullOrEmpty(subscriptionLicenseXml))
			{
				throw new ArgumentNullException("Subscription license xml");
			}
			var subscriptionLicenseValidator = new SubscriptionLicenseValidator(XmlPublicKey, subscriptionLicenseXml, _machineCode, _serialNumber);

			var document = new XmlDocument();
			document.LoadXml(subscriptionLicenseXml);
			// LoadXml throws XmlException on malformed text, so a result is returned only for
			// well-formed XML.
			return subscriptionLicenseValidator.CheckLicenseFromXml(document);
		}

		private string ConvertBase64ToPlainText(string text)
		{
			var codeBytes = Convert.FromBase64String(text);
			return System.Text.Encoding.UTF8.GetString(codeBytes);
		}

		/// <summary>
		/// Posts the serial as "sn" and the machine code as "mn" to the GetSubscription method. It
		/// returns the text content of the response document's first node, which ApplyLicenseKey
		/// treats as either base64 license text or a sentinel reply.
		/// </summary>
		private string GetSubscription()
		{
			var service = "http://activation.vendor.example/CheckSubscription.asmx";
			var methodName = "GetSubscription";
			var methodParams = new Dictionary<string, string>()
			{
				{"sn", _serialNumber},
				{"mn",_machineCode}
			};
			var response = ActivationHttpClient.PostForm(service, methodName, methodParams);
			var document = XDocument.Parse(response);
			var element = document.FirstNode as XElement;
			return element.Value;
		}

		private string GetStoredSubscription()
		{
			var license = PersistedStorage.GetStringFromProperty(_server, "PriradorSubscriptionKey");
			if (string.IsNullOrEmpty(license))
			{
				throw new LicenseNotFoundException();
			}
			return license;
		}

		/// <summary>
		/// The Guid constructor throws FormatException for a non-GUID id, and only then are the
		/// farm's servers scanned for a matching Id.
		/// </summary>
		private static SPServer GetServer(string serverId)
		{
			if (string.IsNullOrEmpty(serverId))
			{
				throw new ArgumentNullException("Server ID");
			}
			SPServer server = null;
			var servers = SPFarm.Local.Servers;
			var serverGuid = new Guid(serverId);
			foreach (SPServer farmServer in servers)
			{
				if (farmServer.Id.Equals(serverGuid))
				{
					server = farmServer;
					break;
				}
			}

			if (server == null)
			{
				throw new Exception("Server not found");
			}

			return server;
		}

		/// <summary>
		/// Gets the expiration date of the stored subscription.
		/// Only for UI purpose; the license is not validated and the stored subscription is kept.
		/// </summary>
		/// <returns></returns>
		internal DateTime GetExpirationDate()
		{
			// Stays DateTime.MinValue when the stored XML fails CheckIfExists or its values cannot
			// be loaded, so callers should read it as no known date. GetStoredSubscription still
			// throws LicenseNotFoundException when nothing is stored.
			var result = DateTime.MinValue;
			var subscriptionXml = ConvertBase64ToPlainText(GetStoredSubscription());
			if (CheckIfExists(subscriptionXml))
			{
				var validator = new SubscriptionLicenseValidator(XmlPublicKey, subscriptionXml, _machineCode, _serialNumber);

				if (validator.TryLoadingLicenseValuesFromValidatedXml())
				{
					result = validator.ExpirationDate;
				}
			}
			return result;
		}
	}
}
