/*
 * Trial limit that can show a trial form, remembers that the form was shown, and fails validation
 * once the trial has ended. For a web request carrying RegisterNow, Validate first hands the
 * registration to the license's RegistrationLimit. Then, when a Windows form may be shown and
 * ResolveShouldShowForm agrees, it turns the form's answer into a result. Otherwise it checks
 * IsTrialActive, which treats a base Peek result of Invalid or NeedsUser as expired.
 * ShouldShowForm steers both ResolveShouldShowForm and Peek, and the persisted ShownOnce flag lets
 * FirstTimeAndExpires show the form on the first run. Display and purchase settings are saved and
 * loaded as XML attributes, and each is written only when it differs from its default.
 */
using SerializationContext = ZaltaVex.Licensing.v3.LicenseSaveType;
using ValidationContext = ZaltaVex.Licensing.v3.SecureLicenseContext;
using System;
using System.ComponentModel;
using System.Xml;
namespace ZaltaVex.Licensing.v3
{
	/// <summary>
	///    A limit that depicts the start of a trial and the end of a trial.
	/// </summary>
	/// <remarks>
	///    The trial limit works similar to the <see cref="ZaltaVex.Licensing.v3.TimeLimit">TimeLimit</see>.
	/// </remarks>
	[Serializable()]
	public class TrialLimit : SuperFormLimit, IPurchaseLimit
	{
		private string terms;
		/// <summary>
		/// Always is the default. ReadFromXml falls back to it, and WriteToXml omits it.
		/// </summary>
		private ShowFormOption formOption = ShowFormOption.Always;
		/// <summary>
		/// With ShowFormOption.Always, true hides the form once FormShown is set.
		/// </summary>
		private bool showOnce = true;
		private string m_PurchaseUrl;
		private string m_InfoResource;
		private string m_BitmapResource;
		private string m_LogoResource;
		private bool m_ShowRegisterIfAvailable = true;
		/// <summary>
		/// When true, a form already shown in this context suppresses the trial form and allows the
		/// failure report to be skipped.
		/// </summary>
		private bool m_DontShowIfFormAlreadyShown = true;
		/// <summary>
		/// Kept non-negative by the ContinueDelay setter.
		/// </summary>
		private int m_ContinueDelay;
		private bool m_HideExtendButton;

		/// <summary>
		/// Initializes a new instance of the TrialLimit class.
		/// </summary>
		public TrialLimit() : base()
		{
		}
		/// <summary>
		///     The terms to displayed on the toolbox when retrieving an online registration key.
		/// </summary>
		/// <value>HTML</value>
		public string Terms
		{
			get
			{
				return terms;
			}
			set
			{
				AssertNotReadOnly();
				if (terms != value)
				{
					terms = value;
					OnChanged("Terms");
				}
			}
		}

		/// <seealso cref="ZaltaVex.Licensing.v3.IPurchaseLimit.PurchaseUrl">IPurchaseLimit.PurchaseUrl</seealso>
		public string PurchaseUrl
		{
			get
			{
				return m_PurchaseUrl;
			}
			set
			{
				AssertNotReadOnly();
				if (m_PurchaseUrl != value)
				{
					// SharedToolbox.ValidateUrl runs before the field changes. The same pattern
					// applies to the other resource settings.
					SharedToolbox.ValidateUrl(value, true);
					m_PurchaseUrl = value;
					OnChanged("PurchaseUrl");
				}
			}
		}
		/// <seealso cref="ZaltaVex.Licensing.v3.IPurchaseLimit.InfoResource">IPurchaseLimit.InfoResource</seealso>
		public string InfoResource
		{
			get
			{
				return m_InfoResource;
			}
			set
			{
				AssertNotReadOnly();
				if (m_InfoResource != value)
				{
					SharedToolbox.ValidateUrl(value, true);
					m_InfoResource = value;
					OnChanged("InfoResource");
				}
			}
		}

