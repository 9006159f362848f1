/*
 * Splits license identifiers of the form "id,assembly" into their parts and turns a license
 * validation exception into a message that contains HTML line breaks.
 */
using ZaltaVex.Licensing.v3;
using System;

namespace Prirador.Licensing.Helpers
{
    public class StringHelper
    {
        internal static string GetAssemblyFromLicenseId(string licenseID)
        {
            // Takes everything after the first comma: "L1,MyAsm, Culture=neutral" gives "MyAsm,
            // Culture=neutral"; with no comma IndexOf is -1, so the whole string is returned;
            // "L1," throws because the rest is empty.
            int index = licenseID.IndexOf(',');
            string license = licenseID.Substring(index + 1);

            if (!string.IsNullOrEmpty(license))
            {
                return license;
            }

            throw new Exception();
        }

        internal static string GetLicenseID(string Id)
        {
            // Takes the text before the first comma: "L1,MyAsm" gives "L1", a string without
            // commas is returned whole, and ",MyAsm" throws.
            string[] splittedID = Id.Split(',');

            if (!string.IsNullOrEmpty(splittedID[0]))
            {
                return splittedID[0];
            }

            throw new Exception();
        }

        internal static string GetValidationMessage(Exception ex)
        {
            var message = string.Empty;

            if (ex == null)
            {
                return message;
            }

            if (ex.InnerException == null)
            {
                return ex.Message;
            }

            NoLicenseException noLicenseException = ex.InnerException as NoLicenseException;

            if (noLicenseException == null)
            {
                return ex.InnerException != null ? ex.InnerException.Message : ex.Message;
            }

            // Each record's message is followed by its non-null sub-record messages after ": " and
            // closed by </br>; "Expired" with subs "A" and "B" yields "Expired : A B </br>".
            foreach (ValidationRecord record in noLicenseException.ValidationRecords)
            {
                message = message + record.Message + " ";

                if (record.SubRecords.Count > 0)
                {
                    message += ": ";
                    foreach (ValidationRecord Record in record.SubRecords)
                    {
                        if (Record != null)
                        {
                            message = message + Record.Message + " ";
                        }
                    }
                    message += "</br>";
                }
                else
                {
                    message += "</br>";
                }
            }

            return message;
        }
    }
}
