/*
 * Reads the "licensing" configuration section into a LicenseConfigurationSettings object.
 * Attributes on the root set the connect timeout, the trial switch and the shared folder. A proxy
 * child builds a web proxy from its address and credentials. Each serialNumber child adds
 * application-to-serial entries, given inline or read from the registry. An unknown attribute or
 * element, or a value that fails to parse, raises ConfigurationErrorsException.
 */
using System;
using System.Xml;
using System.Text;
using System.Xml.Serialization;
using System.Collections;
using System.Collections.Specialized;

using System.Configuration;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32;

namespace ZaltaVex.Licensing.v3
{
	internal sealed class LicensingSectionHandler : IConfigurationSectionHandler
	{
		public object Create(object parent, object configContext, XmlNode section)
		{
			// A parent settings object is reused and changed in place rather than copied, so
			// parent values survive unless this section overwrites them.
			LicenseConfigurationSettings settings = parent is LicenseConfigurationSettings ? (LicenseConfigurationSettings) parent : new LicenseConfigurationSettings();
			// With no section, the parent's settings or fresh defaults are returned unchanged.
			if (section == null) return settings;

			foreach (XmlAttribute att in section.Attributes) 
				switch (att.LocalName) 
				{
					case "serverConnectTimeout": 
						try
						{
							// Whitespace is trimmed first, so " 30000 " parses as 30000.
							settings.ServerConnectTimeout = XmlConvert.ToInt32(att.Value.Trim());
						}
						catch (FormatException ex)
						{
							throw new ConfigurationErrorsException(SR.GetString("E_InvalidConfigurationValue",att.Value,"serverConnectTimeout","True, False"),ex,section);
						}
						break;
					case "disableTrials": 
						try
						{
							// XmlConvert.ToBoolean accepts only lowercase "true"/"false" or
							// "1"/"0".
							settings.DisableTrials = XmlConvert.ToBoolean(att.Value.Trim());
						}
						catch (FormatException ex)
						{
							throw new ConfigurationErrorsException(SR.GetString("E_InvalidConfigurationValue",att.Value,"disableTrials","True, False"),ex,section);
						}
						break;
					case "sharedFolder": 
						// Stored as written, without trimming.
						settings.SharedFolder = att.Value; 
						break;
					default: 
						throw new ConfigurationErrorsException(SR.GetString("E_UnknownConfigurationAttribute",att.LocalName,"licensing"),section);
				}

