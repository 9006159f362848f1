/*
 * Manages the subscription license of one SharePoint server. The subscription is fetched from the
 * activation web service through ActivationClient using the serial number and machine code. It
 * arrives as base64 text and is stored unchanged as a server property through PersistedStorage.
 * Validation always decodes it to XML first, then checks it with SubscriptionLicenseValidator
 * against the embedded public key, the machine code and the serial number. Stored subscriptions
 * get a 60-day grace period after expiry; freshly fetched ones do not.
 */
using SPAdmin = Microsoft.SharePoint.Administration;
using Prirador.Licensing.Helpers;
using System.Collections.Generic;
using System.Xml.Linq;
using ZaltaVex.Licensing.v3;
using System;
using System.Text;
using System.Xml;

namespace Rhino.Licensing
{
	internal class SubscriptionManager
	{
		/// <summary>
		/// Property name under which the encoded subscription is stored on the SPServer.
		/// </summary>
		private const string SubscriptionKey = "PriradorSubscriptionKey";
		private const string SubscriptionPublicKey = "<RSAKeyValue><Modulus>pehnjE0xsRDwVQCXUOe8nFbfZrzwgfNcAtWKy4GcdHSdO+CLOjC11T1VVuspDCCOLJiNasTIano+5+6v7JaBvZEdV0MMlepmln0kJQDqb7BXHRXOGRjNTDuVXji+VqOu5c/yBOGesDRk40LUmRjPQ03dpBIgnqFp/94uBFRex1E=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

		private string _serversNumber;
		private string _machineCode;
		private SPAdmin.SPServer _spserver;

		public SubscriptionManager(string serversNumber, string machineCode)
		{
			if (string.IsNullOrEmpty(serversNumber))
			{
				throw new ArgumentNullException("Serial Number");
			}
			if (string.IsNullOrEmpty(machineCode))
			{
				throw new ArgumentNullException("Machine code");
			}
			_serversNumber = serversNumber;
			// The string argument is the server's Guid id and is used only for lookup; the stored
			// machine code is then computed by MachineIdentity from the server that was found.
			_spserver = GetSpServerById(machineCode);
			_machineCode = new MachineIdentity(_spserver).Code;
		}

		public SubscriptionManager(string serversNumber, SPAdmin.SPServer server)
		{
			if (string.IsNullOrEmpty(serversNumber))
			{
				throw new ArgumentNullException("Serial Number");
			}
			if (server == null)
			{
				throw new ArgumentNullException("SPServer");
			}
			_serversNumber = serversNumber;
			_spserver = server;
			_machineCode = new MachineIdentity(_spserver).Code;
		}

		#region API

		/// <summary>
		/// Gets the subscription from the web server and saves it
		/// </summary>
		internal void FetchSubscription()
		{
			FetchSubscription(false);
		}

		/// <summary>
		///  Gets the subscription from the web server and saves it
		/// </summary>
		/// <param name="validate">True, if the subscription license must be validated before saving</param>
		internal void FetchSubscription(bool validate)
		{
			//get subscription from web server
			var subscription = GetSubscriptionFromWebServer();

			SaveSubscriptionKey(subscription, validate);
		}

		internal void SaveSubscription(string subscription)
		{
			SaveSubscriptionKey(subscription, false);
		}


		internal void SaveSubscriptionKey(string subscription, bool validate)
		{
			if (string.IsNullOrEmpty(subscription))
			{
				throw new ArgumentNullException("Subscription License");
			}

			//check subscription on kind of 'not found'
			if (subscription == "NOT FOUND" || subscription == "EXPIRED")
			{
				// These two replies mean there is no usable subscription, so they are rejected
				// before any base64 decoding.
				throw new LicenseNotFoundException("Your subscription is not found or expired.");
			}

			// Decoding happens even when validate is false, so text that is not valid base64 fails
			// with FormatException and is never stored. The original encoded text, not the decoded
			// XML, is what gets persisted.
			var base64DecodedSubscription = DecodeSubscription(subscription);
			if (validate)
			{
				Validate(base64DecodedSubscription, false);
			}

			PersistedStorage.CreateOrUpdateProperty(_spserver, SubscriptionKey, subscription);
		}

		internal void Validate()
		{
			var base64DecodedSubscription = DecodeSubscription(LoadSubscription());
			Validate(base64DecodedSubscription, true);
		}

		internal static void RemoveSubscriptionForServer(string machineCode)
		{
			var spserver = GetSpServerById(machineCode);
			RemoveSubscription(spserver);
		}

