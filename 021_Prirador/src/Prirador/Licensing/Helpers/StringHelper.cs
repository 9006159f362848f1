/*
 * Static helpers split comma-separated key strings and turn an exception into display text. The
 * key helpers return the part after or before the first comma, and throw a plain Exception when
 * that part is empty. The formatter builds lines from the validation records of a
 * NoLicenseException inner exception, and otherwise returns a single message.
 */
using System;

namespace Prirador.Licensing.Helpers
{
    public class StringHelper
    {
        public static string GetTextAfterComma(string key)
        {
            // IndexOf gives -1 when there is no comma, so Substring(0) returns the whole key;
            // "a,b,c" yields "b,c".
            int pos = key.IndexOf(',');
            var sub = key.Substring(pos + 1);
            // A trailing comma, as in "a,", leaves an empty tail and throws.
            if (!string.IsNullOrEmpty(sub))
            {
                return sub;
            }
            else
            {
                throw new Exception();
            }
        }

        public static string GetFirstField(string key)
        {
            var keyparams = key.Split(',');
            // Split always returns at least one element, so index 0 exists; ",x" gives an empty
            // first field and throws.
            if (!string.IsNullOrEmpty(keyparams[0]))
            {
                return keyparams[0];
            }
            else
            {
                throw new Exception();
            }
        }

        public static string FormatExceptionMessages(Exception e)
        {
            string message = string.Empty;
            if (e == null)
            {
                return message;
            }

            if (e.InnerException == null)
                return e.Message;

            ZaltaVex.Licensing.v3.NoLicenseException line = e.InnerException as ZaltaVex.Licensing.v3.NoLicenseException;
            if (line != null)
            {
                // Each record adds its message, then adds ": " and any non-null sub-record
                // messages, and ends with "</br>".
                foreach (ZaltaVex.Licensing.v3.ValidationRecord result in line.ValidationRecords)
                {
                    message = $"{message}{result.Message} ";
                    if (result.SubRecords.Count > 0)
                    {
                        message = message + ": ";
                        foreach (ZaltaVex.Licensing.v3.ValidationRecord subResult in result.SubRecords)
                        {
                            if (subResult != null)
                                message = $"{message}{subResult.Message} ";
                        }
                    }
                    message = message + "</br>";
                }
            }
            else
            {
                if (e.InnerException != null)
                    return e.InnerException.Message;
                return e.Message;
            }
            return message;
        }
    }
}
