/*
 * Builds a LicensingSettings object from the licensing section of the application's configuration
 * file. Create starts from the parent settings when one is passed, or from new defaults. It
 * applies the section's attributes, then walks its child elements: proxy elements set the web
 * proxy, and serialNumber elements add serial numbers either given inline or read from the
 * registry. Any unknown attribute or element, bad value, or unexpected failure stops the load with
 * a ConfigurationErrorsException.
 */
using System;
using System.Configuration;
using System.Xml;
namespace ZaltaVex.Licensing.v3
{
    /// <summary>
    /// A class for loading DLX configuration settings from the App.config file
    /// </summary>
    internal sealed class LicenseConfigHandler : IConfigurationSectionHandler
    {
        /// <summary>
        /// Reads the &lt;licensing&gt; section
        /// </summary>
		public object Create(object parent, object configContext, XmlNode section)
		{
            // An inherited LicensingSettings is updated in place and returned, so values from the
            // parent stay unless this section overrides them.
            var prnt2 = parent as LicensingSettings;
            var con = prnt2 != null ? prnt2 : new LicensingSettings();
            if (section == null)
                return con;
            // Attributes are matched by local name, and any name other than the three handled here
            // is rejected rather than ignored.
            foreach (XmlAttribute att in section.Attributes)
                switch (att.LocalName)
                {
                    case "serverConnectTimeout":
                        // The value is trimmed first, so " 5000 " parses to 5000; a non-numeric
                        // value is rethrown as a configuration error that refers to the section.
                        try { con.ServerConnectTimeout = XmlConvert.ToInt32(att.Value.Trim()); }
                        catch (FormatException ex) { throw new ConfigurationErrorsException(ErrorMessages.Format("E_InvalidConfigurationValue", att.Value, "serverConnectTimeout", "True, False"), ex, section); }
                        break;
                    case "disableTrials":
                        try { con.DisableTrials = XmlConvert.ToBoolean(att.Value.Trim()); }
                        catch (FormatException ex) { throw new ConfigurationErrorsException(ErrorMessages.Format("E_InvalidConfigurationValue", att.Value, "disableTrials", "True, False"), ex, section); }
                        break;
                    case "sharedFolder":
                        con.SharedFolder = att.Value;
                        break;
                    default:
                        throw new ConfigurationErrorsException(ErrorMessages.Format("E_UnknownConfigurationAttribute", att.LocalName, "licensing"), section);
                }
            // Only element nodes are examined, so comments and whitespace between children are
            // skipped.
            foreach (XmlNode node in section.ChildNodes)
                if (node.NodeType == XmlNodeType.Element)
                    if (node.Name == "proxy")
                    {
                        // Attributes left out stay null, and trimmed values are kept.
                        String username = null, password = null, domain = null, address = null;
                        foreach (XmlAttribute att in node.Attributes)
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
                                    throw new ConfigurationErrorsException(ErrorMessages.Format("E_UnknownConfigurationAttribute", att.LocalName, "proxy"), section);
                            }
                        // When no domain attribute is given but a username is, both are rebuilt
                        // from the username by SplitUserName.
                        if (domain == null && username != null)
                            global::LicenseEnvironment.SplitUserName(username, out username, out domain);
                        // Each proxy element replaces Proxy, so when several appear the last one
                        // wins.
                        con.Proxy = global::LicenseEnvironment.CreateProxy(address, username, password, domain);
                    }
                    else if (node.LocalName == "serialNumber")
                    {
                        String application = null;
                        String value = null;
                        String registry = null;
                        // The value and registry checks run as each attribute is met, so whichever
                        // of the two comes second raises the "cannot use together" error, whatever
                        // their order.
                        foreach (XmlAttribute att in node.Attributes)
                            switch (att.LocalName)
                            {
                                case "application": application = att.Value.Trim(); break;
                                case "value":
                                    if (registry != null)
                                        throw new ConfigurationErrorsException(ErrorMessages.Format("E_ConfigurationCannotUseAnd", att.LocalName, "registry", "serialNumber"), section);
                                    value = att.Value;
                                    break;
                                case "registry":
                                    if (value != null)
                                        throw new ConfigurationErrorsException(ErrorMessages.Format("E_ConfigurationCannotUseAnd", att.LocalName, "value", "serialNumber"), section);
                                    registry = att.Value;
                                    break;
                                default:
                                    throw new ConfigurationErrorsException(ErrorMessages.Format("E_UnknownConfigurationAttribute", att.LocalName, "SerialNumber"), section);
                            }
                        // The application attribute may be left out only in registry mode, where
                        // every value name in the key is taken.
                        if (application == null && registry == null)
                            throw new ConfigurationErrorsException(ErrorMessages.Format("E_MissingConfigurationAttribute", "application", "serialNumber"), node);
                        // With an application but no registry, an inline value is required.
                        if (application != null && value == null && registry == null)
                            throw new ConfigurationErrorsException(ErrorMessages.Format("E_MissingConfigurationAttribute", "value", "serialNumber"), node);
                        try
                        {
                            if (registry != null)
                            {
                                // The registry path is opened read-only; if the key does not
                                // exist, nothing is added and no error is raised.
                                using (var key = global::LicenseEnvironment.OpenRegistryKey(registry, false))
                                    if (key != null)
                                        foreach (var name in key.GetValueNames())
                                            if (application == null || string.Compare(name, 0, application, 0, application.Length, true) == 0)
                                            {
                                                // Values that are not strings, such as DWORDs, are
                                                // skipped.
                                                var serial = key.GetValue(name) as String;
                                                if (serial != null)
                                                {
                                                    // Text after the first colon is dropped from the
                                                    // key, so a value named "App:2" is stored under
                                                    // "App". SerialNumbers is case-insensitive and
                                                    // appends on Add, so several names that reduce to
                                                    // the same key collect several serials.
                                                    int pos = name.IndexOf(':');
                                                    if (pos == -1)
                                                        con.SerialNumbers.Add(name, serial);
                                                    else
                                                        con.SerialNumbers.Add(name.Substring(0, pos), serial);
                                                }
                                            }
                            }
                            else
                            {
                                // A value that begins with "registry:" is passed whole to
                                // OpenRegistryKey, and the key's default value becomes the serial.
                                if (value.StartsWith("registry:"))
                                {
                                    using (var key = global::LicenseEnvironment.OpenRegistryKey(value, false))
                                        if (key != null)
                                            value = key.GetValue(null) as String;
                                        else
                                            value = null;
                                    // If the key or its default string value is missing, the entry
                                    // is silently skipped.
                                    if (value != null)
                                        con.SerialNumbers.Add(application, value);
                                }
                                else
                                    con.SerialNumbers.Add(application, value);
                            }
                        }
                        catch (ConfigurationException) { throw; }
                        catch (Exception ex) { throw new ConfigurationErrorsException(ErrorMessages.Format("E_ConfigurationUnexpected"), ex, section); }
                    }
                    else
                        throw new ConfigurationErrorsException(ErrorMessages.Format("E_InvalidConfigurationTag", node.Name), node);
			// When there are no attributes or child elements, the starting settings come back
			// unchanged.
			return con;
		}
    }
}
