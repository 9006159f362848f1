using System.IO;

namespace Prirador.Tests.Common
{
    internal static partial class HostSite
    {
        static partial void SetUp(string root, string address)
        {
            // The jQuery UI theme folder that the host's start fills from npm (the tab settings list its themes).
            Directory.CreateDirectory(Path.Combine(root, "_layouts", "15", "PriradorFormExtender", "Styles", "Default"));
        }
    }
}
