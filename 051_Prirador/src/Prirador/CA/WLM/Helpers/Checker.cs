/*
 * Argument guards that throw ArgumentNullException or ArgumentException carrying the caller's
 * parameter name, plus two tests that do not throw and report whether a string parses as a braced
 * GUID or as an absolute URI.
 */
using System;

namespace Prirador.CA.WLM.Helpers
{
    internal static class Checker
    {
        internal static void TestArgumentForNull(object obj, string name)
        {
            if (obj == null)
            {
                throw new ArgumentNullException(name);
            }
        }

        internal static void TestArgumentStringNullOrEmpty(string str, string name)
        {
            if (string.IsNullOrEmpty(str))
            {
                throw new ArgumentException("Argument must not be null and not empty", name);
            }
        }

        internal static void TestGuidNullOrEmpty(Guid gui, string name)
        {
            if (gui.Equals(Guid.Empty))
            {
                throw new ArgumentException("Argument must not be null and not empty", name);
            }
        }

        /// <summary>
        /// Braces are added only where missing, so "{x}", "x}" and "x" all become "{x}" before the
        /// strict "B" format parse. str must not be null, because StartsWith is called on it
        /// directly.
        /// </summary>
        internal static bool TestGuidParse(string str)
        {
            Guid gui;
            bool hasStart = !str.StartsWith("{");
            bool hasEnd = !str.EndsWith("}");
            str = string.Format("{0}{1}{2}", hasStart ? "{" : string.Empty, str, hasEnd ? "}" : string.Empty);
            return Guid.TryParseExact(str, "B", out gui);
        }

        internal static bool IsUrl(string str)
        {
            Uri result;
            // A relative string such as "page.aspx" yields false, because only absolute URIs are
            // accepted.
            return Uri.TryCreate(str, UriKind.Absolute, out result);
        }

        /// <summary>
        /// Test Argument fo the greater zero.
        /// </summary>
        /// <param name="iNo">No to test</param>
        /// <param name="name">ParamName</param>
        internal static void TestArgumentForGreaterZero(int iNo, string name)
        {
            // Zero is rejected, so 1 is the smallest accepted value.
            if (iNo <= 0)
            {
                throw new ArgumentException("The argument must be greater than 0", name);                
            }
        }
    }
}
