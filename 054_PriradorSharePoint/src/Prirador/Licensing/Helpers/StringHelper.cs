/*
 * Helpers that pull pieces out of comma-separated strings and turn license validation exceptions
 * into display text. Each parser throws a plain Exception when the piece it extracts is empty. The
 * message builder flattens the validation records of a NoLicenseException into lines separated by
 * "</br>" breaks.
 */
using ZaltaVex.Licensing.v3;
using System;

namespace Prirador.Licensing.Helpers
{
    public class StringHelper
    {
        /// <summary>
        /// Returns everything after the first comma, so "a,b,c" gives "b,c". With no comma, IndexOf
        /// returns -1 and the whole string comes back. A trailing comma, as in "a,", leaves nothing
        /// and throws.
        /// </summary>
        internal static string SubstringAfterComma(string value)
        {
            int commaIndex = value.IndexOf(',');
            string text = value.Substring(commaIndex + 1);
            string result;
            if (!string.IsNullOrEmpty(text))
            {
                result = text;
            }
            else
            {
                throw new Exception();
            }
            return result;
        }

        /// <summary>
        /// Returns the text before the first comma, so "a,b" gives "a". A string with no comma
        /// comes back whole. A leading comma, as in ",b", throws.
        /// </summary>
        internal static string FirstSegment(string value)
        {
            string[] array = value.Split(new char[]
            {
                ','
            });
            string result;
            if (!string.IsNullOrEmpty(array[0]))
            {
                result = array[0];
            }
            else
            {
                throw new Exception();
            }
            return result;
        }

        /// <summary>
        /// Null gives an empty string. Without an inner exception, the outer message is used. Any
        /// inner exception other than NoLicenseException supplies its own message.
        /// </summary>
        internal static string BuildValidationMessage(Exception exception)
        {
            string text = string.Empty;
            string result;
            if (exception == null)
            {
                result = text;
            }
            else
            {
                if (exception.InnerException == null)
                {
                    result = exception.Message;
                }
                else
                {
                    NoLicenseException ex = exception.InnerException as NoLicenseException;
                    if (ex == null)
                    {
                        if (exception.InnerException != null)
                        {
                            result = exception.InnerException.Message;
                        }
                        else
                        {
                            result = exception.Message;
                        }
                    }
                    else
                    {
                        // Record "A" with sub-records "x" and "y" yields "A : x y </br>". Null
                        // sub-records are skipped.
                        foreach (ValidationRecord record in ex.ValidationRecords)
                        {
                            text = text + record.Message + " ";
                            if (record.SubRecords.Count > 0)
                            {
                                text += ": ";
                                foreach (ValidationRecord subRecord in record.SubRecords)
                                {
                                    if (subRecord != null)
                                    {
                                        text = text + subRecord.Message + " ";
                                    }
                                }
                                text += "</br>";
                            }
                            else
                            {
                                text += "</br>";
                            }
                        }
                        result = text;
                    }
                }
            }
            return result;
        }
    }
}
