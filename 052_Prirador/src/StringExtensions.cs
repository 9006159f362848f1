using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

/// <summary>
/// Contains extesion methods for <see cref="System.String"/>
/// </summary>
internal static class StringExtensions
{

    /// <summary>
    /// Restores data image sources that were masked as title attributes.
    /// </summary>
    /// <param name="input">Source string.</param>
    /// <returns></returns>
    public static string RestoreImageSrc(this string input)
    {
        // Expects the colon as the "&#58;" entity, not a literal colon, so only text that went
        // through that encoding after masking is restored.
        return input.Replace("title=\"data&#58;image/", "src=\"data:image/");
    }

    /// <summary>
    /// Masks data image sources as title attributes.
    /// </summary>
    /// <param name="input">Source string.</param>
    /// <returns></returns>
    public static string MaskDataImageSources(this string input)
    {
        // Treats null as empty, so the result is never null; no other method here accepts null
        // input.
        return (input ?? "").Replace("src=\"data:image/", "title=\"data:image/"); 
    }

    public static string EscapeUrlSpecialChars(this string input)
    {
        // Percent must be replaced first; otherwise the "%" produced by later replacements would
        // be escaped again, turning "#" into "%2523".
        return input.Replace("%", "%25").Replace("'", "%27").Replace("#", "%23").Replace("^", "%5E");
    }

    /// <summary>
    /// Decodes a string that was encoded for transmission in a URL.
    /// </summary>
    /// <param name="input">Source string.</param>
    /// <returns>The decoded input string</returns>
    internal static string UrlDecodeString(this string input)
    {
        return HttpUtility.UrlDecode(input);
    }

    /// <summary>
    /// Returns the path and query part of 'url' or the same 'url' if 'url' is not an absolute URL.
    /// </summary>
    /// <param name="url">Absolute or relative URL string. </param>
    /// <returns>Path and query part of absolute or unchanged relative URL.</returns>
    internal static string ToPathAndQuery(this string url)
    {
        if (url.StartsWith("/"))
            return url;

        Uri uri;
        if (Uri.TryCreate(url, UriKind.Absolute, out uri))
            return uri.PathAndQuery;

        return url;
    }

    /// <summary>
    /// Moves an item with specified value to the end of a list.
    /// </summary>
    /// <param name="list"></param>
    /// <param name="itemToMove"></param>
    /// <returns></returns>
    public static void MoveToEnd(this List<string> list, string itemToMove)
    {
        if (list == null)
            return;

        string item = list.FirstOrDefault(candidate => candidate.ToLower().Trim() == itemToMove.ToLower().Trim()); 
        if (item != null)
        {
            int index = list.IndexOf(item);
            if (index > -1)
            {
                string buffer = list[index];
                int lenght = list.Count();
                // Shifts every item after the match one place left, then puts the match last; only
                // the first case-insensitive, trimmed match moves.
                for (int i = ++index; i < lenght; i++)
                    list[i - 1] = list[i];
                list[lenght - 1] = buffer;
            }
        }
    }

    public static string DecodeEncodedName( this string input)
    {
        // Turns "_x0020_" into "%u0020" and drops remaining underscores, so "A_x0020_B" decodes to
        // "A B"; plain underscores are removed too.
        return input == null ? null : HttpUtility.UrlDecode(input.Replace( "_x", "%u").Replace("_", ""));
    }

}