		public ShowFormOption ShouldShowForm
		{
			get
			{
				return formOption;
			}
			set
			{
				AssertNotReadOnly();
				if (formOption != value)
				{
					formOption = value;
					OnChanged("ShouldShowForm");
				}
			}
		}
		public bool ShowOnce
		{
			get
			{
				return showOnce;
			}
			set
			{
				AssertNotReadOnly();
				if (showOnce != value)
				{
					showOnce = value;
					OnChanged("ShowOnce");
				}
			}
		}
		/// <seealso cref="ZaltaVex.Licensing.v3.IPurchaseLimit.BitmapResource">IPurchaseLimit.BitmapResource</seealso>
		public string BitmapResource
		{
			get
			{
				return m_BitmapResource;
			}
			set
			{
				AssertNotReadOnly();
				if (m_BitmapResource != value)
				{
					SharedToolbox.ValidateUrl(value, true);
					m_BitmapResource = value;
					OnChanged("BitmapResource");
				}
			}
		}
		/// <seealso cref="ZaltaVex.Licensing.v3.IPurchaseLimit.LogoResource">IPurchaseLimit.LogoResource</seealso>
		public string LogoResource
		{
			get
			{
				return m_LogoResource;
			}
			set
			{
				AssertNotReadOnly();
				if (m_LogoResource != value)
				{
					SharedToolbox.ValidateUrl(value, true);
					m_LogoResource = value;
					OnChanged("LogoResource");
				}
			}
		}
		/// <seealso cref="ZaltaVex.Licensing.v3.IPurchaseLimit.ShowRegisterIfAvailable">IPurchaseLimit.ShowRegisterIfAvailable</seealso>
		public bool ShowRegisterIfAvailable
		{
			get
			{
				return m_ShowRegisterIfAvailable;
			}
			set
			{
				AssertNotReadOnly();
				if (m_ShowRegisterIfAvailable != value)
				{
					m_ShowRegisterIfAvailable = value;
					OnChanged("ShowRegisterIfAvailable");
				}
			}
		}
		/// <summary>
		/// Gets or sets the continue delay.
		/// </summary>
		/// <value>Used to wait before showing the continue button.</value>
		/// <seealso cref="ZaltaVex.Licensing.v3.IPurchaseLimit.ContinueDelay">IPurchaseLimit.ContinueDelay</seealso>
		public int ContinueDelay
		{
			get
			{
				return m_ContinueDelay;
			}
			set
			{
				AssertNotReadOnly();
				// Values below zero are rejected by Check.GreaterThanEqual.
				Check.GreaterThanEqual(value, 0, "ContinueDelay");
				if (m_ContinueDelay != value)
				{
					m_ContinueDelay = value;
					OnChanged("ContinueDelay");
				}
			}
		}
		/// <summary>
		/// Gets or sets a value indicating whether to hide the extend button.
		/// </summary>
		public bool HideExtendButton
		{
			get
			{
				return m_HideExtendButton;
			}
			set
			{
				AssertNotReadOnly();
				if (m_HideExtendButton != value)
				{
					m_HideExtendButton = value;
					OnChanged("HideExtendButton");
				}
			}
		}
		/// <inheritdoc />
		public override string Description
		{
			get
			{
				return SR.GetString("M_TrialLimitDescription");
			}
		}
		/// <inheritdoc />
		public override string Name
		{
			get
			{
				return "Trial";
			}
		}
		public bool DontShowIfFormAlreadyShown
		{
			get
			{
				return m_DontShowIfFormAlreadyShown;
			}
			set
			{
				AssertNotReadOnly();
				if (m_DontShowIfFormAlreadyShown != value)
				{
					m_DontShowIfFormAlreadyShown = value;
					OnChanged("DontShowIfFormAlreadyShown");
				}
			}
		}
		/// <inheritdoc />
		public override bool IsGui
		{
			get
			{
				return true;
			}
		}

