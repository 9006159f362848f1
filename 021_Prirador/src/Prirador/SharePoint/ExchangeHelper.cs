using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Exchange.WebServices.Data;
using Microsoft.SharePoint;
using Prirador.SharePoint.Calendar;

namespace Prirador.SharePoint
{
    /// <summary>
    /// Exchange helper.
    /// </summary>
    public class ExchangeHelper
    {
        private ExchangeService _service;
        /// <summary>
        /// Get Exchange service.
        /// </summary>
        /// <value>Service.</value>
        public ExchangeService Service { get { return _service; } }
        private string _folderIdStr = string.Empty;
        /// <summary>
        /// initialize new instance of ExchangeHelper.
        /// </summary>
        /// <param name="dataSource">Data source.</param>
        public ExchangeHelper(DataSourceSetting dataSource)
        {
            // bool.Parse throws on a missing or non-boolean value, so the data source must always
            // carry ExchangeWinAuth.
            var winAuth = bool.Parse(dataSource.DataSourceParams["ExchangeWinAuth"]);
            var exchangeServerUrl = dataSource.DataSourceParams["ExchangeServerUrl"];
            var exchangeVersion = dataSource.DataSourceParams["ExchangeVersion"];

            // The callback is removed before it is added, so the process-wide ServicePointManager
            // holds one copy; it accepts only certificates with no policy errors.
            ServicePointManager.ServerCertificateValidationCallback -= TrustAllCertificatePolicy.RemoteCertValidate;
            ServicePointManager.ServerCertificateValidationCallback += TrustAllCertificatePolicy.RemoteCertValidate;
            // This sets the protocols for every outbound connection in the app domain, not just
            // this service.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls // 4.0
                | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12; // 4.5

            // With no version configured, the oldest schema, Exchange2007_SP1, is requested.
            // Otherwise the text must match an ExchangeVersion member name exactly, or Enum.Parse
            // throws.
            if (string.IsNullOrEmpty(exchangeVersion))
            {
                _service = new ExchangeService(ExchangeVersion.Exchange2007_SP1, TimeZoneInfo.Utc);
            }
            else
            {
                _service = new ExchangeService(
                    (ExchangeVersion)Enum.Parse(typeof(ExchangeVersion), exchangeVersion), TimeZoneInfo.Utc);
            }

            _service.Url = new Uri(exchangeServerUrl);
            if (!winAuth)
            {
                var exchangeUserName = dataSource.DataSourceParams["ExchangeUserName"];
                var exchangeUserPassword = dataSource.DataSourceParams["ExchangeUserPassword"];
                _service.Credentials = new WebCredentials(exchangeUserName, exchangeUserPassword);
            }
            else
            {
                // Windows authentication clears explicit credentials and runs as the process or
                // impersonated identity.
                _service.Credentials = null;
                _service.TraceEnabled = true;
                _service.UseDefaultCredentials = true;
            }
        }

