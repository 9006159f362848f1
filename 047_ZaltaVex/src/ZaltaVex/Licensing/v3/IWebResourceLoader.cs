/*
 * Abstracts navigating to a URI and opening its content as a Stream.
 */
using System;
using System.IO;

namespace ZaltaVex.Licensing.v3
{
	internal interface IWebResourceLoader
	{
		bool Navigate { get; }

		string Location { get; }

		bool TryNavigate(Uri uri);

		Stream OpenStream(Uri uri);
	}
}
