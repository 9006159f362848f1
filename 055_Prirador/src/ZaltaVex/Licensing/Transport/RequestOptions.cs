/*
 * Holds settings for one request (proxy choice, headers, timeout and target address), with headers
 * and timeout given defaults on construction.
 */
using System.Collections;
using System.Collections.Specialized;
using System.Net;

namespace ZaltaVex.Licensing.Transport
{
	internal sealed class RequestOptions
	{
		public bool UseProxy;

		public IWebProxy Proxy;

		public NameValueCollection Headers;

		public int Timeout;

		public string Address;

		public RequestOptions()
		{
			// Header names match without regard to case, so "Accept" and "accept" address the same
			// entry.
			this.Headers = new NameValueCollection(new CaseInsensitiveHashCodeProvider(), new CaseInsensitiveComparer());
			this.Timeout = 120000;
		}
	}
}
