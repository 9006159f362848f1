/*
 * Trial-period limit that holds the settings for a trial form, decides whether the trial is still
 * active, and stores its settings as XML attributes. Each setter first calls CheckConfigurable and
 * raises RaiseConfigChanged only when the value really changes. Validate may first show the
 * registration dialog, then rejects an expired trial, and only then defers to SuperFormLimit.
 * ShouldShow maps the configured ShowFormOption onto the base FormShowState. WriteXml leaves out
 * attributes that equal their defaults, and LoadXml restores exactly those defaults when an
 * attribute is missing, so the two round-trip.
 */
using System;
using System.Xml;
using System.Security.Cryptography;

namespace ZaltaVex.Licensing.v3
{
	[Serializable]
	internal class TrialLimit : SuperFormLimit , IPurchaseLimit
	{
		private string m_Terms;
		private string m_PurchaseUrl;
		private string m_InfoResource;
		private string m_BitmapResource;
		private string m_LogoResource;
		private int m_ContinueDelay = 0;
		private bool m_HideExtendButton;

		/// <summary>
		/// The default Always matches what LoadXml assigns when "shouldShowForm" is absent and what
		/// WriteXml leaves unwritten.
		/// </summary>
		private ShowFormOption m_ShouldShowForm = ShowFormOption.Always;
		private bool m_ShowOnce = true;
		private bool m_ShowRegisterIfAvailable = true;
		private bool m_DontShowIfFormAlreadyShown = true;

		public TrialLimit()
		{
		}

		public string Terms
		{
			get { return this.m_Terms; }
			set
			{
				this.CheckConfigurable();
				if(this.m_Terms != value)
				{
					this.m_Terms = value;
					this.RaiseConfigChanged("Terms");
				}
			}
		}

		public string PurchaseUrl
		{
			get { return this.m_PurchaseUrl; }
			set
			{
				this.CheckConfigurable();
				if(this.m_PurchaseUrl != value)
				{
					// The URL goes through Shared.CheckUrl before it is stored and before the
					// change event is raised; the resource setters below do the same.
					Shared.CheckUrl(value, true);
					this.m_PurchaseUrl = value;
					this.RaiseConfigChanged("PurchaseUrl");
				}
			}
		}

		public string InfoResource
		{
			get { return this.m_InfoResource; }
			set
			{
				this.CheckConfigurable();
				if(this.m_InfoResource != value)
				{
					Shared.CheckUrl(value, true);
					this.m_InfoResource = value;
					this.RaiseConfigChanged("InfoResource");
				}
			}
		}

		public ShowFormOption ShouldShowForm
		{
			get { return this.m_ShouldShowForm; }
			set
			{
				this.CheckConfigurable();
				if(this.m_ShouldShowForm != value)
				{
					this.m_ShouldShowForm = value;
					this.RaiseConfigChanged("ShouldShowForm");
				}
			}
		}

		public bool ShowOnce
		{
			get { return this.m_ShowOnce; }
			set
			{
				this.CheckConfigurable();
				if(this.m_ShowOnce != value)
				{
					this.m_ShowOnce = value;
					this.RaiseConfigChanged("ShowOnce");
				}
			}
		}

		public string BitmapResource
		{
			get { return this.m_BitmapResource; }
			set
			{
				this.CheckConfigurable();
				if(this.m_BitmapResource != value)
				{
					Shared.CheckUrl(value, true);
					this.m_BitmapResource = value;
					this.RaiseConfigChanged("BitmapResource");
				}
			}
		}

		public string LogoResource
		{
			get { return this.m_LogoResource; }
			set
			{
				this.CheckConfigurable();
				if(this.m_LogoResource != value)
				{
					Shared.CheckUrl(value, true);
					this.m_LogoResource = value;
					this.RaiseConfigChanged("LogoResource");
				}
			}
		}

