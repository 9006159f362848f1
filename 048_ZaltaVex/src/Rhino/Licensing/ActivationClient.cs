/*
 * Sends form-encoded POST requests to the activation service and checks whether it answers.
 * BuildPostData joins the parameters into a key=value body, which PostRequest writes before it
 * reads the whole response as text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace Rhino.Licensing
{
	internal class ActivationClient
	{
		/// <summary>
		/// Posts form data to a web service method and returns the response text
		/// </summary>
		internal static string PostRequest(string serviceUrl, string methodName, Dictionary<string, string> parameters)
		{
			// Any failure, including network errors and timeouts, is rethrown as a plain Exception
			// that carries only the original message.
			try
			{
				byte[] data = BuildPostData(parameters);
				var request = (HttpWebRequest)WebRequest.Create(serviceUrl + "/" + methodName);
				request.Method = "POST";
				request.KeepAlive = false;
				request.ContentType = "application/x-www-form-urlencoded";
				request.ContentLength = data.Length;
				// Timeout is in milliseconds, so this is 30 seconds.
				request.Timeout = 30000;
				string result = string.Empty;
				request.GetRequestStream().Write(data, 0, data.Length);
				using (var reader = new StreamReader(((HttpWebResponse)request.GetResponse()).GetResponseStream()))
				{
					result = reader.ReadToEnd();
				}
				return result;
			}
			catch (Exception ex)
			{
				throw new Exception(ex.Message);
			}
		}

		private static byte[] BuildPostData(Dictionary<string, string> parameters)
		{
			var builder = new StringBuilder();
			foreach (string key in parameters.Keys)
			{
				builder.Append(key);
				builder.Append('=');
				builder.Append(parameters[key]);
				builder.Append('&');
			}
			// Drops the trailing '&': {sn:A, mn:B} gives sn=A&mn=B. The dictionary must not be
			// empty, or Remove gets index -1 and throws.
			builder.Remove(builder.Length - 1, 1);
			return new UTF8Encoding().GetBytes(builder.ToString());
		}

		/// <summary>
		/// Returns true if the activation server answers with OK
		/// </summary>
		internal static bool CanReachActivationServer()
		{
			bool result = false;
			try
			{
				// GetResponse throws for error statuses, so those and network failures fall to the
				// empty catch and give false.
				if (((HttpWebResponse)WebRequest.Create("http://activation.vendor.example").GetResponse()).StatusCode == HttpStatusCode.OK)
				{
					result = true;
				}
			}
			catch
			{
			}
			return result;
		}
	}
}
