/*
 * A limit that reports the beta as expired once the inherited Peek check fails, optionally
 * pointing to an update URL or a custom message. CanContinueBeta treats a Peek result of Invalid
 * or NeedsUser as over. When a form may be shown, the first failure flags the context so its
 * failure report can be skipped, and any later validation on the same instance defers to the base
 * Validate instead. Settings round-trip as XML attributes, with false flags and null strings left
 * out.
 */
using System;
using System.Text;
using System.Xml;

namespace ZaltaVex.Licensing.v3
{
	[Serializable]
	public class BetaLimit : SuperFormLimit
	{
		public BetaLimit()
		{
		}

		/// <summary>
		/// Set on the first failing validation that may show a form and never reset, so later
		/// failures on this instance go straight to the base Validate.
		/// </summary>
		private bool _shown;
		
		private string _updateUrl;
		public string UpdateUrl
		{
			get { return _updateUrl; }
			set
			{
                AssertNotReadOnly();
                if(_updateUrl != value)
                {
                    SharedToolbox.ValidateUrl(value, true);
                    _updateUrl = value;
                    OnChanged("UpdateUrl");
                }
			}
		}

		private bool _browseUpdate;
		public bool BrowseUpdate
		{
			get { return _browseUpdate; }
			set
			{
                AssertNotReadOnly();
                if(_browseUpdate != value)
                {
                    _browseUpdate = value;
                    OnChanged("BrowseUpdate");
                }
			}
		}

		private string _message;
		public string Message
		{
			get { return _message; }
			set
			{
                AssertNotReadOnly();
                if(_message != value)
                {
                    _message = value;
                    OnChanged("Message");
                }
			}
		}

        private bool _shouldShowForm = true;
		public bool ShouldShowForm
		{
			get { return _shouldShowForm; }
			set
			{
                AssertNotReadOnly();
                if(_shouldShowForm != value)
                {
				    _shouldShowForm = value;
                    OnChanged("ShouldShowForm");
                }
			}
		}

        public override string Description
        {
            get { return SR.GetString("M_BetaLimitDescription"); }
        }

        public override string Name
        {
            get { return "Beta"; }
        }

        public override bool IsGui
        {
            get
            {
                // A form-showing beta always counts as GUI; otherwise the base class decides.
                if (_shouldShowForm)
                    return true;
                return base.IsGui;
            }
        }

		#region Validation
		public override ValidationResult Validate(SecureLicenseContext context)
		{
			if(CanContinueBeta(context))
				return base.Validate(context);
            else
            {
			    if(_shouldShowForm && context.CanShowWindowsForm)
			    {
				    if(_shown)
					    return base.Validate(context);
                    else
                    {
                        // Only on the first failure: the error is still reported below, but the
                        // context may skip its failure report.
                        context.CanSkipFailureReport = true;
                        _shown = true;
                    }
			    }

			    // The custom message wins over the URL; with neither, E_BetaExpired is reported,
			    // and with only a URL, E_BetaExpiredUrl receives it as an argument.
			    if(_message != null)
				    context.ReportError(_message, this, new object[] { ErrorSeverity.Low });
			    else if(_updateUrl == null)
				    context.ReportError("E_BetaExpired", this, null, ErrorSeverity.Low);
			    else
				    context.ReportError("E_BetaExpiredUrl", this, null, ErrorSeverity.Low, _updateUrl);
			    return ValidationResult.Invalid;
			}
		}
		#endregion

		#region ReadFromXml / WriteToXml

		protected override bool ReadFromXml(XmlReader reader)
		{
            string bu = reader.GetAttribute("browseUpdate");
            // Only the exact text true enables a flag; a missing attribute turns shouldShowForm
            // off, though a new instance defaults it to on.
            if (bu != null && bu == "true")
                _browseUpdate = true;
            else
                _browseUpdate = false;
			
            string ssf = reader.GetAttribute("shouldShowForm");
            if (ssf != null && ssf == "true")
				_shouldShowForm = true;
            else
                _shouldShowForm = false;

			_updateUrl = Toolbox.XmlDecode(reader.GetAttribute("updateUrl"));
			_message = reader.GetAttribute("message");
			
			if(!base.ReadFromXml(reader))
				return false;
			return ReadChildLimits(reader);
		}

		protected override bool WriteToXml(XmlWriter writer, LicenseSaveType signing)
		{
            Check.NotNull(writer, "writer");
			if(_updateUrl != null)
				writer.WriteAttributeString("updateUrl", Toolbox.XmlEncode(_updateUrl));
			if(_browseUpdate)
				writer.WriteAttributeString("browseUpdate", "true");
			if(_shouldShowForm)
				writer.WriteAttributeString("shouldShowForm", "true");
			if(_message != null)
				writer.WriteAttributeString("message", _message);
			return base.WriteToXml(writer, signing);
		}
        #endregion

        #region CanContinueBeta
        public bool CanContinueBeta(SecureLicenseContext context)
        {
            PeekResult peek = base.Peek(context);
            if (peek == PeekResult.Invalid || peek == PeekResult.NeedsUser)
                return false;
            return true;
        }
        #endregion
    }
}
