/*
 * Marks a license as beta. It stays usable while its extension state is active; once expired, it
 * reports an error with a custom message, a generic expiry text or the update URL. When expired
 * with the form enabled and windows available, the first validation sets context.Unlicensed and
 * returns Invalid. Later validations on the same instance go straight to the base checks, so that
 * path fails only once. Settings round-trip through XML attributes, and only non-default values
 * are written.
 */
using System;
using System.Xml;

namespace ZaltaVex.Licensing.v3
{
    [Serializable]
    internal class BetaLimit : SuperFormLimit
    {
        /// <summary>
        /// Set by the first expired validation that could show a form; it stays true for the rest
        /// of this instance's life.
        /// </summary>
        bool _Validated;
        string _UpdateUrl;
        bool _BrowseUpdate;
        string _Message;

        public BetaLimit()
        {
        }

        /// <summary>
        /// The URL to send the user to to get an updated evaluation version.
        /// </summary>
        public string UpdateUrl
        {
            get { return _UpdateUrl; }
            set
            {
                AssertNotReadOnly();
                if (_UpdateUrl != value)
                {
                    // The URL is checked before assignment, so a rejected value leaves the old URL
                    // and raises no change.
                    ArgumentChecker.ValidateUrl(value, true);
                    _UpdateUrl = value;
                    Changed("UpdateUrl");
                }
            }
        }

        /// <summary>
        /// Whether to show Browse to Update link.
        /// </summary>
        public bool BrowseUpdate
        {
            get { return _BrowseUpdate; }
            set
            {
                AssertNotReadOnly();
                if (_BrowseUpdate != value)
                {
                    _BrowseUpdate = value;
                    Changed("BrowseUpdate");
                }
            }
        }

        public string Message 
        { 
            get { return _Message; }
            set
            {
                AssertNotReadOnly();
                if (_Message != value)
                {
                    _Message = value;
                    Changed("Message");
                }
            }
        }

        /// <summary>
        /// True for a freshly constructed limit, but ReadXmlAttributes sets it false when the
        /// shouldShowForm attribute is absent.
        /// </summary>
        bool _DisplayForm = true;
        public bool ShouldShowForm 
        { 
            get { return _DisplayForm; }
            set
            {
                AssertNotReadOnly();
                if (_DisplayForm != value)
                {
                    _DisplayForm = value;
                    Changed("ShouldShowForm");
                }
            }
        }

        public override string Description
        {
            get { return LicenseMessages.Get("M_BetaLimitDescription"); }
        }

        public override string Name
        {
            get { return "Beta"; }
        }

        public override bool IsGui
        {
            // Counts as a GUI limit whenever the form may be shown, even if the base limit is not.
            get { return _DisplayForm || base.IsGui; }
        }

        public override ValidationResult Validate(LicenseValidationContext context)
        {
            // While the extension state is active, the beta behaves like any other limit.
            if (IsActive(context))
                return base.Validate(context);

            // The form path applies only when a form is wanted and the context allows windows;
            // otherwise the limit fails with an error on every call.
            if (_DisplayForm && context.CanShowWindows)
            {
                if (_Validated)
                    return base.Validate(context);
                // Flags the context on the first expired pass only; this pass still falls through
                // to the error and returns Invalid.
                context.Unlicensed = true;
                _Validated = true;
            }

            // Precedence: a custom message first, then the generic expiry text when no URL is set,
            // then the URL-bearing text with the URL passed as an argument.
            if (_Message != null)
                context.AddError(_Message, this, ErrorSeverity.Low);
            else if (_UpdateUrl == null)
                context.AddError("E_BetaExpired", this, null, ErrorSeverity.Low);
            else
                context.AddError("E_BetaExpiredUrl", this, null, ErrorSeverity.Low, _UpdateUrl);
            return ValidationResult.Invalid;
        }

        protected override bool ReadXmlAttributes(XmlReader reader)
        {
            string browseAttr = reader.GetAttribute("browseUpdate");
            // Only the exact lowercase "true" sets the flag; "True", any other text or a missing
            // attribute gives false.
            if (browseAttr != null && browseAttr == "true")
                _BrowseUpdate = true;
            else
                _BrowseUpdate = false;

            string formState = reader.GetAttribute("shouldShowForm");
            // A missing attribute yields false, unlike the constructor default; because the writer
            // emits the attribute only when true, a write-then-read keeps the value.
            if (formState != null && formState == "true")
                _DisplayForm = true;
            else
                _DisplayForm = false;

            // The URL is stored encoded through NumberParser.EncodeValue and decoded here on read.
            _UpdateUrl = NumberParser.DecodeValue(reader.GetAttribute("updateUrl"));
            _Message = reader.GetAttribute("message");
            // Base attributes are read before the child limits, mirroring WriteXmlAttributes,
            // which writes its own attributes before the base ones.
            if (!base.ReadXmlAttributes(reader))
                return false;
            return ReadChildLimits(reader);
        }

        protected override bool WriteXmlAttributes(XmlWriter writer, LicenseSerializationContext limitGroup)
        {
            Guard.ThrowIfNull(writer, "writer");
            if (_UpdateUrl != null)
                writer.WriteAttributeString("updateUrl", NumberParser.EncodeValue(_UpdateUrl));
            if (_BrowseUpdate)
                writer.WriteAttributeString("browseUpdate", "true");
            if (_DisplayForm)
                writer.WriteAttributeString("shouldShowForm", "true");
            if (_Message != null)
                writer.WriteAttributeString("message", _Message);
            return base.WriteXmlAttributes(writer, limitGroup);
        }

        public bool IsActive(LicenseValidationContext context)
        {
            // Cancelled and Hidden count as inactive; every other state counts as active.
            ExtensionState state = base.GetLicenseState(context);
            switch (state)
            {
                case ExtensionState.Cancelled:
                case ExtensionState.Hidden:
                    return false;

                default:
                    return true;
            }
        }
    }
}
