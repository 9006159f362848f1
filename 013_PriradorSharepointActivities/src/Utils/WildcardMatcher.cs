/*
 * Matches text against a mask in which '*' stands for any run of characters and '?' for exactly
 * one, comparing characters case-sensitively. Both strings are copied into arrays one longer than
 * their text, so a trailing '\0' marks where each ends. The first loop checks the part before the
 * first '*'. The main loop then remembers the mask position after the latest '*' and the source
 * position to retry from; on a mismatch it restarts the mask there with the source moved one
 * character on.
 */
using System;
using System.Web;
using System.ServiceModel;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Workflow;
using Prirador.Sharepoint.Activities.Net.SharePoint;
using System.Collections.Generic;

using Microsoft.SharePoint.WorkflowActions;

namespace Prirador.Sharepoint.Activities.Utils
{
    internal static class WildcardMatcher
    {
        #region Public Methods and Operators

        public static bool MatchesWildcard(string source, string mask)
        {
            // Equal strings, including both being null, match before the null checks run.
            if (source == mask)
                return true;
            if (source == null)
                throw new ArgumentNullException("Source");
            if (mask == null)
                throw new ArgumentNullException("Mask");

            // An embedded '\0' character is therefore read as the end of its string.
            char[] src_unicode = new char[source.Length + 1];
            char[] msk_unicode = new char[mask.Length + 1];

            source.CopyTo(0, src_unicode, 0, source.Length);
            mask.CopyTo(0, msk_unicode, 0, mask.Length);

            int src_ind = 0;
            int msk_ind = 0;

            // With no '*' in the mask this loop compares the whole source; "abc" against "a?c"
            // ends here and then matches because both reach '\0' together.
            for (; src_unicode[src_ind] != 0 && msk_unicode[msk_ind] != '*'; msk_ind++, src_ind++)
            {
                if (msk_unicode[msk_ind] != src_unicode[src_ind]
                    && msk_unicode[msk_ind] != '?')
                    return false;
            }

            int mem_ind = 0;
            int wild_ind = 0;

            for (; ; )
            {
                if (src_unicode[src_ind] == 0)
                {
                    for (; msk_unicode[msk_ind] == '*'; msk_ind++)
                    {
                    }

                    // Once the source is used up, only trailing '*' characters may remain in the
                    // mask.
                    return msk_unicode[msk_ind] == 0;
                }

                if (msk_unicode[msk_ind] == '*')
                {
                    // A '*' at the end of the mask matches whatever source remains.
                    if (msk_unicode[++msk_ind] == 0) return true;

                    wild_ind = msk_ind;
                    mem_ind = src_ind + 1;
                }
                else if (msk_unicode[msk_ind] == src_unicode[src_ind] || msk_unicode[msk_ind] == '?') //normal character
                {
                    msk_ind++;
                    src_ind++;
                }
                else //mismatch
                {
                    // Backtracking example: for "abxbc" against "*bc", the match of "bc" fails at
                    // 'x'. The mask then restarts at 'b', and the source moves on through
                    // positions 2 and 3 until "bc" at position 3 matches to the end.
                    msk_ind = wild_ind;
                    src_ind = mem_ind++;
                }
            }
        }

        #endregion
    }
}
