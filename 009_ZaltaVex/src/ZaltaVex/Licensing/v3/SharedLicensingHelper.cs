/*
 * Works out licensing settings from the "licensing" config section, which LicenseSectionHandler
 * parses into a LicenseSettings object that LicenseConfig loads on first use through
 * ConfigurationManager. LicenseConfig then falls back to registry values and built-in defaults,
 * and caches each resolved value in a static field set under a lock on its own type.
 * LicenseResourceHandler serves the bytes of resources stored on the current license or its
 * license file. CollectionChangeEventArgs carries a name, values, an action and a history stack.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Configuration;
using System.Data;
using System.IO;
using System.Net;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

using Microsoft.Win32;

namespace ZaltaVex.Licensing.v3
{
	#region LicenseConfig
	/// <summary>
	/// Static-only holder: the private constructor blocks instances, and SetProxy and every lazy
	/// getter take the same lock(typeof(LicenseConfig)).
	/// </summary>
	internal sealed class LicenseConfig
	{
		// These are constants that are present in this assembly
		internal const string ConfigSectionName = "licensing";
		internal const string RegistryRoot = @"Software\ELRORA INC\ZaltaVex\v3.0";

		private LicenseConfig()
		{
		}

		// Settings are cached
		static LicenseSettings _settings;
		/// <summary>
		/// When the section is missing or is not a LicenseSettings, an empty LicenseSettings with
		/// defaults is used, so callers never get null.
		/// </summary>
		private static LicenseSettings Settings
		{
			get
			{
				if (_settings == null)
				{
					lock (typeof(LicenseConfig))
					{
						_settings = System.Configuration.ConfigurationManager.GetSection(LicenseConfig.ConfigSectionName) as LicenseSettings;
						if (_settings == null)
							_settings = new LicenseSettings();
					}
				}
				return _settings;
			}
		}

		static string _sharedFolder;

		public static string SharedFolder
		{
			get
			{
				if (_sharedFolder == null)
				{
					lock (typeof(LicenseConfig))
					{
						// Checked again inside the lock so that a thread which waited does not
						// redo the registry lookups.
						if (_sharedFolder == null)
						{
							// Lookup order: config attribute, then the current-user value, then
							// the local-machine value, then a SharedLicenses folder under
							// CommonApplicationData.
							string s = LicenseConfig.Settings.SharedFolder;
							if (s == null)
							{
								#region Registry read
								using (RegistryKey key = Registry.CurrentUser.OpenSubKey(LicenseConfig.RegistryRoot))
								{
									if (key != null)
										s = key.GetValue("SharedLicenseFolder") as string;
								}
								if (s == null)
								{
									using (RegistryKey key = Registry.LocalMachine.OpenSubKey(LicenseConfig.RegistryRoot))
									{
										if (key != null)
											s = key.GetValue("SharedLicenseFolder") as string;
									}
								}
								#endregion
							}
							if (s == null)
								s = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"ELRORA INC\SharedLicenses");
							
							// The normalized path is kept for the life of the process; later
							// config or registry changes are not seen.
							s = RuntimeInfo.NormalizePath(s);

							_sharedFolder = s;
						}
					}
				}

				return _sharedFolder;
			}
		}

		/// <summary>
		/// Typed object so that a plain object sentinel can mark "resolved, no proxy"; the getter's
		/// as-cast turns that sentinel back into null.
		/// </summary>
		static object _proxy;
		public static System.Net.IWebProxy Proxy
		{
			get
			{
				if (_proxy == null)
				{
					lock (typeof(LicenseConfig))
					{
						if (_proxy == null)
						{
							#region Configuration settings
							System.Net.IWebProxy proxy = null;
							proxy = LicenseConfig.Settings.Proxy;
							if (proxy == null)
							{
								#region Registry read
								RegistryKey key = null;
								try
								{
									// The local-machine key is tried only when the current-user
									// key is absent, not when it exists but lacks the proxy
									// values.
									key = Registry.CurrentUser.OpenSubKey(LicenseConfig.RegistryRoot);
									if (key == null)
										key = Registry.LocalMachine.OpenSubKey(LicenseConfig.RegistryRoot);
									if (key != null)
									{
										string username = key.GetValue("ProxyUsername") as string;
										string domain = key.GetValue("ProxyDomain") as string;
										string password = key.GetValue("ProxyPassword") as string;
										string address = key.GetValue("ProxyAddress") as string;

										// Determine domain using domain\username syntax
										if (domain == null && username != null)
											RuntimeInfo.SplitDomainUser(username, out username, out domain);

										// Without a ProxyAddress value no proxy is built and the
										// lookup ends in the sentinel below.
										if (address != null)
											return RuntimeInfo.CreateProxy(address, username, password, domain);
									}
								}
								finally
								{
									if (key != null)
										key.Close();
								}
								#endregion
							}

							// Storing the sentinel instead of null stops later reads from
							// repeating the config and registry lookups.
							_proxy = (proxy == null) ? new object() : proxy;
							#endregion
						}
					}
				}

				return (_proxy as System.Net.IWebProxy);
			}
		}

		/// <summary>
		/// Passing null clears the cache, so the next Proxy read resolves from config and registry
		/// again.
		/// </summary>
		internal static void SetProxy(System.Net.IWebProxy proxy)
		{
			lock (typeof(LicenseConfig))
				_proxy = proxy;
		}

		/// <summary>
		/// Tri-state cache: -1 means not read yet, 1 disabled, 0 enabled, since a plain bool cannot
		/// show that nothing was read.
		/// </summary>
		static int _trialsDisabled = -1;
		public static bool TrialsDisabled
		{
			get
			{
				if (_trialsDisabled == -1)
				{
					lock (typeof(LicenseConfig))
					{
						if (_trialsDisabled == -1)
							_trialsDisabled = (LicenseConfig.Settings.DisableTrials) ? 1 : 0;
					}
				}
				return _trialsDisabled == 1;
			}
		}

		public static int ServerConnectTimeout
		{
			// Not cached here; the value comes from the cached settings, 120000 unless the section
			// sets serverConnectTimeout.
			get { return LicenseConfig.Settings.ServerConnectTimeout; }
		}

		public static string[] GetSerialNumbers(string applicationKey)
		{
			Guard.ThrowIfNull(applicationKey, "applicationKey");

			// Returns null when nothing is configured for the key; NameValueCollection.GetValues
			// gives null for an unknown key, and the lookup ignores case.
			if (Settings.SerialNumbers == null)
				return null;

			return Settings.SerialNumbers.GetValues(applicationKey);
		}
	}
	#endregion

	#region LicenseSectionHandler
	internal sealed class LicenseSectionHandler : System.Configuration.IConfigurationSectionHandler
	{
		#region Create
		public object Create(object parent, object configContext, XmlNode section)
		{
			// When a parent section is inherited, its object is edited in place, so attributes
			// here overwrite its values and serial numbers are added to its collection.
			LicenseSettings result = (!(parent is LicenseSettings)) ? new LicenseSettings() : (parent as LicenseSettings);

			// A null section yields the defaults, or the parent unchanged.
			if (section == null)
				return result;
			
			// Ger attributes
			foreach (XmlAttribute attr in section.Attributes)
			{
				// Any attribute outside the three known names makes the whole section fail to
				// load.
				switch (attr.LocalName)
				{
					case "serverConnectTimeout" :
					{
						try
						{
							// XmlConvert.ToInt32 throws FormatException for text such as "2 min",
							// which is wrapped below; an OverflowException is not caught here.
							result.ServerConnectTimeout = XmlConvert.ToInt32(attr.Value.Trim());
						}
						catch (FormatException ex)
						{
							throw new ConfigurationErrorsException(LicenseLog.Format("E_InvalidConfigurationValue", attr.Value, "serverConnectTimeout", "True, False"), ex, section);
						}
					} break;

					case "disableTrials":
					{
						try
						{
							// XmlConvert.ToBoolean takes only "true", "false", "1" or "0" after
							// trimming; anything else is reported as a config error.
							result.DisableTrials = XmlConvert.ToBoolean(attr.Value.Trim());
						}
						catch (FormatException ex)
						{
							throw new ConfigurationErrorsException(LicenseLog.Format("E_InvalidConfigurationValue", attr.Value, "disableTrials", "True, False"), ex, section);
						}
					} break;

					case "sharedFolder":
					{
						// Kept as written, untrimmed; LicenseConfig.SharedFolder normalizes it
						// later.
						result.SharedFolder = attr.Value;
					} break;

					default :
					{
						throw new ConfigurationErrorsException(LicenseLog.Format("E_UnknownConfigurationAttribute", attr.LocalName, LicenseConfig.ConfigSectionName), section);
					}
				}
			}

			foreach (XmlNode node in section.ChildNodes)
			{
				if (node.NodeType == XmlNodeType.Element)
				{
					#region Get child element
					if (node.Name == "proxy")
					{
						#region Get proxy
						string proxyUsername = null;
						string proxyDomain = null;
						string proxyPassword = null;
						string proxyAddress = null;

						foreach (XmlAttribute attr in node.Attributes)
						{
							switch (attr.LocalName)
							{
								case "username": if (attr.Value != null) proxyUsername = attr.Value.Trim(); break;
								case "password": if (attr.Value != null) proxyPassword = attr.Value.Trim(); break;
								case "domain": if (attr.Value != null) proxyDomain = attr.Value.Trim(); break;
								case "address": if (attr.Value != null) proxyAddress = attr.Value.Trim(); break;

								default: throw new ConfigurationErrorsException(LicenseLog.Format("E_UnknownConfigurationAttribute", attr.LocalName, "proxy"), section);
							}
						}

						// Determine domain using domain\username syntax
						if (proxyDomain == null && proxyUsername != null)
							RuntimeInfo.SplitDomainUser(proxyUsername, out proxyUsername, out proxyDomain);

						result.Proxy = RuntimeInfo.CreateProxy(proxyAddress, proxyUsername, proxyPassword, proxyDomain);
						#endregion
					}
					else if (node.LocalName == "serialNumber")
					{
						#region Get serialNumber value(s)
						string application = null;
						string serialNumber = null;
						string registryFolder = null;

						foreach (XmlAttribute attr in node.Attributes)
						{
							switch (attr.LocalName)
							{
								case "application":
								{
									application = attr.Value.Trim();
								} break;

								case "value":
								{
									// value and registry exclude each other; whichever comes
									// second in attribute order raises the error.
									if (registryFolder != null)
										throw new ConfigurationErrorsException(LicenseLog.Format("E_ConfigurationCannotUseAnd", attr.LocalName, "registry", "serialNumber"), section);
									serialNumber = attr.Value;
								} break;

								case "registry":
								{
									if (serialNumber != null)
										throw new ConfigurationErrorsException(LicenseLog.Format("E_ConfigurationCannotUseAnd", attr.LocalName, "value", "serialNumber"), section);
									registryFolder = attr.Value;
								} break;

								default:
								{
									throw new ConfigurationErrorsException(LicenseLog.Format("E_UnknownConfigurationAttribute", attr.LocalName, "SerialNumber"), section);
								}
							}
						}

						// Valid forms: registry alone (imports every value), application with
						// registry (filters by prefix), or application with value.
						if (application == null && registryFolder == null)
							throw new ConfigurationErrorsException(LicenseLog.Format("E_MissingConfigurationAttribute", "application", "serialNumber"), node);

						if (application != null && serialNumber == null && registryFolder == null)
							throw new ConfigurationErrorsException(LicenseLog.Format("E_MissingConfigurationAttribute", "value", "serialNumber"), node);

						try
						{
							#region Handle serial numbers stored in registry folders
							if (registryFolder != null)
							{
								// A registry key that does not exist adds nothing and raises no
								// error.
								using (RegistryKey key = RuntimeInfo.OpenRegistryKey(registryFolder, false))
								{
									if (key != null)
									{
										foreach (string valueName in key.GetValueNames())
										{
											// Case-insensitive prefix match: with application
											// "Editor", value names "editor", "Editor:2" and
											// "EditorPro" all match, but "Edit" does not.
											if (application == null || String.Compare(valueName, 0, application, 0, application.Length, true) == 0)
											{
												string value = key.GetValue(valueName) as string;
												if (value != null)
												{
													// The text before the first ':' is the key, so
													// "Editor:1" and "Editor:2" both add under "Editor",
													// and GetValues("Editor") returns both serial
													// numbers.
													int index = valueName.IndexOf(':');
													if (index == -1)
														result.SerialNumbers.Add(valueName, value);
													else
														result.SerialNumbers.Add(valueName.Substring(0, index), value);
												}
											}
										}
									}
								}
							}
							else
							{
								#region Handle one to one app name serial numbers
								// The "registry:" prefix is matched case-sensitively; the key's
								// default value is read, and a missing key or a non-string value
								// adds nothing.
								if (serialNumber.StartsWith(@"registry:"))
								{
									using (RegistryKey key = RuntimeInfo.OpenRegistryKey(serialNumber, false))
									{
										if (key != null)
											serialNumber = key.GetValue(null) as string;
										else
											serialNumber = null;
									}
									if (serialNumber != null)
										result.SerialNumbers.Add(application, serialNumber);
								}
								else
									result.SerialNumbers.Add(application, serialNumber);
								#endregion
							}
							#endregion
						}
						catch (ConfigurationException)
						{
							// Errors already raised as configuration errors pass through
							// unchanged; any other failure, such as a registry access error, is
							// wrapped with the section.
							throw;
						}
						catch (Exception ex)
						{
							throw new ConfigurationErrorsException(LicenseLog.Format("E_ConfigurationUnexpected"), ex, section);
						}
						#endregion
					}
					else
						throw new ConfigurationErrorsException(LicenseLog.Format("E_InvalidConfigurationTag", node.Name), node);
					#endregion
				}
			}

			return result;
		}
		#endregion
	}
	#endregion

	#region LicenseSettings
	internal sealed class LicenseSettings
	{
		public bool DisableTrials;							// disableTrials
		public IWebProxy Proxy;					// proxy
		public NameValueCollection SerialNumbers;	// serialNumber
		/// <summary>
		/// Used when the serverConnectTimeout attribute is absent.
		/// </summary>
		public int ServerConnectTimeout = 120000;		// serverConnectTimeout
		public string SharedFolder;						// sharedFolder
		
		// Constructors
		public LicenseSettings()
		{
			// Case-insensitive keys make serial-number lookups by application name ignore case.
			SerialNumbers = new NameValueCollection(new CaseInsensitiveHashCodeProvider(), new CaseInsensitiveComparer());
		}
	}
	#endregion

	#region CollectionChangeEventArgs & LicenseResourceHandler
	/// <summary>
	/// The two-argument constructor leaves OtherValue null and Action at the enum's default (0);
	/// each instance gets its own empty History stack.
	/// </summary>
	internal class CollectionChangeEventArgs : EventArgs
	{
		string _name;
		object _value;
		object _otherValue;
		CollectionChangeAction _action;
		Stack _history = new Stack();

		public CollectionChangeEventArgs(string name, object value)
		{
			_name = name;
			_value = value;
		}

		public CollectionChangeEventArgs(string name, object value, object otherValue, CollectionChangeAction action)
		{
			_name = name;
			_value = value;
			_otherValue = otherValue;
			_action = action;
		}

		public string Name
		{
			get { return _name; }
			set { _name = value; }
		}

		public object Value
		{
			get { return _value; }
			set { _value = value; }
		}

		public object OtherValue
		{
			get { return _otherValue; }
			set { _otherValue = value; }
		}

		public CollectionChangeAction Action
		{
			get { return _action; }
			set { _action = value; }
		}

		public Stack History
		{
			get { return _history; }
		}
	}

	internal sealed class LicenseResourceHandler : IWebResourceLoader
	{
		public LicenseResourceHandler()
		{
		}

		public string Address
		{
			get { return "licres"; }
		}

		public bool Navigate
		{
			get { return true; }
		}

		/// <summary>
		/// Any non-null URI is accepted; whether a resource exists is only settled in
		/// ResolveStream.
		/// </summary>
		public bool TryNavigate(Uri uri)
		{
			Guard.ThrowIfNull(uri, "uri");
			return true;
		}

		#region GetStream
		/// <summary>
		/// The loop body runs at most once, since every path returns or breaks; with no context or
		/// no license the result is null.
		/// </summary>
		public Stream ResolveStream(Uri resourceUri, LicenseContext2 validationContext)
		{
			const string urlName = "uri";

			Uri uri = resourceUri;
			Guard.ThrowIfNull(uri, urlName);

			LicenseContext2 context = validationContext;
			if (context == null)
				context = LicenseContext2.Current;

			while (context != null && context.License != null)
			{
				SecureLicense license = context.License;

				// Quickly skip leading '/'
				int pos = 0;
				// Leading slashes and backslashes are skipped, so a LocalPath of "//img/logo.png"
				// becomes the key "img/logo.png".
				while (resourceUri.LocalPath.Length > pos && (resourceUri.LocalPath[pos] == '/' || resourceUri.LocalPath[pos] == '\\'))
					pos++;

				string localPath = resourceUri.LocalPath.Substring(pos);
				byte[] bytes;
				// Host "license" reads the license's own resources and "licensefile" reads its
				// license file's resources, both ignoring case; any other host, or a resource that
				// is not found, gives null.
				if (String.Compare(resourceUri.Host, "license", true) == 0)
					bytes = license.Resources.GetResource(localPath);
				else if (license.LicenseFile != null && String.Compare(resourceUri.Host, "licensefile", true) == 0)
					bytes = license.LicenseFile.Resources.GetResource(localPath);
				else
					break;

				if (bytes != null)
					return new MemoryStream(bytes);
				break;
			}

			return null;
		}

		public Stream OpenStream(Uri uri)
		{
			// The current validation context is used when there is one; ResolveStream falls back
			// to LicenseContext2.Current when it is null.
			return this.ResolveStream(uri, LicenseValidator.CurrentValidationContext);
		}
		#endregion
	}
	#endregion
}
