/*
 * Beta-expiry limit that lets validation through to its SuperFormLimit base while the base Peek
 * reports the license active, and otherwise returns Invalid with a custom message, a plain expiry
 * error, or an expiry error naming the update URL. When ShouldShowForm is set and the context
 * skips the license check, the first expired validation locks the context and marks the instance
 * as shown, and later validations go straight to the base class. Update URL, browse flag, form
 * flag and message round-trip through XML attributes before the base class reads and writes its
 * own data.
 */
using System;
using System.Text;
using System.Xml;

namespace ZaltaVex.Licensing.v3
{
	[Serializable()]
	internal class BetaLimit : SuperFormLimit
	{
		/// <summary>
		/// Set on the first expired validation that takes the form path, so the context is locked
		/// only once per instance.
		/// </summary>
		private bool _shown = false;

		public BetaLimit() : base()
		{
		}

		#region Properties
		private string _updateUrl;
		private bool _browseUpdate;
		private string _message;
		private bool _shouldShowForm = true;

		public string UpdateUrl
		{
			get
			{
				return _updateUrl;
			}
			set
			{
				CheckReadOnly();
				if(_updateUrl != value)
				{
					// The URL is validated only when it changes, and before it is stored.
					CodeCodec.ValidateUrl(value, true);
					_updateUrl = value;
					OnPropertyChanged("UpdateUrl");
				}
			}
		}

		public bool BrowseUpdate
		{
			get
			{
				return _browseUpdate;
			}
			set
			{
				CheckReadOnly();
				if(_browseUpdate != value)
				{
					_browseUpdate = value;
					OnPropertyChanged("BrowseUpdate");
				}
			}
		}

		public string Message
		{
			get
			{
				return _message;
			}
			set
			{
				CheckReadOnly();
				if(_message != value)
				{
					_message = value;
					OnPropertyChanged("Message");
				}
			}
		}

		public bool ShouldShowForm
		{
			get
			{
				return _shouldShowForm;
			}
			set
			{
				CheckReadOnly();
				if(_shouldShowForm != value)
				{
					_shouldShowForm = value;
					OnPropertyChanged("ShouldShowForm");
				}
			}
		}

		public override string Description
		{
			get
			{
				return ResourceStrings.GetString("M_BetaLimitDescription");
			}
		}

		public override string Name
		{
			get
			{
				return "Beta"; // don't localize
			}
		}

		public override bool IsGui
		{
			get
			{
				// Showing the form makes the limit a GUI limit whatever the base class says.
				if(_shouldShowForm)
					return true;
				return base.IsGui;
			}
		}

		#endregion

		#region Methods

		public override ValidationResult Validate(SecureLicenseContext context)
		{
			if(IsActive(context))
				return base.Validate(context);

			// Takes effect only once, for a skipped license check; otherwise expiry falls through
			// to the error reporting below.
			if(_shouldShowForm && context.IsLicenseCheckSkipped)
			{
				if(_shown)
					return base.Validate(context);

				context.IsLocked = true;
				_shown = true;
			}

            // Priority is message, then missing URL, then URL: with no message and a URL set,
            // E_BetaExpiredUrl is reported with the URL as its argument.
            if (_message != null)
            {
                context.ReportWarning(_message, this, ErrorSeverity.Low);
                return ValidationResult.Invalid;
            }
            else if (_updateUrl == null)
            {
                context.ReportError("E_BetaExpired", this, null, ErrorSeverity.Low);
                return ValidationResult.Invalid;
            }
            else
            {
                context.ReportError("E_BetaExpiredUrl", this, null, ErrorSeverity.Low, _updateUrl);
                return ValidationResult.Invalid;
            }
		}

		protected override bool ReadFromXml(XmlReader reader)
		{
			// Only the exact text "true" turns these flags on, so a limit read from XML without
			// shouldShowForm does not show the form, though a newly constructed one does.
			_browseUpdate = (reader.GetAttribute("browseUpdate") == "true");
			string showAttr = reader.GetAttribute("shouldShowForm");
			if(showAttr != null && showAttr == "true")
				_shouldShowForm = true;
			else
				_shouldShowForm = false;

			// Unescaping mirrors the EscapeUrl call in WriteToXml.
			_updateUrl = ConfigValueParser.UnescapeUrl(reader.GetAttribute("updateUrl"));
			_message = reader.GetAttribute("message");

			// Base data is read before SkipLimitEnd moves past the end of this limit.
			if( ! base.ReadFromXml(reader))
				return false;

			return SkipLimitEnd(reader);
		}

		protected override bool WriteToXml(XmlWriter writer, LicenseSigner signing)
		{
			// Only settings that differ from "off" or null are written, so ReadFromXml restores
			// them from absent attributes.
			ArgumentGuard.NotNull(writer, "writer");
			if(_updateUrl != null)
				writer.WriteAttributeString("updateUrl", ConfigValueParser.EscapeUrl(_updateUrl));
			if(_browseUpdate)
				writer.WriteAttributeString("browseUpdate", "true");
			if(_shouldShowForm)
				writer.WriteAttributeString("shouldShowForm", "true");
			if(_message != null)
				writer.WriteAttributeString("message", _message);
			return base.WriteToXml(writer, signing);
		}

		public bool IsActive(SecureLicenseContext context)
		{
			// Denied and Pending both count as expired; any other peek result lets Validate defer
			// to the base class.
			switch(base.Peek(context)) {
				case PeekResult.Denied:
				case PeekResult.Pending:
					return false;
				default:
					return true;
			}
		}

		#endregion
	}
}