		/// <inheritdoc />
		public override ValidationResult Validate(ValidationContext context)
		{
			// For a web request, the registration data goes to the RegistrationLimit found in the
			// license. Retry creates the unlock time property and asks for a retry; Canceled or
			// Invalid reports a bad serial. Any other result falls through to the form and trial
			// checks.
			if (context.IsWebRequest && context.RequestInfo.RegisterNow)
			{
				FormShown = true;
				var registrationLimit = License.Limits.FindLimitByType(typeof (RegistrationLimit), true) as RegistrationLimit;
				var res = registrationLimit.Register(context, true, context.RequestInfo.RegistrationInfo);
				if (res == ValidationResult.Retry)
				{
					LicenseHelper.CreateUnlockTimeProperty();
					return res;
				}
				if (res == ValidationResult.Canceled || res == ValidationResult.Invalid)
				{
					context.ReportError("Invalid serial number", this);
					return res;
				}
			}
			// The form path of 044's TrialLimit: the user's answer decides.
			if (context.CanShowWindowsForm && ResolveShouldShowForm(context))
			{
				// The DEFAULT page becomes a TrialPanel unless CustomForm is set. If a form was
				// shown, ShownOnce is persisted for FirstTimeAndExpires.
				FormResult answer = ShowForm(context, "DEFAULT");
				if (FormShown)
					SetPersistentData("ShownOnce", true, PersistentDataLocationType.SharedOrUser);
				switch (answer)
				{
					case FormResult.Retry:
						return ValidationResult.Retry;
					case FormResult.Success:
						context.CanSkipFailureReport = true;
						return base.Validate(context);
					case FormResult.Failure:
					case FormResult.Closed:
						// Failure and Closed both count as declining the trial. Any answer not
						// listed here falls through to the trial-expiry check.
						context.CanSkipFailureReport = true;
						return context.ReportError("E_DidNotAcceptTrial", this);
				}
			}
			if (!this.IsTrialActive(context))
			{
				context.ReportError("E_TrialExpired", this);
				return ValidationResult.Invalid;
			}
			return base.Validate(context);
		}

		/// <summary>Whether the trial form is shown now (044's TrialLimit): Never wins, then a form already shown, Always, the first run, and the trial state.</summary>
		protected bool ResolveShouldShowForm(ValidationContext context)
		{
			// The checks are ordered, and the first match wins. Example: with FirstTimeAndExpires
			// and no stored ShownOnce, the form shows even during an active trial. Once ShownOnce
			// is stored, it shows only after expiry.
			if (formOption == ShowFormOption.Never)
				return false;
			if (m_DontShowIfFormAlreadyShown && context.HasFormBeenShown)
			{
				context.CanSkipFailureReport = true;
				return false;
			}
			// With showOnce set, Always shows the form only until FormShown becomes true.
			if (formOption == ShowFormOption.Always)
				return showOnce ? !FormShown : true;
			if (formOption == ShowFormOption.FirstTimeAndExpires && !(bool)GetPersistentData("ShownOnce", false, PersistentDataLocationType.SharedOrUser))
				return true;
			// While the trial is active, only BeforeExpires shows the form.
			if (IsTrialActive(context))
				return formOption == ShowFormOption.BeforeExpires;
			return formOption == ShowFormOption.AfterExpires || formOption == ShowFormOption.FirstTimeAndExpires;
		}

