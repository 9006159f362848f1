using System.Collections;

namespace Prirador.SharePoint.IncomingEmail.Net.Mail
{
	/// <summary>
	/// Mesage list info
	/// </summary>
	public class Pop3UIDInfo
	{
		private int m_id = 0;
		private string m_uid = null;

		/// <summary>
		/// Only this assembly creates entries. The ID is fixed, but the UID may be replaced later.
		/// </summary>
		internal Pop3UIDInfo(int id,string uid)
		{
			m_id = id;
			m_uid = uid;
		}

		/// <summary>
		/// Message ID.
		/// </summary>
		public int ID
		{
			get{ return m_id;}
		}
		
		/// <summary>
		/// Message UID.
		/// </summary>
		public string UID
		{
			get{ return m_uid;}
			set{ m_uid = value;}
		}
	}

	/// <summary>
	/// Message UID list info collection
	/// </summary>
	public class Pop3UIDInfoList : CollectionBase
	{
		internal Pop3UIDInfoList()
		{
		}

		internal void AddUidInfo(Pop3UIDInfo mi)
		{
			// Adding through List runs the CollectionBase validation, so a null entry is rejected.
			List.Add(mi);
		}

		/// <summary>
		/// Gets UID info from selected index.
		/// </summary>
		public Pop3UIDInfo this[int index]
		{
			get{ return (Pop3UIDInfo)InnerList[index];}
		}
	}
}
