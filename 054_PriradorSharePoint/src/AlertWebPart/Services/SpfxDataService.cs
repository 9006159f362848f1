/*
 * Serves the alert web part's client script with JSON: site-wide alert settings, the communication
 * (mail provider) list, resource strings, license, user and product details, and a test mail send.
 * Settings live in the property bag of the root web of the current site collection, so every web
 * in the collection shares them. GetAlertProperties first makes sure the communication, config and
 * pending lists exist, then reads the settings. SaveProperties applies the edited communication
 * items and writes the same property-bag keys back. Only callers with extended permission get the
 * connection string and communication list, and only they can save or send a test mail.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Workflow;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Web;
using System.Web.Services;
using System.Web.Script.Serialization;
using Prirador.SharePoint.AlertsReceivers;
using Prirador.SharePoint.Alert;
using System.Web.Configuration;
using System.Security.Principal;
using System.Security;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Administration.Claims;
using System.Web.Script.Services;
using System.IO;
using System.Net.Mail;
using System.Net;

namespace Prirador.SharePoint.AlertWebPart.Services
{
    /// <summary>
    /// ScriptService lets client script call the WebMethods with JSON; methods marked UseHttpGet
    /// can also be fetched with a plain GET.
    /// </summary>
    [System.Web.Script.Services.ScriptService]
    public class SpfxDataService : System.Web.Services.WebService
    {
        /// <summary>
        /// Key of the root web property that holds the selected site groups as one joined string.
        /// </summary>
        private readonly string siteGroupsPropName = "siteGroupsProp";
        /// <summary>
        /// Separator for that string: groups "A" and "B" are stored as "A~&gt;B". A group name
        /// containing "~&gt;" would come back as two entries.
        /// </summary>
        private readonly string alertsDividor = "~>";
        private readonly string showAllPropName = "showAllAlertsProp";
        private readonly string externalHostPath = "externalHostPathProp";
        /// <summary>
        /// Holds the property-bag key name, not a connection string; the value itself is read and
        /// written under this key.
        /// </summary>
        private readonly string connectionString = "connectionStringPropName";

        /// <summary>
        /// Reads every item of the communication list with an empty query and maps each one twice:
        /// into the contract's top-level fields and into the full Settings object that the editor
        /// sends back. Missing columns fall back to SMTP, port 25, false and empty strings. A
        /// stored value that is not a valid bool or int makes Parse throw, which fails the whole
        /// call.
        /// </summary>
        private List<CommunicationsListDataContract> GetCommunicationsList(SPWeb web)
        {
            List<CommunicationsListDataContract> communicationsList = new List<CommunicationsListDataContract>();

            foreach (SPListItem SPCommunicationItem in Prirador.SharePoint.AlertsReceivers.CommunicationList.GetList(web).GetItems(new SPQuery()))
            {
                CommunicationsListDataContract commListItem = new CommunicationsListDataContract();
                commListItem.Id = SPCommunicationItem.ID;
                commListItem.Name = SPCommunicationItem.Title;
                commListItem.Type = SPCommunicationItem["ProviderType"] != null ? SPCommunicationItem["ProviderType"].ToString() : Prirador.SharePoint.AlertsReceivers.CommunicationType.SMTP.ToString();
                commListItem.IsDefault = SPCommunicationItem["IsDefault"] != null ? Boolean.Parse(SPCommunicationItem["IsDefault"].ToString()) : false;
                // Every loaded item is marked "old", so SaveCommunicationsList skips it unless the
                // client changes the status.
                commListItem.Status = "old";

                commListItem.Settings = new Prirador.SharePoint.Alert.CommunicationSetting()
                {
                    ID = SPCommunicationItem.ID,
                    Title = SPCommunicationItem.Title,
                    CType = SPCommunicationItem["ProviderType"] != null ? SPCommunicationItem["ProviderType"].ToString() : Prirador.SharePoint.AlertsReceivers.CommunicationType.SMTP.ToString(),
                    IsDefault = SPCommunicationItem["IsDefault"] != null ? Boolean.Parse(SPCommunicationItem["IsDefault"].ToString()) : false,
                    UseDefaultOutgoing = SPCommunicationItem["UseDefaultOutgoing"] != null ? Boolean.Parse(SPCommunicationItem["UseDefaultOutgoing"].ToString()) : false,
                    ServerHost = SPCommunicationItem["ServerHost"] != null ? SPCommunicationItem["ServerHost"].ToString() : String.Empty,
                    ServerPort = SPCommunicationItem["ServerPort"] != null ? Int32.Parse(SPCommunicationItem["ServerPort"].ToString()) : 25,
                    UseSecurity = SPCommunicationItem["UseSecurity"] != null ? Boolean.Parse(SPCommunicationItem["UseSecurity"].ToString()) : false,
                    FromContact = SPCommunicationItem["FromContact"] != null ? SPCommunicationItem["FromContact"].ToString() : String.Empty,
                    AddressRange = SPCommunicationItem["AddressRange"] != null ? SPCommunicationItem["AddressRange"].ToString() : String.Empty,

                    UseCredentials = SPCommunicationItem["UseCredentials"] != null ? Boolean.Parse(SPCommunicationItem["UseCredentials"].ToString()) : false,
                    UserLogin = SPCommunicationItem["UserLogin"] != null ? SPCommunicationItem["UserLogin"].ToString() : String.Empty,
                    UserPassword = SPCommunicationItem["UserPassword"] != null ? SPCommunicationItem["UserPassword"].ToString() : String.Empty,

                    CParams = (SPCommunicationItem["ParamsColumn"] != null) ? (CommunicationSetting.DeserializeParams(SPCommunicationItem["ParamsColumn"].ToString())) : (new Dictionary<string, string>())
                };

                communicationsList.Add(commListItem);
            }
            return communicationsList;
        }

        /// <summary>
        /// Applies the client's edits item by item, chosen by Status: "changed" updates the row
        /// with settings.ID, "new" adds a row under the URL from PriradorHelper.GetRootWebUrl,
        /// "deleted" removes the row by ID. "old" and any other status are ignored. A null list
        /// throws NullReferenceException at the foreach.
        /// </summary>
        private void SaveCommunicationsList(SPWeb web, List<CommunicationsListDataContract> comList)
        {
            foreach (var item in comList)
            {
                var settings = item.Settings;
                if (item.Status == "old") { continue; }
                else
                    if (item.Status == "changed") { CommunicationList.UpdateCommListItem(settings.ID, settings.Title, settings.IsDefault, settings.CType, settings.UseDefaultOutgoing, settings.ServerHost, settings.ServerPort, settings.UseSecurity, settings.FromContact, settings.AddressRange, settings.UseCredentials, settings.UserLogin, settings.UserPassword, settings.SerializeParams()); continue; }
                    else
                        if (item.Status == "new") { CommunicationList.AddCommunicationSettings(PriradorHelper.GetRootWebUrl(), settings.Title, settings.IsDefault, settings.CType, settings.UseDefaultOutgoing, settings.ServerHost, settings.ServerPort, settings.UseSecurity, settings.FromContact, settings.AddressRange, settings.UseCredentials, settings.UserLogin, settings.UserPassword, settings.SerializeParams()); continue; }
                        else
                            if (item.Status == "deleted") { CommunicationList.DeleteCommunicationSettings(settings.ID); continue; }
            }
        }

        /// <summary>
        /// Create the communication, config and pending lists if they are not on web
        /// </summary>
        private void CreateList(SPWeb web)
        {
            Guid listExists;
            if (!RecHelper.IsCommListExists(web, out listExists))
            {
                Prirador.SharePoint.AlertsReceivers.CommunicationList.CreateCommunicationList(web);
                // A default SMTP entry is seeded only when the list has just been created and
                // SPUtility reports an outgoing e-mail server for the web, so an existing list
                // never gets a second default.
                if (SPUtility.IsEmailServerSet(web))
                {
                    // Seeded as the default entry that uses the default outgoing server, on port
                    // 25, with no security, credentials or parameters.
                    Prirador.SharePoint.AlertsReceivers.CommunicationList.AddCommunicationSettings(web.Url, "Default Smtp", true, CommunicationType.SMTP.ToString(), true, String.Empty, 25, false, String.Empty,
                        String.Empty, false, String.Empty, String.Empty, String.Empty);
                }
            }
            if (!RecHelper.IsConfigListExists(web, out listExists))
            {
                Prirador.SharePoint.AlertsReceivers.ConfigList.CreateConfigList(web);
            }

            if (!RecHelper.IsPendingListExists(web, out listExists))
            {
                PendingList.CreatePendingList(web);
            }
        }

        #region WEB METHODS

        [WebMethod]
        [ScriptMethod(ResponseFormat = ResponseFormat.Json, UseHttpGet = true)]
        public ResourceDto GetResources()
        {
            var resource = new ResourceDto();
            // Each public property of ResourceDto is filled with the resource string whose key
            // equals the property name. A new property therefore needs a matching resource key,
            // and every property must be settable, or SetValue throws.
            PropertyInfo[] properties = resource.GetType().GetProperties();

            foreach (PropertyInfo property in properties)
            {
                property.SetValue(resource, PriradorHelper.GetResourceString(property.Name), null);
            }
            return resource;
        }

        [ScriptMethod(ResponseFormat = ResponseFormat.Json, UseHttpGet = true)]
        [WebMethod]
        public string[] GetRootWebSiteGroups()
        {
            // Keeps only the Value of each group entry for the client's group picker.
            return PriradorHelper.GetRootWebSiteGroups().Select(g => g.Value).ToArray();
        }

        [WebMethod]
        [ScriptMethod(ResponseFormat = ResponseFormat.Json, UseHttpGet = true)]
        public AlertProperties GetAlertProperties()
        {
            AlertProperties alertProp = new AlertProperties();
            // Checked for the real caller before elevating; the result then decides whether the
            // management fields below are filled.
            bool canManage = SecurityHelper.HasExtendPermission();

            SPSecurity.RunWithElevatedPrivileges(delegate ()
            {
                // Opening a new SPSite by ID inside the elevated delegate gives objects that carry
                // the elevated rights; objects from SPContext would keep the caller's rights.
                using (SPSite site = new SPSite(SPContext.Current.Site.ID))
                {
                    using (SPWeb web = site.RootWeb)
                    {
                        //create list if they are not exists
                        CreateList(web);

                        if (web.AllProperties.ContainsKey(siteGroupsPropName))
                        {
                            // RemoveEmptyEntries drops blanks, so "A~>B~>" becomes ["A", "B"] and
                            // an empty stored string gives an empty list.
                            alertProp.SelectedSiteGroups = web.AllProperties[siteGroupsPropName].ToString()
                                .Split(new string[] { alertsDividor }, StringSplitOptions.RemoveEmptyEntries).ToList();
                        }
                        if (web.AllProperties.ContainsKey(showAllPropName))
                        {
                            // SaveProperties stores a bool here; Convert.ToBoolean also accepts
                            // the text "True" or "False".
                            alertProp.ShowAllAlerts = Convert.ToBoolean(web.AllProperties[showAllPropName]);
                        }
                        if (web.AllProperties.ContainsKey(externalHostPath))
                        {
                            alertProp.ExternalHostPath = (string)web.AllProperties[externalHostPath];
                        }

                        // Callers without extended permission never receive the connection string
                        // or the communication list; those members keep whatever a new
                        // AlertProperties holds.
                        if (canManage && web.AllProperties.ContainsKey(connectionString))
                        {
                            alertProp.ConnectionString = (string)web.AllProperties[connectionString];
                        }

                        if (canManage)
                        {
                            alertProp.CommunicationsList = GetCommunicationsList(web);
                        }

                    }
                }
            });

            return alertProp;
        }


        [WebMethod]
        [ScriptMethod(ResponseFormat = ResponseFormat.Json, UseHttpGet = true)]
        public LicenseDto GetLicense()
        {
            // A fixed culture string is put into the context before the license and its two
            // messages are read.
            PriradorHelper.AddCurrentLocalizationToContext("1033.English");
            var lic = new VLicense();
            var license = lic.GetLicenseDto();

            license.AboutLicenseActivated = PriradorHelper.GetResourceString("AboutLicenseActivated");
            license.AboutLicenseNotFound = PriradorHelper.GetResourceString("AboutLicenseNotFound");

            return license;
        }

        [WebMethod]
        [ScriptMethod(ResponseFormat = ResponseFormat.Json, UseHttpGet = true)]
        public UserDto GetCurrentUser()
        {
            var currentUser = new UserDto()
            {
                Name = SecurityHelper.GetCurrentUser(),
                HasExtendPermission = SecurityHelper.HasExtendPermission()
            };

            return currentUser;
        }

        [WebMethod]
        [ScriptMethod(ResponseFormat = ResponseFormat.Json, UseHttpGet = true)]
        public ProductInfoDto GetProductInfo()
        {
            var page = new ProductInfoDto();
            // The creation time of the assembly file on disk serves as the build date shown next
            // to the product version.
            Assembly webPartAssembly = Assembly.GetExecutingAssembly();
            DateTime buildDate = System.IO.File.GetCreationTime(webPartAssembly.Location);

            var web = webPartAssembly.FullName;
            page.name = web.Substring(0, web.IndexOf(","));
            web = web.Substring(web.IndexOf("Version="));
            page.version = web.Substring(0, web.IndexOf(","));
            // Gives the product version string followed by that creation date in yyyy.MM.dd form,
            // in parentheses.
            page.productVersion = String.Format("{0} ({1:yyyy.MM.dd})", PriradorHelper.ProductVersionString(), buildDate);
            if (webPartAssembly.GetCustomAttributes(typeof(AssemblyCopyrightAttribute), false).Length > 0)
            {
                page.copyright = ((AssemblyCopyrightAttribute)webPartAssembly.GetCustomAttributes(typeof(AssemblyCopyrightAttribute), false)[0]).Copyright;
            }

            return page;
        }

        [ScriptMethod(ResponseFormat = ResponseFormat.Json)]
        [WebMethod]
        public void SaveProperties(AlertProperties properties)
        {
            // The permission check runs before elevation; once elevated, every caller would be
            // able to write.
            if (!SecurityHelper.HasExtendPermission())
                throw new UnauthorizedAccessException();

            SPSecurity.RunWithElevatedPrivileges(delegate ()
            {
                using (SPSite site = new SPSite(SPContext.Current.Site.ID))
                {
                    using (SPWeb web = site.RootWeb)
                    {
                        // Communication items are written before the property bag, so if one of
                        // them throws, no settings are saved.
                        SaveCommunicationsList(web, properties.CommunicationsList);

                        // Lets web.Update below go through without the form digest check that
                        // SharePoint otherwise applies to changes made during a web request.
                        web.AllowUnsafeUpdates = true;
                        // A null SelectedSiteGroups makes String.Join throw ArgumentNullException;
                        // an empty list stores an empty string.
                        string serializedSG = String.Join(alertsDividor, properties.SelectedSiteGroups);
                        // Each key is overwritten when present and added otherwise; the same
                        // pattern repeats for the other three keys.
                        if (web.AllProperties.ContainsKey(siteGroupsPropName))
                        {
                            web.AllProperties[siteGroupsPropName] = serializedSG;
                        }
                        else
                        {
                            web.AllProperties.Add(siteGroupsPropName, serializedSG);
                        }

                        if (web.AllProperties.ContainsKey(showAllPropName))
                        {
                            // Stored as a boolean object; GetAlertProperties reads it back with
                            // Convert.ToBoolean.
                            web.AllProperties[showAllPropName] = properties.ShowAllAlerts;
                        }
                        else
                        {
                            web.AllProperties.Add(showAllPropName, properties.ShowAllAlerts);
                        }

                        if (web.AllProperties.ContainsKey(externalHostPath))
                        {
                            web.AllProperties[externalHostPath] = properties.ExternalHostPath;
                        }
                        else
                        {
                            web.AllProperties.Add(externalHostPath, properties.ExternalHostPath);
                        }

                        if (web.AllProperties.ContainsKey(connectionString))
                        {
                            web.AllProperties[connectionString] = properties.ConnectionString;
                        }
                        else
                        {
                            web.AllProperties.Add(connectionString, properties.ConnectionString);
                        }

                        // Persists the property bag; the changes above are lost without this call.
                        web.Update();
                    }
                }
            });
        }

        [ScriptMethod(ResponseFormat = ResponseFormat.Json)]
        [WebMethod]
        public TestLetterResult TestLetter(TestLetterDto settings)
        {
            if (!SecurityHelper.HasExtendPermission())
                throw new UnauthorizedAccessException();

            string subject = PriradorHelper.GetResourceString("TestEmailSubject");
            string body = PriradorHelper.GetResourceString("TestEmailBody");

            // An empty recipient returns the warning text without trying to send anything.
            if (string.IsNullOrEmpty(settings.TestTo))
                return new TestLetterResult() { Result = false, Message = PriradorHelper.GetResourceString("ToFieldWarning") };

            // With the default outgoing setting, the mail goes through SharePoint's configured
            // server for the current web, with the HTML tag appended and the body HTML-encoded;
            // none of the SMTP fields are used.
            if (settings.UseDefaultOutgoing)
            {
                try
                {
                    SPUtility.SendEmail(SPContext.Current.Web, true, true, settings.TestTo, subject, body);
                    return new TestLetterResult() { Result = true, Message = PriradorHelper.GetResourceString("TestEmailSuccess") + " " + settings.TestTo };
                }
                catch (Exception ex)
                {
                    return new TestLetterResult() { Result = false, Message = PriradorHelper.GetResourceString("TestEmailFailed") + ex.Message };
                }
            }

            // Otherwise the test uses the submitted host, port and SSL flag, so settings can be
            // tried before they are saved.
            SmtpClient client = new SmtpClient();
            client.Port = settings.ServerPort;
            client.Host = settings.ServerHost;
            client.EnableSsl = settings.UseSecurity;
            // Without a login no credentials are set: Mono's SmtpClient has no default credentials (its setter throws).
            if (settings.UseCredentials)
            {
                NetworkCredential customCredentials = new NetworkCredential();
                customCredentials.UserName = settings.UserLogin;
                customCredentials.Password = settings.UserPassword;
                client.Credentials = customCredentials;
            }

            MailMessage message = new MailMessage();
            // An empty or malformed FromContact throws here, outside the try below, so it reaches
            // the caller as a service error rather than as a TestLetterResult.
            message.From = new MailAddress(settings.FromContact);
            message.IsBodyHtml = false;
            message.Priority = MailPriority.Normal;
            message.Subject = subject;
            message.Body = body;
            // MailAddressCollection.Add accepts a comma-separated list, so TestTo may name several
            // recipients.
            message.To.Add(settings.TestTo);

            try
            {
                // Any send failure becomes Result false, with the exception text appended to the
                // failure message.
                client.Send(message);
                return new TestLetterResult() { Result = true, Message = PriradorHelper.GetResourceString("TestEmailSuccess") + " " + settings.TestTo };
            }
            catch (Exception ex)
            {
                return new TestLetterResult() { Result = false, Message = PriradorHelper.GetResourceString("TestEmailFailed") + ex.Message };
            }
        }

        #endregion
    }
}