		public bool ShowRegisterIfAvailable
		{
			get { return this.m_ShowRegisterIfAvailable; }
			set
			{
				this.CheckConfigurable();
				if(this.m_ShowRegisterIfAvailable != value)
				{
					this.m_ShowRegisterIfAvailable = value;
					this.RaiseConfigChanged("ShowRegisterIfAvailable");
				}
			}
		}

		public int ContinueDelay
		{
			get { return this.m_ContinueDelay; }
			set
			{
				this.CheckConfigurable();
				// The range check runs before the equality test, so even assigning the current
				// value is checked against 0.
				Utility.CheckRange(value, 0, "ContinueDelay");
				if(this.m_ContinueDelay != value)
				{
					this.m_ContinueDelay = value;
					this.RaiseConfigChanged("ContinueDelay");
				}
			}
		}

		public bool HideExtendButton
		{
			get { return this.m_HideExtendButton; }
			set
			{
				this.CheckConfigurable();
				if(this.m_HideExtendButton != value)
				{
					this.m_HideExtendButton = value;
					this.RaiseConfigChanged("HideExtendButton");
				}
			}
		}

		public override string Description
		{
			get { return Resources.GetLocalString("M_TrialLimitDescription"); }
		}

		public override string Name
		{
			get { return "Trial"; }
		}

		public bool DontShowIfFormAlreadyShown
		{
			get { return this.m_DontShowIfFormAlreadyShown; }
			set
			{
				this.CheckConfigurable();
				if(this.m_DontShowIfFormAlreadyShown != value)
				{
					this.m_DontShowIfFormAlreadyShown = value;
					this.RaiseConfigChanged("DontShowIfFormAlreadyShown");
				}
			}
		}

		public override bool IsGui
		{
			get { return true; }
		}

		/// <summary>
		/// Order matters: a registration attempt on first use can end validation before the expiry
		/// check is reached.
		/// </summary>
		public override ValidationResult Validate(ValidationContext context)
		{
			// show registration form first if serial number present
			if(context.FirstUse && context.HaveSerialNumber)
			{
				// Sets FormShown before showing the registration dialog.
				this.FormShown = true;
				RegistrationLimit regLimit = this.License.Limits.GetLimit(typeof(RegistrationLimit), true) as RegistrationLimit;
				ValidationResult result = regLimit.ShowRegDialog(context, true, context.IncludedSerial);
				// Any result other than Retry, Canceled or Invalid falls through to the
				// trial-expiry check below.
				if(result == ValidationResult.Retry)
				{
					// Clears LicenseManager's cache before returning Retry.
					LicenseManager.ClearCache();
					return result;
				}
				else if(result == ValidationResult.Canceled || result == ValidationResult.Invalid)
				{
					context.OnInvalidLimit("Invalid serial number", this);
					return result;
				}
			}
			if(!this.IsTrialActive(context))
			{
				context.OnInvalidLimit("E_TrialExpired", this);
				return ValidationResult.Invalid;
			}

			return base.Validate (context);
		}

		/// <summary>
		/// Never passes the base state through and Always forces Always. Otherwise the matching
		/// phase is promoted to Always. With AfterExpires set and a base state of AfterExpires, the
		/// result is Always; with a base state of BeforeExpires, it returns BeforeExpires
		/// unchanged.
		/// </summary>
		public override FormShowState ShouldShow(ValidationContext context)
		{
			if(this.m_ShouldShowForm == ShowFormOption.Never)
				return base.ShouldShow(context);
			else if(this.m_ShouldShowForm == ShowFormOption.Always)
				return FormShowState.Always;

			FormShowState baseType = base.ShouldShow(context);
			if(baseType != FormShowState.BeforeExpires)
			{
				if(this.m_ShouldShowForm == ShowFormOption.AfterExpires)
					return FormShowState.Always;
				else
					return baseType;
			}
			else
			{
				if(this.m_ShouldShowForm == ShowFormOption.BeforeExpires)
					return FormShowState.Always;
				else
					return baseType;
			}
		}

