/*
 * Sends form-encoded POST requests to the activation service and checks whether that service
 * answers at all. PostForm joins the parameters into a UTF-8 body, posts it to
 * serviceUrl/methodName with a 30-second timeout and returns the whole response body as text. Any
 * failure is rethrown as a plain Exception that carries only the original message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace Rhino.Licensing
{
	internal class ActivationHttpClient
	{
		internal static string PostForm(string serviceUrl, string methodName, Dictionary<string, string> inParameters)
		{
			try
			{
				//Setup the post data
				var data = ToBytesArray(inParameters);
				var request = (HttpWebRequest)WebRequest.Create(serviceUrl + "/" + methodName);
				//Setup request attributes
				request.Method = "POST";
				request.KeepAlive = false;
				request.ContentType = "application/x-www-form-urlencoded";
				request.ContentLength = data.Length;
				request.Timeout = 30000; // 30 seconds

				var response = string.Empty;

				var s1 = request.GetRequestStream();
				s1.Write(data, 0, data.Length);
				//Execute the page with the parameters set
				using (var sr = new StreamReader(((HttpWebResponse)request.GetResponse()).GetResponseStream()))
				{
					response = sr.ReadToEnd();
				}

				return response;
			}
			catch (Exception x)
			{
				throw new Exception(x.Message);
			}
		}

		/// <summary>
		/// Builds a body such as {sn: A, mn: B} into "sn=A&amp;mn=B". Each pair gets a trailing
		/// '&amp;', and then the last character is dropped.
		/// </summary>
		private static byte[] ToBytesArray(Dictionary<string, string> parameters)
		{
			var buildItUp = new StringBuilder();

			//go through each dictionary parameter adding to the string one by one
			foreach (var eachParameter in parameters.Keys)
			{
				//attach them with an '&'
				buildItUp.Append(eachParameter).Append('=').Append(parameters[eachParameter]).Append('&');
			}

			//get rid of the last not required '&'
			buildItUp.Remove(buildItUp.Length - 1, 1);

			//encode the string
			var enc = new UTF8Encoding();
			return enc.GetBytes(buildItUp.ToString());
		}

		/// <summary>
		/// Returns true only for an HTTP 200 from the service root. Any exception, including those
		/// GetResponse throws for non-success statuses, yields false.
		/// </summary>
		internal static bool IsActivationServiceReachable()
		{
			var check = false;
			try
			{
				var request = (HttpWebRequest)WebRequest.Create("http://activation.vendor.example");
				var resp = (HttpWebResponse)request.GetResponse();
				if (resp.StatusCode == HttpStatusCode.OK)
				{
					check = true;
				}
			}
			catch { }//We are not connected 
			return check;
		}
	}
}
