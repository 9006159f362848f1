using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Novacode;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Wordprocessing;

namespace Prirador.SharePoint.Activities.v4.ServiceModel
{
	internal static class Extensions
	{
		/// <summary>
		/// Replaces only the first match of search in the paragraph; a paragraph with no match is
		/// left untouched.
		/// </summary>
		internal static void ReplaceFirstOccurencie( this Novacode.Paragraph paragraph, string search, string replace, bool matchCase )
		{
			// matchCase selects RegexOptions.None for exact case, otherwise IgnoreCase, so the
			// same search text may match differently spelled casings.
			var spots = paragraph.FindAll( search, ( matchCase == true ) ? RegexOptions.None : RegexOptions.IgnoreCase );

			if ( spots.Count > 0 )
			{
				// Get the start index of the first instance.
				int startIndex = spots[ 0 ];

				// This tells us where to insert the first new text.
				int addHere = startIndex + search.Length;

				// Insert the first new text at the instance.
				paragraph.InsertText( addHere, replace, false );

				// Now remove the old value.
				paragraph.RemoveText( startIndex, search.Length, false );
			}
		}

		/// <summary>
		/// Same as ReplaceFirstOccurencie but picks the last match, so earlier matches keep their
		/// positions.
		/// </summary>
		internal static void ReplaceLastOccurencie( this Novacode.Paragraph paragraph, string search, string replace, bool matchCase )
		{
			var spots = paragraph.FindAll( search, ( matchCase == true ) ? RegexOptions.None : RegexOptions.IgnoreCase );

			if ( spots.Count > 0 )
			{
				// Get the start index of the last instance.
				int startIndex = spots[ spots.Count - 1 ];

				// This tells us where to insert the new text.
				int addHere = startIndex + search.Length;

				// Insert the new text at the instance.
				paragraph.InsertText( addHere, replace, false );

				// Now remove the old value.
				paragraph.RemoveText( startIndex, search.Length, false );
			}
		}

		/// <summary>
		/// True when search occurs at least once, using the same case rule as the replace helpers.
		/// </summary>
		internal static bool HasMatches( this Novacode.Paragraph paragraph, string search, bool matchCase )
		{
			var spots = paragraph.FindAll( search, ( matchCase == true ) ? RegexOptions.None : RegexOptions.IgnoreCase );

			return spots.Count > 0;
		}

		/// <summary>
		/// Yields every block-level and run-level content control anywhere under the part's root,
		/// including nested ones.
		/// </summary>
		public static IEnumerable<OpenXmlElement> ContentControls( this OpenXmlPart part )
		{
			return
				from e in part.RootElement.Descendants()
				where e is SdtBlock || e is SdtRun
				select e;
		}

		/// <summary>
		/// Walks the body, then every header, every footer, then footnotes and endnotes; the note
		/// parts are optional and skipped when absent. Results are produced lazily, so the document
		/// must stay open while enumerating.
		/// </summary>
		public static IEnumerable<OpenXmlElement> ContentControls( this WordprocessingDocument doc )
		{
			foreach ( var e in doc.MainDocumentPart.ContentControls() )
			{ yield return e; }

			foreach ( var part in doc.MainDocumentPart.HeaderParts )
			{
				foreach ( var e in part.ContentControls() )
				{ yield return e; }
			}

			foreach ( var part in doc.MainDocumentPart.FooterParts )
			{
				foreach ( var e in part.ContentControls() )
				{ yield return e; }
			}

			if ( doc.MainDocumentPart.FootnotesPart != null )
			{
				foreach ( var e in doc.MainDocumentPart.FootnotesPart.ContentControls() )
				{ yield return e; }
			}

			if ( doc.MainDocumentPart.EndnotesPart != null )
			{
				foreach ( var e in doc.MainDocumentPart.EndnotesPart.ContentControls() )
				{ yield return e; }
			}
		}
	}
}
