using System;
using System.Xml;

namespace ZaltaVex.Licensing.v3
{
    /// <summary>
    /// Enforces specific trial terms
    /// </summary>
    [Serializable]
    internal class TrialLimit : SuperFormLimit, IPurchaseLimit
    {
        public TrialLimit()
        {
        }
        string terms;

        /// <summary>
        /// Gets or sets terms of trial
        /// </summary>
        public string Terms
        {
            get { return terms; }
            set { AssertNotReadOnly(); if (terms != value) { terms = value; OnPropertyChanged("Terms"); } }
        }



        string purchaseUrl;
        /// <summary>
        /// Gets or sets URL to navigate to if the purchase button is clicked
        /// </summary>
        public string PurchaseUrl
        {
            get { return purchaseUrl; }
            set
            {
                AssertNotReadOnly();
                if (purchaseUrl != value)
                {
                    // The value is checked as a resource name before it is stored, so an invalid
                    // value leaves the old one in place.
                    ResourceNameChecker.CheckResourceName(value, true);
                    purchaseUrl = value;
                    OnPropertyChanged("PurchaseUrl");
                }
            }
        }
        string infoResource;
        /// <summary>
        /// Gets or sets host resource for HTML describing what etc
        /// </summary>
        public string InfoResource
        {
            get { return infoResource; }
            set
            {
                AssertNotReadOnly();
                if (infoResource != value)
                {
                    ResourceNameChecker.CheckResourceName(value, true);
                    infoResource = value;
                    OnPropertyChanged("InfoResource");
                }
            }
        }
        ShowFormOption showForm = ShowFormOption.Always;

        /// <summary>
        /// Determines if/when ValidateLicense will automatically show the license form
        /// </summary>
        public ShowFormOption ShouldShowForm
        {
            get { return showForm; }
            set { AssertNotReadOnly(); if (showForm != value) { showForm = value; OnPropertyChanged("ShouldShowForm"); } }
        }

        bool showOnce = true;
        /// <summary>
        /// Determines whether the form will only be automatically shown once (default true)
        /// </summary>
        public bool ShowOnce
        {
            get { return showOnce; }
            set { AssertNotReadOnly(); if (showOnce != value) { showOnce = value; OnPropertyChanged("ShowOnce"); } }
        }

        string bmpResource;

        /// <summary>
        /// Gets or sets the name of the resource to use for streaming a custom bitmap to display on the form
        /// </summary>
        public string BitmapResource
        {
            get { return bmpResource; }
            set { AssertNotReadOnly(); if (bmpResource != value) { ResourceNameChecker.CheckResourceName(value, true); bmpResource = value; OnPropertyChanged("BitmapResource"); } }
        }
        string logoResource;

        /// <summary>
        /// Gets or sets the name of the resource to use for streaming a custom bitmap to display on the form
        /// </summary>
        public string LogoResource
        {
            get { return logoResource; }
            set { AssertNotReadOnly(); if (logoResource != value) { ResourceNameChecker.CheckResourceName(value, true); logoResource = value; OnPropertyChanged("LogoResource"); } }
        }
        bool showRegisterIfAvailable = true;

        /// <summary>
        /// Gets or sets a value indicating whether the license form should include a registration button if an unused serial number is available
        /// </summary>
        public bool ShowRegisterIfAvailable
        {
            get { return showRegisterIfAvailable; }
            set { AssertNotReadOnly(); if (showRegisterIfAvailable != value) { showRegisterIfAvailable = value; OnPropertyChanged("ShowRegisterIfAvailable"); } }
        }
        int continueDelay;
        /// <summary>
        /// Specifies duration in seconds that the license form is shown before Continue or Close buttons are activated
        /// </summary>
        public int ContinueDelay
        {
            get { return continueDelay; }
            set
            {
                AssertNotReadOnly();
                Guard.ThrowIfLessThan(value, 0, "ContinueDelay");
                if (continueDelay != value)
                {
                    continueDelay = value;
                    OnPropertyChanged("ContinueDelay");
                }
            }
        }

        bool hideExtendButton;
        /// <summary>
        /// Gets or sets a value indicating whether the trial form should include the Extend button if available
        /// </summary>
        public bool HideExtendButton
        {
            get { return hideExtendButton; }
            set { AssertNotReadOnly(); if (hideExtendButton != value) { hideExtendButton = value; OnPropertyChanged("HideExtendButton"); } }
        }






        public override string Description { get { return LicenseLog.Format("M_TrialLimitDescription", new object[0]); } }
        public override string Name { get { return "Trial"; } }
        bool dontShowIfFormAlreadyShown = true;

        /// <summary>
        /// Gets or sets whether trial form should not be shown if the registration form was already shown
        /// </summary>
        public bool DontShowIfFormAlreadyShown
        {
            get { return dontShowIfFormAlreadyShown; }
            set { AssertNotReadOnly(); if (dontShowIfFormAlreadyShown != value) { dontShowIfFormAlreadyShown = value; OnPropertyChanged("DontShowIfFormAlreadyShown"); } }
        }