			foreach (XmlNode child in section.ChildNodes) 
			{
				// Comments, whitespace and text nodes are skipped, so only elements reach the name
				// checks below.
				if (child.NodeType != XmlNodeType.Element)
					continue;

				if (child.Name == "proxy") 
				{
					string userName = null;
					string domain = null;
					string password  = null;
					string address = null;

					// Each proxy element builds a new proxy and replaces the previous one, so the
					// last proxy element wins.
					foreach (XmlAttribute att in child.Attributes) 
						switch (att.LocalName) 
						{
							case "username":
								if (att.Value != null) userName = att.Value.Trim(); 
								break;
							case "password": 
								if (att.Value != null) password = att.Value.Trim(); 
								break;
							case "domain": 
								if (att.Value != null) domain = att.Value.Trim(); 
								break;
							case "address": 
								if (att.Value != null) address = att.Value.Trim(); 
								break;
							default: 
								throw new ConfigurationErrorsException(SR.GetString("E_UnknownConfigurationAttribute",att.LocalName,"proxy"),section);
						}

					// With no domain attribute, the domain is taken from the user name through
					// Toolbox.SplitUserName.
					if (domain == null && userName != null)
						Toolbox.SplitUserName(userName,out userName, out domain);

					settings.Proxy = Toolbox.MakeWebProxy(address, userName, password, domain);
				}
				else if (child.LocalName == "serialNumber")  
				{
					string application = null;
					string sn = null;
					string registry = null;

					// Only the application attribute is trimmed; value and registry are kept as
					// written.
					foreach (XmlAttribute att in child.Attributes) 
						switch (att.LocalName) 
						{
							case "application":
								application = att.Value.Trim(); 
								break;
							case "value": 
								// value and registry exclude each other, and the check works
								// whichever of them appears first.
								if (registry != null) 
									throw new ConfigurationErrorsException(SR.GetString("E_ConfigurationCannotUseAnd",att.LocalName,"registry","serialNumber"),section);
								sn = att.Value; 
								break;
							case "registry": 
								if (sn != null) 
									throw new ConfigurationErrorsException(SR.GetString("E_ConfigurationCannotUseAnd",att.LocalName,"value","serialNumber"),section);
								registry = att.Value;
								break;
							default: 
								throw new ConfigurationErrorsException(SR.GetString("E_UnknownConfigurationAttribute",att.LocalName,"SerialNumber"),section);
						}

					// Allowed shapes are registry alone (load every value), application with
					// registry (filter by name) and application with value; application alone, or
					// nothing, fails.
					if (application == null && registry == null)
						throw new ConfigurationErrorsException(SR.GetString("E_MissingConfigurationAttribute","application","serialNumber"),child);
					if (application != null && sn == null && registry == null)
						throw new ConfigurationErrorsException(SR.GetString("E_MissingConfigurationAttribute","value","serialNumber"),child);

					try 
					{
						if (registry != null) 
						{
							using (RegistryKey key = Toolbox.GetRegistryKey(registry,false)) 
							{
								if (key != null)
									foreach (string val in key.GetValueNames()) 
									{
										// Case-insensitive prefix match, so application "Editor"
										// keeps value names "Editor", "editor:Pro" and "EditorX".
										if (application != null && string.Compare(val,0,application,0,application.Length,true) != 0) 
											continue;
										// Values that are not strings, such as DWORD or binary
										// values, are skipped.
										string skey = key.GetValue(val) as string;
										if (skey == null) continue;
										// The text before the first colon becomes the key, so
										// "Editor:Pro" adds under "Editor";
										// NameValueCollection.Add appends to an existing key
										// instead of replacing it.
										int n = val.IndexOf(':');
										if (n == -1) 
											settings.SerialNumbers.Add(val,skey);
										else
											settings.SerialNumbers.Add(val.Substring(0,n),skey);
									}
							}
						}
						else 
						{
							// A value starting with "registry:" names a key whose default value
							// holds the serial; a missing key or a non-string default adds
							// nothing.
							if (sn.StartsWith("registry:")) 
							{
								using (RegistryKey key = Toolbox.GetRegistryKey(sn,false)) 
								{
									if (key != null)
										sn = key.GetValue(null) as string;
									else
										sn = null;
								}
								if (sn != null)
									settings.SerialNumbers.Add(application,sn);
							}
							else 
							{
								settings.SerialNumbers.Add(application,sn);
							}
						}
					}
					catch (ConfigurationException) 
					{
						throw;
					}
					catch (Exception ex) 
					{
						throw new ConfigurationErrorsException(SR.GetString("E_ConfigurationUnexpected"),ex,section);
					}
				}
				else 
				{
					// Any element other than proxy or serialNumber is rejected.
					throw new ConfigurationErrorsException(SR.GetString("E_InvalidConfigurationTag",child.Name),child);
				}
			}

			return settings;
		}
	}


	internal sealed class LicenseConfigurationSettings
	{
		/// <summary>
		/// Filled in by LicensingSectionHandler.Create; every field is public and writable.
		/// </summary>
		public NameValueCollection SerialNumbers;
		public bool DisableTrials;
		public int  ServerConnectTimeout;
		public string SharedFolder;
		public System.Net.IWebProxy Proxy;
		
		public LicenseConfigurationSettings()
		{
			// If you make this case sensitive we will need to reconsider how the configuration
			// handler works to determined if we are getting a bunch of applications or if the
			// SerialNumbers is a property.
			this.SerialNumbers = new NameValueCollection(new CaseInsensitiveHashCodeProvider(), new CaseInsensitiveComparer());;
			// Used unless the section's serverConnectTimeout attribute overrides it.
			this.ServerConnectTimeout = 120000;
		}
	}
}
