using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.SharePoint.Administration;

namespace Prirador.KanbanTaskManager.Helpers
{
    /// <summary>The product's version and build time, read from its assembly.</summary>
    public class KanbanAttribute
    {
        public string KanbanVersion { get { return Assembly.GetExecutingAssembly().GetName().Version.ToString(); } }

        public DateTime CreationTime { get { return File.GetLastWriteTime(Assembly.GetExecutingAssembly().Location); } }
    }

    /// <summary>What the handlers log about the server: product version, SharePoint build and the farm's servers.</summary>
    internal static class ServerInfo
    {
        internal static string KanbanVersion { get { return new KanbanAttribute().KanbanVersion; } }

        internal static string SharePointVersion { get { return SPFarm.Local.BuildVersion.ToString(); } }

        internal static string Servers { get { return string.Join(", ", SPFarm.Local.Servers.Select(s => s.Name)); } }
    }

    internal static class Encryption
    {
        private static readonly Random random = new Random();

        /// <summary>Letters and digits, e.g. for a unique suffix of a new field's internal name.</summary>
        internal static string GetRandomString(int length)
        {
            const string chars = "abcdefghijklmnopqrstuvwxyz0123456789";
            return new string(Enumerable.Range(0, length).Select(i => chars[random.Next(chars.Length)]).ToArray());
        }
    }

    /// <summary>Matches an e-mail address (or name) case-insensitively.</summary>
    internal class NameMatcher
    {
        public string Name;

        internal bool Matches(string name) { return string.Equals(name, Name, StringComparison.OrdinalIgnoreCase); }
    }
}
