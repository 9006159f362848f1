/*
 * Defines the data-source settings in two shapes. FeedDataSources and FeedDataSource hold the full
 * server-side settings, while ClientFeedDataSources and ClientFeedDataSource are reduced copies
 * built by FeedDataSourceHelper. The client item lacks the per-source display fields, and the
 * helper copies only parameters whose keys do not start with an underscore. Both item types carry
 * an ID, so a client item can be matched back to its server item.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Prirador.SocialAggregator.Dto
{
	[Serializable]
	public class FeedDataSources
	{
		private Guid _StorageId = Guid.Empty;
		public Guid StorageId
		{
			set { _StorageId = value; }
			get { return _StorageId; }
		}

		private string _WebId = string.Empty;
		public string WebId
		{
			set { _WebId = value; }
			get { return _WebId; }
		}

		private string _AsmxPath = string.Empty;
		public string AsmxPath
		{
			set { _AsmxPath = value; }
			get { return _AsmxPath; }
		}

		private string _PageUrl = string.Empty;
		public string PageUrl
		{
			set { _PageUrl = value; }
			get { return _PageUrl; }
		}

		public int DisplayMax { set; get; }
		public int MessageLengthMax { set; get; }
		public string UserName { set; get; }
		public string UserPass { set; get; }
		public string UserDomain { set; get; }
		public string DisplayMode { set; get; }

		/// <summary>
		/// Stays null until assigned; FeedDataSourceHelper checks for null before enumerating it.
		/// </summary>
		public IList<FeedDataSource> DataSource { set; get; }
	}

	[Serializable]
	public class ClientFeedDataSources
	{
		private string _ClientId = string.Empty;
		public string ClientId
		{
			set { _ClientId = value; }
			get { return _ClientId; }
		}

		private Guid _StorageId = Guid.Empty;
		public Guid StorageId
		{
			set { _StorageId = value; }
			get { return _StorageId; }
		}

		private string _WebId = string.Empty;
		public string WebId
		{
			set { _WebId = value; }
			get { return _WebId; }
		}

		private string _AsmxPath = string.Empty;
		public string AsmxPath
		{
			set { _AsmxPath = value; }
			get { return _AsmxPath; }
		}

		private string _PageUrl = string.Empty;
		public string PageUrl
		{
			set { _PageUrl = value; }
			get { return _PageUrl; }
		}

		public int DisplayMax { set; get; }
		public int MessageLengthMax { set; get; }
		public string UserName { set; get; }
		public string UserPass { set; get; }
		public string UserDomain { set; get; }
		public string DisplayMode { set; get; }

		/// <summary>
		/// Filled by GetClientDataSources with an array, possibly empty, whenever its input is not
		/// null.
		/// </summary>
		public IList<ClientFeedDataSource> DataSource { set; get; }
	}

	[Serializable]
	public class FeedDataSource
	{
		public FeedDataSource()
		{
		}

		/// <summary>
		/// Returns the stored value when the key is present, even if that value is null;
		/// defaultValue is returned only for a missing key.
		/// </summary>
		public string GetSafeStringParam(string name, string defaultValue)
		{
			if (DataSourceParams.ContainsKey(name))
			{
				return DataSourceParams[name];
			}
			return defaultValue;
		}

		/// <summary>
		/// Each new instance gets a fresh ID. GetClientDataSource copies it and GetDataSource
		/// matches on it, so an existing source's ID must not be regenerated.
		/// </summary>
		public Guid ID = Guid.NewGuid();
		public int Weight = 0;
		public string Name = string.Empty;
		public string DataSourceType = string.Empty;
		public bool IsReadOnly = false;
		public int DisplayMin = 2;
		public int DisplayMax = 10;
		public int MessageLengthMax = 0;
		public string DisplayMode = "Plain text";
		public IDictionary<string, string> DataSourceParams = new Dictionary<string, string>();
	}

	[Serializable]
	public class ClientFeedDataSource
	{
		public ClientFeedDataSource()
		{
		}

		/// <summary>
		/// Overwritten with the server item's ID by GetClientDataSource; the fresh value is kept
		/// only for items not created by that method.
		/// </summary>
		public Guid ID = Guid.NewGuid();
		public int Weight = 0;
		public string Name = string.Empty;
		public string DataSourceType = string.Empty;
		public bool IsReadOnly = false;
		public IDictionary<string, string> DataSourceParams = new Dictionary<string, string>();
	}
}
