using System;

namespace Prirador.SharePoint.ImageSlider
{
	/// <summary>
	/// Supports wildcard matching.
	/// </summary>
	public static class WildcardUtil
	{
		/// <summary>
		/// Checks if a certain pattern is matching a particular source.
		/// </summary>
		/// <param name="Source">The item under test.</param>
		/// <param name="Mask">'?' - any character; '*' any number of characters</param>
		/// <returns>true if passed, false if not.</returns>
		public static bool PatternMatch(string Source, string Mask)
		{
			// Equal references or equal strings match before the null checks, so two nulls return
			// true.
			if(Source == Mask) return true;
			if(Source == null) throw new ArgumentNullException("Source");
			if(Mask == null) throw new ArgumentNullException("Mask");
			// The extra trailing slot holds '\0' as an end marker, so a source or mask containing
			// '\0' ends early.
			char[] unwindsource = new Char[Source.Length + 1];
			char[] unwindmask = new Char[Mask.Length + 1];
			Source.CopyTo(0, unwindsource, 0, Source.Length);
			Mask.CopyTo(0, unwindmask, 0, Mask.Length);
			int a = 0, b = 0;

			// Matches the literal prefix up to the first '*'. With no '*', lengths must agree,
			// which the final check enforces.
			while(a < Source.Length && unwindmask[b] != '*') 
			{
				if((unwindmask[b] != unwindsource[a]) && (unwindmask[b] != '?'))
					return false;
				b ++;
				a ++;
			}

			int positivematchplus = 0;
			int positivemarkplus = 0;

			while(unwindsource[a] != 0) 
			{ 
				if(unwindmask[b] == '*') 
				{ 
					if(unwindmask[++b] == 0) 
						return true;
					// Remembers the last '*' so a later mismatch can retry with that star
					// absorbing one more source character.
					positivemarkplus = b;
					positivematchplus = a + 1;
				} 
				else if((unwindmask[b] == unwindsource[a]) || (unwindmask[b] == '?')) 
				{ 
					b ++;
					a ++;
				} 
				else  
				{ 
					// Backtracks to just after the last star and advances the retry point. With no
					// star seen, it restarts from mask index 0.
					b = positivemarkplus;
					a = positivematchplus++; 
				} 
			} 

			// Trailing stars match the empty remainder, e.g. "ab" against "ab**".
			while(unwindmask[b] == '*') 
				b ++;    

			return unwindmask[b] == 0 ? true : false;
		}
	}
}
