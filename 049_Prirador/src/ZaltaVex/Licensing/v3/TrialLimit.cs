/*
 * Holds a trial limit shown as a GUI form: its terms, purchase link, image resources, visibility
 * mode and continue delay. Each setter first calls CheckNotReadOnly and raises a change
 * notification only when the value actually differs. Validate first tries web registration, then
 * returns Invalid with E_TrialExpired when the base peek is Denied or Pending. Peek maps the
 * visibility mode onto the base result. The settings round-trip as XML attributes before the base
 * class and base64 chain are read or written.
 */
using System;
using ZaltaVex.Licensing.v3;
using System.Xml;
using System.Xml.Serialization;

namespace ZaltaVex.Licensing.v3 {
	[Serializable]
	class TrialLimit : SuperFormLimit, IPurchaseLimit {
		string _terms;
		string _purchaseUrl;
		string _infoResource;
		string _bitmapResource;
		string _logoResource;
		int _continueDelay;
		bool _hideExtendButton;
		/// <summary>
		/// Default2 makes Peek return Pending without consulting the base, and it is omitted from
		/// XML.
		/// </summary>
		FormVisibility _shouldShowForm = FormVisibility.Default2;
		/// <summary>
		/// These true defaults match ReadFromXml, which treats an absent attribute as anything but
		/// "false", and WriteToXml, which writes only "false".
		/// </summary>
		bool _showOnce = true;
		bool _showRegisterIfAvailable = true;
		bool _dontShowIfFormAlreadyShown = true;

		public TrialLimit() {}

		public string Terms {
			get { return _terms; }
			set {
				CheckNotReadOnly();
				if (_terms == value) return;
				_terms = value;
				OnLimitChanged("Terms");
			}
		}

		public string PurchaseUrl {
			get { return _purchaseUrl; }
			set {
				CheckNotReadOnly();
				if (_purchaseUrl == value) return;
				CodeCodec.CheckUri(value, true);
				_purchaseUrl = value;
				OnLimitChanged("PurchaseUrl");
			}
		}

		public string InfoResource {
			get { return _infoResource; }
			set {
				CheckNotReadOnly();
				if (_infoResource == value) return;
				CodeCodec.CheckUri(value, true);
				_infoResource = value;
				OnLimitChanged("InfoResource");
			}
		}

		public FormVisibility ShouldShowForm {
			get { return _shouldShowForm; }
			set {
				CheckNotReadOnly();
				if (_shouldShowForm == value) return;
				_shouldShowForm = value;
				OnLimitChanged("ShouldShowForm");
			}
		}

		public bool ShowOnce {
			get { return _showOnce; }
			set {
				CheckNotReadOnly();
				if (_showOnce == value) return;
				_showOnce = value;
				OnLimitChanged("ShowOnce");
			}
		}

		public string BitmapResource {
			get { return _bitmapResource; }
			set {
				CheckNotReadOnly();
				if (_bitmapResource == value) return;
				CodeCodec.CheckUri(value, true);
				_bitmapResource = value;
				OnLimitChanged("BitmapResource");
			}
		}

		public string LogoResource {
			get { return _logoResource; }
			set {
				CheckNotReadOnly();
				if (_logoResource == value) return;
				CodeCodec.CheckUri(value, true);
				_logoResource = value;
				OnLimitChanged("LogoResource");
			}
		}

		public bool ShowRegisterIfAvailable {
			get { return _showRegisterIfAvailable; }
			set {
				CheckNotReadOnly();
				if (_showRegisterIfAvailable == value) return;
				_showRegisterIfAvailable = value;
				OnLimitChanged("ShowRegisterIfAvailable");
			}
		}

		public int ContinueDelay {
			get { return _continueDelay; }
			set {
				CheckNotReadOnly();
				ArgumentGuard.CheckMinimum(value, 0, "ContinueDelay");
				if (_continueDelay == value) return;
				_continueDelay = value;
				OnLimitChanged("ContinueDelay");
			}
		}

		public bool HideExtendButton {
			get { return _hideExtendButton; }
			set {
				CheckNotReadOnly();
				if (_hideExtendButton == value) return;
				_hideExtendButton = value;
				OnLimitChanged("HideExtendButton");
			}
		}

		public override string Description {
			get { return ResourceStrings.ExtractString("M_TrialLimitDescription", new object[0]); }
		}
		public override string Name {
			get { return "Trial"; }
		}

		public bool DontShowIfFormAlreadyShown {
			get { return _dontShowIfFormAlreadyShown; }
			set {
				CheckNotReadOnly();
				if (_dontShowIfFormAlreadyShown == value) return;
				_dontShowIfFormAlreadyShown = value;
				OnLimitChanged("DontShowIfFormAlreadyShown");
			}
		}

		public override bool IsGui { get { return true; } }

		public override ValidationResult Validate(SecureLicenseContext context) {
			// For web requests that allow registration, the current license's registration limit
			// is run with the context's license values. Retry stores an unlock time, and OK or
			// Canceled return immediately after a warning. Any other result falls through to the
			// trial check.
			if (context.IsWebRequest && context.Options.AllowRegistration) {
				base.IsRegistering = true;
				RegistrationLimit rl = License.Current.GetLimit(typeof(RegistrationLimit), true) as RegistrationLimit;
				ValidationResult result = rl.Register(context, true, context.Options.LicenseValues);

				switch (result) {
					case ValidationResult.Retry:
						LicenseManager2.StoreUnlockTime();
						return result;
					case ValidationResult.Canceled:
					case ValidationResult.OK:
						context.ReportWarning("Invalid serial number", this, new object[0]);
						return result;
				}
			}

			// IsContinuable fails on a Denied or Pending base peek, so an expired trial returns
			// Invalid here without reaching base validation.
			if (!IsContinuable(context)) {
				context.ReportWarning("E_TrialExpired", this, new object[0]);
				return ValidationResult.Invalid;
			}

			return base.Validate(context);
		}