		/// <summary>
		/// The URL attributes pass through Shared.ResolveUrl here, and WriteXml reverses this with
		/// Shared.UnresolveUrl. Child elements are read only if the base load succeeds.
		/// </summary>
		protected override bool LoadXml(System.Xml.XmlReader reader)
		{
			this.m_Terms = reader.GetAttribute("terms");
			this.m_PurchaseUrl = Shared.ResolveUrl(reader.GetAttribute("purchaseUrl"));
			this.m_InfoResource = Shared.ResolveUrl(reader.GetAttribute("infoResource"));
			this.m_BitmapResource = Shared.ResolveUrl(reader.GetAttribute("bitmapResource"));
			this.m_LogoResource = Shared.ResolveUrl(reader.GetAttribute("logoResource"));
			string attValue = reader.GetAttribute("shouldShowForm");
			if(attValue != null)
				this.m_ShouldShowForm = (ShowFormOption)Shared.StrToInt(attValue);
			else
				this.m_ShouldShowForm = ShowFormOption.Always;
			// "!= \"false\"" makes a missing or any other value read as true, while
			// hideExtendButton becomes true only for the exact text "true".
			this.m_ShowOnce = reader.GetAttribute("showOnce") != "false";
			this.m_HideExtendButton = reader.GetAttribute("hideExtendButton") == "true";
			this.m_DontShowIfFormAlreadyShown = reader.GetAttribute("dontShowIfFormAlreadyShown") != "false";
			this.m_ShowRegisterIfAvailable = reader.GetAttribute("showRegisterIfAvailable") != "false";
			attValue = reader.GetAttribute("continueDelay");
			if(attValue != null)
				this.m_ContinueDelay = Shared.StrToInt(attValue);
			else
				this.m_ContinueDelay = 0;
			// Attributes are read before the base, which may move the reader when it reads its own
			// content.
			if(!base.LoadXml (reader))
				return false;
			return this.ReadChildXml(reader);
		}

		protected override bool WriteXml(System.Xml.XmlWriter writer, LicenseFile lic)
		{
			if(this.m_Terms != null)
				writer.WriteAttributeString("terms", this.m_Terms);
			if(this.m_ShouldShowForm != ShowFormOption.Always)
				writer.WriteAttributeString("shouldShowForm", ((int)m_ShouldShowForm).ToString());
			if(this.m_HideExtendButton)
				writer.WriteAttributeString("hideExtendButton", "true");
			if(!this.m_ShowOnce)
				writer.WriteAttributeString("showOnce", "false");
			if(this.m_PurchaseUrl != null)
				writer.WriteAttributeString("purchaseUrl", Shared.UnresolveUrl(m_PurchaseUrl));
			if(this.m_InfoResource != null)
				writer.WriteAttributeString("infoResource", Shared.UnresolveUrl(this.m_InfoResource));
			if(this.m_BitmapResource != null)
				writer.WriteAttributeString("bitmapResource", Shared.UnresolveUrl(this.m_BitmapResource));
			if(this.m_LogoResource != null)
				writer.WriteAttributeString("logoResource", Shared.UnresolveUrl(this.m_LogoResource));
			if(!this.m_ShowRegisterIfAvailable)
				writer.WriteAttributeString("showRegisterIfAvailable", "false");
			if(this.m_ContinueDelay != 0)
				writer.WriteAttributeString("continueDelay", this.m_ContinueDelay.ToString());
			if(!this.m_DontShowIfFormAlreadyShown)
				writer.WriteAttributeString("dontShowIfFormAlreadyShown", "false");
			// Attributes are written before base.WriteXml so they land on the current element
			// before any child content.
			return base.WriteXml(writer, lic);
		}

		/// <summary>
		/// Uses base.ShouldShow rather than the override, so the configured ShowFormOption never
		/// changes expiry. The trial is inactive when the base reports AfterExpires or Always.
		/// </summary>
		public bool IsTrialActive(ValidationContext context)
		{
			FormShowState so = base.ShouldShow(context);
			if(so == FormShowState.AfterExpires || so == FormShowState.Always)
				return false;
			return true;
		}
	}
}