		internal override SuperFormPanel CreatePanel(string pageId, ValidationContext context)
		{
			if (CustomForm == null && pageId == "DEFAULT")
				return new TrialPanel(this);
			return base.CreatePanel(pageId, context);
		}
		/// <inheritdoc />
		public override PeekResult Peek(ValidationContext context)
		{
			// Never defers entirely to the base class, and Always needs the user whatever the
			// trial state. AfterExpires turns a non-Valid result into NeedsUser, while
			// BeforeExpires turns Valid into NeedsUser.
			if (formOption == ShowFormOption.Never)
				return base.Peek(context);
			if (formOption == ShowFormOption.Always)
				return PeekResult.NeedsUser;
			var av = base.Peek(context);
			if (av != PeekResult.Valid)
			{
				if (formOption == ShowFormOption.AfterExpires)
					return PeekResult.NeedsUser;
				return av;
			}
			else
			{
				if (formOption == ShowFormOption.BeforeExpires)
					return PeekResult.NeedsUser;
				return av;
			}
		}
		/// <inheritdoc />
		protected override bool ReadFromXml(XmlReader xre)
		{
			// Every attribute is read while the reader is still on this element, before
			// base.ReadFromXml and ReadChildLimits can move it on.
			terms = xre.GetAttribute("terms");
			m_PurchaseUrl = Toolbox.XmlDecode(xre.GetAttribute("purchaseUrl"));
			m_InfoResource = Toolbox.XmlDecode(xre.GetAttribute("infoResource"));
			m_BitmapResource = Toolbox.XmlDecode(xre.GetAttribute("bitmapResource"));
			m_LogoResource = Toolbox.XmlDecode(xre.GetAttribute("logoResource"));
			string mi = xre.GetAttribute("shouldShowForm");
			if (mi != null)
				formOption = (ShowFormOption)Toolbox.FastParseInt32(mi);
			else
				formOption = ShowFormOption.Always;
			// A missing attribute means true for these three flags; only the literal "false" turns
			// them off. hideExtendButton turns on only for the literal "true". WriteToXml writes
			// only these non-default forms.
			showOnce = xre.GetAttribute("showOnce") != "false";
			m_HideExtendButton = xre.GetAttribute("hideExtendButton") == "true";
			m_DontShowIfFormAlreadyShown = xre.GetAttribute("dontShowIfFormAlreadyShown") != "false";
			m_ShowRegisterIfAvailable = xre.GetAttribute("showRegisterIfAvailable") != "false";
			mi = xre.GetAttribute("continueDelay");
			if (mi != null)
				m_ContinueDelay = Toolbox.FastParseInt32(mi);
			else
				m_ContinueDelay = 0;
			if (!base.ReadFromXml(xre))
				return false;
			return ReadChildLimits(xre);
		}
		/// <inheritdoc />
		protected override bool WriteToXml(XmlWriter xwr, SerializationContext workspace)
		{
			// The attributes are written before the base call, which can emit child elements.
			// XmlWriter cannot add attributes after a child element has started.
			if (terms != null)
				xwr.WriteAttributeString("terms", terms);
			if (formOption != ShowFormOption.Always)
				xwr.WriteAttributeString("shouldShowForm", ((int)formOption).ToString());
			if (m_HideExtendButton)
				xwr.WriteAttributeString("hideExtendButton", "true");
			if (!showOnce)
				xwr.WriteAttributeString("showOnce", "false");
			if (m_PurchaseUrl != null)
				xwr.WriteAttributeString("purchaseUrl", Toolbox.XmlEncode(m_PurchaseUrl));
			if (m_InfoResource != null)
				xwr.WriteAttributeString("infoResource", Toolbox.XmlEncode(m_InfoResource));
			if (m_BitmapResource != null)
				xwr.WriteAttributeString("bitmapResource", Toolbox.XmlEncode(m_BitmapResource));
			if (m_LogoResource != null)
				xwr.WriteAttributeString("logoResource", Toolbox.XmlEncode(m_LogoResource));
			if (!m_ShowRegisterIfAvailable)
				xwr.WriteAttributeString("showRegisterIfAvailable", "false");
			if (m_ContinueDelay != 0)
				xwr.WriteAttributeString("continueDelay", m_ContinueDelay.ToString());
			if (!m_DontShowIfFormAlreadyShown)
				xwr.WriteAttributeString("dontShowIfFormAlreadyShown", "false");
			return base.WriteToXml(xwr, workspace);
		}
		public bool IsTrialActive(ValidationContext context)
		{
			// Uses base.Peek rather than this class's Peek, so the NeedsUser results that Peek
			// adds for form display are not mistaken for an expired trial.
			var avail = base.Peek(context);
			if (avail == PeekResult.Invalid || avail == PeekResult.NeedsUser)
				return false;
			return true;
		}
	}
}
