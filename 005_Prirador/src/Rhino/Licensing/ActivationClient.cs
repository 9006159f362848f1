/*
 * Sends activation requests over HTTP and checks whether the license server answers. PostForm
 * posts a dictionary as form data to url/operationName and returns the raw response text.
 * IsActivationServerReachable pings the host named in app settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net.NetworkInformation;
using System.Net;
using System.IO;

namespace Rhino.Licensing
{
	internal class ActivationClient
	{
		/// <summary>
		/// Makes the post request.
		/// </summary>
		/// <param name="url">The URL.</param>
		/// <returns></returns>
		internal static string PostForm(string url, string operationName, 
			Dictionary<string, string> data)
		{
			try
			{
				var postData = FormDataGet(data);

				// For example, a url ending in CheckSubscription.asmx with operation
				// GetSubscription posts to CheckSubscription.asmx/GetSubscription.
				string address = string.Concat(url, "/", operationName);
				var request = (HttpWebRequest)WebRequest.Create(address);

				request.Method = "POST";
				request.KeepAlive = false;
				request.ContentType = "application/x-www-form-urlencoded";
				// ContentLength is the byte count of the UTF-8 body and is set before the request
				// stream is opened; the request has a 30-second timeout and does not reuse the
				// connection.
				request.ContentLength = postData.Length;
				request.Timeout = 30000;

				HttpWebResponse response = null;
				var responseStr = string.Empty;

				// Sending data
				request.GetRequestStream().Write(postData, 0, postData.Length);

				response = (HttpWebResponse)request.GetResponse();

				// Getting response
				using (var sr = new StreamReader(response.GetResponseStream()))
				{
					responseStr = sr.ReadToEnd();
				}

				return responseStr;
			}
			catch (Exception e)
			{
				// Any failure, from building the body to reading the response, reaches callers as
				// a plain Exception carrying only the original message.
				throw new Exception(e.Message);
			}
		}

		static byte[] FormDataGet(Dictionary<string, string> collection)
		{
			StringBuilder formData = new StringBuilder();

			foreach (string key in collection.Keys)
			{
				formData.Append(key);
				formData.Append('=');
				formData.Append(collection[key]);
				formData.Append('&');
			}

			// Drops the trailing '&' left by the loop and assumes at least one entry; for example,
			// sn=A and mn=B become sn=A&mn=B.
			formData.Remove(formData.Length - 1, 1); // remove last symbol

			// encoding string to UTF-8
			UTF8Encoding utfEncoder = new UTF8Encoding();
			var resultBytes = utfEncoder.GetBytes(formData.ToString());

			return resultBytes;
		}


		/// <summary>
		/// Determines whether the activation server answers a ping.
		/// </summary>
		/// <returns>
		/// 	<c>true</c> if the activation server is reachable; otherwise, <c>false</c>.
		/// </returns>
		internal static bool IsActivationServerReachable()
		{
			bool result = false;
			try
			{
				Ping pingSender = new Ping();

				// Only the host part of the configured Prirador.LicenseServer URL is pinged; a
				// built-in default is used when the setting is absent.
				string hostNameOrAddress = new Uri(System.Configuration.ConfigurationManager.AppSettings["Prirador.LicenseServer"] ?? "http://127.0.0.1:8090/").Host;

				// Create a buffer of 32 bytes of data to be transmitted.
				byte[] buffer = new byte[32];

				// Wait 1000 milliseconds for a reply.
				int timeout = 1000;

				PingOptions options = new PingOptions();

				// Send the request.
				PingReply reply = pingSender.Send(
					hostNameOrAddress,
					timeout,
					buffer,
					options);
				
				if (reply.Status == IPStatus.Success)
				{
					result = true;
				}
			}
			catch
			{
			}

			// Any exception, such as an unresolvable host or an invalid setting URL, yields false
			// instead of propagating.
			return result;
		}
	}
}
