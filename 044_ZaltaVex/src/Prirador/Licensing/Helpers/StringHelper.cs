/*
 * Splits comma-separated strings into a leading token and the remaining text. It also flattens
 * licensing exceptions into display text that uses line-break tags.
 */
using System;
using ZaltaVex.Licensing.v3;

namespace Prirador.Licensing.Helpers
{
    public class StringHelper
    {
        /// <summary>
        /// Returns everything after the first comma, so "A1,Tag Cloud" gives "Tag Cloud". With no
        /// comma IndexOf is -1, so the whole input comes back. An empty tail, as in "A1,", throws.
        /// </summary>
        internal static string  GetDescriptionToken(string input)
        {
            int commPos = input.IndexOf(',');
            string descrToken = input.Substring(commPos + 1);

            if(string.IsNullOrEmpty(descrToken))
                throw new Exception();

            return descrToken;


        }

        /// <summary>
        /// Returns the text before the first comma, so "A1,Tag Cloud" gives "A1". Input without a
        /// comma comes back whole, and input starting with a comma throws.
        /// </summary>
        internal static string GetSalesIDToken(string input)
        {
            string str1 = input;
            char[] separator = new char[1] { ',' };
            string[] strArray = str1.Split(separator);
            
            if(string.IsNullOrEmpty(strArray[0]))
                throw new Exception();
            
            return strArray[0];
        }

        /// <summary>
        /// Returns empty for null and the exception's own message when there is no inner exception.
        /// It returns the inner message when the inner exception is not a NoLicenseException.
        /// Otherwise it concatenates the validation records.
        /// </summary>
        internal static string LicenseExceptionToString(Exception ex) 
        {
            string result = string.Empty;
            if (ex == null)
                return result;
            if (ex.InnerException == null)
                return ex.Message;

            NoLicenseException iex = ex.InnerException as NoLicenseException;
            if (iex == null)
            {
                return ex.InnerException != null ? ex.InnerException.Message : ex.Message;
            }
            // A record with a child gives "Expired : Date </br>" for record "Expired" and child
            // "Date": message, space, ": ", each non-null child message plus a space, then the
            // tag.
            foreach (ValidationRecord record1 in iex.Result) 
            {
                result = result + record1.Message + " ";
                if (record1.ChildResults.Count > 0)
                {
                    result= result + ": ";
                    foreach (ValidationRecord record2 in record1.ChildResults) 
                    {   
                        if(record2!=null)
                           result = result + record2.Message + " ";
                    }
                    result = result + "</br>";
                }
                else
                    result = result + "</br>";

            }
            return result;
        }
    }
}
