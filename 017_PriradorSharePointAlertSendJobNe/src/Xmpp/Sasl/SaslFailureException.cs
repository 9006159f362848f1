/*
 * Carries a SaslErrorCondition alongside the usual message and inner exception, so callers can
 * branch on the kind of SASL failure. Each public constructor assigns Condition, and its setter is
 * private, so the value stays fixed once the exception is built.
 */
using System;
using System.Runtime.Serialization;

namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp.Sasl
{
	/// <summary>
	/// 
	/// </summary>
	[Serializable]
	public class SaslFailureException : XmppException
	{
		/// <summary>
		/// 
		/// </summary>
		/// <param name="c"></param>
		public SaslFailureException(SaslErrorCondition c)
		{
			Condition = c;
		}


		/// <summary>
		/// 
		/// </summary>
		/// <param name="c"></param>
		public SaslFailureException(SaslErrorCondition c, string e)
			: base(e)
		{
			Condition = c;
		}


		/// <summary>
		/// 
		/// </summary>
		/// <param name="c"></param>
		public SaslFailureException(SaslErrorCondition c, string e, Exception innerException)
			: base(e, innerException)
		{
			Condition = c;
		}


		/// <summary>
		/// 
		/// </summary>
		/// <param name="info"></param>
		/// <param name="context"></param>
		protected SaslFailureException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
		}


		/// <summary>
		/// 
		/// </summary>
		public SaslErrorCondition Condition
		{
			get;
			// The private setter means only the constructors assign it; the serialization
			// constructor leaves it at its default.
			private set;
		}
	}
}
