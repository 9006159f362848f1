using System;
using System.ComponentModel;
using System.Text;

namespace ZaltaVex.Licensing.v3
{
	/// <summary>
	/// Public accessible collection of strings that represent URIs, with extra functionality
	/// specific to Secure License files.  Every attempt is made to make this as light-weight of
	/// an object as possible, since they are used intensively in License objects.
	/// </summary>
	[Serializable]
	public sealed class UriCollection : WithEventsCollection
	{
		public static readonly string[] UrlSchemes = new string[] { "http", "https", "file", "ftp" };
		public static readonly string[] ResourceSchemes = new string[] { "http", "asmres", "licres", "https", "file", "ftp" };

		public UriCollection()
		{}
		
		public string this[int index]
		{
			get
			{
				return List[index] as string;
			}
			set
			{
				List[index] = value;
			}
		}

		protected override void OnChanging (CollectionEventArgs e)
		{
			string uri = e.Element as string;

			// Every add, insert or replace sends the element through ValidateUrl before it is
			// stored.
			SharedToolbox.ValidateUrl (uri, true);

			base.OnChanging (e);
		}

		public int Add (string uri)
		{
			return List.Add (uri);
		}

		public void AddRange (string[] uris)
		{
			if (uris == null)
				return;

			foreach (string uri in uris)
				Add (uri);
		}

		public void AddList (string list)
		{
			if (list == null || list.Length == 0)
				return;

			// Blank entries are skipped. Non-blank entries are added with their surrounding
			// whitespace, unlike FromList, which trims.
			string[] uris = list.Split('|');
			foreach (string uri in uris)
			{
				if (uri.Trim().Length == 0)
					continue;
				Add (uri);
			}
		}

		public void AddRange (UriCollection uris)
		{
			if (uris == null)
				return;

			foreach (string uri in uris)
				Add (uri);
		}

		public void Insert (int index, string uri)
		{
			List.Insert (index, uri);
		}

		public void Remove (string uri)
		{
			List.Remove (uri);
		}

		public void CopyTo (string[] array, int index)
		{
			List.CopyTo (array, index);
		}

		public int IndexOf (string uri)
		{
			return List.IndexOf (uri);
		}

		public bool Contains (string uri)
		{
			return List.Contains (uri);
		}

		// Returns a pipe-seperated list of the URIs within this collection
		public string GetList ()
		{
			// An empty collection gives null rather than an empty string, matching FromList, which
			// returns null for null or empty input. Example: ["a", "b"] gives "a|b".
			if (Count == 0)
				return null;

			StringBuilder list = new StringBuilder();
			foreach (string uri in this)
			{
				if (list.Length > 0)
					list.Append ('|');
				list.Append (uri);
			}

			return list.ToString();
		}
		
		public static UriCollection FromList(string list)
		{
			if (list == null || list.Length == 0)
				return null;

			string[] uris = list.Split('|');
			UriCollection result = new UriCollection();
			string trimmedUrl;

			foreach (string origUri in uris)
			{
				trimmedUrl = origUri.Trim();
				SharedToolbox.ValidateUrl(trimmedUrl, true);
				if (trimmedUrl.Length == 0)
					continue;
				result.Add (trimmedUrl);
			}

			// Returns null rather than an empty collection when no entries remain.
			if (result.Count == 0)
				return null;

			return result;
		}
		
		/// <summary>
		/// Returns a pipe-seperated list of the URIs within this collection.
		/// </summary>
		public override string ToString ()
		{
			return GetList();
		}
	}
}
