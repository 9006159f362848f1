/*
 * Gates a license on its update state: while Peek reports anything but Invalid or Expired, the
 * check passes through to the base limit, and after that it fails with a beta-expired report. With
 * the form flag on, the first such failure that needs a license check marks the context trusted.
 * The message, update URL and flags round-trip through XML attributes that are written only when
 * set.
 */
using System;
using System.Xml;

namespace ZaltaVex.Licensing.v3
{
	[Serializable]
	internal class BetaLimit : SuperFormLimit
	{
		#region Fields
		
		/// <summary>
		/// Set after the first expired check that showed the form; later such checks in the same
		/// instance go to base.Validate instead of marking the context trusted again.
		/// </summary>
		private bool _shown;
		private string _updateUrl;
		private bool _browseUpdate;
		private string _message;
		/// <summary>
		/// Defaults to true for a new limit, but ReadFromXml sets it false whenever the
		/// shouldShowForm attribute is absent.
		/// </summary>
		private bool _shouldShowForm = true;
		
		#endregion

		#region Constructors
		
		public BetaLimit()
		{
		}
		
		#endregion

		#region Properties
		
		public string UpdateUrl
		{
			get { return _updateUrl; }
			set
			{
				// BeginLicenseEdit runs before the equality test, so it is called even when the
				// assigned URL is unchanged; a new URL is validated before it is stored.
				BeginLicenseEdit();
				if (_updateUrl != value)
				{
					Encoder.ValidateUrl(value, true);
					_updateUrl = value;
					RaisePropertyChanged("UpdateUrl");
				}
			}
		}
		
		public bool BrowseUpdate
		{
			get { return _browseUpdate; }
			set
			{
				BeginLicenseEdit();
				if (_browseUpdate != value)
				{
					_browseUpdate = value;
					RaisePropertyChanged("BrowseUpdate");
				}
			}
		}
		
		public string Message
		{
			get { return _message; }
			set
			{
				BeginLicenseEdit();
				if (_message != value)
				{
					_message = value;
					RaisePropertyChanged("Message");
				}
			}
		}

		public bool ShouldShowForm
		{
			get { return _shouldShowForm; }
			set
			{
				BeginLicenseEdit();
				if (_shouldShowForm != value)
				{
					_shouldShowForm = value;
					RaisePropertyChanged("ShouldShowForm");
				}
			}
		}
		
		public override string Description
		{
			get { return ResourceStrings.GetString("M_BetaLimitDescription"); }
		}
		
		public override string Name
		{
			get { return "Beta"; }
		}
		
		public override bool IsGui
		{
			get
			{
				if (_shouldShowForm)
					return true;
				return base.IsGui;
			}
		}
		
		#endregion

		#region Methods
		
		public override ValidationResult Validate(SecureLicenseContext context)
		{
			if (IsAllowedByState(context))
				return base.Validate(context);

			// On the first expired check that requires a license check, the context is marked
			// trusted and the method still falls through to report the failure; on any later one
			// base.Validate decides instead.
			if (_shouldShowForm && context.RequiresLicenseCheck)
			{
				if (_shown)
					return base.Validate(context);
				context.IsTrusted = true;
				_shown = true;
			}

			// A custom message replaces the built-in errors and is reported as a low-severity
			// warning; otherwise the error text includes the update URL when one is set.
			if (_message != null)
			{
				context.ReportWarning(_message, this, ErrorSeverity.Low);
				return ValidationResult.Invalid;
			}
			if (_updateUrl != null)
				context.ReportError("E_BetaExpiredUrl", this, null, ErrorSeverity.Low, _updateUrl);
			else
				context.ReportError("E_BetaExpired", this, null, ErrorSeverity.Low);
			return ValidationResult.Invalid;
		}
		
		protected override bool ReadFromXml(XmlReader reader)
		{
			string value = reader.GetAttribute("browseUpdate");
			switch (value)
			{
				case "true":
					_browseUpdate = true;
					break;
				default:
					_browseUpdate = false;
					break;
			}
			
			value = reader.GetAttribute("shouldShowForm");
			if (value != null && value == "true")
				_shouldShowForm = true;
			else
				_shouldShowForm = false;
			
			_updateUrl = ConfigValues.DecodeUrl(reader.GetAttribute("updateUrl"));
			_message = reader.GetAttribute("message");
			
			return base.ReadFromXml(reader) && ReadChildren(reader);
		}
		
		protected override bool WriteToXml(XmlWriter writer, SerializationMode signing)
		{
			LicenseGuard.RequireNotNull(writer, "writer");
			
			if (_updateUrl != null)
				writer.WriteAttributeString("updateUrl", ConfigValues.EncodeUrl(_updateUrl));

			if (_browseUpdate)
			{
				writer.WriteAttributeString("browseUpdate", "true");
			}
			
			if (_shouldShowForm)
			{
				writer.WriteAttributeString("shouldShowForm", "true");
			}
			
			if (_message != null)
				writer.WriteAttributeString("message", _message);
			return base.WriteToXml(writer, signing);
		}
		
		public bool IsAllowedByState(SecureLicenseContext context)
		{
			switch (base.Peek(context))
			{
				case UpdateLevel.Invalid:
				case UpdateLevel.Expired:
					return false;
				default:
					return true;
			}
		}
		
		#endregion
	}
}
