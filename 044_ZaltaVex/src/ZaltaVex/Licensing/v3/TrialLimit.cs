/*
 * Implements a trial limit that may show a trial form and otherwise lets validation continue only
 * while the base limit's Peek still allows the trial. Each setting lives in a field. Each setter
 * calls AssertNotReadOnly first and raises OnChanged only when the value really changes. Validate
 * asks ResolveShouldShowForm whether to show the "DEFAULT" page, which CreatePanel fills with a
 * TrialPanel. It then maps the form result to a ValidationResult. Whenever a form was shown, it
 * records a persisted "ShownOnce" flag, which ResolveShouldShowForm reads on later runs. Peek
 * predicts the same decision without showing anything, and ReadFromXml and WriteToXml round-trip
 * the settings as attributes.
 */
using System;
using System.ComponentModel;
using System.Drawing.Design;
using Microsoft.Win32;
using System.Windows.Forms;
using System.Xml;
using ZaltaVex.Generic;

namespace ZaltaVex.Licensing.v3
{
	/// <summary>
	/// Defaults are: show the form Always, only once, offer registration, and skip the form when
	/// another form has already been shown in the context.
	/// </summary>
	[Serializable]
    internal class TrialLimit : SuperFormLimit, IPurchaseLimit
    {
		private string _purchaseUrl = null;
		private string _terms;
		private string _infoResource = null;
		private string _bitmapResource;
		private string _logoResource;
	    /// <summary>
	    /// Seconds or units are not interpreted here. The setter only rejects negatives, and a
	    /// missing XML attribute reads back as 0.
	    /// </summary>
	    private int _continueDelay;
		/// <summary>
		/// Decides when ResolveShouldShowForm and Peek ask for the form. It is stored in XML as its
		/// integer value, and only when it is not Always.
		/// </summary>
		private ShowFormOption _shouldShowForm = ShowFormOption.Always;
		/// <summary>
		/// Only consulted for ShowFormOption.Always, where it hides the form once FormShown is
		/// true.
		/// </summary>
		private bool _showOnce = true;
	    private bool _hideExtendButton;
		private bool _showRegisterIfAvailable = true;
        /// <summary>
        /// When set and the context reports that a form was already shown, ResolveShouldShowForm
        /// returns false and marks the failure report as skippable.
        /// </summary>
        private bool _dontShowIfFormAlreadyShown = true;

        public TrialLimit()
        {
        }

        /// <summary>
        /// Unlike the resource and URL properties, Terms is stored without any
        /// SharedToolbox.ValidateUrl check.
        /// </summary>
        public string Terms
        {
            get { return _terms; }
            set
            {
                AssertNotReadOnly();

                if (_terms != value)
                {
                    _terms = value;
                    OnChanged("Terms");
                }
            }
        }

		public string PurchaseUrl 
		{
			get { return _purchaseUrl; }
			set
			{
				AssertNotReadOnly();

				if (_purchaseUrl != value)
				{
				    // Validation runs only for a changed value, and before the field is replaced
				    // and the change event is raised.
				    SharedToolbox.ValidateUrl(value, true);

					_purchaseUrl = value;
					OnChanged("PurchaseUrl");
				}
			}
		}

		public string InfoResource 
		{
			get { return _infoResource; }
			set
			{
				AssertNotReadOnly();

				if (_infoResource != value)
				{
				    SharedToolbox.ValidateUrl(value, true);

					_infoResource = value;
					OnChanged("InfoResource");
				}
			}
		}

		public ShowFormOption ShouldShowForm
		{
			get { return _shouldShowForm; }
			set
			{
				AssertNotReadOnly();

				if (_shouldShowForm != value)
				{
					_shouldShowForm = value;
					OnChanged("ShouldShowForm");
				}
			}
		}
		
		public bool ShowOnce
		{
			get { return _showOnce; }
			set
			{
				AssertNotReadOnly();

				if (_showOnce != value)
				{
					_showOnce = value;
					OnChanged("ShowOnce");
				}
			}
		}
		
		public string BitmapResource 
		{
			get { return _bitmapResource; }
			set
			{
				AssertNotReadOnly();

				if (_bitmapResource != value)
				{
				    SharedToolbox.ValidateUrl(value, true);

					_bitmapResource = value;
					OnChanged("BitmapResource");
				}
			}
		}

		public string LogoResource 
		{
			get { return _logoResource; }
			set
			{
				AssertNotReadOnly();

				if (_logoResource != value)
				{
				    SharedToolbox.ValidateUrl(value, true);

					_logoResource = value;
					OnChanged("LogoResource");
				}
			}
		}

		public bool ShowRegisterIfAvailable
		{
			get { return _showRegisterIfAvailable; }
			set
			{
				AssertNotReadOnly();

				if (_showRegisterIfAvailable != value)
				{
					_showRegisterIfAvailable = value;
					OnChanged("ShowRegisterIfAvailable");
				}
			}
		}

