/*
 * Abstract base for limits that must tell a host process, such as a designer or compiler, from an
 * ordinary runtime program. IsHostProcess returns true in design-time usage mode, or when host
 * names are configured and the entry assembly's file name matches one of them. When
 * DotNetCommandIsHost is set, a built-in list of compiler and tool names also counts as a host.
 * Host names are saved as Host child elements, edits to them are reported as "HostNames" changes,
 * and Lock makes them read-only.
 */
using System;
using System.Xml;
using System.ComponentModel;
using System.IO;
using System.Reflection;

namespace ZaltaVex.Licensing.v3
{
	[Serializable]
    abstract class DesigntimeOrRuntimeLimit : Limit
	{
		protected DesigntimeOrRuntimeLimit()
		{
			_hostNames = new StringCollection();
			_hostNames.CollectionChanged += new ChangeEventHandler(_hostNames_CollectionChanged);
		}

		void _hostNames_CollectionChanged(object sender, ChangeEventArgs e)
		{
			OnObjChanged(sender, "HostNames", e);
		}

		private StringCollection _hostNames;
		public StringCollection HostNames
		{
			get { return _hostNames; }
		}

		bool _dotNetCommandIsHost = true;
		public bool DotNetCommandIsHost
		{
			get { return _dotNetCommandIsHost; }
			set
			{
				CheckIsReadOnly();
				if (_dotNetCommandIsHost != value)
				{
					_dotNetCommandIsHost = value;
					OnChanged("DotNetCommandIsHost");
				}
			}
		}

		protected bool IsHostProcess(ValidationContext context)
		{
			if (context.UsageMode == LicenseUsageMode.Designtime)
				return true;

			// The built-in compiler names are checked only inside this block, so with no
			// configured host names they do not count as hosts.
			if(_hostNames.Count > 0)
			{
                Assembly entryAssembly = Assembly.GetEntryAssembly();
                if (entryAssembly != null)
                {
                    // Takes the bare file name, for example "csc" from a path ending in "csc.exe",
                    // and compares it case-insensitively.
                    string currentHost = Path.GetFileNameWithoutExtension(entryAssembly.Location);
                    if (currentHost != null)
                    {
                        if (_dotNetCommandIsHost)
                        {
                            if (String.Compare(currentHost, "csc", true) == 0)
                                return true;
                            if (String.Compare(currentHost, "al", true) == 0)
                                return true;
                            if (String.Compare(currentHost, "vbc", true) == 0)
                                return true;
                            if (String.Compare(currentHost, "lc", true) == 0)
                                return true;
                            if (String.Compare(currentHost, "ilasm", true) == 0)
                                return true;
                            if (String.Compare(currentHost, "jsc", true) == 0)
                                return true;
                        }
                        foreach (string hostName in _hostNames)
                        {
                            if (String.Compare(hostName, currentHost, true) == 0)
                                return true;

                            // For names ending in ".exe", the leading characters are compared over
                            // the length of the current host name, so "devenv.exe" matches a
                            // process named "devenv".
                            if (hostName.Length > 4 && String.Compare(hostName, hostName.Length - 4, ".exe", 0, 4, true) == 0)
                                if (String.Compare(hostName, 0, currentHost, 0, currentHost.Length, true) == 0)
                                    return true;
                        }
                    }
                }
			}

			return false;
		}

		protected override bool ReadXmlAttributes(XmlReader reader)
		{
			// The flag defaults to true and is disabled only by the exact text "false";
			// WriteXmlAttributes writes it only in that case.
			_dotNetCommandIsHost = reader.GetAttribute("dotNetCommandIsHost") != "false";
			_hostNames.Clear();
			// An empty element has no children, so the reader just moves past it. Otherwise Host
			// and nested Limit children are read, any other child is skipped, and the first end
			// tag is consumed and ends the loop.
			if (reader.IsEmptyElement)
				reader.Read();
			else
			{
				reader.Read();
				while (!reader.EOF)
				{
					if (reader.IsStartElement())
					{
						if (reader.Name == "Host")
						{
							if (!_hostNames.ReadFromXml(reader, null, "Host", "name", false))
								return false;
						}
						else if (reader.Name == "Limit")
						{
							if (!ReadLimitFromXml(reader))
								return false;
						}
						else
							reader.Skip();
					}
					else
					{
						reader.Read();
						break;
					}
				}
			}
			return true;
		}

		protected override bool WriteXmlAttributes(XmlWriter writer, SaveMode saveMode)
		{
			if (!_dotNetCommandIsHost)
				writer.WriteAttributeString("dotNetCommandIsHost", "false");

			_hostNames.WriteToXml(writer, null, "Host", "name");

			return true;
		}

		/// <summary>
		/// The base limit is locked first, then the host name list, so neither can change
		/// afterwards.
		/// </summary>
		protected internal override void Lock()
		{
			base.Lock();
			_hostNames.OnReadOnly();
		}
	}
}
