/*
 * Shared base for the design-time and runtime limits, deciding whether the current process is a
 * host. A host is either a context in design-time usage mode or a process whose entry assembly
 * name matches a built-in compiler list or the configured HostNames. ReadXml and WriteXml persist
 * the host names and the DotNetCommandIsHost flag.
 */
using System;
using System.Xml;
using System.ComponentModel;
using System.Reflection;
using System.IO;

using ZaltaVex.Licensing.v3;

namespace ZaltaVex.Licensing.v3
{
	[Serializable()]
	internal abstract class DesigntimeOrRuntimeLimit : Limit
	{
		private StringCollection _hostNames;
		private bool _dotNetCommandIsHost = true;

		protected DesigntimeOrRuntimeLimit()
		{
			_hostNames = new StringCollection();
            _hostNames.Changed += new CollectionChangeHandler(_hostNames_Changed);
		}
		void _hostNames_Changed(object sender, CollectionChange e)
		{
			// Host name changes are reported through the parent limit.
			AddWithParent(sender, "HostNames", e);
		}
		public StringCollection HostNames
		{
			get { return _hostNames; }
		}
		public bool DotNetCommandIsHost
		{
			get { return _dotNetCommandIsHost; }
			set
			{
				CheckReadWrite();
				if (_dotNetCommandIsHost != value)
				{
					_dotNetCommandIsHost = value;
                    this.OnChanged("DotNetCommandIsHost");
				}
			}
		}

		/// <summary>
		/// Entry assembly names are tested only when HostNames is non-empty, and GetEntryAssembly
		/// can return null, which gives false.
		/// </summary>
		protected bool IsHostProcess(ValidationContext context)
		{
			if (context.UsageMode == LicenseUsageMode.Designtime)
				return true;
			if (_hostNames.Count > 0)
			{
				Assembly entryAsm = Assembly.GetEntryAssembly();

				if (entryAsm != null)
				{
					string assemblyName = Path.GetFileNameWithoutExtension(entryAsm.Location);
					if (assemblyName != null)
					{
						// While DotNetCommandIsHost is on, the listed command-line tools always
						// count as hosts.
						if (_dotNetCommandIsHost)
						{
							if (String.Compare(assemblyName, "csc", true) == 0)
							{
								return true;
							}
							else if (String.Compare(assemblyName, "al", true) == 0)
							{
								return true;
							}
							else if (String.Compare(assemblyName, "vbc", true) == 0)
							{
								return true;
							}
							else if (String.Compare(assemblyName, "lc", true) == 0)
							{
								return true;
							}
							else if (String.Compare(assemblyName, "ilasm", true) == 0)
							{
								return true;
							}
							else if (String.Compare(assemblyName, "jsc", true) == 0)
							{
								return true;
							}
						}
						foreach (string current in _hostNames)
						{
							if (String.Compare(current, assemblyName, true) == 0)
							{
								return true;
							}
							// A name ending in ".exe" also matches on its leading characters, so
							// "devenv.exe" matches the assembly "devenv".
							if (current.Length > 4 && String.Compare(current, current.Length - 4, ".exe", 0, 4, true) == 0 && String.Compare(current, 0, assemblyName, 0, assemblyName.Length, true) == 0)
							{
								return true;
							}
						}
					}
				}
			}
			return false;
		}
		protected override bool ReadFromXml(XmlReader reader)
		{
			string val = reader.GetAttribute("dotNetCommandIsHost");
			// Only the exact value "false" disables the flag; an absent attribute keeps it on.
			this._dotNetCommandIsHost = (val != "false");
			this._hostNames.Clear();
			// An empty element has no children, so it is consumed and the host list stays empty.
			if (reader.IsEmptyElement)
			{
				reader.Read();
				return true;
			}
			reader.Read();
			while (!reader.EOF)
			{
				if (reader.IsStartElement())
				{
					switch (reader.Name)
					{
						case "Host":
							if (!this._hostNames.LoadItems(reader, null, "Host", "name", false)) return false;
							break;

						case "Limit":
							// Nested Limit elements are read as sub-limits of this one.
							if (!ReadSubLimit(reader)) return false;
							break;
						default:
							reader.Skip();
							break;
					}
				}
				else
				{
					reader.Read();
					break;
				}
			}
			return true;
		}
		protected override bool WriteToXml(XmlWriter writer, ActivationState signing)
		{
			if (!this._dotNetCommandIsHost)
				writer.WriteAttributeString("dotNetCommandIsHost", "false");
			_hostNames.SaveItems(writer, null, "Host", "name");
			return true;
		}
        protected internal override void MakeReadOnly()
        {
            base.MakeReadOnly();
            // The host list is locked together with the limit.
            this.HostNames.MakeReadOnly();
        }
    }
}
