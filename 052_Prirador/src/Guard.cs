/*
 * Argument and access checks that throw at once on bad input, so callers can validate at the top
 * of a method and then proceed without further null or range tests.
 */
using System;
using Microsoft.SharePoint;

static class Guard
{
    internal static void ValidateWebAccess(SPWeb web)
    {
        // A null web and a web without a current user both count as no access.
        if (web == null || web.CurrentUser == null)
            throw new UnauthorizedAccessException();
    }
    internal static void ThrowIfNull(object value, string argumentName)
    {
        if (value == null)
            throw new ArgumentNullException(argumentName);
    }
    internal static void ThrowIfNullOrEmpty(string value, string argumentName)
    {
        if (string.IsNullOrEmpty(value))
            throw new ArgumentException("Argument must not be null and not empty", argumentName);
    }
    internal static void ThrowIfFileMissing(SPFile file)
    {
        if (!file.Exists)
        {
            throw new Exception(string.Format("File {0} not found", file.Url));
        }
    }

    internal static void ThrowIfNotPositive(int value, string argumentName)
    {
        // Zero is rejected along with negative values.
        if (value <= 0)
            throw new ArgumentException("The argument must be greater than 0", argumentName);
    }
}
