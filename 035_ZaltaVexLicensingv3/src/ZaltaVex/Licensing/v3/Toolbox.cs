using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Web;
using Microsoft.Win32;

namespace ZaltaVex.Licensing.v3
{
    /// <summary>
    /// General helpers of the runtime: parsing, dates, culture, web/service detection, resources,
    /// registry, proxies and diagnostic text. No copy holds the class; written from its callers,
    /// with the members they call.
    /// </summary>
    public static class Toolbox
    {
        private const string SortableDate = "yyyy-MM-dd'T'HH:mm:ss";

        public static int FastParseInt32(string value)
        {
            return int.Parse(value, NumberStyles.Integer, CultureInfo.InvariantCulture);
        }

        public static string FormatSortableDate(DateTime date)
        {
            return date.ToString(SortableDate, CultureInfo.InvariantCulture);
        }

        public static DateTime FastParseSortableDate(string value)
        {
            return DateTime.ParseExact(value, SortableDate, CultureInfo.InvariantCulture);
        }

        /// <summary>Values are written through XmlWriter, which escapes them; the pair keeps them as they are.</summary>
        public static string XmlEncode(string value)
        {
            return value;
        }

        public static string XmlDecode(string value)
        {
            return value;
        }

        public static void AssertNotNull(object value, string name)
        {
            Check.NotNull(value, name);
        }

        public static bool IsWebRequest
        {
            get { return HttpContext.Current != null; }
        }

        /// <summary>
        /// Neither a web request nor a user's session. Mono answers UserInteractive false in every
        /// process, so there a process that has an X display counts as the user's.
        /// </summary>
        public static bool IsServiceRequest
        {
            get { return !IsWebRequest && !Environment.UserInteractive && (Type.GetType("Mono.Runtime") == null || Environment.GetEnvironmentVariable("DISPLAY") == null); }
        }

        public static bool IisIsAvailable
        {
            get { return HttpRuntime.AppDomainAppId != null; }
        }

        /// <summary>Splits "DOMAIN\user" or "user@domain"; a plain name has no domain.</summary>
        public static void SplitUserName(string value, out string username, out string domain)
        {
            username = value;
            domain = null;
            if (value == null)
                return;
            int index = value.IndexOf('\\');
            if (index != -1)
            {
                domain = value.Substring(0, index);
                username = value.Substring(index + 1);
                return;
            }
            index = value.IndexOf('@');
            if (index != -1)
            {
                username = value.Substring(0, index);
                domain = value.Substring(index + 1);
            }
        }

        public static IWebProxy MakeWebProxy(string address, string username, string password, string domain)
        {
            WebProxy proxy = new WebProxy(address, true);
            if (username != null)
                proxy.Credentials = new NetworkCredential(username, password, domain);
            return proxy;
        }

        /// <summary>On a web request, selects the browser's first language; returns the culture to restore.</summary>
        public static CultureInfo SelectWebCulture()
        {
            if (!IsWebRequest)
                return null;
            CultureInfo saved = Thread.CurrentThread.CurrentUICulture;
            string[] languages = HttpContext.Current.Request.UserLanguages;
            if (languages != null && languages.Length > 0)
            {
                try
                {
                    SelectCulture(CultureInfo.CreateSpecificCulture(languages[0].Split(';')[0]));
                }
                catch (ArgumentException)
                {
                }
            }
            return saved;
        }

        public static void SelectCulture(CultureInfo culture)
        {
            Thread.CurrentThread.CurrentUICulture = culture;
        }

        /// <summary>Opens a key given as "HKEY_LOCAL_MACHINE\path" (or HKLM, HKEY_CURRENT_USER, HKCU).</summary>
        public static RegistryKey GetRegistryKey(string path, bool writable)
        {
            int index = path.IndexOf('\\');
            string hive = index == -1 ? path : path.Substring(0, index);
            string subKey = index == -1 ? string.Empty : path.Substring(index + 1);
            RegistryKey root;
            switch (hive.ToUpperInvariant())
            {
                case "HKEY_CURRENT_USER":
                case "HKCU":
                    root = Registry.CurrentUser;
                    break;
                default:
                    root = Registry.LocalMachine;
                    break;
            }
            return root.OpenSubKey(subKey, writable);
        }

