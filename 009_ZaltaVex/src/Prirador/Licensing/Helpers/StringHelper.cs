/*
 * Splits comma-separated identifiers and turns an exception into display text, expanding license
 * validation records into a message broken up by HTML line tags.
 */
using System;
using ZaltaVex.Licensing.v3;

namespace Prirador.Licensing.Helpers
{
    public class StringHelper
    {
        internal static string GetAfterFirstComma(string source)
        {
            // With no comma, IndexOf gives -1 and the whole string is returned: "id,1.0" gives
            // "1.0", "id" gives "id", and "id," throws.
            var splitterIndex = source.IndexOf(',');
            var result = source.Substring(splitterIndex + 1);
            if (!string.IsNullOrEmpty(result))
            {
                return result;
            }
            throw new Exception();
        }

        internal static string GetFirstCsvField(string idWithVersion)
        {
            // "id,1.0" gives "id"; a leading comma leaves an empty first field, which throws.
            var parts = idWithVersion.Split(new[] { ',' });
            if (!string.IsNullOrEmpty(parts[0]))
            {
                return parts[0];
            }
            throw new Exception();
        }

        internal static string GetErrorMessage(Exception ex)
        {
            string result = string.Empty;
            if (ex != null)
            {
            	// Without an inner exception the outer message is used; otherwise the inner
            	// exception decides the text.
            	if (ex.InnerException == null)
            		return ex.Message;
            	var inner = ex.InnerException as NoLicenseException;
            	if (inner != null)
            	{
            		// Each record becomes its message, followed by ": " and the messages of its
            		// non-null sub-records when it has any, and always ends with a </br> break.
            		foreach (ValidationRecord validationRecord in inner.ValidationRecords)
            		{
            			result = result + validationRecord.Message + " ";
            			if (validationRecord.SubRecords.Count > 0)
            			{
            				result += ": ";
            				foreach (ValidationRecord subRecord in validationRecord.SubRecords)
            				{
            					if (subRecord != null)
            					{
            						result = result + subRecord.Message + " ";
            					}
            				}
            				result += "</br>";
            			}
            			else
            			{
            				result += "</br>";
            			}
            		}
            		return result;
            	}
            	return ex.InnerException.Message;
            }
            return result;
        }
    }
}
