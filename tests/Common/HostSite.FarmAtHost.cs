using System.IO;

namespace Prirador.Tests.Common
{
    /// <summary>Linked beside HostSite.cs by tests whose pages redirect: the farm's site answers at the host's address, and the redirects are followed.</summary>
    internal static partial class HostSite
    {
        static partial void SetUp(string root, string address)
        {
            var config = Path.Combine(root, "web.config");
            File.WriteAllText(config, File.ReadAllText(config).Replace("http://127.0.0.1:8080", address));
            redirects = true;
        }
    }
}
