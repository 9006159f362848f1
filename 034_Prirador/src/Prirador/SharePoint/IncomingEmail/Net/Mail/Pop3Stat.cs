namespace Prirador.SharePoint.IncomingEmail.Net.Mail
{
	/// <summary>
	/// POP3 server maildrop info.
	/// </summary>
	public class Pop3Stat
	{
		private int m_messageCout = 0;
		private int m_mailboxSize = 0;

		/// <summary>
		/// Both values are stored unchecked, and the int type caps the size at int.MaxValue.
		/// </summary>
		internal Pop3Stat(int messageCout,int mailboxSize)
		{
			m_messageCout = messageCout;
			m_mailboxSize = mailboxSize;
		}

		/// <summary>
		/// Gets user maildrop message count
		/// </summary>
		public int MessageCout
		{
			get{ return m_messageCout;}
		}

		/// <summary>
		/// Gets user maildrop messages size.
		/// </summary>
		public int MailboxSize
		{
			get{ return m_mailboxSize;}
		}
	}

	
}