        /// <summary>A path relative to the application's base directory made absolute.</summary>
        public static string GetFullPath(string path)
        {
            return Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path));
        }

        /// <summary>An absolute URL as given; a relative one resolved against the current request; none for none.</summary>
        public static Uri ResolveUrl(string address, SecureLicenseContext context)
        {
            if (address == null)
                return null;
            Uri uri;
            if (Uri.TryCreate(address, UriKind.Absolute, out uri))
                return uri;
            if (IsWebRequest)
                return new Uri(HttpContext.Current.Request.Url, address);
            throw new SecureLicenseException("E_InvalidUrl", address);
        }

        public static Stream GetEmbeddedResource(Type type, string name, out string location)
        {
            return GetEmbeddedResource(type, name, false, out location);
        }

        /// <summary>
        /// The manifest resource of the type's assembly whose name ends with the given name (case
        /// ignored), or null. With exactName, only the name itself matches.
        /// </summary>
        public static Stream GetEmbeddedResource(Type type, string name, bool exactName, out string location)
        {
            Assembly assembly = type.Assembly;
            location = assembly.Location;
            foreach (string resource in assembly.GetManifestResourceNames())
            {
                if (exactName ? string.Compare(resource, name, true, CultureInfo.InvariantCulture) == 0 : resource.EndsWith(name, StringComparison.OrdinalIgnoreCase))
                    return assembly.GetManifestResourceStream(resource);
            }
            return null;
        }

        /// <summary>Opens a licence stream: "isolated:" paths from isolated storage, others from disk.</summary>
        public static Stream OpenStream(ref string path, object options)
        {
            if (path.StartsWith("isolated:"))
            {
                path = path.Substring("isolated:".Length);
                return new System.IO.IsolatedStorage.IsolatedStorageFileStream(Path.GetFileName(path), FileMode.Open, FileAccess.Read, LicenseFile.GetIsfStore());
            }
            return File.OpenRead(path);
        }

        /// <summary>Gives the folder's owner alone full control, as the shared licence folder requires.</summary>
        public static void SecureDirectory(string folder)
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                return;
            System.Security.AccessControl.DirectorySecurity security = Directory.GetAccessControl(folder);
            security.SetAccessRuleProtection(true, true);
            Directory.SetAccessControl(folder, security);
        }

        /// <summary>
        /// A number of seconds as text in its largest whole unit ("3 days", "5 hours"); the unit is
        /// chosen from max, so a remaining time reads in the same unit as the whole.
        /// </summary>
        public static string FormatSeconds(long seconds, long max, bool showUnit)
        {
            string unit;
            long divisor;
            if (max >= 86400) { unit = "days"; divisor = 86400; }
            else if (max >= 3600) { unit = "hours"; divisor = 3600; }
            else if (max >= 60) { unit = "minutes"; divisor = 60; }
            else { unit = "seconds"; divisor = 1; }
            string value = (seconds / divisor).ToString(CultureInfo.InvariantCulture);
            return showUnit ? value + " " + unit : value;
        }

        /// <summary>
        /// A picture named by URL: "licres://" from the licence's resources, otherwise a local file;
        /// null when it cannot be read. Nothing is fetched from the network.
        /// </summary>
        public static System.Drawing.Image LoadImage(string url)
        {
            try
            {
                Stream stream;
                Uri uri;
                if (url.StartsWith("licres://") && Uri.TryCreate(url, UriKind.Absolute, out uri))
                    stream = new LicResProtocol().GetResourceStream(uri);
                else
                    stream = File.OpenRead(url);
                if (stream == null)
                    return null;
                using (stream)
                    return new System.Drawing.Bitmap(System.Drawing.Image.FromStream(stream));
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>Reports the exception on the context as a low-severity error; true once reported.</summary>
        public static bool ReportException(Exception exception, SecureLicenseContext context)
        {
            if (context == null)
                return false;
            context.ReportError(null, null, exception, ErrorSeverity.Low);
            return true;
        }

        public static string ToDisplayString(object value, IFormatProvider provider)
        {
            return Convert.ToString(value, provider ?? CultureInfo.CurrentCulture);
        }

        /// <summary>Whether a network is up; no address is contacted to find out.</summary>
        public static bool CheckInternetConnection(string address)
        {
            return System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable();
        }

        /// <summary>The bytes at the address a licence resource names (a file path or URL).</summary>
        public static byte[] Download(string address)
        {
            using (WebClient client = new WebClient())
            {
                client.Proxy = Config.Proxy;
                return client.DownloadData(address);
            }
        }

        /// <summary>Raises the current thread's priority until the returned scope is disposed.</summary>
        public static IDisposable BoostThreadPriority(ThreadPriority priority)
        {
            return new PriorityScope(priority);
        }

        private sealed class PriorityScope : IDisposable
        {
            private readonly ThreadPriority _saved = Thread.CurrentThread.Priority;

            public PriorityScope(ThreadPriority priority)
            {
                Thread.CurrentThread.Priority = priority;
            }

            public void Dispose()
            {
                Thread.CurrentThread.Priority = _saved;
            }
        }

        public static string MakeSystemInfoString()
        {
            StringBuilder s = new StringBuilder();
            s.AppendLine("OS: " + Environment.OSVersion);
            s.AppendLine("CLR: " + Environment.Version);
            s.AppendLine("Machine: " + Environment.MachineName);
            s.AppendLine("64-bit OS: " + Environment.Is64BitOperatingSystem);
            s.AppendLine("Culture: " + CultureInfo.CurrentCulture.Name);
            return s.ToString();
        }

        public static string MakeAssemblyListString()
        {
            StringBuilder s = new StringBuilder();
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                s.AppendLine(assembly.FullName);
            return s.ToString();
        }

        /// <summary>A report of the validation records and the system, under an optional heading.</summary>
        public static string MakeDiagnosticReportString(string heading, ValidationRecordCollection records, SecureLicenseContext context)
        {
            StringBuilder s = new StringBuilder();
            if (heading != null)
                s.AppendLine(heading).AppendLine();
            if (records != null)
                s.AppendLine(records.ToString()).AppendLine();
            s.Append(MakeSystemInfoString());
            return s.ToString();
        }
    
        public static bool IsTerminalServices
        {
            get { return System.Windows.Forms.SystemInformation.TerminalServerSession; }
        }

        /// <summary>A picture of the control as it is drawn now; null while it has no size.</summary>
        public static System.Drawing.Bitmap GetControlAsBitmap(System.Windows.Forms.Control control)
        {
            if (control.Width <= 0 || control.Height <= 0)
                return null;
            var bitmap = new System.Drawing.Bitmap(control.Width, control.Height);
            control.DrawToBitmap(bitmap, new System.Drawing.Rectangle(0, 0, control.Width, control.Height));
            return bitmap;
        }
}
}
