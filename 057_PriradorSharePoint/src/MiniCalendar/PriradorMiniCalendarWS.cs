/*
 * A script-callable web service that returns calendar items for a date range through the base
 * class's LoadItemsInternal. Its static constructor installs a server-certificate check for
 * outgoing SSL connections once.
 */
using System.Web.Services;
using System.Web.Script.Serialization;
using System.Security.Cryptography.X509Certificates;
using System.Net;
using System.Net.Security;
using System.ComponentModel;

namespace Prirador.SharePoint.MiniCalendar
{
    [WebService(Namespace = "http://microsoft.com/webservices/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [System.Web.Script.Services.ScriptService]
    [ToolboxItem(false)]
    public class PriradorMiniCalendarWS : DataServiceBase
    {
        /// <summary>
        /// Items are handed back unchanged, so results keep the CalendarItem type that LoadItems
        /// requests.
        /// </summary>
        protected override object CreateDataSourceItem(CalendarItem item, string source)
        {
            return item;
        }

        
        [WebMethod()]
        public CalendarItem[] LoadItems(string startDate, string endDate, object calendarExtension)
        {
            return LoadItemsInternal<CalendarItem>(startDate, endDate, calendarExtension);
        }

        #region SSL

        /// <summary>
        /// Accepts a certificate only when the SSL policy reports no errors; otherwise it writes
        /// the error flags to the trace output and rejects the certificate.
        /// </summary>
        private static bool CertificateValidation(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            if (sslPolicyErrors != SslPolicyErrors.None)
                System.Diagnostics.Trace.WriteLine("Warning, certificate validation failed: " + sslPolicyErrors);
            return sslPolicyErrors == SslPolicyErrors.None;
        }

        /// <summary>
        /// Runs once per application domain, so the handler is added once even though
        /// ServicePointManager is shared by every outgoing connection in that domain.
        /// </summary>
        static PriradorMiniCalendarWS()
        {
            System.Net.ServicePointManager.ServerCertificateValidationCallback += CertificateValidation;
        }
        #endregion


    }
}
