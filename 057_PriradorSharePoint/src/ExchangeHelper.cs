/*
 * Builds an EWS ExchangeService from a data-source setting and uses it for calendar lookups and
 * directory name resolution. The constructor must run first. It reads the server URL, the optional
 * Exchange version and the authentication mode from the setting's parameters, and registers a
 * process-wide certificate validation callback. The service it builds is then used by
 * GetAppointments and ResolveName, and exposed through Service for callers that issue their own
 * EWS requests. The companion certificate class accepts a server certificate only when validation
 * reported no problem.
 */
using System;
using System.Net;

using Microsoft.Exchange.WebServices.Data;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Security.Principal;


namespace Prirador.SharePoint
{
    public class ExchangeHelper
    {
        /// <summary>
        /// Set once by the constructor and never replaced, so every call on one helper goes through
        /// the same service, URL and credentials.
        /// </summary>
        private ExchangeService _ser = null;
        public ExchangeService Service
        {
            get
            {
                return _ser;
            }
        }

        string dummy = string.Empty;

        /// <summary>
        /// Boolean.Parse throws unless ExchangeWinAuth holds "true" or "false" in any letter case.
        /// new Uri throws on a malformed ExchangeServerUrl. Either way a bad setting fails here,
        /// before any request is sent.
        /// </summary>
        public ExchangeHelper(Prirador.SharePoint.MiniCalendar.DataSourceSetting setting)
        {
            bool isWinDomainAuth = Boolean.Parse(setting.DataSourceParams["ExchangeWinAuth"]);
            //data source url
            string dataSourceUrl = setting.DataSourceParams["ExchangeServerUrl"];
            // exchange version
            string exchangeVersion = setting.DataSourceParams["ExchangeVersion"];

            // The handler is removed before it is added, so the process-wide callback holds one
            // copy however many helpers are built.
            ServicePointManager.ServerCertificateValidationCallback -= new RemoteCertificateValidationCallback(TrustAllCertificatePolicy.RemoteCertValidate);
            ServicePointManager.ServerCertificateValidationCallback += new RemoteCertificateValidationCallback(TrustAllCertificatePolicy.RemoteCertValidate);

            // An empty version falls back to Exchange2007_SP1. Otherwise the text must name an
            // ExchangeVersion member exactly, e.g. "Exchange2010_SP1", or Enum.Parse throws.
            if (string.IsNullOrEmpty(exchangeVersion))
            {
                _ser = new ExchangeService(ExchangeVersion.Exchange2007_SP1);
            }
            else
            {
                _ser = new ExchangeService((ExchangeVersion)Enum.Parse(typeof(ExchangeVersion), exchangeVersion));
            }
            _ser.Url = new Uri(dataSourceUrl);
            // Without Windows authentication, explicit credentials are taken from the settings.
            // With it, the service uses the default credentials.
            if (!isWinDomainAuth)
            {
                string exusername = setting.DataSourceParams["ExchangeUserName"];
                string expassword = setting.DataSourceParams["ExchangeUserPassword"];
                _ser.Credentials = new NetworkCredential(exusername, expassword);
            }
            else
            {
                _ser.UseDefaultCredentials = true;
            }
        }

        /// <summary>
        /// A CalendarView returns recurring meetings as separate occurrences that fall between
        /// startDate and endDate. A non-empty email reads that mailbox's calendar with the
        /// service's credentials. An empty one reads the calendar of the credentials' own account.
        /// Shallow traversal leaves out soft-deleted items.
        /// </summary>
        public Appointment[] GetAppointments(string email, DateTime startDate, DateTime endDate)
        {
            CalendarView gg = new CalendarView(startDate, endDate);
            gg.Traversal = ItemTraversal.Shallow;
            FindItemsResults<Appointment> fiR = null;
            if (!String.IsNullOrEmpty(email))
            {
                fiR = Service.FindAppointments(new FolderId(WellKnownFolderName.Calendar, new Mailbox(email)), gg);
            }
            else
            {
                fiR = Service.FindAppointments(WellKnownFolderName.Calendar, gg);
            }
            // TotalCount can exceed the returned items, so the array is sized to the items
            // actually returned.
            Appointment[] a = new Appointment[fiR.Items.Count];
            fiR.Items.CopyTo(a, 0);
            return a;
        }

        /// <summary>
        /// Searches only the directory, not contact folders, and requests contact details with each
        /// match. An ambiguous name yields several resolutions in the collection.
        /// </summary>
        public NameResolutionCollection ResolveName(string name)
        {
            NameResolutionCollection col = Service.ResolveName(name, ResolveNameSearchLocation.DirectoryOnly, true);
            return col;
        }
    }

    /// <summary>
    /// Both checks accept a certificate only when no validation problem was found. Only
    /// RemoteCertValidate is registered, by ExchangeHelper's constructor.
    /// </summary>
    public class TrustAllCertificatePolicy : System.Net.ICertificatePolicy
    {
        public TrustAllCertificatePolicy()
        { }

        public bool CheckValidationResult(ServicePoint sp, System.Security.Cryptography.X509Certificates.X509Certificate cert, WebRequest req, int problem)
        {
            return problem == 0;
        }

        /// <summary>
        /// Any SslPolicyErrors flag, such as a name mismatch or a chain error, makes this return
        /// false and the connection is refused.
        /// </summary>
        public static bool RemoteCertValidate(
            object sender,
            X509Certificate cert,
            X509Chain chain,
            System.Net.Security.SslPolicyErrors error)
        {
            return error == SslPolicyErrors.None;
        }
    }
}
