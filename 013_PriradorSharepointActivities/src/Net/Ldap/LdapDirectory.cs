// Written from its callers (the Active Directory steps and UserConditions): reads and changes directory
// entries through System.DirectoryServices, binding with the given account or, without one, as the process.
// "domainPath" is "LDAP://<domain or server>" as the steps build it; users are found by sAMAccountName.
using System;
using System.Collections;
using System.DirectoryServices;
using System.Linq;

namespace Prirador.Sharepoint.Activities.Net.Ldap
{
    internal static class LdapDirectory
    {
        private const int AccountDisabled = 2;

        private static DirectoryEntry Entry(string domainPath, string dn, string user, string password)
        {
            var path = string.IsNullOrEmpty(dn) ? domainPath : domainPath.TrimEnd('/') + "/" + dn;
            return user == null ? new Closing(path) : new Closing(path, user, password);
        }

        /// <summary>
        /// An entry whose close survives Mono's LDAP client: its reader thread can shut the connection down while the
        /// close does (a NullReferenceException inside Connection.shutdown); the connection is closed either way.
        /// </summary>
        private class Closing : DirectoryEntry
        {
            public Closing(string path) : base(path) { }
            public Closing(string path, string user, string password) : base(path, user, password) { }

            protected override void Dispose(bool disposing)
            {
                try { base.Dispose(disposing); } catch (NullReferenceException) { }
            }
        }

        private static SearchResult Find(string domainPath, string filter, string user, string password)
        {
            using (var root = Entry(domainPath, null, user, password))
            {
                var searcher = new DirectorySearcher(root, filter);
                var found = searcher.FindOne();
                // The same race as Closing's, on the searcher's own connection.
                try { searcher.Dispose(); } catch (NullReferenceException) { }
                return found;
            }
        }

        private static DirectoryEntry User(string domainPath, string userName, string user, string password)
        {
            var found = Find(domainPath, string.Format("(sAMAccountName={0})", userName), user, password);
            if (found == null) throw new ArgumentException(string.Format("User '{0}' is not found in '{1}'.", userName, domainPath), "userName");
            return Entry(domainPath, (string)found.Properties["distinguishedName"][0], user, password);
        }

        /// <summary>The distinguished name of the user or group with this account name or common name.</summary>
        internal static string GetDistinguishedName(string domainPath, string name, string user = null, string password = null)
        {
            var found = Find(domainPath, string.Format("(|(sAMAccountName={0})(cn={0}))", name), user, password);
            if (found == null) throw new ArgumentException(string.Format("'{0}' is not found in '{1}'.", name, domainPath), "name");
            return (string)found.Properties["distinguishedName"][0];
        }

        /// <summary>A group given by its distinguished name, or by its name.</summary>
        internal static string GetGroupPath(string domainPath, string group, string user, string password)
        {
            return group.Contains("=") ? group : GetDistinguishedName(domainPath, group, user, password);
        }

        internal static void AddUserToGroup(string domainPath, string groupDn, string userName, string user = null, string password = null)
        {
            var userDn = GetDistinguishedName(domainPath, userName, user, password);
            using (var group = Entry(domainPath, groupDn, user, password))
            {
                group.Properties["member"].Add(userDn);
                group.CommitChanges();
            }
        }

        internal static bool IsUserPartOfADGroup(string domainPath, string groupDn, string userName)
        {
            using (var entry = User(domainPath, userName, null, null))
                return entry.Properties["memberOf"].Cast<object>().Any(g => string.Equals((string)g, groupDn, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The user's groups: distinguished names, or common names when resolveNames; a filter keeps the names that contain it.</summary>
        internal static ArrayList GetADGroupsWhereMemberOf(string domainPath, string userName, bool resolveNames, string filter)
        {
            return GetADGroupsWhereMemberOf(domainPath, userName, null, null, resolveNames, filter);
        }

        internal static ArrayList GetADGroupsWhereMemberOf(string domainPath, string userName, string user, string password, bool resolveNames, string filter)
        {
            using (var entry = User(domainPath, userName, user, password))
                return new ArrayList(entry.Properties["memberOf"].Cast<string>()
                    .Select(dn => resolveNames ? dn.Split(',')[0].Substring(dn.IndexOf('=') + 1) : dn)
                    .Where(g => string.IsNullOrEmpty(filter) || g.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0).ToList());
        }

        internal static string GetUserProperty(string domainPath, string userName, string property, string user = null, string password = null)
        {
            using (var entry = User(domainPath, userName, user, password))
                return entry.Properties[property].Count == 0 ? string.Empty : Convert.ToString(entry.Properties[property][0]);
        }

        internal static string GetUserAttributeFromLA(string domainPath, string userName, string attribute, string user = null, string password = null)
        {
            return GetUserProperty(domainPath, userName, attribute, user, password);
        }

        internal static string GetUserCustomAttributeFromLA(string domainPath, string userName, string attribute, string user = null, string password = null)
        {
            return GetUserProperty(domainPath, userName, attribute, user, password);
        }

        internal static void EnableUserAccount(string domainPath, string userName, string user = null, string password = null)
        {
            SetDisabled(domainPath, userName, false, user, password);
        }

        internal static void DisableUserAccount(string domainPath, string userName, string user = null, string password = null)
        {
            SetDisabled(domainPath, userName, true, user, password);
        }

        private static void SetDisabled(string domainPath, string userName, bool disabled, string user, string password)
        {
            using (var entry = User(domainPath, userName, user, password))
            {
                var flags = Convert.ToInt32(entry.Properties["userAccountControl"].Value ?? 0);
                entry.Properties["userAccountControl"].Value = (disabled ? flags | AccountDisabled : flags & ~AccountDisabled).ToString(); // as text: Mono commits text values only
                entry.CommitChanges();
            }
        }

        internal static void DeleteLdapUser(string domainPath, string userName, string user = null, string password = null)
        {
            using (var entry = User(domainPath, userName, user, password))
                entry.DeleteTree();
        }

        /// <summary>Moves the user into the organizational unit given by its distinguished name.</summary>
        internal static void Move(string domainPath, string userName, string organizationalUnit, string user = null, string password = null)
        {
            using (var entry = User(domainPath, userName, user, password))
            using (var unit = Entry(domainPath, organizationalUnit, user, password))
                entry.MoveTo(unit);
        }
    }
}
