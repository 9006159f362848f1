/*
 * Splits assembly-qualified type strings at their first comma, and flattens exceptions, including
 * licensing validation records, into a single display string.
 */
using System;
using ZaltaVex.Licensing.v3;

namespace Prirador.Licensing.Helpers
{
    public class StringHelper
    {
        internal static string GetFullNameAssemblyFromAssemblyString(string assembly)
        {
            // With no comma, IndexOf gives -1 and the whole string comes back; for "A.B, Asm,
            // Version=1" the result is " Asm, Version=1", with the leading space kept.
            int index = assembly.IndexOf(',');
            string secondPart = assembly.Substring(index + 1);
            if(!string.IsNullOrEmpty(secondPart))
                return secondPart;
            else
                throw new Exception();
        }

        internal static string GetActivatorNameFromAssemblyString(string assembly)
        {
            // For "A.B, Asm" this yields "A.B"; an empty string, or one that starts with a comma,
            // throws.
            string[] parts = assembly.Split(',');
            if(!string.IsNullOrEmpty(parts[0]))
                return  parts[0];
            else
                throw new Exception();
        }

        internal static string GetStringFromException(Exception ex)
        {
            string res = string.Empty;
            if (ex == null) return res;
            if (ex.InnerException == null)
            {
                return ex.Message;
            }
            // An inner NoLicenseException is rendered record by record: each message, then ": "
            // and its sub-record messages when there are any, then a "</br>" break. For example,
            // record "X" with sub-record "Y" gives "X : Y </br>". Any other inner exception yields
            // only the inner message.
            NoLicenseException nl = ex.InnerException as NoLicenseException;
            if (nl != null)
            {
                foreach (ValidationRecord item in nl.ValidationRecords)
                {           
                    res += item.Message+" ";
                    if (item.SubRecords.Count > 0)
                    {
                        res += ": ";
                        foreach (ValidationRecord subitem in item.SubRecords)
                        {
                            if(subitem != null)
                                res += subitem.Message+" ";
                        }
                        res += "</br>";
                    }
                    else
                        res += "</br>";
                }
            }
            else
            {
                if (ex.InnerException != null)
                    res = ex.InnerException.Message;
                else
                    res = ex.Message;
            }

            return res;
        }        
    }
}
