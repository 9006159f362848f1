/*
 * Decides whether the process counts as a design-time host, for the design-time and runtime limits
 * built on it. Design-time usage mode always counts; otherwise the entry assembly's file name is
 * checked against the configured HostNames and, optionally, a fixed set of compiler names. The
 * host list and compiler flag are stored as Host child elements and a dotNetCommandIsHost
 * attribute, and MakeReadOnly freezes both the limit and its list.
 */
using LicenseChangedHandler = ZaltaVex.Licensing.v3.ChangeEventHandler;
using CollectionChangedHandler = ZaltaVex.Licensing.v3.CollectionEventHandler;
using CollectionChangeArgs = ZaltaVex.Licensing.v3.CollectionEventArgs;
using SerializationMode = ZaltaVex.Licensing.v3.LicenseSaveType;
using UpdateLevel = ZaltaVex.Licensing.v3.PeekResult;
using System;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Xml;

namespace ZaltaVex.Licensing.v3
{
	[Serializable]
	public abstract class DesigntimeOrRuntimeLimit : Limit
	{
		#region Fields
		
		private StringCollection _hostNames;
		private bool _dotNetCommandIsHost = true;
		
		#endregion

		#region Constructors
		
		protected DesigntimeOrRuntimeLimit()
		{
			_hostNames = new StringCollection();
			// Edits to the collection are forwarded as a HostNames collection change of this
			// limit.
			_hostNames.Changed += new CollectionChangedHandler(_hostNames_Changed);
		}
		
		private void _hostNames_Changed(object sender, CollectionChangeArgs e)
		{
			OnCollectionChanged(sender, "HostNames", e);
		}
		
		#endregion

		#region Properties
		
		public StringCollection HostNames
		{
			get { return _hostNames; }
		}
		
		public bool DotNetCommandIsHost
		{
			get { return _dotNetCommandIsHost; }
			set
			{
				AssertNotReadOnly();
				if (_dotNetCommandIsHost != value)
				{
					_dotNetCommandIsHost = value;
					OnChanged("DotNetCommandIsHost");
				}
			}
		}
		
		#endregion

		#region Methods
		
		protected bool IsRunningInHost(SecureLicenseContext context)
		{
			if (context.UsageMode == LicenseUsageMode.Designtime)
				return true;

			// An empty host list ends the check here, so outside design-time mode the compiler
			// names below are consulted only when at least one host name is configured.
			if (_hostNames.Count <= 0)
				return false;

			Assembly entryAssembly = Assembly.GetEntryAssembly();
			// GetEntryAssembly is null when the process was started from unmanaged code, which
			// counts as not hosted.
			if (entryAssembly == null)
				return false;

			string fileName = Path.GetFileNameWithoutExtension(entryAssembly.Location);
			if (fileName == null)
				return false;
			
			if (_dotNetCommandIsHost)
			{
				if (string.Compare(fileName, "csc", true) == 0)
					return true;
				if (string.Compare(fileName, "al", true) == 0)
					return true;
				if (string.Compare(fileName, "vbc", true) == 0)
					return true;
				if (string.Compare(fileName, "lc", true) == 0)
					return true;
				if (string.Compare(fileName, "ilasm", true) == 0)
					return true;
				if (string.Compare(fileName, "jsc", true) == 0)
					return true;
			}

			foreach (string exeName in _hostNames)
			{
				if (0 == string.Compare(exeName, fileName, true))
					return true;
				// An entry ending in .exe also matches by prefix: for "Devenv.EXE" and file name
				// "devenv", the first six characters compare equal ignoring case.
				if (exeName.Length > 4)
					if (0 == string.Compare(exeName, exeName.Length - 4, ".exe", 0, 4, true))
						if (0 == string.Compare(exeName, 0, fileName, 0, fileName.Length, true))
							return true;
			}
			return false;
		}
		
		protected override bool ReadFromXml(XmlReader reader)
		{
			DesigntimeOrRuntimeLimit limit = this;
			// Any value other than "false", including a missing attribute, keeps the default true,
			// mirroring WriteToXml, which writes only false.
			bool doh = reader.GetAttribute("dotNetCommandIsHost") != "false";
			limit._dotNetCommandIsHost = doh;
			StringCollection names = _hostNames;
			names.Clear();
			
			if (reader.IsEmptyElement)
			{
				reader.Read();
				return true;
			}

			reader.Read();
			
			// Host elements are added to the list, nested Limit elements become child limits, and
			// unknown elements are skipped; the first non-start node is consumed and ends the
			// loop.
			while (!reader.EOF)
			{
				if (reader.IsStartElement())
				{
					switch (reader.Name)
					{
						case "Host":
							if (names.ReadFromXml(reader, null, "Host", "name", false) == false)
								return false;
							break;
						case "Limit":
							if (ReadChildLimit(reader) == false)
								return false;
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
		
		protected override bool WriteToXml(XmlWriter writer, SerializationMode signing)
		{
			if (!_dotNetCommandIsHost)
				writer.WriteAttributeString("dotNetCommandIsHost", "false");
			_hostNames.WriteToXml(writer, null, "Host", "name");
			return true;
		}
		
		protected internal override void MakeReadOnly()
		{
			base.MakeReadOnly();
			_hostNames.MakeReadOnly();
		}
		
		#endregion
	}
}
