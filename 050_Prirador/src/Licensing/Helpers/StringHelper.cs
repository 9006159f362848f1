/*
 * Splits assembly-qualified type strings into their type-name and assembly parts. It also flattens
 * licensing exceptions into one display string, with validation messages separated by HTML line
 * breaks.
 */
using ZaltaVex.Licensing.v3;
using System;

namespace Prirador.Licensing.Helpers
{
    public class StringHelper
    {
        internal static string GetFullNameAssemblyFromAssemblyString(string assembly)
        {
            // Everything after the first comma is returned, so "A.B, Asm, Version=1.0" gives "
            // Asm, Version=1.0" with the leading space kept. With no comma, IndexOf gives -1 and
            // the whole string comes back. Only an empty input, or one whose first comma is its
            // last character, reaches the throw.
            int findStart = assembly.IndexOf(',');
            string full = assembly.Substring(findStart + 1);
            if (!String.IsNullOrEmpty(full))
            {
                return full;
            }
            throw new Exception();
        }

        internal static string GetActivatorNameFromAssemblyString(string assembly)
        {
            // The text before the first comma is the type name; an empty input or one starting
            // with a comma throws.
            string[] items = assembly.Split(',');
            if (!String.IsNullOrEmpty(items[0]))
            {
                return items[0];
            }
            throw new Exception();
        }

        internal static string GetStringFromException(Exception ex)
        {
            var sb = string.Empty;
            if (ex!=null)
            {
                if (ex.InnerException !=null)
                {
                    // Only an inner NoLicenseException is expanded into its validation records.
                    // Any other inner exception yields just its own message, no inner exception
                    // yields the outer message, and a null input gives an empty string.
                    var noLicenseException = ex.InnerException as NoLicenseException;
                    if (noLicenseException != null)
                    {
                        foreach (ValidationRecord record in noLicenseException.ValidationRecords)
                        {
                            // Each record becomes its message and a space, then ": " and its
                            // non-null sub-record messages when it has any, and finally an HTML
                            // line break.
                            sb = sb + record.Message + " ";
                            if (record.SubRecords.Count > 0)
                            {
                                sb += ": ";
                                foreach (ValidationRecord subRecord in record.SubRecords)
                                {
                                    if (subRecord != null)
                                    {
                                        sb = sb + subRecord.Message + " ";
                                    }
                                }
                                sb += "</br>";
                            }
                            else
                            {
                                sb += "</br>";
                            }
                        }
                        return sb;
                    }
                    return ex.InnerException.Message;
                }
                return ex.Message;
            }
            return sb;
        }
    }
}
