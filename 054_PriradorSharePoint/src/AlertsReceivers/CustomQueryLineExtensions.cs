/*
 * Builds one CAML condition from a custom query line, converting the value by field type first.
 * Booleans become 1 only for "true" in any case and 0 otherwise, users become their ID in the web
 * (EnsureUser adds them if needed), and dates become ISO 8601 text for the day alone. A
 * multi-choice value with several '|'-separated options returns Contains conditions joined by Or,
 * whatever the line's operation.
 */
using System;
using System.Security;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Prirador.SharePoint.AlertWebPart.Services;

namespace Prirador.SharePoint.AlertsReceivers
{
    /// <summary>
    /// The CAML condition of one custom query line, which the receiver calls as line.Convert(web): nowhere under
    /// that name; its body is the sender's GetCamlCondition (AlertSendJob/AlertSender.cs, which is not built).
    /// </summary>
    public static class CustomQueryLineExtensions
    {
        public static string Convert(this CustomQueryLine line, SPWeb web)
        {
            object filedValue = line.Value;
            switch (line.FieldType)
            {
                case "Boolean":
                    filedValue = line.Value.ToString().ToLower() == "true" ? 1 : 0;
                    break;
                case "User":
                    filedValue = web.EnsureUser(line.Value.ToString()).ID;
                    break;
                case "DateTime":
                    filedValue = SPUtility.CreateISO8601DateTimeFromSystemDateTime(System.Convert.ToDateTime(line.Value.ToString()).Date);
                    break;
                case "MultiChoice":
                    // For example "A|B|C" gives Or(Or(Contains A, Contains B), Contains C), while
                    // a single option falls through to the general format.
                    string[] values = filedValue.ToString().Split('|');
                    if (values.Length > 1)
                    {
                        string valueHTML = "<Contains><FieldRef Name='" + line.FieldId + "' /><Value Type='MultiChoice'>" + SecurityElement.Escape(values[0].Trim()) + "</Value></Contains>";
                        for (int i = 1; i < values.Length; i++)
                            valueHTML = "<Or>" + valueHTML + "<Contains><FieldRef Name='" + line.FieldId + "' /><Value Type='MultiChoice'>" + SecurityElement.Escape(values[i].Trim()) + "</Value></Contains></Or>";
                        return valueHTML;
                    }
                    break;
            }
            // The operation name opens and closes the element, and the value is XML-escaped;
            // LookupId and IncludeTimeValue are sent for every type.
            return string.Format("<{0}><FieldRef Name='{1}' LookupId='True' IncludeTimeValue='False' /><Value Type='{2}'>{3}</Value></{4}>", line.Operation, line.FieldId, line.FieldType, SecurityElement.Escape(System.Convert.ToString(filedValue)), line.Operation);
        }
    }
}
