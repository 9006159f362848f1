/*
 * Immutable record of a license server request's outcome: the success flag, any exception, a copy
 * license and a retry flag, all fixed by the constructor and exposed only through getters.
 */
using System;

namespace ZaltaVex.Licensing.v3
{
	/// <summary>
	/// Represents the result of a license server request.
	/// </summary>
	[Serializable]
	public sealed class ServerResult
	{
		private bool _success;
		private Exception _exception;
		private SecureLicense _copyLicense;
		private bool _retry;

		public ServerResult(bool success, Exception exception, SecureLicense copyLicense, bool retry)
		{
			_success = success;
			_exception = exception;
			_copyLicense = copyLicense;
			_retry = retry;
		}

		public bool Success
		{
			get { return _success; }
		}

		public Exception Exception
		{
			get { return _exception; }
		}

		public SecureLicense CopyLicense
		{
			get { return _copyLicense; }
		}

		public bool Retry
		{
			get { return _retry; }
		}
	}
}
