/*
 * Defines an exception for Clickatell API failures whose constructors only pass a message, an
 * inner exception or serialized state on to Exception.
 */
using System;
namespace Prirador.SharePoint.AlertSendJob.Net.Clickatell
{
	[Serializable]
	public class ClickatellApiException : Exception
	{
		public ClickatellApiException()
		{
		}
		public ClickatellApiException(string message) : base(message)
		{
		}
		public ClickatellApiException(string message, Exception inner) : base(message, inner)
		{
		}
		/// <summary>
		/// Binary serialization uses this constructor to rebuild an instance from stored state.
		/// </summary>
		protected ClickatellApiException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context)
		{
		}
	}
}
