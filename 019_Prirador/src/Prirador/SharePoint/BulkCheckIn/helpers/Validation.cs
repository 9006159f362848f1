/*
 * Argument guards that throw ArgumentNullException for a null object, or ArgumentException for a
 * null or empty string, each carrying the caller's parameter name.
 */
using System;

namespace Prirador.SharePoint.BulkCheckIn.helpers
{

    public static class Validation
    {
        public static void ArgumentNotNull(object argumentValue, string argumentName)
        {
            if (argumentValue == null)
            {
                throw new ArgumentNullException(argumentName);
            }
        }

        public static void ArgumentNotNullOrEmpty(string argumentValue, string argumentName)
        {
            if (String.IsNullOrEmpty(argumentValue))
            {
                throw new ArgumentException("Argument must not be null and not empty", argumentName);
            }
        }
    }
}
