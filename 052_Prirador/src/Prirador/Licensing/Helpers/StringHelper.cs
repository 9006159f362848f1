/*
 * String helpers that split comma-separated keys and turn exceptions into display text, with
 * license validation failures expanded into an HTML fragment.
 */
using ZaltaVex.Licensing.v3;
using System;
using System.Web;

namespace Prirador.Licensing.Helpers
{
    public class StringHelper
    {
        /// <summary>
        /// IndexOf gives -1 when there is no comma, so Substring(0) returns the whole key: "a,b"
        /// gives "b", "abc" gives "abc", and "a," throws because the remainder is empty.
        /// </summary>
        internal static string GetTextAfterComma(string key)
        {
            int j = key.IndexOf(',');
            string k = key.Substring(j + 1);
            if (!String.IsNullOrEmpty(k))
            {
                return k;
            }
            throw new Exception();
        }

        /// <summary>
        /// Returns the part before the first comma, so "a,b" gives "a"; ",b" throws because the
        /// first segment is empty.
        /// </summary>
        internal static string GetTextBeforeComma(string key)
        {
            string[] s = key.Split(',');
            if (!String.IsNullOrEmpty(s[0]))
            {
                return s[0];
            }
            throw new Exception();
        }

        internal static string GetExceptionMessage(Exception ex)
        {
            string result = string.Empty;
            if (ex == null)
            {
                return result;
            }
            // Without an inner exception, only the outer message is used.
            if (ex.InnerException == null)
            {
                return ex.Message;
            }
            NoLicenseException noLicenseException = ex.InnerException as NoLicenseException;
            if (noLicenseException == null)
            {
                // The inner exception is non-null at this point, so its message is returned.
                return ex.InnerException == null ? ex.Message : ex.InnerException.Message;
            }
            // Each record adds its message and a space; a record with sub-records also adds ": "
            // and each non-null sub-message. Every record ends with a </br> tag, so two records
            // yield two lines.
            foreach (ValidationRecord validationRecord in noLicenseException.ValidationRecords)
            {
                result = result + validationRecord.Message + " ";
                if (validationRecord.SubRecords.Count > 0)
                {
                    result = result + ": ";
                    foreach (ValidationRecord subValidationRecord in validationRecord.SubRecords)
                    {
                        if (subValidationRecord != null)
                        {
                            result = result + subValidationRecord.Message + " ";
                        }
                    }
                    result = result + "</br>";
                }
                else
                {
                    result = result + "</br>";
                }
            }

            return result;
        }
    }
}
