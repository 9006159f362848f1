using System.Collections;

namespace Prirador.SharePoint.IncomingEmail.Net.Mail
{
	/// <summary>
	/// Message list info
	/// </summary>
	public class Pop3MessageInfo
	{
		private int m_id = 0;
		private int m_size = 0;
		private string m_uid = null;

		/// <summary>
		/// Only this assembly creates entries; ID and Size are fixed after that, while UID can
		/// still be replaced through its setter.
		/// </summary>
		internal Pop3MessageInfo(int id,string uid,int size)
		{
			m_id = id;
			m_uid = uid;
			m_size = size;
		}

		/// <summary>
		/// message ID
		/// </summary>
		public int ID
		{
			get{ return m_id;}
		}

		/// <summary>
		/// message UID
		/// </summary>
		public string UID
		{
			get{ return m_uid;}
			set{ m_uid = value;}
		}

		/// <summary>
		/// message size
		/// </summary>
		public int Size
		{
			get{ return m_size;}
		}
	}

	/// <summary>
	/// Message list info collection
	/// </summary>
	public class Pop3MessageInfoList : CollectionBase
	{
		internal Pop3MessageInfoList()
		{
		}

		internal void AddMessage(Pop3MessageInfo mi)
		{
			// Adding through List runs the CollectionBase validation, which rejects a null entry.
			List.Add(mi);
		}

		/// <summary>
		/// Gets message info in selected index.
		/// </summary>
		public Pop3MessageInfo this[int index]
		{
			// An index outside 0..Count-1 throws ArgumentOutOfRangeException.
			get{ return (Pop3MessageInfo)InnerList[index];}
		}
	}
}
