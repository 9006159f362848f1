/*
 * Builds the request data for each calendar source by deriving from one credential class and
 * adding the same four web part settings: a storage id, the page URL, a data source id and a
 * password-use flag. The four classes differ only in their base class, so each one carries its own
 * source's connection fields plus identical IWebPartInfo members. Any change to those members has
 * to be repeated in all four copies.
 */
using System;
using System.ServiceModel;
 

namespace Prirador.SharePoint.Calendar.Spfx
{
	public class MsSqlQueryData: Credentials, IWebPartInfo
	{
		/// <summary>
		/// Guid fields default to Guid.Empty, so an unset storage or data source id reads
		/// Guid.Empty rather than null.
		/// </summary>
		Guid _storageId;
		string _pageUrl;
		Guid _dataSourceID;
		/// <summary>
		/// Reads false until it is assigned.
		/// </summary>
		bool _usePasswordProperty;
	
		#region IWebPartInfo Members

		public Guid storageId
		{
			get { return _storageId; }
			set { _storageId = value; }
		}

		public string pageUrl
		{
			get { return _pageUrl; }
			set { _pageUrl = value; }
		}

		public Guid dataSourceID
		{
			get
			{ 
				 return _dataSourceID; 
			}
			
			set
			{ 
				_dataSourceID = value ; 
			}
		}
		public bool usePasswordProperty
		{
			get
			{
				 return _usePasswordProperty; 
			}
			
			set
			{ 
				_usePasswordProperty = value ; 
			}
		}

		#endregion
	}
	/// <summary>
	/// The Exchange counterpart. Its Guid and bool members start at Guid.Empty and false, as in
	/// MsSqlQueryData.
	/// </summary>
	public class ExchangeQueryData : ExchangeCredentials, IWebPartInfo
	{
		Guid _storageId;
		string _pageUrl;
		Guid _dataSourceID;
		bool _usePasswordProperty;


		#region IWebPartInfo Members

		public Guid storageId
		{
			get { return _storageId; }
			set { _storageId = value; }
		}

		public string pageUrl
		{
			get { return _pageUrl; }
			set { _pageUrl = value; }
		}

		public Guid dataSourceID
		{
			get
			{
				return _dataSourceID;
			}

			set
			{
				_dataSourceID = value;
			}
		}
		public bool usePasswordProperty
		{
			get
			{
				return _usePasswordProperty;
			}

			set
			{
				_usePasswordProperty = value;
			}
		}

		#endregion
	}
	public class SPWebServiceQueryData: SPWebServiceCredentials, IWebPartInfo
	{
		Guid _storageId;
		string _pageUrl;
		Guid _dataSourceID;
		bool _usePasswordProperty;


		#region IWebPartInfo Members

		public Guid storageId
		{
			get { return _storageId; }
			set { _storageId = value; }
		}

		public string pageUrl
		{
			get { return _pageUrl; }
			set { _pageUrl = value; }
		}

		public Guid dataSourceID
		{
			get
			{
				return _dataSourceID;
			}

			set
			{
				_dataSourceID = value;
			}
		}
		public bool usePasswordProperty
		{
			get
			{
				return _usePasswordProperty;
			}

			set
			{
				_usePasswordProperty = value;
			}
		}

		#endregion
	}

	/// <summary>
	/// Pairs token-based Google credentials with the same usePasswordProperty member that the other
	/// three classes have.
	/// </summary>
	public class GoogleQueryData : GoogleCredentials, IWebPartInfo
	{
		Guid _storageId;
		string _pageUrl;
		Guid _dataSourceID;
		bool _usePasswordProperty;

		#region IWebPartInfo Members

		public Guid storageId
		{
			get { return _storageId; }
			set { _storageId = value; }
		}

		public string pageUrl
		{
			get { return _pageUrl; }
			set { _pageUrl = value; }
		}

		public Guid dataSourceID
		{
			get
			{
				return _dataSourceID;
			}

			set
			{
				_dataSourceID = value;
			}
		}
		public bool usePasswordProperty
		{
			get
			{
				return _usePasswordProperty;
			}

			set
			{
				_usePasswordProperty = value;
			}
		}

		#endregion
	}
}
