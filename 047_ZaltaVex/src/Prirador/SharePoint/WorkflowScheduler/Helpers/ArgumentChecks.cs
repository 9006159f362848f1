/*
 * Guard helpers: the ThrowIf methods raise ArgumentNullException or ArgumentException naming the
 * offending argument, while IsValidDate and IsNotEmptyGuid return a boolean for the caller to act
 * on.
 */
using System;

namespace Prirador.SharePoint.WorkflowScheduler.Helpers
{
    internal static class ArgumentChecks
    {
        internal static void ThrowIfNull(object argument, string argumentName)
        {
            if (argument == null)
                throw new ArgumentNullException(argumentName);
        }

        internal static void ThrowIfNullOrEmpty(string argument, string argumentName)
        {
            if (string.IsNullOrEmpty(argument))
                throw new ArgumentException("Argument must not be null and not empty", argumentName);
        }

        /// <summary>
        /// Zero is rejected as well as negatives, so only values of 1 or more pass.
        /// </summary>
        internal static void ThrowIfNotPositive(int argument, string argumentName)
        {
            if (argument <= 0)
                throw new ArgumentException("The argument must be greater than 0", argumentName);
        }

        /// <summary>
        /// Returns false only for DateTime.MinValue and DateTime.MaxValue. Because
        /// default(DateTime) equals MinValue, an empty date read through GetDateField also counts
        /// as invalid.
        /// </summary>
        internal static bool IsValidDate(DateTime argument)
        {
            return !(argument == DateTime.MaxValue || argument == DateTime.MinValue);
        }

        internal static bool IsNotEmptyGuid(Guid argument)
        {
            return (argument != Guid.Empty);
        }

        internal static void ThrowIfEmptyGuid(Guid argument, string argumentName)
        {
            if (argument == Guid.Empty)
                throw new ArgumentException("Argument must not be null and not empty", argumentName);
        }
    }
}
