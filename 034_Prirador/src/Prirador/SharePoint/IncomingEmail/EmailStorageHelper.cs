/*
 * Holds a constant .eml file name and a Guid property that the static constructor sets once; its
 * private setter keeps anything outside the class from changing it.
 */
using System;
using Microsoft.SharePoint;

namespace Prirador.SharePoint.IncomingEmail
{
    public static class EmailStorageHelper
    {
        public const string OriginalEmailFileName = "Original Email.eml";

        public static Guid EmailHtmlBody { get; private set; }

        static EmailStorageHelper()
        {
            EmailHtmlBody = new Guid("{EDEFBC54-33BE-41b4-A88A-9E32D2F79093}");
        }
    }
}