        public override bool IsGui { get { return true; } }
        public override ValidationResult Validate(LicenseContext2 context)
        {
            // A forced registration shows the register form before the trial check. This needs a
            // RegistrationLimit in the same license, because a missing one makes the cast yield
            // null.
            if (context.IsUserInteractive && context.Options.ForceRegistration)
            {
                // FormShown is set first so that later GUI limits can see that a form was
                // displayed.
                FormShown = true;
                ValidationResult result = (License.Limits.Get(typeof(RegistrationLimit), true) as RegistrationLimit).ShowRegisterForm(context, true, context.Options.IsRelease);
                if (result == ValidationResult.Retry)
                {
                    // On Retry the unlock time is stored and the trial is not evaluated this pass.
                    LicenseState.StoreUnlockTime();
                    return result;
                }
                // A cancelled or empty (default) form result marks the context invalid but returns
                // that result, not Invalid.
                if (result == ValidationResult.Canceled || result == default(ValidationResult))
                {
                    // This passes a literal message where the other calls pass message keys.
                    context.Invalid("Invalid serial number", this, new object[0]);
                    return result;
                }
            }
            if (!IsTrialRunning(context))
            {
                context.Invalid("E_TrialExpired", this, new object[0]);
                return ValidationResult.Invalid;
            }
            return base.Validate(context);
        }
        /// <summary>
        /// Maps ShowFormOption onto the retry policy used to decide whether the form is shown.
        /// Always forces Low. The default value defers fully to the base status.
        /// </summary>
        public override RetryPolicy GetStatus(LicenseContext2 context)
        {
            ShowFormOption show = showForm;
            if (show == default(ShowFormOption)) return base.GetStatus(context);
            if (show == ShowFormOption.Always) return RetryPolicy.Low;
            RetryPolicy sev = base.GetStatus(context);
            // A status other than Medium is treated as expired. AfterExpires then asks for the
            // form.
            if (sev != RetryPolicy.Medium)
            {
                if (showForm == ShowFormOption.AfterExpires) return RetryPolicy.Low;
                return sev;
            }
            // A Medium status is treated as still running. BeforeExpires asks for the form only in
            // that case.
            if (showForm == ShowFormOption.BeforeExpires) return RetryPolicy.Low;
            return sev;
        }
        protected override bool ReadLimitXml(XmlReader xml)
        {
            // Every field is reset from attributes, so an absent attribute restores the default
            // instead of keeping the old value.
            terms = xml.GetAttribute("terms");
            purchaseUrl = XmlValueConverter.Decrypt(xml.GetAttribute("purchaseUrl"));
            infoResource = XmlValueConverter.Decrypt(xml.GetAttribute("infoResource"));
            bmpResource = XmlValueConverter.Decrypt(xml.GetAttribute("bitmapResource"));
            logoResource = XmlValueConverter.Decrypt(xml.GetAttribute("logoResource"));
            string val = xml.GetAttribute("shouldShowForm");
            // shouldShowForm is stored as the enum's integer, so renumbering ShowFormOption
            // changes the meaning of saved data.
            if (val != null) showForm = (ShowFormOption)XmlValueConverter.ParseInt(val);
            else showForm = ShowFormOption.Always;
            // A flag that defaults to true is false only on the exact string "false", and
            // hideExtendButton is true only on "true". This matches WriteLimitXml, which writes
            // only non-default values.
            showOnce = xml.GetAttribute("showOnce") != "false";
            hideExtendButton = xml.GetAttribute("hideExtendButton") == "true";
            dontShowIfFormAlreadyShown = xml.GetAttribute("dontShowIfFormAlreadyShown") != "false";
            showRegisterIfAvailable = xml.GetAttribute("showRegisterIfAvailable") != "false";
            val = xml.GetAttribute("continueDelay");
            if (val != null) continueDelay = XmlValueConverter.ParseInt(val);
            else continueDelay = 0;
            // Base attributes are read before OnReadData consumes child content. Reversing the
            // order would leave the reader past these attributes.
            if (!base.ReadLimitXml(xml))
                return false;
            return OnReadData(xml);
        }
        protected override bool WriteLimitXml(XmlWriter xml, SyncState data)
        {
            // Attributes must be written before base.WriteLimitXml, which may write child
            // elements.
            if (terms != null)
                xml.WriteAttributeString("terms", terms);
            if (showForm != ShowFormOption.Always)
                xml.WriteAttributeString("shouldShowForm", ((int)showForm).ToString());
            if (hideExtendButton)
                xml.WriteAttributeString("hideExtendButton", "true");
            if (!showOnce)
                xml.WriteAttributeString("showOnce", "false");
            if (purchaseUrl != null)
                xml.WriteAttributeString("purchaseUrl", XmlValueConverter.Encrypt(purchaseUrl));
            if (infoResource != null)
                xml.WriteAttributeString("infoResource", XmlValueConverter.Encrypt(infoResource));
            if (bmpResource != null)
                xml.WriteAttributeString("bitmapResource", XmlValueConverter.Encrypt(bmpResource));
            if (logoResource != null)
                xml.WriteAttributeString("logoResource", XmlValueConverter.Encrypt(logoResource));
            if (!showRegisterIfAvailable)
                xml.WriteAttributeString("showRegisterIfAvailable", "false");
            if (continueDelay != 0)
                xml.WriteAttributeString("continueDelay", continueDelay.ToString());
            if (!dontShowIfFormAlreadyShown)
                xml.WriteAttributeString("dontShowIfFormAlreadyShown", "false");
            return base.WriteLimitXml(xml, data);
        }
        /// <summary>
        /// High and Low base statuses count as not running. Any other status, including None,
        /// counts as running.
        /// </summary>
        public bool IsTrialRunning(LicenseContext2 context)
        {
            RetryPolicy sev = base.GetStatus(context);
            switch (sev)
            {
                case RetryPolicy.High:
                case RetryPolicy.Low:
                    return false;
                default:
                    return true;
            }
        }
    }
}
