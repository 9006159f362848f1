/*
 * Parses text as a GUID without throwing: null or empty text, or any text the Guid constructor
 * rejects, gives false with Guid.Empty.
 */
using Microsoft.SharePoint;
using SPFeatureDefinition = Microsoft.SharePoint.SPFeatureDefinition;
using SPSite = Microsoft.SharePoint.SPSite;

namespace Prirador.Sharepoint.Activities.Utils
{
    using System;
    using System.Web;

    using Microsoft.SharePoint.Administration;

    internal static class GuidHelper
    {
        #region Public Methods and Operators

        public static bool TryParseGuid(string value, out Guid result)
        {
            result = Guid.Empty;
            if (string.IsNullOrEmpty(value))
            {
                return false;
            }

            // result is set to Guid.Empty before this block and overwritten only when parsing
            // succeeds, so a false return always leaves Guid.Empty.
            try
            {
                result = new Guid(value);
            }
            catch
            {
                return false;
            }

            return true;
        }

        #endregion
    }
}
