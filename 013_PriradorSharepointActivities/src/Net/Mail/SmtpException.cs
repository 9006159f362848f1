using System;

namespace Prirador.Sharepoint.Activities.Net.Mail
{
	/// <summary>
	/// The exception that is thrown when the SmtpMail fails sending the message.
	/// </summary>
	[Serializable]
	public class SmtpException : Exception
	{
		/// <summary>
		/// Initializes a new instance of the SmtpException class.
		/// </summary>
		public SmtpException(){}

		/// <summary>
		/// Initializes a new instance of the SmtpException class with a specified
		/// error message.
		/// </summary>
		public SmtpException(string s) : base(s){}

		/// <summary>
		/// Initializes a new instance of the SmtpException class with a specified
		/// error message and a specified inner exception.
		/// </summary>
		public SmtpException(string s, Exception e) : base(s, e){}
		
		/// <summary>
		/// Creates a new <see cref="SmtpException"/> instance based on serialized
		/// data.
		/// </summary>
		/// <param name="info">A <see cref="System.Runtime.Serialization.SerializationInfo"/> that holds the serialized
		/// object data about the exception being thrown.</param>
		/// <param name="context">A <see cref="System.Runtime.Serialization.StreamingContext"/> that contains
		/// contextual information about the source or destination.</param>
		/// <exception cref="ArgumentNullException">The <i>info</i> parameter is null.</exception>
		/// <exception cref="System.Runtime.Serialization.SerializationException">The class name is null or <see cref="Exception.HResult"/>
		/// is zero (0).</exception>
		protected SmtpException(System.Runtime.Serialization.SerializationInfo info, 
			System.Runtime.Serialization.StreamingContext context) : 
			base (info, context){}
	}
}
