/*
 * Supplies process-wide licensing settings read from the application configuration's licensing
 * section, with registry and built-in fallbacks, and serves binary resources of a license through
 * a URI scheme. LicensingSectionHandler turns the section's XML into a
 * LicenseConfigurationSettings object. Config fetches that object once through
 * ConfigurationManager and exposes its values through static properties, caching derived values in
 * static fields guarded by a lock on the Config type. SharedFolder and Proxy consult the
 * configured settings first, then the current user's registry key, then the machine key.
 * LicResProtocol maps licres URIs onto resources of the license currently being validated.
 */
namespace ZaltaVex.Licensing.v3
{
    using System;
    using System.Collections;
    using System.Collections.Specialized;
    using System.Configuration;
    using System.IO;
    using System.Net;
    using System.Text;
    using System.Xml;

    using Microsoft.Win32;
    /// <summary>
    /// Static-only holder: the private constructor prevents instances, and each cached field below
    /// is written under lock(typeof(Config)).
    /// </summary>
    public sealed class Config
    {
        private Config()
        {
        }

        /// <summary>
        /// Section name passed to ConfigurationManager.GetSection; a section whose handler yields
        /// anything other than LicenseConfigurationSettings is treated as absent.
        /// </summary>
        internal const string CONFIG_SECTION = "licensing";
        /// <summary>
        /// Subkey opened under both the current-user and the local-machine hives when looking up
        /// the shared folder and proxy values.
        /// </summary>
        internal const string REGISTRY_KEY = @"Software\XHEO INC\ZaltaVex\v3.0";

        // Members
        private static LicenseConfigurationSettings _settings;
        private static string _sharedFolder;
        /// <summary>
        /// Typed as object so that a plain object can mark "looked up, none found"; the getter's
        /// as-cast turns that marker into null, so the lookup is not repeated.
        /// </summary>
        private static object _proxy;

        private static LicenseConfigurationSettings Settings
        {
            // Loads the section under the lock on first use; callers never receive null because
            // defaults replace a missing section.
            get
            {
                if (_settings == null)
                {
                    lock (typeof(Config))
                    {
                        // If GetSection returns null or an object of another type, the as-cast
                        // yields null and a default settings object is used instead.
                        _settings = ConfigurationManager.GetSection(CONFIG_SECTION) as LicenseConfigurationSettings;
                        if (_settings == null)
                            _settings = new LicenseConfigurationSettings();
                    }
                }
                return _settings;
            }
        }

