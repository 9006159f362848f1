/*
 * A script-callable web service that finds Active Directory users for a search web part. The
 * caller sends the search text and serialized SearchSettings. The service elevates, locates the
 * web part on its page (user personalization first, then shared) and builds an LDAP filter from
 * the fieldset fields marked searchable. It then binds with either the default login or the web
 * part's own login. Matching entries are filtered by OU, trimmed to the configured count and
 * returned as a JSON array of UserSearchResult, or null on any failure.
 */
using System;
using System.Collections.Generic;
using System.Web.Services;
using System.Web.Script.Serialization;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using System.Text;
using System.DirectoryServices;
using System.Web.UI.WebControls.WebParts;
using System.DirectoryServices.AccountManagement;
using Microsoft.SharePoint.WebPartPages;
using System.Data;

namespace Prirador.SharePoint.ADConfigFeature
{
    /// <summary>
    /// Summary description for SearchUsersService
    /// </summary>
    [WebService(Namespace = "http://microsoft.com/webservices/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [System.ComponentModel.ToolboxItem(false)]
    [System.Web.Script.Services.ScriptService]
    public class SearchUsersService : System.Web.Services.WebService
    {
        [WebMethod]
        public object SearchUser(string searchString, object wpSettings)
        {
            // An empty search returns null before anything else runs.
            if (String.IsNullOrEmpty(searchString))
                return null;
            SPContext context = SPContext.Current;
            System.Web.Script.Serialization.JavaScriptSerializer serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
            // wpSettings.ToString() must be SearchSettings JSON text. A null argument throws here.
            SearchSettings settings = serializer.Deserialize<SearchSettings>(wpSettings.ToString());
            ADConfigWebPart webPart = null;
            Object result = null;
            if (settings != null)
            {
                // Everything that touches the web part and directory runs elevated, and result is
                // assigned inside the delegate.
                SPSecurity.RunWithElevatedPrivileges(delegate()
                {
                    using (SPWeb pageWeb = context.Site.OpenWeb(settings.WebId))
                    {
                        SPLimitedWebPartManager wpManager = pageWeb.GetLimitedWebPartManager(settings.PageUrl, PersonalizationScope.User);
                        if (wpManager != null)
                        {
                            try
                            {
                            // When the user-scope manager does not have the part, its web is
                            // disposed and the shared scope is tried.
                            webPart = wpManager.WebParts[settings.StorageKey] as ADConfigWebPart;
                            if (wpManager == null || webPart == null)
                            {
                                wpManager.Web.Dispose();
                                wpManager = pageWeb.GetLimitedWebPartManager(settings.PageUrl, PersonalizationScope.Shared);
                                webPart = wpManager.WebParts[settings.StorageKey] as ADConfigWebPart;
                            }
                            if (webPart != null)
                            {
                                StringBuilder strFilter = new StringBuilder();
                                // The filter starts as an AND of person and user. When inactive
                                // users are hidden, the bitwise-AND match on UserAccountControl
                                // excludes entries with bit 2 set.
                                strFilter = strFilter.Append("(&(objectCategory=Person)(objectClass=user)");
                                if (!webPart.ShowInactiveUsers)
                                    strFilter = strFilter.Append("(!(UserAccountControl:1.2.840.113556.1.4.803:=2))");
                                bool searchFieldExists = false;
                                DataTable tbl = FieldDefinitionManager.GetFieldDefinitions(webPart.CurrentFieldset);
                                // If the current fieldset has no definitions, the default fieldset
                                // is used instead.
                                if (tbl == null)
                                {
                                    tbl = FieldDefinitionManager.GetFieldDefinitions(ADConfigResources.DefaultFieldsetName);
                                }
                                foreach (DataRow row in tbl.Rows)
                                {
                                    if (row["AllowSearch"].ToString() == ADConfigResources.Yes)
                                    {
                                        string propname = row["PropertyName"].ToString();
                                        if (!searchFieldExists)
                                        {
                                            strFilter = strFilter.Append("(|");
                                            searchFieldExists = true;
                                        }
                                        // With the search "ann" and searchable fields mail and sn,
                                        // the filter becomes
                                        // (&(objectCategory=Person)(objectClass=user)(|(mail=*ann*)(sn=*ann*))).
                                        // If no field is searchable, no OR group is added and the
                                        // search text is ignored.
                                        strFilter = strFilter.AppendFormat("({0}=*{1}*)", propname, EscapeLdapFilterValue(searchString));
                                    }
                                }
                                if (searchFieldExists) 
                                {
                                    strFilter = strFilter.Append(")");
                                }
                                strFilter = strFilter.Append(")");
                                DirectorySearcher ent = GetSearchEntry(strFilter.ToString(), webPart);
                                List<UserSearchResult> resultList = new List<UserSearchResult>();
                                if (ent != null)
                                {
                                    try
                                    {
                                        // A count of zero or less means no limit.
                                        int maxRes = webPart.SearchResultsCount;
                                        int count = 0;
                                        using (SearchResultCollection results = ent.FindAll())
                                        foreach (SearchResult sr in results)
                                        {
                                            DirectoryEntry de = sr.GetDirectoryEntry();
                                            if (!string.IsNullOrEmpty(webPart.OrganizationUnitPath) && webPart.OrganizationUnitPath.Trim().Length > 0) 
                                            {
                                                bool matched = true;
                                                // OrganizationUnitPath is split on backslashes. Each
                                                // segment must appear as "OU=segment" somewhere in
                                                // the distinguishedName, compared
                                                // case-insensitively. Segment order is not checked,
                                                // and an entry without a distinguishedName is
                                                // skipped.
                                                string[] orgs = webPart.OrganizationUnitPath.Trim().Split(new char[] { '\\' });
                                                if (orgs != null && orgs.Length > 0)
                                                {
                                                    foreach (string org in orgs)
                                                    {
                                                        if (!de.Properties.Contains("distinguishedName"))
                                                        {
                                                            matched = false;
                                                            break;
                                                        }
                                                        if (de.Properties["distinguishedName"].Value.ToString().IndexOf("OU=" + org, StringComparison.InvariantCultureIgnoreCase) < 0)
                                                        {
                                                            matched = false;
                                                            break;
                                                        }
                                                    }
                                                    if (!matched)
                                                        continue;
                                                }
                                            }
                                            string userLogin = null;
                                            // The display name comes from "name", falls back to
                                            // "displayName", and then falls back to
                                            // sAMAccountName.
                                            if (de.Properties.Contains("name") && de.Properties["name"].Value != null)
                                                userLogin = de.Properties["name"].Value.ToString();
                                            if (String.IsNullOrEmpty(userLogin))
                                            {
                                                if (de.Properties.Contains("displayName") && de.Properties["displayName"].Value != null)
                                                    userLogin = de.Properties["displayName"].Value.ToString();
                                            }
                                            bool isActive = true;
                                            if (de.Properties["UserAccountControl"] != null && de.Properties["UserAccountControl"].Value != null)
                                            {
                                                // Inactive only when both bits of 0x202 are set:
                                                // 0x202 gives inactive, while 0x200 stays active.
                                                if ((Convert.ToInt32(de.Properties["UserAccountControl"].Value) & 0x202) == 0x202)
                                                {
                                                    isActive = false;
                                                }
                                            }
                                            // Every entry must have sAMAccountName. Otherwise the
                                            // exception is caught below and the whole result
                                            // becomes null.
                                            UserSearchResult resultItem = new UserSearchResult( 
                                                !String.IsNullOrEmpty(userLogin) ? userLogin : de.Properties["sAMAccountName"].Value.ToString(),
                                                de.Properties["sAMAccountName"].Value.ToString(),
                                                isActive);
                                            resultList.Add(resultItem);
                                            if (maxRes > 0) 
                                            {
                                                count++;
                                                if (count >= maxRes)
                                                    break;
                                            }
                                        }
                                        result = serializer.Serialize(resultList);
                                    }
                                    catch (Exception ex)
                                    {
                                        // Any failure during the search is traced and turns the
                                        // result into null.
                                        TraceHelper.TraceMessage("VADUS_SearchEx: " + ex.ToString());
                                        result = null;
                                    }
                                    finally
                                    {
                                        // The searcher and its root entry are disposed whether or
                                        // not the search succeeded.
                                        ent.SearchRoot.Dispose();
                                        ent.Dispose();
                                    }
                                }
                            }
                            else
                            {
                                result = null;
                            }
                            }
                            finally
                            {
                                // This disposes the web of whichever manager ended up in use.
                                wpManager.Web.Dispose();
                            }
                        }
                    }
                });
            }
            return result;
        }

        /// <summary>
        /// Escapes the characters that carry meaning in an LDAP filter value, so "(a*b)" becomes
        /// "\28a\2ab\29". All other characters pass through unchanged.
        /// </summary>
        static string EscapeLdapFilterValue(string value)
        {
            StringBuilder escaped = new StringBuilder();
            foreach (char ch in value)
            {
                switch (ch)
                {
                    case '\\':
                        escaped.Append(@"\5c");
                        break;
                    case '*':
                        escaped.Append(@"\2a");
                        break;
                    case '(':
                        escaped.Append(@"\28");
                        break;
                    case ')':
                        escaped.Append(@"\29");
                        break;
                    case '\0':
                        escaped.Append(@"\00");
                        break;
                    default:
                        escaped.Append(ch);
                        break;
                }
            }
            return escaped.ToString();
        }

        /// <summary>
        /// Returns a searcher bound with either the default login info or the web part's own
        /// credentials, using secure, sealed authentication. Returns null when the default profile
        /// is selected but no default login is stored, or when building the entry throws.
        /// </summary>
        DirectorySearcher GetSearchEntry(string filter, ADConfigWebPart wp)
        {
            DefaultLoginInfo logData = ActiveDirectoryConfigSetup.LoadDefaultLoginInfo();
            DirectoryEntry de = null;
            try
            {
                if (wp.UseDefaultProfile)
                {
                    if (logData != null)
                    {
                        de = new DirectoryEntry("LDAP://" + logData.DomainName, logData.AccountName, logData.Password, AuthenticationTypes.Secure | AuthenticationTypes.Sealing);
                    }
                    else
                        return null;
                }
                else
                {
                    de = new DirectoryEntry("LDAP://" + wp.DomainName, wp.AccountName, wp.Password, AuthenticationTypes.Secure | AuthenticationTypes.Sealing);
                }
                try
                {
                    // A trial FindOne tests the binding. If it throws, a fresh entry with the same
                    // credentials is built and used without being tested again.
                    DirectorySearcher sr = new DirectorySearcher(de, filter);
                    sr.FindOne();
                }
                catch
                {
                    if (wp.UseDefaultProfile)
                    {
                        if (logData != null)
                        {
                            de = new DirectoryEntry("LDAP://" + logData.DomainName, logData.AccountName, logData.Password, AuthenticationTypes.Secure | AuthenticationTypes.Sealing);
                        }
                        else
                            return null;
                    }
                    else
                    {
                        de = new DirectoryEntry("LDAP://" + wp.DomainName, wp.AccountName, wp.Password, AuthenticationTypes.Secure | AuthenticationTypes.Sealing);
                    }
                }
            }
            catch (Exception ex)
            {
                TraceHelper.TraceMessage(ex.ToString());
                return null;
            }
            // The caller owns the returned searcher and disposes both it and its SearchRoot.
            return new DirectorySearcher(de, filter);
        }
    }
}
