/*
 * Restricts a license to the kinds of host process it may run in, held as a ServiceTypes bit set
 * in Allowed plus an optional list of executable names. GetServiceType classifies the current
 * process, checking the name list before the LicenseContext flags. CheckServiceAllowed intersects
 * that type with Allowed and can record an error message. Validate reports errors and reaches the
 * base checks only on a match, while Peek checks silently. Allowed and the names are persisted
 * through WriteToXml and ReadFromXml.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Reflection;
using System.Collections.Specialized;

namespace ZaltaVex.Licensing.v3
{
	/// <summary>
	/// Contains information about what contexts in which a production can be used.
	/// </summary>
	[Serializable]
	internal class ServiceLimit : Limit
	{
		/// <summary>
		/// Change events from the name list are forwarded by ServiceNames_Changed, so edits to the
		/// list raise the same kind of notification as a property change.
		/// </summary>
		StringCollection _names;
		ServiceTypes _allowed;
		
		public ServiceLimit()
		{
			_names = new StringCollection();
			_names.Changed += new LicenseChangedEventHandler(ServiceNames_Changed);
		}

		void ServiceNames_Changed(object sender, ValidationEventArgs e)
		{
			NotifyChange(sender, "ServiceNames", e);
		}

        /// <summary>
        /// Gets a list of custom command-line executable names allowed for the <b>Allowed</b>
        /// property setting of <b>ServiceTypes.Custom.</b>
        /// </summary>
		public StringCollection ServiceNames
		{
			get { return _names; }
		}

		/// <summary>
        /// Gets or sets the appilcation contexts in which a production will license.
		/// </summary>
		public ServiceTypes Allowed
		{
			get { return _allowed; }
			set
			{
				AssertNotReadonly();
				if (_allowed == value)
					return;
				_allowed = value;
				OnChanged("Allowed");
			}
		}
	
		public override string Description
		{
			get { return ResourceStrings.GetString("M_ServiceLimitDescription"); }
		}

		public override string Name
		{
			get { return "Service"; }
		}

		public override string SummaryText
		{
			get { return _allowed.ToString(); }
		}
				
		/// <summary>
		/// A listed name matches the entry assembly's file name without extension, ignoring case,
		/// either exactly or followed by .exe; a process named tool matches both Tool and TOOL.EXE.
		/// Name matches are checked before the context flags, so a listed NT service reports
		/// Custom.
		/// </summary>
		protected ServiceTypes GetServiceType(LicenseContext context)
		{
			if (_names.Count > 0)
			{
				Assembly asm = Assembly.GetEntryAssembly();
				string myFile = null;
				if (asm != null)
					myFile = Path.GetFileNameWithoutExtension(asm.Location);
				// With no entry assembly or an empty location, the first command-line argument is
				// used instead. An empty argument becomes null so no name is compared, and an
				// exception leaves the earlier value in place.
				if (myFile == null || myFile.Length == 0)
				{
					try
					{
						myFile = Environment.GetCommandLineArgs()[0];
						if (myFile != null && myFile.Length == 0)
							myFile = null;
						else
							myFile = Path.GetFileNameWithoutExtension(myFile);
					}
					catch{}
				}
				if (myFile != null)
					foreach (string str in _names)
					{
						if (string.Compare(str, myFile, true) == 0)
							return ServiceTypes.Custom;
						if (str.Length > 4 && string.Compare(str, str.Length - 4, ".exe", 0, 4, true) == 0 &&
							str.Length - 4 == myFile.Length &&
							string.Compare(str, 0, myFile, 0, myFile.Length, true) == 0)
							return ServiceTypes.Custom;
					}
			}
			// The context flags are checked only when no listed name matched; a web application
			// with a web context counts as WebServer and without one as XmlWebService.
			if (context.IsNTService)
				return ServiceTypes.NTService;
			else if (context.IsWebApplication)
			{
				if (context.GetWebContext() != null)
					return ServiceTypes.WebServer;
				else
					return ServiceTypes.XmlWebService;
			}
			return ServiceTypes.NotService;
		}

		protected bool CheckServiceAllowed(LicenseContext context, bool reportErrors)
		{
			// ServiceTypes is used as flags here: a single bit shared by the detected type and
			// Allowed is enough to pass.
			if ((GetServiceType(context) & _allowed) != 0)
				return true;
			if (reportErrors)
			{
				// The message depends on Allowed: it is exactly NotService, or it lacks the
				// NotService bit so only the listed server kinds are accepted, or it mixes
				// NotService with kinds that exclude this process.
				if (_allowed == ServiceTypes.NotService)
					context.SetMessage("E_CannotUseOnServerOrService", this);
				else if ((_allowed & ServiceTypes.NotService) == 0)
					context.SetMessage("E_MustUseOnServerOrService", this, LicenseXmlHelper.FormatValue(_allowed, null));
				else
					context.SetMessage("E_ServerOrServiceMismatch", this);
			}
			return false;
		}
		
		public override ValidationResult Validate(LicenseContext context)
		{
			if (CheckServiceAllowed(context, true))
				return base.Validate (context);
			return ValidationResult.Invalid;
		}
		
		public override ConnectionMode Peek(LicenseContext context)
		{
			// A mismatch reports Online without recording any message; only Validate records the
			// error.
			if (!CheckServiceAllowed(context, false))
				return ConnectionMode.Online;
			return base.Peek (context);
		}

		protected override bool WriteToXml(XmlWriter writer, SourceMode signing)
		{
			if (_allowed != 0)
				writer.WriteAttributeString("allowed", ((int)_allowed).ToString());
			_names.WriteToXml(writer, null, "Service", "name");
			return true;
		}
		
		protected override bool ReadFromXml(XmlReader reader)
		{
			// The name list is cleared first, so reading replaces the names rather than appending,
			// and a missing allowed attribute resets Allowed to NotSet.
			_names.Clear();
			string val = reader.GetAttribute("allowed");
			if (val != null)
				_allowed = (ServiceTypes)LicenseXmlHelper.ParseInt(val);
			else
				_allowed = ServiceTypes.NotSet;
			if (reader.IsEmptyElement)
			{
				reader.Read();
				return true;
			}
			// Children are read until the first end tag, which is consumed so the reader ends
			// after this element. Service entries fill the name list, Limit children go to
			// ReadChildLimit, and others are skipped; any failing child read fails the whole read.
			reader.Read();
			while (!reader.EOF)
			{
				if (reader.IsStartElement())
					switch (reader.Name)
					{
						case "Service":
							if (!_names.ReadFromXml(reader, null, "Service", "name", false))
								return false;
							break;
						case "Limit":
							if (!ReadChildLimit(reader))
								return false;
							break;
						default:
							reader.Skip();
							break;
					}
				else
				{
					reader.Read();
					break;
				}
			}
			return true;
		}
	}
}