        /// <summary>
        /// Gets the appointments.
        /// </summary>
        /// <returns>The appointments.</returns>
        /// <param name="email">Email address.</param>
        /// <param name="startDate">Start date.</param>
        /// <param name="endDate">End date.</param>
        /// <param name="dss">Data source setting.</param>
        public Appointment[] GetAppointments(string email, DateTime startDate, DateTime endDate, DataSourceSetting dss)
        {
            // Times are read in UTC because the service is built with TimeZoneInfo.Utc.
            var cView = new CalendarView(startDate, endDate);
            cView.Traversal = ItemTraversal.Shallow;
            FindItemsResults<Appointment> findAppointments = null;

            // A configured public folder path takes priority over the mailbox address. If the
            // folder is not found, nothing is searched and an empty array is returned.
            if (dss != null && dss.DataSourceParams != null
                    && dss.DataSourceParams.ContainsKey("ExchangePublicFolderPath")
                    && !string.IsNullOrEmpty(dss.DataSourceParams["ExchangePublicFolderPath"]))
            {
                var publicFolderPath = dss.DataSourceParams["ExchangePublicFolderPath"];
                FolderId folderId = null;
                try
                {
                    var mailboxRootFolder = Folder.Bind(Service, WellKnownFolderName.PublicFoldersRoot);

                    // A backslash anywhere marks a full path, which is followed
                    // level by level from the public folders root. A name with no backslash is
                    // searched for anywhere beneath the root.
                    if (publicFolderPath.IndexOf("\\") >= 0)
                    {
                        var paths = publicFolderPath.Split(new[] { @"\" }, StringSplitOptions.RemoveEmptyEntries);
                        if (paths != null && paths.Length > 0)
                        {
                            FolderId pFolderId = mailboxRootFolder.Id;
                            for (int index = 0; index < paths.Length; index++)
                            {
                                pFolderId = FindFolderId(Service, pFolderId, paths[index].Trim(), false);
                                if (pFolderId == null)
                                {
                                    break;
                                }
                            }
                            // If the walk stopped on a missing segment, or never moved off the
                            // root, no folder is used.
                            if (pFolderId != null && pFolderId != mailboxRootFolder.Id)
                            {
                                folderId = pFolderId;
                            }
                        }
                    }
                    else
                    {
                        folderId = FindFolderId(Service, mailboxRootFolder.Id, publicFolderPath, true);
                    }
                }
                catch (Exception ex)
                {
                    // Lookup errors are logged and swallowed, so a bad path gives no folder
                    // instead of an exception.
                    Logger.LogError("VCalendar EPF: " + ex.ToString());
                }

                if (folderId != null)
                    findAppointments = Service.FindAppointments(folderId, cView);
                else
                    return new Appointment[0];
            }
            else if (!string.IsNullOrEmpty(email))
            {
                findAppointments = Service.FindAppointments(new FolderId(WellKnownFolderName.Calendar, new Mailbox(email)), cView);
            }
            else
            {
                findAppointments = Service.FindAppointments(WellKnownFolderName.Calendar, cView);
            }


            // TotalCount can exceed the returned items, so the array is sized to the items
            // actually returned.
            var appts = new Appointment[findAppointments.Items.Count];
            findAppointments.Items.CopyTo(appts, 0);
            return appts;
        }

        /// <summary>
        /// Returns the first folder whose display name matches, ignoring case. When recursive, a
        /// folder's subtree is searched before the folder itself is compared, so a match deeper
        /// down wins. Returns null if nothing matches.
        /// </summary>
        internal FolderId FindFolderId(ExchangeService service, FolderId parentFolderId, string displayName, bool isRecursive)
        {
            FolderId folderId = null;

            // Folders are read in pages of 10 until a match is found or the server reports none left.
            FolderView fView = new FolderView(10, 0);
            fView.OffsetBasePoint = OffsetBasePoint.Beginning;
            fView.PropertySet = new PropertySet(FolderSchema.DisplayName, FolderSchema.Id, FolderSchema.ChildFolderCount);

            FindFoldersResults findFolderResults;
            do
            {
                // Request a page of folders.
                findFolderResults = service.FindFolders(parentFolderId, fView);
                foreach (Folder folder in findFolderResults)
                {
                    if (isRecursive && folder.ChildFolderCount > 0)
                    {
                        folderId = FindFolderId(service, folder.Id, displayName, isRecursive);
                        if (folderId != null)
                        {
                            // This break leaves only the inner foreach. The do-while stops
                            // asking for further pages once folderId is set.
                            break;
                        }
                    }

                    if (string.Compare(folder.DisplayName, displayName, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        folderId = folder.Id;
                        break;
                    }
                }

                if (findFolderResults.NextPageOffset.HasValue)
                    fView.Offset = findFolderResults.NextPageOffset.Value;
            } while (folderId == null && findFolderResults.MoreAvailable);


            return folderId;
        }

        /// <summary>
        /// Resolves the name.
        /// </summary>
        /// <returns>The resolved name collection.</returns>
        /// <param name="name">Name.</param>
        public NameResolutionCollection ResolveName(string name)
        {
            // Searches only the directory and returns contact details with each match.
            return Service.ResolveName(name, ResolveNameSearchLocation.DirectoryOnly, true);
        }
    }

    /// <summary>
    /// Certificate policy.
    /// </summary>
    public class TrustAllCertificatePolicy : ICertificatePolicy
    {
        /// <summary>
        /// initialize new instance of TrustAllCertificatePolicy.
        /// </summary>
        public TrustAllCertificatePolicy() { }
        /// <summary>
        /// Checks the validation result.
        /// </summary>
        /// <returns><c>true</c>, if the certificate has no problem, <c>false</c> otherwise.</returns>
        /// <param name="sp">Servicepoint.</param>
        /// <param name="cert">Certificate.</param>
        /// <param name="req">Req.</param>
        /// <param name="problem">Problem.</param>
        public bool CheckValidationResult(ServicePoint sp, X509Certificate cert, WebRequest req, int problem)
        {
            // Accepts a certificate only when the reported problem code is zero.
            return problem == 0;
        }
        /// <summary>
        /// Validates the remote certificate.
        /// </summary>
        /// <returns><c>true</c>, if the certificate is valid, <c>false</c> otherwise.</returns>
        /// <param name="sender">Sender.</param>
        /// <param name="cert">Cert.</param>
        /// <param name="chain">Chain.</param>
        /// <param name="error">Error.</param>
        public static bool RemoteCertValidate(object sender, X509Certificate cert, X509Chain chain, SslPolicyErrors error)
        {
            return error == SslPolicyErrors.None;
        }
    }
}
