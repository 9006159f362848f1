// Types the kit's steps call that are defined nowhere under any name, written from their callers in their
// plainest working form (members are the ones the callers use).
using System;
using System.Linq;
using System.Workflow.ComponentModel;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace Prirador.Sharepoint.Activities
{
    /// <summary>Which side ResizeImageBasedOnOneSide sets to the new size (its Mode, in this order).</summary>
    public enum ResizeImageBasedOnSideType { Width = 0, Height = 1, LongSide = 2, ShortSide = 3 }

    /// <summary>Site URLs as the site steps need them.</summary>
    internal static class CreateSharePointSite
    {
        /// <summary>The server-relative URL of a web given by its absolute URL ("http://h/sites/a/b" gives "/sites/a/b").</summary>
        internal static string GetServerRelativeUrl(string url)
        {
            return new Uri(url, UriKind.Absolute).AbsolutePath;
        }
    }

    /// <summary>
    /// The step before the Active Directory steps that gives them the account to bind with, as SetUserToken does
    /// for the SharePoint steps: the AD steps take the nearest one before them in their sequence.
    /// </summary>
    public class SetActiveDirectoryAuthentication : BaseSharepointActivity
    {
        public static readonly DependencyProperty UserNameProperty = DependencyProperty.Register("UserName", typeof(string), typeof(SetActiveDirectoryAuthentication));
        public static readonly DependencyProperty PasswordProperty = DependencyProperty.Register("Password", typeof(string), typeof(SetActiveDirectoryAuthentication));

        public string UserName { get { return (string)GetValue(UserNameProperty); } set { SetValue(UserNameProperty, value); } }
        public string Password { get { return (string)GetValue(PasswordProperty); } set { SetValue(PasswordProperty, value); } }

        /// <summary>The account set before the given step in its sequence; null when none is.</summary>
        internal static SetActiveDirectoryAuthentication FindPreceding(Activity current)
        {
            if (current == null || current.Parent == null) return null;
            return current.Parent.Activities.TakeWhile(a => a != current).OfType<SetActiveDirectoryAuthentication>().LastOrDefault();
        }
    }

    /// <summary>Resolves one entry of a step's user field to login names.</summary>
    internal static class Helper
    {
        /// <summary>A SharePoint group gives its members' logins joined by ';', a user of the web (by login or name) gives the login, anything else stays as it is.</summary>
        internal static string ResolveToUserName(Microsoft.SharePoint.WorkflowActions.WorkflowContext context, string name)
        {
            var web = context.Web;
            var group = web.SiteGroups.FirstOrDefault(g => string.Equals(g.Name, name, StringComparison.OrdinalIgnoreCase));
            if (group != null) return string.Join(";", group.Users.Select(u => u.LoginName));
            var user = web.SiteUsers[name] ?? web.SiteUsers.FirstOrDefault(u => string.Equals(u.Name, name, StringComparison.OrdinalIgnoreCase));
            return user != null ? user.LoginName : name;
        }
    }

    /// <summary>A login as the web application knows it: the host's web application takes Windows logins as they are.</summary>
    internal static class LoginHelper
    {
        internal static string ToWebApplicationLogin(string login, SPWebApplication webApplication) { return login; }
    }
}

namespace Prirador.Sharepoint.Activities.Permissions
{
    /// <summary>What PermissionRequestCommitter does with a request (numbered as PermissionLevel's Level1..Level5 that the steps set).</summary>
    internal enum ItemPermissionTypes { AddItemPermission = 1, AddListPermission = 2, RemoveItemPermission = 3, ResetItemPermission = 4, BreakItemPermission = 5 }

    /// <summary>One permission change a step queues in the work batch; PermissionRequestCommitter applies it when the batch commits.</summary>
    [Serializable]
    internal class PermissionRequest
    {
        internal global::Prirador.Sharepoint.Activities.Permissions.PermissionLevel Operation;
        internal Guid SiteId;
        internal Guid WebId;
        internal Guid ListId;
        internal int ItemId;
        internal string User;
        internal string PermissionLevel;

        internal ItemPermissionTypes Action { get { return (ItemPermissionTypes)Operation; } }
    }
}

namespace Prirador.Sharepoint.Activities.InfoPath
{
    /// <summary>How IPAccessService applies a queued value: as the node's text, or as its inner XML.</summary>
    internal enum FieldValueKind { Xmlreference = 0, Xml = 1 }
}
