/*
 * Splits comma-separated strings at the first comma and turns an exception into a display message.
 * When the inner exception carries license validation records, their messages and any non-null
 * sub-record messages are joined with spaces and HTML line breaks; otherwise the inner exception
 * message, or else the outer one, is returned.
 */
using System;
using ZaltaVex.Licensing.v3;
 
namespace Prirador.Licensing.Helpers
{
    public class StringHelper
    {

        internal static string GetTextAfterComma(string value)
        {
            var index = value.IndexOf(',');

            // With no comma, IndexOf gives -1, so Substring(0) returns the whole string; "a,b,c"
            // yields "b,c".
            string licenseId = value.Substring(index + 1);

            if (string.IsNullOrEmpty(licenseId))
            {
                throw new Exception();
            }

            return licenseId;
        }
        internal static string GetTextBeforeComma(string value)
        {
            string raw = value;
            var features = raw.Split(new char[] { ',' });

            // Only the first split element is kept, so "key,x" yields "key", and input without a
            // comma comes back whole; ",x" throws.
            string licenseKey = features[0];

            if (string.IsNullOrEmpty(licenseKey))
            {
                throw new Exception();
            }

            return licenseKey;
        }

        internal static string BuildExceptionMessage(Exception exc)
        {
            string ValidationMessages = string.Empty;

            if (exc == null)
            {
                return ValidationMessages;
            }

            if (exc.InnerException is NoLicenseException noLicExc)
            {
                foreach (ValidationRecord record in noLicExc.ValidationRecords)
                {
                    ValidationMessages += record.Message + " ";

                    // A record with sub-records renders as "A : B </br>".
                    if (record.SubRecords.Count > 0)
                    {
                        ValidationMessages += ": ";

                        foreach (ValidationRecord validationRecord in record.SubRecords)
                        {
                            if (validationRecord != null)
                            {
                                ValidationMessages += validationRecord.Message + " ";
                            }
                        }
                        ValidationMessages += "</br>";
                    }
                    else
                    {
                        ValidationMessages += "</br>";
                    }
                }
            }

            else if (exc.InnerException != null)
            {
                return exc.InnerException.Message;
            }
            else
            {
                return exc.Message;
            }

            return ValidationMessages;

        }
    }
}
