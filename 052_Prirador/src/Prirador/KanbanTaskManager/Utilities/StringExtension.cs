/*
 * Extracts the first fragment running from "<tag" to the next "</tag>", both included. It returns
 * an empty string for empty input or when either tag is not found.
 */
using System;

namespace Prirador.KanbanTaskManager.Utilities
{
    public static class StringExtension
    {
        public static string SubString(this String source, string tag)
        {
            if (!string.IsNullOrEmpty(source) && !string.IsNullOrEmpty(tag))
            {
                string startTag = "<" + tag;
                string endTag = "</" + tag + ">";
                int start = source.IndexOf(startTag);
                if (start > -1)
                {
                    int end = source.IndexOf(endTag, start);
                    if (end > -1)
                    {
                        // The length runs through the end tag. For example, "a<b>x</b>c" with tag
                        // "b" gives start 1, end 5 and length 5-1+4=8, which yields "<b>x</b>".
                        return source.Substring(start, end - start + endTag.Length);
                    }

                }
            }
            return String.Empty;
        }
    }
}
