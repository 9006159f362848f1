/*
 * Tells whether a URI may be opened, and opens one as a stream.
 */
using System.IO;

namespace ZaltaVex.Licensing.v3;

internal interface IWebNavigator
{
	bool Navigate { get; }

	string Location { get; }

	bool CanNavigateTo(System.Uri uri);

	Stream OpenStream(System.Uri uri);
}
