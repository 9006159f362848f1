/*
 * Beta-expiry limit: it defers to the base limit while the base Peek result is neither Deny nor
 * No. After that it reports an expiry message, and when a form may be shown it sets
 * context.Reference once before reporting. UpdateUrl and Message customize the message, and the
 * settings round-trip through XML with the URL stored encrypted.
 */
using System;
using System.Xml;

using ZaltaVex.Licensing.v3;

namespace ZaltaVex.Licensing.v3
{
	[Serializable()]
	internal class BetaLimit : SuperFormLimit
	{
		/// <summary>
		/// Set the first time the form path is taken; later validations of this instance then go
		/// straight to the base check.
		/// </summary>
		private bool _shown;

		private string _updateUrl;
		private bool _browseUpdate;
		private string _message;
		private bool _shouldShowForm = true;
		public BetaLimit()
		{
		}
		public string UpdateUrl
		{
			get { return _updateUrl; }
			set
			{
				CheckReadWrite();
				if (_updateUrl != value)
				{
					// The URL is checked before it is stored.
					CryptoUtils.CheckUrl(value, true);
					_updateUrl = value;
                    this.OnChanged("UpdateUrl");
				}
			}
		}
		public bool BrowseUpdate
		{
			get { return _browseUpdate; }
			set
			{
				CheckReadWrite();
				if (_browseUpdate != value)
				{
					_browseUpdate = value;
                    this.OnChanged("BrowseUpdate");
				}
			}
		}
		public string Message
		{
			get { return _message; }
			set
			{
				CheckReadWrite();
				if (_message != value)
				{
					_message = value;
                    this.OnChanged("Message");
				}
			}
		}
		public bool ShouldShowForm
		{
			get { return _shouldShowForm; }
			set
			{
				CheckReadWrite();
				if (_shouldShowForm != value)
				{
					_shouldShowForm = value;
                    this.OnChanged("ShouldShowForm");
				}
			}
		}
		public override string Description
		{
			get { return Resources.GetMessage("M_BetaLimitDescription"); }
		}
		public override string Name
		{
			get { return "Beta"; }
		}
		public override bool IsGui
		{
			get
			{
				// Showing the form makes this limit a GUI limit regardless of the base.
				if (_shouldShowForm)
					return true;
				else
					return base.IsGui;
			}
		}
		public override ValidationResult Validate(ValidationContext context)
		{
			// While the beta period is still open, the base check decides.
			if (IsStillValid(context))
				return base.Validate(context);

			if (_shouldShowForm && context.CanShowWindows)
			{
				if (_shown)
					return base.Validate(context);

				context.Reference = true;
				_shown = true;
			}
			// A custom message wins, then E_BetaExpired without a URL, then E_BetaExpiredUrl with
			// the URL.
			if (_message != null)
				context.AddError(_message, this, ErrorSeverity.Low);
			else if (_updateUrl == null)
				context.AddErrorFormat("E_BetaExpired", this, null, ErrorSeverity.Low);
			else
				context.AddErrorFormat("E_BetaExpiredUrl", this, null, ErrorSeverity.Low, _updateUrl);
			return ValidationResult.Invalid;
		}
		protected override bool ReadFromXml(XmlReader reader)
		{
			string val;
			val = reader.GetAttribute("browseUpdate");
			if (val != null && val == "true")
				this._browseUpdate = true;
			else
				this._browseUpdate = false;

			// An absent attribute yields false even though the field defaults to true; WriteXml
			// writes it only when true, so round trips keep the value.
			val = reader.GetAttribute("shouldShowForm");
			if (val != null && val == "true")
				this._shouldShowForm = true;
			else
				this._shouldShowForm = false;


			// Paired with FromStringToEncrypted in WriteXml; the URL is never stored in plain
			// text.
			this._updateUrl = Converter.ToDecryptedString(reader.GetAttribute("updateUrl"));

			this._message = reader.GetAttribute("message");

			if (!base.ReadFromXml(reader)) return false;

			return ReadCustom(reader);
		}

		protected override bool WriteToXml(XmlWriter writer, ActivationState signing)
		{
			Environment2.CheckNotNull(writer, "writer");

			if (_updateUrl != null)
				writer.WriteAttributeString("updateUrl", Converter.FromStringToEncrypted(_updateUrl));

			if (_browseUpdate)
				writer.WriteAttributeString("browseUpdate", "true");

			if (_shouldShowForm)
				writer.WriteAttributeString("shouldShowForm", "true");

			if (_message != null)
				writer.WriteAttributeString("message", _message);
			return base.WriteToXml(writer, signing);
		}

		public bool IsStillValid(ValidationContext context)
		{
			// Only Deny and No count as expired; any other peek state is still valid.
			PeekState state = base.Peek(context);
			if (state == PeekState.Deny || state == PeekState.No)
				return false;
			return true;
		}


	}
}