		internal static void RemoveSubscription(SPAdmin.SPServer server)
		{
			if (server == null)
			{
				throw new ArgumentNullException("SPServer");
			}

			PersistedStorage.RemoveProperty(server, SubscriptionKey);
		}

		/// <summary>
		/// Validates the specified license
		/// </summary>
		/// <param name="license">The decoded license xml</param>
		/// <param name="withDelay">True to accept the license within 60 days after expiration</param>
		private void Validate(string license, bool withDelay)
		{
			var licValidator = new SubscriptionLicenseValidator(SubscriptionPublicKey, license, _machineCode, _serversNumber);

			try
			{
				licValidator.AssertValidLicense();
			}
			catch
			{
				if (withDelay)
				{//within 60 days after expiration allow working with old subscription
					// An expiration 30 days ago gives 30 days, which is not over 60, so the
					// failure is swallowed; at 61 days it is rethrown. Only ExpirationDate is
					// compared, whichever exception was raised.
					if (DateTime.Now - licValidator.ExpirationDate > TimeSpan.FromDays(60))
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

		private bool CheckSubscriptions(string base64DecodedSubscription)
		{
			if (string.IsNullOrEmpty(base64DecodedSubscription))
			{
				throw new ArgumentNullException("Subscription license xml");
			}

			var licValidator = new SubscriptionLicenseValidator(SubscriptionPublicKey, base64DecodedSubscription, _machineCode, _serversNumber);

			var doc = new XmlDocument();
			doc.XmlResolver = null;
			doc.LoadXml(base64DecodedSubscription);
			// This validator is used only for LoadLicenseValues on the parsed document;
			// AssertValidLicense is not called.
			return licValidator.LoadLicenseValues(doc);
		}

		private string DecodeSubscription(string subscription)
		{
			var base64EncodedBytes = Convert.FromBase64String(subscription);
			return Encoding.UTF8.GetString(base64EncodedBytes);
		}

		/// <summary>
		/// Gets the subscription from web server.
		/// </summary>
		/// <returns></returns>
		private string GetSubscriptionFromWebServer()
		{
			string url = "http://activation.example/CheckSubscription.asmx";
			var operation = "GetSubscription";
			string response;

			var parameters = new Dictionary<string, string>();
			parameters.Add("sn", _serversNumber);
			parameters.Add("mn", _machineCode);

			response = ActivationClient.PostForm(url, operation, parameters);
			var doc = XDocument.Parse(response);

			var sub = doc.FirstNode as XElement;
			// The reply is XML whose first node, read as an element, holds the encoded
			// subscription as its text.
			return sub.Value;
		}

		private string LoadSubscription()
		{
			var subscription = PersistedStorage.GetStringFromProperty(_spserver, SubscriptionKey);
			if (string.IsNullOrEmpty(subscription))
			{
				throw new LicenseNotFoundException();
			}
			return subscription;
		}


		private static SPAdmin.SPServer GetSpServerById(string id)
		{
			if (string.IsNullOrEmpty(id))
			{
				throw new ArgumentNullException("Server ID");
			}

			SPAdmin.SPServer result = null;
			SPAdmin.SPServerCollection col = SPAdmin.SPFarm.Local.Servers;
			// The id must be Guid text or the Guid constructor throws FormatException; the farm's
			// servers are then searched in turn for a matching Id.
			var sid = new Guid(id);
			foreach (SPAdmin.SPServer server in col)
			{
				if (server.Id.Equals(sid))
				{
					result = server;
					break;
				}
			}

			if (result == null)
			{
				throw new Exception("Server not found");
			}
			return result;
		}

		internal DateTime GetExpirationDate()
		{
			DateTime expirationDate = DateTime.MinValue;
			//try to read subscription locally
			var localSubscription = LoadSubscription();

			var decodedLocalSubscription = DecodeSubscription(localSubscription);

			// The expiration is read only when both CheckSubscriptions and
			// TryLoadingLicenseValuesFromValidatedXml succeed; otherwise DateTime.MinValue is
			// returned. A missing stored subscription throws LicenseNotFoundException from
			// LoadSubscription.
			if (CheckSubscriptions(decodedLocalSubscription))
			{
				var licValidator = new SubscriptionLicenseValidator(SubscriptionPublicKey, decodedLocalSubscription, _machineCode, _serversNumber);
				if (licValidator.TryLoadingLicenseValuesFromValidatedXml())
				{
					expirationDate = licValidator.ExpirationDate;
				}

			}
			return expirationDate;
		}

		#endregion
	}
}
