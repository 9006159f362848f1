/*
 * Handler for a URI scheme that returns a resource stream for the URIs it accepts.
 */
using System;
using System.IO;
namespace ZaltaVex.Licensing.v3  {
  internal interface ICustomProtocol {
    bool Navigate { get; }
    string Scheme { get; }
    bool CanProcessUri(Uri uri);
    Stream GetResourceStream(Uri uri);
  }
}