        public int ContinueDelay
        {
            get { return _continueDelay; }
            set
            {
                AssertNotReadOnly();
                // The range check runs before the equality test, so every assignment of a negative
                // value is rejected, even one equal to the current value.
                Check.GreaterThanEqual(value, 0, "ContinueDelay");

                if (_continueDelay != value)
                {
                    _continueDelay = value;
                    OnChanged("ContinueDelay");
                }
            }
        }

	    public bool HideExtendButton
	    {
            get { return _hideExtendButton; }
            set
            {
                AssertNotReadOnly();

                if (_hideExtendButton != value)
                {
                    _hideExtendButton = value;
                    OnChanged("HideExtendButton");
                }
            }
	    }

	    public override string Description
        {
            get { return SR.GetString("M_TrialLimitDescription"); }
        }

        public override string Name
        {
            get { return "Trial"; }
        }

	    public bool DontShowIfFormAlreadyShown
	    {
            get { return _dontShowIfFormAlreadyShown; }
            set
            {
                AssertNotReadOnly();

                if (_dontShowIfFormAlreadyShown != value)
                {
                    _dontShowIfFormAlreadyShown = value;
                    OnChanged("DontShowIfFormAlreadyShown");
                }
            }
	    }

	    public override bool IsGui
        {
            get { return true; }
        }

        /// <summary>
        /// Forms are considered only when the context can show a Windows form. Retry is passed
        /// through. Success skips the failure report and continues with base validation. Failure or
        /// Closed reports E_DidNotAcceptTrial. Any other form result, or no form at all, falls
        /// through to the CanContinueTrial check.
        /// </summary>
        public override ValidationResult Validate(SecureLicenseContext context)
        {
            try
            {
                if (context.CanShowWindowsForm)
                {
                    if (ResolveShouldShowForm(context))
                    {

                        // The "DEFAULT" page id is the one CreatePanel answers with a TrialPanel
                        // when no custom form is set.
                        switch (ShowForm(context, "DEFAULT"))
                        {
                            case FormResult.Retry:
                                return ValidationResult.Retry;

                            case FormResult.Success:
                                context.CanSkipFailureReport = true;
                                return base.Validate(context);    //trial continued

                            case FormResult.Failure:
                            case FormResult.Closed:
                                context.CanSkipFailureReport = true;
                                return context.ReportError("E_DidNotAcceptTrial", this);
                        }
                    }
                }

                // ReportError's return value is discarded here, and Invalid is returned directly
                // after reporting E_TrialExpired.
                if (!CanContinueTrial(context))
                {
                    context.ReportError("E_TrialExpired", this);
                    return ValidationResult.Invalid;
                }
                
                return base.Validate(context);	//can continue trial
            }
            finally
            {
                // Runs on every exit, including early returns and exceptions. The flag is written
                // whenever FormShown is true, so FirstTimeAndExpires stops treating later runs as
                // the first time.
                if (FormShown)
                    SetPersistentData("ShownOnce", true, PersistentDataLocationType.SharedOrUser);
            }
        }

		/// <summary>
		/// Checks are ordered: Never, then the already-shown context, then Always, then the
		/// first-time case, then trial state. Example: with FirstTimeAndExpires and the "ShownOnce"
		/// flag already true, the method returns false while the trial can continue, and true once
		/// CanContinueTrial fails.
		/// </summary>
		protected bool ResolveShouldShowForm(SecureLicenseContext context)
        {
            if (_shouldShowForm == ShowFormOption.Never)
                return false;

            if (_dontShowIfFormAlreadyShown && context.HasFormBeenShown)
            {
                context.CanSkipFailureReport = true;
                return false;
            }

            // With ShowOnce the form appears until FormShown is true; without it, the form appears
            // on every call.
            if (_shouldShowForm == ShowFormOption.Always)
				return _showOnce ? !FormShown : true;

			if (_shouldShowForm == ShowFormOption.FirstTimeAndExpires)
			{
				// Read from SharedOrUser persistent data with false as the fallback, so a first
				// run with nothing stored counts as not shown.
				bool shownOnce = (bool) GetPersistentData("ShownOnce", false, PersistentDataLocationType.SharedOrUser);

				if (!shownOnce)
					return true;
			}

			// BeforeExpires shows the form only while the trial continues. AfterExpires and
			// FirstTimeAndExpires show it only once the trial cannot continue.
			if (CanContinueTrial(context))
				return (_shouldShowForm == ShowFormOption.BeforeExpires);
            else
				return (_shouldShowForm == ShowFormOption.AfterExpires) || (_shouldShowForm == ShowFormOption.FirstTimeAndExpires);
        }

