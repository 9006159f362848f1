/*
 * Exposes script-callable web methods that report how soon the signed-in SharePoint user's domain
 * password expires, plus license and assembly details. GetPasswordExpirationMessage and GetUser
 * follow the same path. Each takes the current login and loads the site's stored settings. When
 * the login is domain-qualified and directory credentials are stored, it finds the account by
 * sAMAccountName and asks PasswordNotifier for the days left under the domain's maximum password
 * age. The message method builds a localized sentence only when the notify switch is on and expiry
 * is inside the first-notice window, while GetUser returns raw numbers.
 */
using System;
using System.Web;
using System.Web.Services;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using System.DirectoryServices;
using System.Reflection;
using System.Security.Principal;
using System.Text;
using Microsoft.SharePoint.Administration;
using Prirador.SharePoint.PasswordExpiration.Dto;

namespace Prirador.SharePoint.PasswordExpiration {
    [WebService(Namespace = "http://schemas.torberel.example/passwordexpiration/2012")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [System.ComponentModel.ToolboxItem(false)]
    [System.Web.Script.Services.ScriptService]
    public class PasswordExpirationService : System.Web.Services.WebService {

        [WebMethod]
        public string GetPasswordExpirationMessage() {
            // An empty string is returned whenever any check below fails or no warning applies.
            var message = string.Empty;
            // The service sets a fixed localization before reading any resource string,
            // independent of the web part's Localization property.
            ResourceHelper.SetLocalization("1033.English");

            string userlogin = null;
            string username = null;
            // MinValue and -1 mean "not looked up"; the message step below tests the date against
            // MinValue to tell whether a lookup happened.
            DateTime passexpirationdate = DateTime.MinValue;
            int passlivedays = -1;
            // получаем  properties из хранимых настроек для веба
            if (SPContext.Current.Web.CurrentUser != null) {
                userlogin = SPContext.Current.Web.CurrentUser.LoginName;
                username = PasswordNotifier.ExtractAccountName(userlogin);
            }
            if (!string.IsNullOrEmpty(userlogin)) {
                // Settings are stored per site collection and keyed by the current site ID; a null
                // result ends the method with an empty message.
                var props = PassExpirationHelper.LoadSettings(SPContext.Current.Site.ID);
                if (props != null) {
                    // Logins without a backslash skip the directory lookup and yield an empty
                    // message.
                    if (userlogin.Contains(@"\")) {

                        // получить установки по сохранению настроек
                        string vdserver = null;
                        string vdlogin = null;
                        string vdpass = null;
                        // vdchbox holds the stored notification switch (VECSN); it decides whether
                        // a message is produced and is cleared below when expiry is still outside
                        // the first-notice window.
                        bool vdchbox = false;
                        if (props.ContainsKey("VDServer"))
                            vdserver = (string)props["VDServer"];
                        if (props.ContainsKey("VDLogin"))
                            vdlogin = (string)props["VDLogin"];
                        if (props.ContainsKey("VDPass"))
                            vdpass = (string)props["VDPass"];
                        if (props.ContainsKey("VECSN"))
                            vdchbox = (bool)props["VECSN"];


                        DirectorySearcher ds = null;
                        // The query runs only when server, login and password are all stored;
                        // otherwise the date stays MinValue and no message is built.
                        if (!string.IsNullOrEmpty(vdserver) && !string.IsNullOrEmpty(vdlogin) && !string.IsNullOrEmpty(vdpass)) {
                            ds = PasswordNotifier.CreateDirectorySearcher(vdserver, vdlogin, vdpass);
                            TimeSpan maxPwdAge = PasswordNotifier.GetMaxPasswordAge(ds);
                            // The account name is escaped so filter characters in it cannot change
                            // the query, e.g. a*b becomes a\2ab.
                            ds.Filter = "(&(objectCategory=Person)(objectClass=user)(sAMAccountName=" + EscapeLdapValue(username) + "))";
                            SearchResult sr = ds.FindOne();
                            // FindOne returns null when no account matches; userEntry is then null
                            // and passlivedays stays -1.
                            DirectoryEntry userEntry = sr != null ? sr.GetDirectoryEntry() : null;
                            if (userEntry != null) {
                                passlivedays = PasswordNotifier.GetDaysUntilPasswordExpiry(userEntry, maxPwdAge);
                                var timeBlock = -1;
                                // Expiry is today's date at midnight plus the day count; a
                                // negative count gives a date in the past.
                                passexpirationdate = DateTime.Now.Date.AddDays(passlivedays);
                                if (passlivedays > 0 && passexpirationdate != DateTime.MinValue) {
                                    // timeBlock stays -1 without a first-notice setting, which
                                    // disables the window check and keeps vdchbox as stored; the
                                    // stored double is rounded by Convert.ToInt32.
                                    if (props.ContainsKey("VFirstNoticationDays"))
                                        timeBlock = Convert.ToInt32((double)props["VFirstNoticationDays"]);
                                    // TotalDays is measured from the current time, not midnight:
                                    // with timeBlock 14 and expiry 20 days ahead, about 19.5 > 14
                                    // clears the switch; at 10 days ahead the switch is kept.
                                    if (timeBlock > 0 && passexpirationdate > DateTime.Now)
                                        if ((passexpirationdate - DateTime.Now).TotalDays > timeBlock)
                                            vdchbox = false;
                                }
                            }
                        }

                        
                        // получаем инфу about Expiration Message //
                        try {
                            // A message needs both a completed lookup and the switch on;
                            // passlivedays of 0 still yields one, since the window check above is
                            // skipped for 0, while negative counts yield none.
                            if (passexpirationdate != DateTime.MinValue) {
                                if (vdchbox && passlivedays >= 0) {
                                    // Placeholders receive the account name, the short expiry date
                                    // and the days left; any exception from the resource lookup or
                                    // formatting is caught below and leaves the message empty.
                                    message = string.Format(ResourceHelper.GetLocalizedString("DefaultWebPartMessageTemplate"), username, passexpirationdate.ToShortDateString(),
                                       passlivedays);
                                }
                            }
                        }
                        catch {
                        }
                    }
                }
            }

            return message;
        }

        [WebMethod]
        public LicenseDto GetLicense() {
            ResourceHelper.SetLocalization("1033.English");
            VLicense license = new VLicense();
            var licInfo = license.GetLicense();
            // Both texts come from the fixed localization set two lines earlier, replacing
            // whatever VLicense put there.
            licInfo.AboutLicenseActivated = ResourceHelper.GetLocalizedString("AboutLicenseActivated");
            licInfo.AboutLicenseNotFound = ResourceHelper.GetLocalizedString("AboutLicenseNotFound");
            return licInfo;
        }

        [WebMethod]
        public ProductInfoDto GetProductInfo() {
            ProductInfoDto info = new ProductInfoDto();
            Assembly DLL = Assembly.GetExecutingAssembly();
            string longname = DLL.FullName;
            info.name = longname.Substring(0, longname.IndexOf(","));
            longname = longname.Substring(longname.IndexOf("Version="));
            info.version = longname.Substring(0, longname.IndexOf(","));
            // productVersion comes from ResourceHelper rather than from the assembly name parsed
            // above.
            info.productVersion = ResourceHelper.GetFileVersion();
            var customAttributes = DLL.GetCustomAttributes(typeof(AssemblyCopyrightAttribute), false);
            if(customAttributes.Length > 0)
                info.copyright = ((AssemblyCopyrightAttribute)DLL
                                        .GetCustomAttributes(typeof(AssemblyCopyrightAttribute), false)[0]).Copyright;
            return info;
        }

        [WebMethod]
        public UserDto GetUser()
        {
            // Defaults mean "not found": null names, date 0 and -1 days, returned as is when any
            // check below fails.
            UserDto user = new UserDto();
            user.UserName = null;
            user.AccountName = null;
            user.PassExpirationDate = 0;
            user.PassLiveDays = -1;
            // получаем  properties из хранимых настроек для веба
            if (SPContext.Current.Web.CurrentUser != null)
            {
                user.UserName = SPContext.Current.Web.CurrentUser.LoginName;
                user.AccountName = PasswordNotifier.ExtractAccountName(user.UserName);
            }
            if (!string.IsNullOrEmpty(user.UserName))
            {
                var props = PassExpirationHelper.LoadSettings(SPContext.Current.Site.ID);
                if (props != null)
                {
                    // As in the message method, only domain-qualified logins are looked up.
                    if (user.UserName.Contains(@"\"))
                    {

                        // получить установки по сохранению настроек
                        string vdserver = null;
                        string vdlogin = null;
                        string vdpass = null;
                        if (props.ContainsKey("VDServer"))
                            vdserver = (string)props["VDServer"];
                        if (props.ContainsKey("VDLogin"))
                            vdlogin = (string)props["VDLogin"];
                        if (props.ContainsKey("VDPass"))
                            vdpass = (string)props["VDPass"];

                        DirectorySearcher ds = null;
                        if (!string.IsNullOrEmpty(vdserver) && !string.IsNullOrEmpty(vdlogin) && !string.IsNullOrEmpty(vdpass))
                        {
                            ds = PasswordNotifier.CreateDirectorySearcher(vdserver, vdlogin, vdpass);
                            if (ds != null)
                            {
                                // The domain's maximum password age is read first and passed to
                                // the per-user expiry calculation.
                                TimeSpan maxPwdAge = PasswordNotifier.GetMaxPasswordAge(ds);
                                ds.Filter = "(&(objectCategory=Person)(objectClass=user)(sAMAccountName=" + EscapeLdapValue(user.AccountName) + "))";
                                SearchResult sr = ds.FindOne();
                                if (sr != null)
                                {
                                    DirectoryEntry userEntry = sr.GetDirectoryEntry();
                                    if (userEntry != null)
                                    {
                                        user.PassLiveDays = PasswordNotifier.GetDaysUntilPasswordExpiry(userEntry, maxPwdAge);
                                        var epoch = new DateTime(1970, 1, 1);
                                        // The date is sent as milliseconds since the Unix epoch,
                                        // counted from local midnight of today plus the days
                                        // without time-zone conversion; e.g. a day count landing
                                        // two days after the epoch gives 172800000.
                                        user.PassExpirationDate = System.Convert.ToUInt64(DateTime.Now.Date.AddDays(user.PassLiveDays).Subtract(epoch).TotalMilliseconds);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return user;
        }

        /// <summary>
        /// Escapes the characters that are special in LDAP filter values as a backslash plus two
        /// hex digits; null or empty input is returned unchanged.
        /// </summary>
        private static string EscapeLdapValue(string value)
        {
            if (string.IsNullOrEmpty(value))
                return value;
            StringBuilder sb = new StringBuilder();
            foreach (char ch in value)
            {
                switch (ch)
                {
                    // The backslash itself must be escaped first-class, or an input backslash
                    // would start an escape sequence of its own.
                    case '\\': sb.Append(@"\5c"); break;
                    case '*': sb.Append(@"\2a"); break;
                    case '(': sb.Append(@"\28"); break;
                    case ')': sb.Append(@"\29"); break;
                    case '\0': sb.Append(@"\00"); break;
                    default: sb.Append(ch); break;
                }
            }
            return sb.ToString();
        }
    }
}
