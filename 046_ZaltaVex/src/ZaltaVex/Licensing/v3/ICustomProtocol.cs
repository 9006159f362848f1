using System;
using System.IO;

namespace ZaltaVex.Licensing.v3
{
	internal interface ICustomProtocol
	{
		/// <summary>
		/// Whether a request for this scheme should navigate instead of only loading a resource.
		/// </summary>
		bool Navigate { get; }

		// The scheme that this handler will handle navigations for
		string Scheme { get; }

		/// <summary>
		/// Lets the handler turn down a URI even when its scheme matches.
		/// </summary>
		bool CanProcessUri(Uri uri);

		/// <summary>
		/// Returns the content behind a URI that CanProcessUri accepted.
		/// </summary>
		Stream GetResourceStream(Uri uri);
	}
}