        public static string SharedFolder
        {
            get
            {
                if (_sharedFolder == null)
                {
                    lock (typeof(Config))
                    {
                        // Checked again inside the lock because another thread may have filled the
                        // field while this one waited.
                        if (_sharedFolder == null)
                        {
                            // Lookup order: the sharedFolder attribute, then the
                            // SharedLicenseFolder value under the current user, then under the
                            // local machine, then a fixed folder; a non-string registry value
                            // counts as missing because of the as-cast.
                            string val = Settings.SharedFolder;
                            if (val == null)
                            {
                                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(Config.REGISTRY_KEY))
                                {
                                    if (key != null)
                                        val = key.GetValue("SharedLicenseFolder") as string;
                                }
                            }
                            if (val == null)
                            {
                                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(Config.REGISTRY_KEY))
                                {
                                    if (key != null)
                                        val = key.GetValue("SharedLicenseFolder") as string;
                                }
                            }
                            // Default location under the common application data folder, used when
                            // neither configuration nor registry supply a value.
                            if (val == null)
                                val = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"XHEO INC\SharedLicenses");
                            // The chosen value goes through Toolbox.GetFullPath before it is
                            // cached; with no setter for this field, the path is resolved once per
                            // process.
                            val = Toolbox.GetFullPath(val);
                            _sharedFolder = val;
                        }
                    }
                }
                return _sharedFolder;
            }
        }

        public static IWebProxy Proxy
        {
            get
            {
                if (_proxy == null)
                {
                    lock (typeof(Config))
                    {
                        if (_proxy == null)
                        {
                            IWebProxy proxy = null;
                            // A proxy element in the configuration takes precedence over any
                            // registry values.
                            proxy = Settings.Proxy;
                            if (proxy == null)
                            {
                                RegistryKey key = null;
                                try
                                {
                                    key = Registry.CurrentUser.OpenSubKey(REGISTRY_KEY);
                                    // The machine key is used only when the user key does not
                                    // exist at all, not when the user key merely lacks the proxy
                                    // values.
                                    if (key == null)
                                        key = Registry.LocalMachine.OpenSubKey(REGISTRY_KEY);
                                    if (key != null)
                                    {
                                        string username = key.GetValue("ProxyUsername") as string;
                                        string domain = key.GetValue("ProxyDomain") as string;
                                        string password = key.GetValue("ProxyPassword") as string;
                                        string address = key.GetValue("ProxyAddress") as string;
                                        // When only a user name is given, Toolbox.SplitUserName
                                        // derives the user and domain parts from it.
                                        if (domain == null && username != null)
                                            Toolbox.SplitUserName(username, out username, out domain);
                                        // Without a ProxyAddress no proxy is built from the
                                        // registry; otherwise the built proxy is returned straight
                                        // away, and the finally block still closes the key.
                                        if (address != null)
                                            return Toolbox.MakeWebProxy(address, username, password, domain);
                                    }
                                }
                                finally
                                {
                                    if (key != null)
                                        key.Close();
                                }
                            }
                            // Stores either the found proxy or the plain marker object, so later
                            // reads skip the lookup.
                            _proxy = (proxy == null ? (object)(new object()) : (object)proxy);
                        }
                    }
                }
                // The as-cast returns null when the field holds the marker object.
                return _proxy as IWebProxy;
            }
        }

        /// <summary>
        /// Replaces the cached value under the same lock; passing null makes the next Proxy read
        /// repeat the configuration and registry lookup.
        /// </summary>
        internal static void SetProxy(IWebProxy proxy)
        {
            lock (typeof(Config))
            {
                _proxy = proxy;
            }
        }

        /// <summary>
        /// Tri-state cache: -1 means not yet read, 1 means trials disabled, 0 means enabled.
        /// </summary>
        private static int _disableTrials = -1;
        public static bool DisableTrials
        {
            get
            {
                if (_disableTrials == -1)
                    lock (typeof(Config))
                    {
                        if (_disableTrials == -1)
                            _disableTrials = (Settings.DisableTrials ? 1 : 0);
                    }
                return _disableTrials == 1;
            }
        }

        /// <summary>
        /// Not cached; read from the settings each time, 120000 unless the serverConnectTimeout
        /// attribute sets it.
        /// </summary>
        public static int ServerConnectTimeout
        {
            get
            {
                return Settings.ServerConnectTimeout;
            }
        }

        /// <summary>
        /// Keys match case-insensitively and every serialNumber entry for the same application is
        /// returned; GetValues yields null when the application has no entry.
        /// </summary>
        public static string[] GetSerialNumber(string applicationKey)
        {
            Check.NotNull(applicationKey, "applicationKey");
            if (Settings.SerialNumbers == null)
                return null;
            return Settings.SerialNumbers.GetValues(applicationKey);
        }
    }


    /// <summary>
    /// Builds LicenseConfigurationSettings from the licensing element: attributes set scalar
    /// options, proxy and serialNumber child elements fill the proxy and serial list, and anything
    /// unrecognized raises ConfigurationErrorsException.
    /// </summary>
    public sealed class LicensingSectionHandler : IConfigurationSectionHandler
    {
        public object Create(object parent, object configContext, XmlNode section)
        {
            // Settings from a parent configuration level are reused and updated in place, so
            // child-level entries add to the parent's serial numbers.
            LicenseConfigurationSettings settings = (parent is LicenseConfigurationSettings ? (LicenseConfigurationSettings)parent : new LicenseConfigurationSettings());

            // With no section node the parent or default settings are returned unchanged.
            if (section == null)
                return settings;

            foreach (XmlAttribute att in section.Attributes)
            {
                switch (att.LocalName)
                {
                    case "serverConnectTimeout":
                        try
                        {
                            // XmlConvert.ToInt32 parses the trimmed text, so " 60000 " becomes
                            // 60000; non-numeric text raises FormatException, which is rewrapped
                            // with the section node.
                            settings.ServerConnectTimeout = XmlConvert.ToInt32(att.Value.Trim());
                        }
                        catch (FormatException ex)
                        {
                            throw new ConfigurationErrorsException(SR.GetString("E_InvalidConfigurationValue", att.Value, "serverConnectTimeout", "True, False"), ex, section);
                        }
                        break;
                    case "disableTrials":
                        try
                        {
                            // XmlConvert.ToBoolean accepts only "true", "false", "1" or "0" after
                            // trimming; other text such as "yes" is reported as a configuration
                            // error.
                            settings.DisableTrials = XmlConvert.ToBoolean(att.Value.Trim());
                        }
                        catch (FormatException ex)
                        {
                            throw new ConfigurationErrorsException(SR.GetString("E_InvalidConfigurationValue", att.Value, "disableTrials", "True, False"), ex, section);
                        }
                        break;
                    case "sharedFolder":
                        // Stored untrimmed; resolution to a full path happens later in
                        // Config.SharedFolder.
                        settings.SharedFolder = att.Value;
                        break;
                    default:
                        throw new ConfigurationErrorsException(SR.GetString("E_UnknownConfigurationAttribute", att.LocalName, "licensing"), section);
                }
            }

            // Only element children are examined, so comments and whitespace are skipped, while
            // any unknown element throws.
            foreach (XmlNode node in section.ChildNodes)
            {
                if (node.NodeType == XmlNodeType.Element)
                {
                    // Each proxy element overwrites settings.Proxy, so with several proxy elements
                    // the last one wins.
                    if (node.Name == "proxy")
                    {
                        string username = null;
                        string domain = null;
                        string password = null;
                        string address = null;
                        foreach (XmlAttribute att in node.Attributes)
                        {
                            switch (att.LocalName)
                            {
                                case "username":
                                    if (att.Value != null)
                                        username = att.Value.Trim();
                                    break;
                                case "password":
                                    if (att.Value != null)
                                        password = att.Value.Trim();
                                    break;
                                case "domain":
                                    if (att.Value != null)
                                        domain = att.Value.Trim();
                                    break;
                                case "address":
                                    if (att.Value != null)
                                        address = att.Value.Trim();
                                    break;
                                default:
                                    throw new ConfigurationErrorsException(SR.GetString("E_UnknownConfigurationAttribute", att.LocalName, "proxy"), section);
                            }
                        }
                        // Same user and domain splitting as the registry path in Config.Proxy.
                        if (domain == null && username != null)
                            Toolbox.SplitUserName(username, out username, out domain);
                        settings.Proxy = Toolbox.MakeWebProxy(address, username, password, domain);
                    }
                    else if (node.LocalName == "serialNumber")
                    {
                        // A serialNumber entry supplies either a literal value or a registry key
                        // to enumerate, optionally filtered by application.
                        string applicationKey = null;
                        string serial = null;
                        string registry = null;
                        foreach (XmlAttribute att in node.Attributes)
                        {
                            switch (att.LocalName)
                            {
                                case "application":
                                    applicationKey = att.Value.Trim();
                                    break;
                                case "value":
                                    // value and registry are mutually exclusive; whichever appears
                                    // second triggers the error.
                                    if (registry != null)
                                        throw new ConfigurationErrorsException(SR.GetString("E_ConfigurationCannotUseAnd", att.LocalName, "registry", "serialNumber"), section);
                                    serial = att.Value;
                                    break;
                                case "registry":
                                    if (serial != null)
                                        throw new ConfigurationErrorsException(SR.GetString("E_ConfigurationCannotUseAnd", att.LocalName, "value", "serialNumber"), section);
                                    registry = att.Value;
                                    break;
                                default:
                                    throw new ConfigurationErrorsException(SR.GetString("E_UnknownConfigurationAttribute", att.LocalName, "SerialNumber"), section);
                            }
                        }

                        // application may be omitted only when registry is given, in which case
                        // every value name in that key is taken.
                        if (applicationKey == null && registry == null)
                            throw new ConfigurationErrorsException(SR.GetString("E_MissingConfigurationAttribute", "application", "serialNumber"), node);
                        // With application but neither value nor registry there is nothing to
                        // record.
                        if (applicationKey != null && serial == null && registry == null)
                            throw new ConfigurationErrorsException(SR.GetString("E_MissingConfigurationAttribute", "value", "serialNumber"), node);

                        try
                        {
                            if (registry != null)
                            {
                                using (RegistryKey key = Toolbox.GetRegistryKey(registry, false))
                                {
                                    if (key != null)
                                    {
                                        foreach (string serialKey in key.GetValueNames())
                                        {
                                            // Case-insensitive prefix match over the application's
                                            // length: with application "App", the names "App:1",
                                            // "app" and "AppX:1" all match, but "Other" does not.
                                            if (applicationKey == null || string.Compare(serialKey, 0, applicationKey, 0, applicationKey.Length, true) == 0)
                                            {
                                                string serialValue = key.GetValue(serialKey) as string;
                                                if (serialValue != null)
                                                {
                                                    // The key is cut at the first colon, so "App:1" and
                                                    // "App:2" both add serials under "App", while
                                                    // "AppX:1" is stored under "AppX".
                                                    int index = serialKey.IndexOf(':');
                                                    if (index == -1)
                                                        settings.SerialNumbers.Add(serialKey, serialValue);
                                                    else
                                                        settings.SerialNumbers.Add(serialKey.Substring(0, index), serialValue);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // A value starting with "registry:" names a key whose default
                                // value becomes the serial; a missing key or a non-string default
                                // value adds nothing.
                                if (serial.StartsWith("registry:"))
                                {
                                    using (RegistryKey key = Toolbox.GetRegistryKey(serial, false))
                                    {
                                        if (key != null)
                                            serial = key.GetValue(null) as string;
                                        else
                                            serial = null;
                                    }
                                    if (serial != null)
                                        settings.SerialNumbers.Add(applicationKey, serial);
                                }
                                else
                                {
                                    // NameValueCollection.Add appends, so repeated entries for one
                                    // application accumulate rather than replace each other.
                                    settings.SerialNumbers.Add(applicationKey, serial);
                                }
                            }
                        }
                        catch (ConfigurationException)
                        {
                            // Configuration errors raised above keep their own message and node;
                            // other failures, such as registry access errors, are wrapped below
                            // with a generic message.
                            throw;
                        }
                        catch (Exception ex)
                        {
                            throw new ConfigurationErrorsException(SR.GetString("E_ConfigurationUnexpected"), ex, section);
                        }
                    }
                    else
                    {
                        throw new ConfigurationErrorsException(SR.GetString("E_InvalidConfigurationTag", node.Name), node);
                    }
                }
            }

            return settings;
        }
    }

    /// <summary>
    /// Plain settings container produced by LicensingSectionHandler and read by Config; the
    /// constructor gives every instance an empty serial list and the default timeout.
    /// </summary>
    public sealed class LicenseConfigurationSettings
    {
        public LicenseConfigurationSettings()
        {
            // Case-insensitive hashing and comparison make "App" and "app" the same key.
            this.SerialNumbers = new NameValueCollection(new CaseInsensitiveHashCodeProvider(), new CaseInsensitiveComparer());
            // 1000 * 120 = 120000, the value ServerConnectTimeout reports when the configuration
            // does not set it.
            this.ServerConnectTimeout = 1000 * 120;
        }
        public bool DisableTrials;
        public IWebProxy Proxy;
        public NameValueCollection SerialNumbers;
        public int ServerConnectTimeout;
        public string SharedFolder;
    }
    /// <summary>
    /// Handles licres URIs by returning a stream over a binary resource held by the license being
    /// validated, selected by the URI host and path.
    /// </summary>
    public sealed class LicResProtocol : ICustomProtocol
    {
        public LicResProtocol()
        {
        }

        public string Scheme
        {
            get
            {
                return "licres";
            }
        }

        public bool Navigate
        {
            get
            {
                return true;
            }
        }

        public bool CanProcessUri(Uri uri)
        {
            Check.NotNull(uri, "uri");
            // Accepts any URI; unsupported hosts and missing resources are handled by
            // GetResourceStream returning null.
            return true;
        }

        public Stream GetResourceStream(Uri uri, SecureLicenseContext context)
        {
            Check.NotNull(uri, "uri");

            // Without an explicit context the resolving context is used; with no context or no
            // license under validation there is nothing to read from.
            if (context == null)
                context = SecureLicenseContext.ResolveContext;
            if (context == null || context.ValidatingLicense == null)
                return null;
            SecureLicense license = context.ValidatingLicense;

            byte[] block;
            int offset = 0;
            while (uri.LocalPath.Length > offset && (uri.LocalPath[offset] == '/' || uri.LocalPath[offset] == '\\'))
                offset++;
            string resourceName = uri.LocalPath.Substring(offset);
            
            // Host "license" selects the validating license's own resources, compared
            // case-insensitively.
            if (string.Compare(uri.Host, "license", true) == 0)
            {
                block = license.Resources.GetBinary(resourceName);
            }
            else if (license.LicenseFile != null && string.Compare(uri.Host, "licensefile", true) == 0)
            {
                // Host "licensefile" selects resources of the license's file, and is honoured only
                // when LicenseFile is set; any other host returns null.
                block = license.LicenseFile.Resources.GetBinary(resourceName);
            }
            else
            {
                return null;
            }

            // A missing resource yields null rather than an empty stream.
            if (block != null)
                return new MemoryStream(block);
            else
                return null;
        }

        /// <summary>
        /// Uses the license manager's current context, which the overload above replaces with the
        /// resolving context when it is null.
        /// </summary>
        public Stream GetResourceStream(Uri uri)
        {
            return this.GetResourceStream(uri, SecureLicenseManager.CurrentContext);
        }
    }
}
