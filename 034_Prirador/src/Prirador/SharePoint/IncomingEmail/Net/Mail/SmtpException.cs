using System;
using System.Runtime.Serialization;

namespace Prirador.SharePoint.IncomingEmail.Net.Mail
{
	/// <summary>
	/// SMTP transaction exception.
	/// </summary>
	[Serializable]	
	public class SmtpException : System.Exception
	{
		public SmtpException() : base()
		{

		}

		public SmtpException(string message) : base(message)
		{

		}

		public SmtpException(string message,Exception innerException) : base(message,innerException)
		{
		}

		/// <summary>
		/// Initialise a new instance of <b>SmtpException</b> class.
		/// </summary>
		/// <param name="info"></param>
		/// <param name="context"></param>
		protected SmtpException(SerializationInfo info, StreamingContext context) : base(info,context)
		{
		}
	}	
}
