/*
 * Keeps local timestamps for one SMPP connection's lifecycle and traffic: internal Set methods
 * stamp DateTime.Now into a field, and read-only properties expose each value. Opened, bound and
 * closed stay DateTime.MinValue until their setter runs, so MinValue means that setter was never
 * called.
 */
using System;

namespace Prirador.SharePoint.AlertSendJob.Net.Smpp
{
	public class SmppConnectionInfo
	{
		private DateTime						created = DateTime.Now;
		private DateTime						opened = DateTime.MinValue;
		private DateTime						bound = DateTime.MinValue;
		private DateTime						closed = DateTime.MinValue;
		/// <summary>
		/// Unlike opened, bound and closed, the last-command and data-begin times start at
		/// construction, so before any traffic they read about the same as Created, each from its
		/// own DateTime.Now call.
		/// </summary>
		private DateTime						lastCommandSent = DateTime.Now;
		private DateTime						lastCommandReceived = DateTime.Now;
		private DateTime						dataBeginSend = DateTime.Now;
		private DateTime						dataBeginReceive = DateTime.Now;

		/// <summary>
		/// Internal, so only this assembly can create or stamp an instance, while other code can
		/// only read the times.
		/// </summary>
		internal SmppConnectionInfo()
		{
		}

		internal void SetOpened()
		{
			opened = DateTime.Now;
		}

		internal void SetBound()
		{
			bound = DateTime.Now;
		}

		internal void SetClosed()
		{
			closed = DateTime.Now;
		}

		internal void SetLastCommandSent()
		{
			lastCommandSent = DateTime.Now;
		}

		internal void SetLastCommandReceived()
		{
			lastCommandReceived = DateTime.Now;
		}

		internal void SetDataBeginSend()
		{
			dataBeginSend = DateTime.Now;
		}

		internal void SetDataBeginReceive()
		{
			dataBeginReceive = DateTime.Now;
		}

		public System.DateTime Created
		{
			get
			{
				return created;
			}
		}

		public System.DateTime Opened
		{
			get
			{
				return opened;
			}
		}

		public System.DateTime Bound
		{
			get
			{
				return bound;
			}
		}

		public System.DateTime Closed
		{
			get
			{
				return closed;
			}
		}

		public System.DateTime LastCommandSent
		{
			get
			{
				return lastCommandSent;
			}
		}

		public System.DateTime LastCommandReceived
		{
			get
			{
				return lastCommandReceived;
			}
		}

		public System.DateTime DataBeginSend
		{
			get
			{
				return dataBeginSend;
			}
		}

		public System.DateTime DataBeginReceive
		{
			get
			{
				return dataBeginReceive;
			}
		}
	}
}