		/// <summary>
		/// Always returns the base peek unchanged, and Default2 always returns Pending. For the
		/// other modes, a determinate base result becomes Pending under ShowDialogIfExpired and
		/// passes through otherwise. Indeterminate becomes Pending only under
		/// ShowDialogIfNotExpired. For example, ShowDialogIfExpired with a base of Denied gives
		/// Pending, and with Indeterminate gives Indeterminate.
		/// </summary>
		public override PeekResult Peek(SecureLicenseContext context) {
			switch (_shouldShowForm) {
				case FormVisibility.Always:
					return base.Peek(context);
				case FormVisibility.Default2:
					return PeekResult.Pending;
			}

			PeekResult baseClock = base.Peek(context);
			switch (baseClock) {
				case PeekResult.Indeterminate:
					break;
				default:
					if (_shouldShowForm == FormVisibility.ShowDialogIfExpired)
						return PeekResult.Pending;
					else
						return baseClock;
			}

			switch (_shouldShowForm) {
				case FormVisibility.ShowDialogIfNotExpired:
					return PeekResult.Pending;
			}

			return baseClock;
		}
		/// <summary>
		/// Fields are reassigned from attributes on every read, so the flag, delay and visibility
		/// fields fall back to their defaults when an attribute is missing. Terms is read as plain
		/// text, while the link and resource attributes go through SingleDecrypt.
		/// </summary>
		protected override bool ReadFromXml(XmlReader reader) {
			_terms = reader.GetAttribute("terms");
			_purchaseUrl = ConfigValueParser.SingleDecrypt(reader.GetAttribute("purchaseUrl"));
			_infoResource = ConfigValueParser.SingleDecrypt(reader.GetAttribute("infoResource"));
			_bitmapResource = ConfigValueParser.SingleDecrypt(reader.GetAttribute("bitmapResource"));
			_logoResource = ConfigValueParser.SingleDecrypt(reader.GetAttribute("logoResource"));
			string str = reader.GetAttribute("shouldShowForm");
			// The visibility is stored as the enum's integer value, the same form WriteToXml
			// writes.
			_shouldShowForm = str == null ? FormVisibility.Default2 : (FormVisibility)ConfigValueParser.StringToInt32(str);
			_showOnce = reader.GetAttribute("showOnce") != "false";
			_hideExtendButton = reader.GetAttribute("hideExtendButton") == "true";
			_dontShowIfFormAlreadyShown = reader.GetAttribute("dontShowIfFormAlreadyShown") != "false";
			_showRegisterIfAvailable = reader.GetAttribute("showRegisterIfAvailable") != "false";
			string delay = reader.GetAttribute("continueDelay");
			if (delay != null)
				_continueDelay = ConfigValueParser.StringToInt32(delay);
			else
				_continueDelay = 0;

			// After the attributes, the base class reads its part and then the base64 chain;
			// either returning false fails the whole read.
			if (!base.ReadFromXml(reader)) return false;
			return ReadFromBase64Chain(reader);
		}

		protected override bool WriteToXml(XmlWriter writer, LicenseSigner signing) {
			// Only non-default values are written, and the matching ReadFromXml branches restore
			// each default when an attribute is absent.
			if (_terms != null)
				writer.WriteAttributeString("terms", _terms);

			if (_shouldShowForm != FormVisibility.Default2)
				writer.WriteAttributeString("shouldShowForm", ((int)_shouldShowForm).ToString());

			if (_hideExtendButton)
				writer.WriteAttributeString("hideExtendButton", "true");

			if (!_showOnce)
				writer.WriteAttributeString("showOnce", "false");

			if (_purchaseUrl != null)
				writer.WriteAttributeString("purchaseUrl", ConfigValueParser.SingleEncrypt(_purchaseUrl));

			if (_infoResource != null)
				writer.WriteAttributeString("infoResource", ConfigValueParser.SingleEncrypt(_infoResource));

			if (_bitmapResource != null)
				writer.WriteAttributeString("bitmapResource", ConfigValueParser.SingleEncrypt(_bitmapResource));

			if (_logoResource != null)
				writer.WriteAttributeString("logoResource", ConfigValueParser.SingleEncrypt(_logoResource));

			if (!_showRegisterIfAvailable)
				writer.WriteAttributeString("showRegisterIfAvailable", "false");
			if (_continueDelay != 0)
				writer.WriteAttributeString("continueDelay", _continueDelay.ToString());
			if (!_dontShowIfFormAlreadyShown)
				writer.WriteAttributeString("dontShowIfFormAlreadyShown", "false");

			return base.WriteToXml(writer, signing);
		}

		public bool IsContinuable(SecureLicenseContext c) {
			// Uses the base class's Peek, not this override, so the form-visibility mapping does
			// not affect the answer. A Pending result counts as not continuable, the same as
			// Denied.
			switch (base.Peek(c)) {
				case PeekResult.Denied:
				case PeekResult.Pending:
					return false;
				default:
					return true;
			}
		}
	}
}
