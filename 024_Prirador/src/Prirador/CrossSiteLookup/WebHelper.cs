/*
 * Provides helpers that extract delimited substrings, select items in Web Forms list controls and
 * match strings against wildcard masks. WebHelper's methods are stateless statics.
 * WildcardUtil.PatternMatch is a standalone matcher in which '*' matches any run of characters and
 * '?' matches exactly one.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Web.UI.WebControls;

namespace Prirador.CrossSiteLookup
{
    internal class WebHelper
    {
        /// <summary>
        /// Получение всех строк со значениями между строковыми значениями
        /// </summary>
        internal static IEnumerable<string> GetSubStrings(string input, string start, string end)
        {
            // Delimiters are escaped so they match literally, and the lazy group takes each
            // shortest span; "<a>1</a><a>2</a>" with "<a>" and "</a>" yields "1" then "2". Spans
            // crossing a newline are not found.
            Regex r = new Regex(Regex.Escape(start) + "(.*?)" + Regex.Escape(end));
            MatchCollection matches = r.Matches(input);
            foreach (Match match in matches)
                yield return match.Groups[1].Value;
        }

        /// <summary>
        /// Select item in a List Control
        /// </summary>
        /// <param name="lc">ListControl Object</param>
        /// <param name="findText">Text String to find</param>
        /// <param name="findBy">Find Selection by Text or Value</param>
        /// <returns></returns>
        internal static ListItem SelectListControlItem(ListControl lc, string findText, TextValueEnum findBy)
        {
            ListItem li = null;

            if (findBy == TextValueEnum.Value)
            {
                li = lc.Items.FindByValue(findText);
            }
            else
            {
                li = lc.Items.FindByText(findText);
            }

            // The existing selection is cleared only when a match is found, leaving one selected
            // item; otherwise the control is untouched and null is returned.
            if (li != null)
            {
                lc.ClearSelection();
                li.Selected = true;
            }

            return li;
        }

        /// <summary>
        /// Search the item by Value first, if no luck search by Text
        /// </summary>
        /// <param name="lc">ListItemCollection Object</param>
        /// <param name="findValue">Value String to find</param>
        /// <param name="findText">Text String to find</param>
        /// <returns></returns>
        internal static ListItem FindListItemByValueAndByText(ListItemCollection lc, string findValue, string findText)
        {
            ListItem li = null;

            // The value is tried first, and text is searched only when no value matches; a null
            // argument skips its search.
            if (findValue != null)
            {
                li = lc.FindByValue(findValue);
            }
            if (li == null)
            {
                if (findText != null)
                {
                    li = lc.FindByText(findText);
                }
            }

            return li;
        }
    }


   public static class WildcardUtil
    {
        public static bool PatternMatch(String Source, String Mask)
        {
            // Equal strings, including two nulls, match before the null checks run.
            if (Source == Mask)
                return true;
            if (Source == null)
                throw new ArgumentNullException("Source");
            if (Mask == null)
                throw new ArgumentNullException("Mask");

            // The extra slot holds '\0', an end marker that the loops test in place of lengths.
            char[] src = new char[Source.Length + 1];
            char[] msk = new char[Mask.Length + 1];
            Source.CopyTo(0, src, 0, Source.Length);
            Mask.CopyTo(0, msk, 0, Mask.Length);
            int i = 0, j = 0;


            // Matches the part of the mask before the first '*' one character at a time.
            while (i < Source.Length && msk[j] != '*')
            {
                if (msk[j] != src[i] && msk[j] != '?')
                    return false;
                j++;
                i++;
            }
            int kp = 0;
            int mp = 0;
            while (true)
            {
                // At the end of the source, any remaining '*'s are skipped, and the match succeeds
                // only if the mask is used up too.
                if (src[i] == 0)
                {
                    while (msk[j] == '*') j++;
                    if (msk[j] != 0)
                        return false;
                    return true;
                }

                // At a '*', mp keeps the mask position after it and kp the source position to
                // resume from; a trailing '*' matches the rest.
                if (msk[j] == '*')
                {
                    j++;
                    if (msk[j] == 0)
                        return true;
                    mp = j;
                    kp = i + 1;
                }
                else
                {

                    if (msk[j] == src[i] || msk[j] == '?')
                    {
                        j++;
                        i++;
                    }
                    else
                    {
                        // On a mismatch after a '*', the star absorbs one more source character
                        // and matching restarts from mp. With "abcd" and "a*d", 'b' and 'c' fail
                        // against 'd' and are absorbed, then 'd' matches and both strings end.
                        j = mp;
                        i = kp++;
                    }
                }
            }
        }
    }

}
