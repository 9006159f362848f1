/*
 * Decides whether the current process counts as a host, meaning design-time usage, a .NET
 * command-line tool when DotNetCommandIsHost is on, or an entry assembly whose file name is listed
 * in HostNames. DesigntimeLimit allows use only inside a host and RuntimeLimit only outside one,
 * and each overrides both Validate and Peek with the same test so peeking and validating agree.
 * Host names are read from and written to child Host elements, changes to the list are raised as
 * HostNames property notifications, and MakeReadOnly freezes the list along with the limit.
 */
using System;
using System.Text;
using System.Xml;

namespace ZaltaVex.Licensing.v3
{
	[Serializable()]
	abstract class DesigntimeOrRuntimeLimit : Limit
	{
		private  StringCollection _hostNames;
		private bool _dotNetCommandIsHost = true;

		protected DesigntimeOrRuntimeLimit() : base()
		{
			_hostNames = new StringCollection();
			// Edits to the list are forwarded through NotifyCollectionChanged under the HostNames
			// property name.
			_hostNames.Changed += new CollectionChangedHandler(_hostNames_Changed);
		}

		void _hostNames_Changed(object sender, CollectionChangeArgs e)
		{
			NotifyCollectionChanged(sender, "HostNames", e);
		}

		public StringCollection HostNames
		{
			get
			{
				return _hostNames;
			}
		}

		public bool DotNetCommandIsHost
		{
			get
			{
				return _dotNetCommandIsHost;
			}
			set
			{
				CheckReadOnly();
				if(_dotNetCommandIsHost != value)
				{
					_dotNetCommandIsHost = value;
					OnPropertyChanged("DotNetCommandIsHost");
				}
			}
		}

		protected bool IsHostProcess(SecureLicenseContext context)
		{
			// Design-time usage is always a host, even with an empty host list.
			if(context.UsageMode == System.ComponentModel.LicenseUsageMode.Designtime)
				return true;

			// At run time an empty list means no host, even for a compiler, since the compiler
			// test comes after this check.
			if(_hostNames.Count <= 0)
				return false;

			// Without an entry assembly the process name cannot be found, so the process is not a
			// host.
			System.Reflection.Assembly  _assembly= System.Reflection.Assembly.GetEntryAssembly();
			if( _assembly == null)
				return false;

			// Directory and extension are dropped, e.g. "C:\tools\csc.exe" gives "csc".
			string _processName = System.IO.Path.GetFileNameWithoutExtension(_assembly.Location);
			if( _processName == null)
				return false;

			//if DotNetCommandIsHost a commandline compile is permitted
			if( _dotNetCommandIsHost) {
				if( string.Compare(_processName, "csc", true) == 0) //ignore case //c# compiler
					return true;
				else if (string.Compare(_processName, "al", true) == 0) //al.exe // assembly linker
					return true;
				else if (string.Compare(_processName, "vbc", true) == 0) //vbc.exe // vbdotnet compiler
					return true;
				else if (string.Compare(_processName, "lc", true) == 0) //lc.exe // license compiler
					return true;
				else if (string.Compare(_processName, "ilasm", true) == 0) //inter language assembler
					return true;
				else if (string.Compare(_processName, "jsc", true) == 0) //jsc.exe // js.net compiler
					return true;
			}

			// An entry like "devenv.exe" fails the exact test against "devenv", ends in ".exe" and
			// is longer than 4 characters, so its first 6 characters are compared with "devenv"
			// and match.
			for (int i = 0; i < _hostNames.Count; i++) {
				if (string.Compare(_hostNames[i], _processName, true) == 0) { //ignore case
					//the current process name is in HostNames
					return true;
				}
				else if (_hostNames[i].Length > 4 && string.Compare(_hostNames[i], _hostNames[i].Length - 4, ".exe", 0, 4, true) == 0) {
					//the current process name without .exe is in HostNames
					if (string.Compare(_hostNames[i], 0, _processName, 0, _processName.Length, true) == 0)
						return true;
				}
			}

			return false;
		}
		
		protected override bool ReadFromXml(System.Xml.XmlReader reader)
		{
			// Any value but "false", including a missing attribute, keeps the default true,
			// matching WriteToXml, which writes only "false".
			_dotNetCommandIsHost = reader.GetAttribute("dotNetCommandIsHost") != "false";
			_hostNames.Clear();

			// An empty element is consumed and leaves the host list empty.
			if (reader.IsEmptyElement) {
				reader.Read();
				return true;
			}

			reader.Read();
			// Host children fill the list, a nested Limit element goes to ReadLimitEnd, other
			// elements are skipped, and the first node that is not a start element is consumed and
			// ends the loop.
			while (!reader.EOF) {
				if (reader.IsStartElement()) {
					switch (reader.Name) {
						case "Host" :
							if( ! _hostNames.ReadFromXml(reader, null, "Host", "name", false))
								return false;
							break;
						case "Limit" :
							if( ! ReadLimitEnd(reader))
								return false;
							break;
						default:
							reader.Skip();
							break;
					}
				}
				else {
					reader.Read();
					break;
				}
			}

			return true;
		}

		protected override bool WriteToXml(XmlWriter writer, LicenseSigner signing)
		{
			if(!_dotNetCommandIsHost)
				writer.WriteAttributeString("dotNetCommandIsHost", "false");

			_hostNames.WriteToXml(writer, null, "Host", "name");
			return true;
		}

		/// <summary>
		/// The host list is frozen too, so it keeps in step with the limit's read-only state.
		/// </summary>
		internal override protected void MakeReadOnly()
		{
			base.MakeReadOnly();
			_hostNames.MakeReadOnly();
		}
	}

	[Serializable()]
	internal class DesigntimeLimit : DesigntimeOrRuntimeLimit
	{
		public DesigntimeLimit() : base()
		{
		}

		public override string Description
		{
			get
			{
				return ResourceStrings.GetString("M_DesigntimeLimitDescription");
			}
		}

		public override string Name
		{
			get
			{
				return "Designtime"; // don't localize
			}
		}

		public override ValidationResult Validate(SecureLicenseContext context)
		{
			// Inside a host the base checks decide; elsewhere E_DesigntimeOnly is reported.
			if(IsHostProcess(context))
				return base.Validate(context);
			return context.ReportError("E_DesigntimeOnly", this, null, ErrorSeverity.Low);
		}

		/// <summary>
		/// Peek denies outside a host so callers see the same answer Validate would give.
		/// </summary>
		public override PeekResult Peek(SecureLicenseContext context)
		{
			if( ! IsHostProcess(context))
				return PeekResult.Denied;
			return base.Peek(context);
		}
	}

    [Serializable()]
	internal class RuntimeLimit : DesigntimeOrRuntimeLimit
	{
		public RuntimeLimit() : base()
		{
		}

		public override string Description
		{
			get
			{
				return ResourceStrings.GetString("M_RuntimeLimitDescription");
			}
		}

		public override string Name
		{
			get
			{
				return "Runtime"; // don't localize
			}
		}

		public override ValidationResult Validate(SecureLicenseContext context)
		{
			// The reverse of DesigntimeLimit: host processes get E_RuntimeOnly.
			if( ! IsHostProcess(context))
				return base.Validate(context);
			return context.ReportError("E_RuntimeOnly", this, null, ErrorSeverity.Low);
		}

		public override PeekResult Peek(SecureLicenseContext context)
		{
			// A host process is denied at peek time, matching Validate.
			if(IsHostProcess(context))
				return PeekResult.Denied;
			return base.Peek(context);
		}
    }
}
