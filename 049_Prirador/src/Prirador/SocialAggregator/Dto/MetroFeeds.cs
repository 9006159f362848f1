/*
 * Plain data holders for feed results. OperationResult reports an error flag, code and message
 * plus three free-form string slots, and PriradorFeeds pairs a last-update time with an array of
 * FeedItem entries.
 */
using System;
using System.Xml.Serialization;

namespace Prirador.SocialAggregator.Dto
{
	public class OperationResult
	{
		private bool _IsError;
		public bool IsError
		{
			get { return _IsError; }
			set { _IsError = value; }
		}

		private string _ErrorCode;
		public string ErrorCode
		{
			get { return _ErrorCode; }
			set { _ErrorCode = value; }
		}

		private string _ErrorMessage;
		public string ErrorMessage
		{
			get { return _ErrorMessage; }
			set { _ErrorMessage = value; }
		}

		private string _Param1;
		public string Param1
		{
			get { return _Param1; }
			set { _Param1 = value; }
		}

		private string _Param2;
		public string Param2
		{
			get { return _Param2; }
			set { _Param2 = value; }
		}

		private string _Param3;
		public string Param3
		{
			get { return _Param3; }
			set { _Param3 = value; }
		}
	}

	public class PriradorFeeds
	{
		private DateTime _LastUpdate;
		public DateTime LastUpdate
		{
			get { return _LastUpdate; }
			set { _LastUpdate = value; }
		}


		/// <summary>
		/// Null until set, so callers reading Items must allow for a missing array.
		/// </summary>
		private FeedItem[] _Items;
		public FeedItem[] Items
		{
			get { return _Items; }
			set { _Items = value; }
		}
	}

	public class FeedItem
	{
		/// <summary>
		/// String fields start as empty strings, not null, so they read as empty unless a caller
		/// assigns null.
		/// </summary>
		private string _Html = string.Empty;
		public string Html
		{
			get { return _Html; }
			set { _Html = value; }
		}

		private string _Id = string.Empty;
		public string Id
		{
            get { return _Id; }
            set { _Id = value; }
        }
        private string _Source = string.Empty;
        public string Source
        {
            get { return _Source; }
            
             set { _Source = value; }
        }

		private string _Author = string.Empty;
		public string Author
		{
			get { return _Author; }
			set { _Author = value; }
		}

		/// <summary>
		/// DateTime.MinValue marks an item whose update time was never set.
		/// </summary>
		private DateTime _LastUpdated = DateTime.MinValue;
		public DateTime LastUpdated
		{
			get { return _LastUpdated; }
			set { _LastUpdated = value; }
		}
	}
}
