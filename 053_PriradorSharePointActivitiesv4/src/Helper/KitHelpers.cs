// Helpers that the kit calls and that are defined nowhere (written from their callers, plainest form):
// argument checks, the trace, the initiator header's name, and the SharePoint extensions the services use.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Workflow;

namespace Prirador.SharePoint.Activities.v4.Helper
{
    /// <summary>Argument checks: each throws with the argument's name when the value does not pass.</summary>
    internal static class Validation
    {
        internal static void NotNull(object value, string name) { if (value == null) throw new ArgumentNullException(name, name + " is not set"); }
        internal static void NotNullOrEmpty(string value, string name) { if (string.IsNullOrEmpty(value)) throw new ArgumentException(name + " is empty", name); }
        internal static void NotNullOrCountMoreZero(ICollection value, string name) { if (value == null || value.Count == 0) throw new ArgumentException(name + " is empty", name); }
        internal static void NotLessZero(int value, string name) { if (value < 0) throw new ArgumentOutOfRangeException(name, name + " is less than zero"); }
        internal static void NotNegative(int value, string name) { NotLessZero(value, name); }
        internal static string ClearString(string value) { return value == null ? null : value.Trim(); }
        internal static void FileExists(SPFile file) { if (file == null || !file.Exists) throw new Exception("File not found: " + (file == null ? "" : file.Name)); }
        internal static void FolderExists(SPFolder folder) { if (folder == null || !folder.Exists) throw new Exception("Folder not found: " + (folder == null ? "" : folder.Url)); }
        internal static bool isAbsoluteURL(string url) { return Uri.IsWellFormedUriString(url, UriKind.Absolute); }
        /// <summary>A server path inside the folder that the farm's administrator names in the farm property "PriradorActivities.FilesFolder" (none named, none is).</summary>
        internal static bool IsInFilesFolder(string path) { var folder = SPFarm.Local.Properties["PriradorActivities.FilesFolder"] as string; return !string.IsNullOrEmpty(folder) && Path.GetFullPath(path).StartsWith(Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase); }
        /// <summary>An http or https address; a file: address (a server path is one) would read the server's disk.</summary>
        internal static bool IsWebURL(Uri uri) { return uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps; }
        /// <summary>A web address of this farm, the only hosts that the server's own network credentials are sent to.</summary>
        internal static bool IsFarmURL(Uri uri) { return IsWebURL(uri) && SPAlternateUrl.Lookup(uri) != null; }
        internal static bool IsNumber(string value) { int number; return int.TryParse(value, out number); }
        internal static bool IsEmail(string value) { return value != null && Regex.IsMatch(value, @"^[^@\s]+@[^@\s]+\.[^@\s]+$"); }
        internal static bool isGuid(this string value) { Guid guid; return Guid.TryParse(value, out guid); }
        /// <summary>A list template number (e.g. "100"), as GetListItems takes in place of a list.</summary>
        internal static bool isListBaseTemplate(this string value) { int number; return int.TryParse(value, out number) && Enum.IsDefined(typeof(SPListTemplateType), number); }
        /// <summary>The web must have a user acting on it (the initiator, or the elevated account).</summary>
        internal static void CheckAuthorization(this SPWeb web) { if (web.CurrentUser == null) throw new UnauthorizedAccessException("Access denied to " + web.Url); }
    }

    internal static class TraceProvider
    {
        internal static void WriteTrace(string message) { Prirador.Licensing.Helpers.PriradorTraceProvider.WriteLicensingTrace(message); }
    }

    internal static class Constants
    {
        /// <summary>The request header in which the workflow names its initiator's login.</summary>
        internal const string WorkflowInitiatorHeader = "X-Prirador-WorkflowInitiator";
    }

    internal static class SPExtensions
    {
        /// <summary>Runs the action with unsafe updates allowed on the web, then restores the setting.</summary>
        internal static void RunUnsafeUpdates(this SPWeb web, Action action)
        {
            var allow = web.AllowUnsafeUpdates;
            web.AllowUnsafeUpdates = true;
            try { action(); }
            finally { web.AllowUnsafeUpdates = allow; }
        }

        /// <summary>An absolute URL for a server-relative or web-relative one (absolute ones are kept).</summary>
        internal static string BuildAbsoluteURL(this SPWeb web, string url)
        {
            if (Validation.isAbsoluteURL(url)) return url;
            var root = new Uri(web.Url);
            return url.StartsWith("/") ? root.GetLeftPart(UriPartial.Authority) + url : web.Url.TrimEnd('/') + "/" + url;
        }

        /// <summary>A folder path of the list made relative to its web ("Shared Documents/a").</summary>
        internal static string BuildSiteRelativeURL(this SPList list, string folderPath)
        {
            return list.RootFolder.Url.TrimEnd('/') + "/" + folderPath.TrimStart('/');
        }

        internal static IEnumerable<SPList> GetListsByTemplate(this SPWeb web, string template)
        {
            return web.Lists.Cast<SPList>().Where(l => (int)l.BaseTemplate == int.Parse(template)).ToList();
        }

        internal static void ValidateConfigurationOfSmtpServer(this SPSite site)
        {
            if (site.WebApplication.OutboundMailServiceInstance == null) throw new Exception("Outgoing e-mail settings are not configured for " + site.Url);
        }

        /// <summary>The file name the response names (Content-Disposition), else the last segment of its URL.</summary>
        internal static string GetFileName(this WebResponse response)
        {
            var disposition = response.Headers["Content-Disposition"];
            var match = disposition == null ? Match.Empty : Regex.Match(disposition, "filename=\"?([^\";]+)");
            return match.Success ? match.Groups[1].Value : Uri.UnescapeDataString(response.ResponseUri.Segments.Last());
        }
    }

    internal static class TaxonomyUtil
    {
        internal static void SetValue(SPListItem item, SPField field, string value) { item[field.Id] = value; }
    }

    internal static class WorkflowUtility
    {
        /// <summary>Starts the list's workflows that start on this option (creation, change, manual).</summary>
        internal static void RunAssotiatedWF(SPListItem item, WFStartOptions option)
        {
            foreach (SPWorkflowAssociation association in item.ParentList.WorkflowAssociations)
                if (option == WFStartOptions.All || (option == WFStartOptions.Create && association.AutoStartCreate)
                    || (option == WFStartOptions.Change && association.AutoStartChange) || (option == WFStartOptions.Manually && association.AllowManual))
                    item.Web.Site.WorkflowManager.StartWorkflow(item, association, association.AssociationData);
        }
    }
}
