/*
 * Tracing contract that accepts either a text message or an exception.
 */
using System;
namespace Prirador.RelatedItems.Services {
  interface ILogger {
    void Trace(string message);
    void Trace(Exception ex);
  }
}