        /// <summary>
        /// Never defers entirely to the base limit, and Always always needs the user. For the other
        /// options the base result decides. AfterExpires turns any non-valid base result into
        /// NeedsUser, and BeforeExpires turns a valid one into NeedsUser. FirstTimeAndExpires
        /// returns the base result unchanged.
        /// </summary>
        public override PeekResult Peek(SecureLicenseContext context)
        {
            if (_shouldShowForm == ShowFormOption.Never)
                return base.Peek(context);

            if (_shouldShowForm == ShowFormOption.Always)
                return PeekResult.NeedsUser;

            // If show form is before hand, we need to continue trial to determine is form should be shown.
            // However, limit by itself can't ask user, return PeekResult.NeedsUser.

			PeekResult result = base.Peek(context);

			if (result != PeekResult.Valid)
			{
				if (_shouldShowForm == ShowFormOption.AfterExpires)
                    return PeekResult.NeedsUser;

					return result;
			}
            else if (_shouldShowForm == ShowFormOption.BeforeExpires)
                return PeekResult.NeedsUser;

            return result;
        }

        /// <summary>
        /// Attributes are taken from the current element before base.ReadFromXml and
        /// ReadChildLimits run. A missing boolean attribute means true where the test is !=
        /// "false", and false where it is == "true". Terms is read raw, while the URL and resource
        /// attributes pass through Toolbox.XmlDecode.
        /// </summary>
        protected override bool ReadFromXml(XmlReader reader)
        {
			_terms = reader.GetAttribute("terms");
			_purchaseUrl = Toolbox.XmlDecode(reader.GetAttribute("purchaseUrl"));
			_infoResource = Toolbox.XmlDecode(reader.GetAttribute("infoResource"));
			_bitmapResource = Toolbox.XmlDecode(reader.GetAttribute("bitmapResource"));
			_logoResource = Toolbox.XmlDecode(reader.GetAttribute("logoResource"));

			string attrib = reader.GetAttribute("shouldShowForm");
			if (attrib != null)
				_shouldShowForm = (ShowFormOption) Toolbox.FastParseInt32(attrib);
			else
				_shouldShowForm = ShowFormOption.Always;
			
			_showOnce = (reader.GetAttribute("showOnce") != "false");
			_hideExtendButton = (reader.GetAttribute("hideExtendButton") == "true");
			_dontShowIfFormAlreadyShown = reader.GetAttribute("dontShowIfFormAlreadyShown") != "false";
	        _showRegisterIfAvailable = (reader.GetAttribute("showRegisterIfAvailable") != "false");

			attrib = reader.GetAttribute("continueDelay");
	        if (attrib != null)
	            _continueDelay = Toolbox.FastParseInt32(attrib);
	        else
	            _continueDelay = 0;
			
	        if (!base.ReadFromXml(reader))
	            return false;

			return ReadChildLimits(reader);
        }

        /// <summary>
        /// Only values that differ from ReadFromXml's defaults are written. For example,
        /// ContinueDelay 0 or ShowOnce true produce no attribute, yet read back unchanged. Base
        /// attributes and content are then written by base.WriteToXml.
        /// </summary>
        protected override bool WriteToXml(XmlWriter writer, LicenseSaveType signing)
        {
            if (_terms != null)
                writer.WriteAttributeString("terms", _terms);
			
			if (_shouldShowForm != ShowFormOption.Always)
				writer.WriteAttributeString("shouldShowForm", ((int) _shouldShowForm).ToString());

			if (_hideExtendButton)
			    writer.WriteAttributeString("hideExtendButton", "true");

			if (!_showOnce)
				writer.WriteAttributeString("showOnce", "false");

			if (_purchaseUrl != null)
				writer.WriteAttributeString("purchaseUrl", Toolbox.XmlEncode(_purchaseUrl));
		
			if (_infoResource != null)
				writer.WriteAttributeString("infoResource", Toolbox.XmlEncode(_infoResource));

			if (_bitmapResource != null)
				writer.WriteAttributeString("bitmapResource", Toolbox.XmlEncode(_bitmapResource));

			if (_logoResource != null)
				writer.WriteAttributeString("logoResource", Toolbox.XmlEncode(_logoResource));

			if (!_showRegisterIfAvailable)
				writer.WriteAttributeString("showRegisterIfAvailable", "false");

			if (_continueDelay != 0)
				writer.WriteAttributeString("continueDelay", _continueDelay.ToString());

            if (!_dontShowIfFormAlreadyShown)
                writer.WriteAttributeString("dontShowIfFormAlreadyShown", "false");
		
            return base.WriteToXml(writer, signing);
        }

        /// <summary>
        /// Calls base.Peek rather than this class's Peek, so ShouldShowForm has no effect here.
        /// Invalid or NeedsUser means the trial cannot continue, and every other result means it
        /// can.
        /// </summary>
        public bool CanContinueTrial(SecureLicenseContext context)
        {
			PeekResult result = base.Peek(context);

			if (result == PeekResult.Invalid || result == PeekResult.NeedsUser)
                return false;

			return true;
        }

		/// <summary>
		/// Only the "DEFAULT" page without a CustomForm gets the built-in TrialPanel. Other pages,
		/// and every page when a custom form is set, go to the base implementation.
		/// </summary>
		protected override SuperFormPanel CreatePanel(string pageId, SecureLicenseContext context)
		{
            if (CustomForm == null && pageId == "DEFAULT")
                return new TrialPanel(this);

            return base.CreatePanel(pageId, context);
        }
    }
}
