/*
 * Wraps an SMTP client configured from a SharePoint site: the constructor opens the site, checks
 * its outbound mail setup, and points the client at the web application's outbound mail server on
 * port 25. Send traces failures and rethrows them, and disposal releases both the site and the
 * client.
 */
using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Prirador.SharePoint.Activities.v4.Helper;
using Prirador.SharePoint.Activities.v4.ServiceModel;
using MailMessage = System.Net.Mail.MailMessage;
using SmtpClient = System.Net.Mail.SmtpClient;

namespace Prirador.SharePoint.Activities.v4.Mail
{
    internal class PriradorSmtpClient : IDisposable
    {
        private SmtpClient client;
        private SPSite site = null;
        internal SPSite Site 
        {
            get { return site; } 
        }
        internal readonly int SmtpPort = 25;

        internal PriradorSmtpClient(string siteURL)
        {
            Validation.NotNullOrEmpty(siteURL, "Site URL");
            // The site is owned by this object, exposed read-only through Site, and released only
            // in Dispose.
            this.site = SPServiceHelper.CreateSite(siteURL);
            this.site.ValidateConfigurationOfSmtpServer();
            string host = site.WebApplication.OutboundMailServiceInstance.Server.Address;
            this.client = new SmtpClient(host, this.SmtpPort);
        }

        internal void Send(PriradorMailMessage msg)
        {
            Validation.NotNull(msg, "Prirador Mail Message");
            try
            {
                this.client.Send(msg);
            }
            catch (Exception e)
            {
                TraceProvider.WriteTrace(e.ToString());
                // A bare throw keeps the original stack trace after the trace entry is written.
                throw;
            }
        }

        /// <summary>
        /// Explicit implementation, so Dispose is reachable only through IDisposable, for example a
        /// using block.
        /// </summary>
        void IDisposable.Dispose()
        {
            if (this.site != null)
            {
                this.site.Dispose();
            }
            if (client != null)
            {
                this.client.Dispose();
            }
        }
    }
}
