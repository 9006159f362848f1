using System;
using System.Text;

namespace ZaltaVex.Licensing.v3
{
	/// <summary>
	/// Collection of addresses that can be read from and written to a '|' delimited string.
	/// </summary>
	[Serializable]
	internal sealed class UriCollection :
		WithEventsCollection
	{
		public static readonly string[] UrlSchemes = new string[] { "http" , "https" , "file" , "ftp" };
		public static readonly string[] ResourceSchemes = new string[] { "http" , "asmres" , "licres" , "https" , "file" , "ftp" };

		public UriCollection ()
		{
		}

		public string this[ int index ]
		{
			get
			{
				return Items[ index ] as string;
			}
			set
			{
				Items[ index ] = value;
			}
		}

		protected override void OnChanging ( CollectionChangeArgs e )
		{
			// Every added or changed entry goes through CodeCodec.ValidateAddress first, including
			// entries added by AddDelimited and AddUris.
			string uri = e.Element as string;
			CodeCodec.ValidateAddress ( uri , true );
			base.OnChanging ( e );
		}

		public int AddUri ( string uri )
		{
			return Items.Add ( uri );
		}

		public void AddUris ( string[] uris )
		{
			if ( uris == null )
				return;
			foreach ( string uri in uris )
				AddUri ( uri );
		}

		/// <summary>
		/// Adds the non-empty entries of a '|' delimited string.
		/// </summary>
		public void AddDelimited ( string uris )
		{
			if ( uris == null || uris.Length == 0 )
				return;
			// Blank parts are skipped, but kept parts are added untrimmed. " a |b" adds " a " and
			// "b".
			foreach ( string uri in uris.Split ( '|' ) )
			{
				if ( uri.Trim ().Length != 0 )
					AddUri ( uri );
			}
		}

		public void AddUrisFrom ( UriCollection uris )
		{
			if ( uris == null )
				return;
			foreach ( string uri in uris )
				AddUri ( uri );
		}

		public void InsertUri ( int index , string uri )
		{
			Items.Insert ( index , uri );
		}

		public void RemoveUri ( string uri )
		{
			Items.Remove ( uri );
		}

		public void CopyUrisTo ( string[] array , int index )
		{
			Items.CopyTo ( array , index );
		}

		public int IndexOfUri ( string uri )
		{
			return Items.IndexOf ( uri );
		}

		public bool ContainsUri ( string uri )
		{
			return Items.Contains ( uri );
		}

		/// <summary>
		/// Joins the addresses into a '|' delimited string, or null when empty.
		/// </summary>
		public string JoinUris ()
		{
			// Returns null rather than an empty string when there are no entries. ["a","b"] gives
			// "a|b".
			if ( Count == 0 )
				return null;
			StringBuilder builder = new StringBuilder ();
			foreach ( string uri in this )
			{
				if ( builder.Length > 0 )
					builder.Append ( '|' );
				builder.Append ( uri );
			}
			return builder.ToString ();
		}

		/// <summary>
		/// Creates a collection from a '|' delimited string, or null when it holds no addresses.
		/// </summary>
		public static UriCollection FromDelimited ( string uris )
		{
			if ( uris == null || uris.Length == 0 )
				return null;
			UriCollection collection = new UriCollection ();
			foreach ( string part in uris.Split ( '|' ) )
			{
				// Each part is trimmed and validated before blanks are dropped, so a blank part is
				// validated too.
				string uri = part.Trim ();
				CodeCodec.ValidateAddress ( uri , true );
				if ( uri.Length != 0 )
					collection.AddUri ( uri );
			}
			// A string holding only separators or spaces gives null, not an empty collection.
			if ( collection.Count == 0 )
				return null;
			return collection;
		}

		public override string ToString ()
		{
			return JoinUris ();
		}
	}
}
