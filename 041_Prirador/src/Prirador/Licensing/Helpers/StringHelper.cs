/*
 * Helpers for the licensing code: they split a comma-separated license type string and flatten a
 * licensing exception into one HTML-formatted message.
 */
using System;


namespace Prirador.Licensing.Helpers
{
    public class StringHelper
    {
        /// <summary>
        /// Returns everything after the first comma, e.g. "Basic,Gold" gives "Gold"; with no comma
        /// IndexOf returns -1, so Substring(0) returns the whole string; a trailing comma leaves an
        /// empty result and throws.
        /// </summary>
        internal static string ExtractAfterComma(string licenseType)
        {
            int startIndex = licenseType.IndexOf(',');
            string planName = licenseType.Substring(startIndex + 1);
            if (string.IsNullOrEmpty(planName))
                throw new Exception();

            return planName;
        }
        /// <summary>
        /// Returns the text before the first comma, or the whole string when there is none; a
        /// leading comma makes the first item empty and throws.
        /// </summary>
        internal static string ExtractBeforeComma(string licenseType)
        {
            string[] items = licenseType.Split(new char[] { ',' });
            if (string.IsNullOrEmpty(items[0]))
                throw new Exception();

            return items[0];


        }

        /// <summary>
        /// A null exception yields an empty string, and an exception without an inner exception
        /// yields its own message; an inner exception that is not a NoLicenseException yields the
        /// inner message.
        /// </summary>
        internal static string BuildLicenseErrorMessage(Exception ex)
        {
            var str = string.Empty;
            if (ex == null)
                return str;
            if (ex.InnerException != null)
            {
                ZaltaVex.Licensing.v3.NoLicenseException exNoLic = ex.InnerException as ZaltaVex.Licensing.v3.NoLicenseException;
                if (exNoLic != null)
                {
                    // Each validation record adds its message, then ": " and its child messages if
                    // it has any, and always ends with an HTML line break, so the result is meant
                    // for markup.
                    foreach (ZaltaVex.Licensing.v3.ValidationRecord rec in exNoLic.Records)
                    {
                        str += (rec.Message + " ");
                        if (rec.Records.Count > 0)
                        {
                            str += ": ";
                            foreach (ZaltaVex.Licensing.v3.ValidationRecord cRec in rec.Records)
                            {
                                if (cRec != null)
                                {
                                    str += (cRec.Message + " ");
                                }
                            }
                            str += "</br>";
                        }
                        else
                        {
                            str += "</br>";
                        }
                    }
                }
                else if (ex.InnerException != null)
                    return ex.InnerException.Message;
                else
                    return ex.Message;

            }
            else
                return ex.Message;

            return str;
        }
    }
}
