using System;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.Text;

namespace Prirador.SharePoint.AlertsReceivers
{
    /// <summary>
    /// Active Directory lookups of a single user or group. Each method throws when nothing matches
    /// and returns the first match when there are several.
    /// </summary>
    public static class LdapUtility
    {
        /// <summary>
        /// Get a user or group directory entry from AD under the specified LDAP root using its SAM Account Name
        /// </summary>
        /// <param name="ldapRoot">LDAP root</param>
        /// <param name="sAMAccountName">SAM Account Name</param>
        /// <returns>Directory Entry</returns>
        public static DirectoryEntry GetUserOrGroupDirectoryEntry(string ldapRoot, string sAMAccountName)
        {
            if (ldapRoot == null) throw new ArgumentNullException("ldapRoot");
            if (sAMAccountName == null) throw new ArgumentNullException("sAMAccountName");

            return FindUserOrGroup(new DirectoryEntry(ldapRoot), "sAMAccountName", sAMAccountName, "sAMAccountName");
        }
        /// <summary>
        /// Get a user or group directory entry from AD under the specified LDAP root using its SAM Account Name
        /// </summary>
        /// <param name="ldapRoot">LDAP root</param>
        /// <param name="sAMAccountName">SAM Account Name</param>
        /// <param name="adminUserName">User name used to bind to the directory</param>
        /// <param name="adminPassword">Password used to bind to the directory</param>
        /// <returns>Directory Entry</returns>
        public static DirectoryEntry GetUserOrGroupDirectoryEntry(string ldapRoot, string sAMAccountName, string adminUserName, string adminPassword)
        {
            if (ldapRoot == null) throw new ArgumentNullException("ldapRoot");
            if (sAMAccountName == null) throw new ArgumentNullException("sAMAccountName");
            if (adminUserName == null) throw new ArgumentNullException("adminUserName");
            if (adminPassword == null) throw new ArgumentNullException("adminPassword");

            // This overload binds with explicit credentials instead of the process identity;
            // otherwise it matches the two-argument lookup.
            return FindUserOrGroup(new DirectoryEntry(ldapRoot, adminUserName, adminPassword), "sAMAccountName", sAMAccountName, "sAMAccountName");
        }
        /// <summary>
        /// Get a user or group directory entry from AD under the specified LDAP root using its distinguished name
        /// </summary>
        /// <param name="ldapRoot">LDAP root</param>
        /// <param name="distinguishedName">Distinguished Name</param>
        /// <returns>Directory Entry</returns>
        public static DirectoryEntry GetDirectoryEntryByDN(string ldapRoot, string distinguishedName)
        {
            if (ldapRoot == null) throw new ArgumentNullException("ldapRoot");
            if (distinguishedName == null) throw new ArgumentNullException("distinguishedName");

            // The DN is escaped as a filter value. A DN that contains characters which need
            // escaping is therefore searched for literally.
            return FindUserOrGroup(new DirectoryEntry(ldapRoot), "distinguishedName", distinguishedName, "distinguishedName");
        }
        /// <summary>
        /// Get a user or group directory entry from AD under the specified LDAP root using its distinguished name
        /// </summary>
        /// <param name="ldapRoot">LDAP root</param>
        /// <param name="distinguishedName">Distinguished Name</param>
        /// <param name="adminUserName">User name used to bind to the directory</param>
        /// <param name="adminPassword">Password used to bind to the directory</param>
        /// <returns>Directory Entry</returns>
        public static DirectoryEntry GetDirectoryEntryByDN(string ldapRoot, string distinguishedName, string adminUserName, string adminPassword)
        {
            if (ldapRoot == null) throw new ArgumentNullException("ldapRoot");
            if (distinguishedName == null) throw new ArgumentNullException("distinguishedName");
            if (adminUserName == null) throw new ArgumentNullException("adminUserName");
            if (adminPassword == null) throw new ArgumentNullException("adminPassword");

            return FindUserOrGroup(new DirectoryEntry(ldapRoot, adminUserName, adminPassword), "distinguishedName", distinguishedName, "distinguishedName");
        }

        // Finds the first user or group whose attribute holds the value, searching under the root (disposed here).
        private static DirectoryEntry FindUserOrGroup(DirectoryEntry root, string attribute, string value, string parameterName)
        {
            // Disposing the search root does not dispose the returned entry; the caller owns that
            // entry and should dispose it.
            using (var searchRoot = root)
            {
                // Prepare the search.
                using (var searcher = new DirectorySearcher(searchRoot))
                {
                    // The value is escaped so that characters such as '*' or '(' in the name
                    // cannot widen or break the LDAP filter.
                    searcher.Filter = String.Format("(&(|(objectClass=user)(objectClass=group))({0}={1}))", attribute, EscapeFilterValue(value));

                    // Find the user or group in the domain.
                    using (var results = searcher.FindAll())
                    {
                        if (results.Count == 0)
                        {
                            throw new ArgumentException(String.Format("Could not find user or group '{0}' in Active Directory", value), parameterName);
                        }

                        // Get group directory entry
                        return results[0].GetDirectoryEntry();
                    }
                }
            }
        }

        /// <summary>
        /// Returns only the first value of a multi-valued attribute, or an empty string when the
        /// attribute is absent. An absent attribute cannot be told apart from an empty one.
        /// </summary>
        public static string GetProperty(SearchResult searchResult, string propertyName)
        {
            if (searchResult == null) throw new ArgumentNullException("searchResult");
            if (propertyName == null) throw new ArgumentNullException("propertyName");

            string value = string.Empty;
            if (searchResult.Properties.Contains(propertyName))
                value = searchResult.Properties[propertyName][0].ToString();

            return value;
        }

        public static string GetProperty(DirectoryEntry entry, string propertyName)
        {
            if (entry == null) throw new ArgumentNullException("entry");
            if (propertyName == null) throw new ArgumentNullException("propertyName");

            string value = string.Empty;
            if (entry.Properties.Contains(propertyName))
                value = entry.Properties[propertyName][0].ToString();

            return value;
        }

        // Escape special characters of an LDAP search filter value
        private static string EscapeFilterValue(string value)
        {
            var builder = new StringBuilder();
            foreach (char c in value)
            {
                switch (c)
                {
                    case '\\': builder.Append("\\5c"); break;
                    case '*': builder.Append("\\2a"); break;
                    case '(': builder.Append("\\28"); break;
                    case ')': builder.Append("\\29"); break;
                    case '\0': builder.Append("\\00"); break;
                    default: builder.Append(c); break;
                }
            }
            return builder.ToString();
        }
    }
}
