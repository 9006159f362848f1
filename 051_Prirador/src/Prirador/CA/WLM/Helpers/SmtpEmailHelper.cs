/*
 * Sends HTML e-mail through SPUtility.SendEmail using the outbound mail server configured for
 * Central Administration. SendEMail is the short entry point: it checks that mail is configured,
 * takes the first Central Administration site and supplies a fixed sender address.
 */
using System.Collections.Specialized;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;

namespace Prirador.CA.WLM.Helpers
{
    internal static class SmtpEmailHelper
    {
        internal static bool CanSendEmail()
        {
            var mailInstance = SPAdministrationWebApplication.Local.OutboundMailServiceInstance;
            // Mail counts as configured only when an outbound mail instance exists and its server
            // address is non-empty.
            return mailInstance != null && !string.IsNullOrEmpty(mailInstance.Server.Address);
        }

        internal static void SendEmail(SPWeb web, string to, string from, string subject, string body)
        {
            Checker.TestArgumentForNull(web, "SPWeb fro email");
            Checker.TestArgumentStringNullOrEmpty(to, "To Email");
            Checker.TestArgumentStringNullOrEmpty(from, "From Email");
            Checker.TestArgumentStringNullOrEmpty(body, "Body of Email");

            // Subject is not validated and goes into the headers as given. The content-type header
            // marks the body as HTML.
            StringDictionary headers = new StringDictionary();
            headers.Add("to", to);
            headers.Add("from", from);
            headers.Add("subject", subject);
            headers.Add("content-type", "text/html");

            SPUtility.SendEmail(web, headers, body);
        }

        internal static bool SendEMail(string to, string subject, string body)
        {
            Checker.TestArgumentStringNullOrEmpty(body, "Email body");
            Checker.TestArgumentStringNullOrEmpty(to, "To Email");
            bool result = false;
            if (CanSendEmail())
            {
                // The site is disposed after sending. result becomes true once SendEmail returns
                // without throwing, and it stays false when mail is not configured.
                using (SPSite site = SPAdministrationWebApplication.Local.Sites[0])
                {
                    SendEmail(site.RootWeb, to, "support@vendor.example", subject, body);
                    result = true;
                }
            }

            return result;
        }
    }
}
