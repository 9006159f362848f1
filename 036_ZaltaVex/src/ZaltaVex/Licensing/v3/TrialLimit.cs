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
	internal class TrialLimit : SuperFormLimit, IPurchaseLimit
	{
		private string terms;
		private ShowFormOption formOption = ShowFormOption.Always;
		private bool showOnce = true;
		private string m_PurchaseUrl;
		private string m_InfoResource;
		private string m_BitmapResource;
		private string m_LogoResource;
		private bool m_ShowRegisterIfAvailable = true;
		private bool m_DontShowIfFormAlreadyShown = true;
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
				EnsureNotActivated();
				if (terms != value)
				{
					terms = value;
					OnNotify("Terms");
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
				EnsureNotActivated();
				if (m_PurchaseUrl != value)
				{
					UrlHelper.ValidateUrl(value, true);
					m_PurchaseUrl = value;
					OnNotify("PurchaseUrl");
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
				EnsureNotActivated();
				if (m_InfoResource != value)
				{
					UrlHelper.ValidateUrl(value, true);
					m_InfoResource = value;
					OnNotify("InfoResource");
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
				EnsureNotActivated();
				if (formOption != value)
				{
					formOption = value;
					OnNotify("ShouldShowForm");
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
				EnsureNotActivated();
				if (showOnce != value)
				{
					showOnce = value;
					OnNotify("ShowOnce");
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
				EnsureNotActivated();
				if (m_BitmapResource != value)
				{
					UrlHelper.ValidateUrl(value, true);
					m_BitmapResource = value;
					OnNotify("BitmapResource");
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
				EnsureNotActivated();
				if (m_LogoResource != value)
				{
					UrlHelper.ValidateUrl(value, true);
					m_LogoResource = value;
					OnNotify("LogoResource");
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
				EnsureNotActivated();
				if (m_ShowRegisterIfAvailable != value)
				{
					m_ShowRegisterIfAvailable = value;
					OnNotify("ShowRegisterIfAvailable");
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
				EnsureNotActivated();
				Guard.GuardLessThan(value, 0, "ContinueDelay");
				if (m_ContinueDelay != value)
				{
					m_ContinueDelay = value;
					OnNotify("ContinueDelay");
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
				EnsureNotActivated();
				if (m_HideExtendButton != value)
				{
					m_HideExtendButton = value;
					OnNotify("HideExtendButton");
				}
			}
		}
		/// <inheritdoc />
		public override string Description
		{
			get
			{
				return ErrorMessages.GetLocalizedString("M_TrialLimitDescription");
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
				EnsureNotActivated();
				if (m_DontShowIfFormAlreadyShown != value)
				{
					m_DontShowIfFormAlreadyShown = value;
					OnNotify("DontShowIfFormAlreadyShown");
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
			if (context.AllowUserInteraction && context.State.BrowseByDefault)
			{
				FormShown = true;
				var registrationLimit = License.Limits.FindByType(typeof (RegistrationLimit), true) as RegistrationLimit;
				var res = registrationLimit.Register(context, true, context.State.LicenseValues);
				if (res == ValidationResult.Retry)
				{
					LicenseContext2.StoreUnlockTime();
					return res;
				}
				if (res == ValidationResult.Canceled || res == ValidationResult.None)
				{
					context.AddValidationError("Invalid serial number", this);
					return res;
				}
			}
			if (!this.IsTrialActive(context))
			{
				context.AddValidationError("E_TrialExpired", this);
				return ValidationResult.Invalid;
			}
			return base.Validate(context);
		}
		/// <inheritdoc />
		public override EvaluationResult GetTrialState(ValidationContext context)
		{
			if (formOption == ShowFormOption.Never)
				return base.GetTrialState(context);
			if (formOption == ShowFormOption.Always)
				return EvaluationResult.Extendable;
			var av = base.GetTrialState(context);
			if (av != EvaluationResult.Available)
			{
				if (formOption == ShowFormOption.AfterExpires)
					return EvaluationResult.Extendable;
				return av;
			}
			else
			{
				if (formOption == ShowFormOption.BeforeExpires)
					return EvaluationResult.Extendable;
				return av;
			}
		}
		/// <inheritdoc />
		protected override bool ReadTrialXml(XmlReader xre)
		{
			terms = xre.GetAttribute("terms");
			m_PurchaseUrl = global::LicenseEnvironment.AttributeDecode(xre.GetAttribute("purchaseUrl"));
			m_InfoResource = global::LicenseEnvironment.AttributeDecode(xre.GetAttribute("infoResource"));
			m_BitmapResource = global::LicenseEnvironment.AttributeDecode(xre.GetAttribute("bitmapResource"));
			m_LogoResource = global::LicenseEnvironment.AttributeDecode(xre.GetAttribute("logoResource"));
			string mi = xre.GetAttribute("shouldShowForm");
			if (mi != null)
				formOption = (ShowFormOption)global::LicenseEnvironment.ToInt(mi);
			else
				formOption = ShowFormOption.Always;
			showOnce = xre.GetAttribute("showOnce") != "false";
			m_HideExtendButton = xre.GetAttribute("hideExtendButton") == "true";
			m_DontShowIfFormAlreadyShown = xre.GetAttribute("dontShowIfFormAlreadyShown") != "false";
			m_ShowRegisterIfAvailable = xre.GetAttribute("showRegisterIfAvailable") != "false";
			mi = xre.GetAttribute("continueDelay");
			if (mi != null)
				m_ContinueDelay = global::LicenseEnvironment.ToInt(mi);
			else
				m_ContinueDelay = 0;
			if (!base.ReadTrialXml(xre))
				return false;
			return ReadLimitsFromXml(xre);
		}
		/// <inheritdoc />
		protected override bool WriteTrialXml(XmlWriter xwr, SerializationContext workspace)
		{
			if (terms != null)
				xwr.WriteAttributeString("terms", terms);
			if (formOption != ShowFormOption.Always)
				xwr.WriteAttributeString("shouldShowForm", ((int)formOption).ToString());
			if (m_HideExtendButton)
				xwr.WriteAttributeString("hideExtendButton", "true");
			if (!showOnce)
				xwr.WriteAttributeString("showOnce", "false");
			if (m_PurchaseUrl != null)
				xwr.WriteAttributeString("purchaseUrl", global::LicenseEnvironment.AttributeEncode(m_PurchaseUrl));
			if (m_InfoResource != null)
				xwr.WriteAttributeString("infoResource", global::LicenseEnvironment.AttributeEncode(m_InfoResource));
			if (m_BitmapResource != null)
				xwr.WriteAttributeString("bitmapResource", global::LicenseEnvironment.AttributeEncode(m_BitmapResource));
			if (m_LogoResource != null)
				xwr.WriteAttributeString("logoResource", global::LicenseEnvironment.AttributeEncode(m_LogoResource));
			if (!m_ShowRegisterIfAvailable)
				xwr.WriteAttributeString("showRegisterIfAvailable", "false");
			if (m_ContinueDelay != 0)
				xwr.WriteAttributeString("continueDelay", m_ContinueDelay.ToString());
			if (!m_DontShowIfFormAlreadyShown)
				xwr.WriteAttributeString("dontShowIfFormAlreadyShown", "false");
			return base.WriteTrialXml(xwr, workspace);
		}
		public bool IsTrialActive(ValidationContext context)
		{
			var avail = base.GetTrialState(context);
			if (avail == EvaluationResult.Denied || avail == EvaluationResult.Extendable)
				return false;
			return true;
		}
	}
}
