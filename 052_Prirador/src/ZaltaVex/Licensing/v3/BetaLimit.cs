/*
 * Beta expiry limit layered on SuperFormLimit. When SuperValidation passes, normal limit
 * validation runs. Otherwise it reports the beta as expired, using a custom message if set, or a
 * message that includes UpdateUrl. ShouldShowForm in an interactive context gives one lenient pass
 * per instance, and IsUsable reports whether the base state is outside expiry and grace.
 */
using System;
using System.Xml;
using System.ComponentModel;

namespace ZaltaVex.Licensing.v3
{
	[Serializable]
	class BetaLimit : SuperFormLimit
	{
		private bool _expireFromFormOverride = false;

		public BetaLimit()
		{
		}

		private string _updateUrl;
		public string UpdateUrl
		{
			get { return _updateUrl; }
			set
			{
				CheckIsReadOnly();
				if (_updateUrl != value)
				{
					// The URL is checked before it is stored, so an invalid value leaves the old
					// one in place.
					ResourceValidator.CheckURL(value, true);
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
				CheckIsReadOnly();
				if (_browseUpdate != value)
				{
					_browseUpdate = value;
					OnChanged("BrowseUpdate");
				}
			}
		}

		string _message;
		public string Message
		{
			get { return _message; }
			set
			{
				CheckIsReadOnly();
				if (_message != value)
				{
					_message = value;
					OnChanged("Message");
				}
			}
		}


        bool _showForm = true;
		public bool ShouldShowForm
		{
            get { return _showForm; }
			set
			{
				CheckIsReadOnly();
                if (_showForm != value)
				{
                    _showForm = value;
					OnChanged("ShouldShowForm");
				}
			}
		}

		public override string Description
		{
			get { return ResourceStrings.Format("M_BetaLimitDescription"); }
		}

		public override string Name
		{
			get { return "Beta"; }
		}

		public override bool IsGui
		{
			get 
			{
                // Showing the form makes the limit interactive, regardless of what the base class
                // reports.
                if (_showForm)
					return true;
				return base.IsGui;
			}
		}

		public override ValidationResult Validate(ValidationContext context)
		{
			if (SuperValidation(context))
				return base.Validate(context);

            if (_showForm && context.AllowInteraction)
			{
				// On the first failure, the instance marks that leniency was used and still
				// reports expiry below; a later Validate call on the same instance then goes to
				// base.Validate instead.
				if (_expireFromFormOverride)
					return base.Validate(context);
				else
				{
					context.AlreadyTookLeniency = true;
					_expireFromFormOverride = true;
				}
			}

			if (_message != null)
				context.Inconclusive(_message, this, new object[] { ErrorSeverity.Low });
			else if (_updateUrl == null)
				context.Inconclusive("E_BetaExpired", this, null, ErrorSeverity.Low);
			else
				context.Inconclusive("E_BetaExpiredUrl", this, null, ErrorSeverity.Low, _updateUrl);
			return ValidationResult.Invalid;
		}

		protected override bool ReadXmlAttributes(XmlReader reader)
		{
			string val = reader.GetAttribute("browseUpdate");
			if (val != null && val == "true")
				_browseUpdate = true;
			else
				_browseUpdate = false;
            // An absent attribute reads as false even though the field defaults to true;
            // WriteXmlAttributes writes the attribute only when true, so saved values round-trip.
            val = reader.GetAttribute("shouldShowForm");
            if (val != null && val == "true")
                _showForm = true;
            else
                _showForm = false;

			// ToStringNA here and FromStringNA in WriteXmlAttributes convert the stored URL text
			// in matching directions.
			_updateUrl = ValueConverter.ToStringNA(reader.GetAttribute("updateUrl"));
			_message = reader.GetAttribute("message");

			// Own attributes are read first, then the base attributes, and then ReadFromXmlT2; a
			// failure in the base stops the read.
			if(!base.ReadXmlAttributes(reader))
				return false;

			return ReadFromXmlT2(reader);
		}

		protected override bool WriteXmlAttributes(XmlWriter writer, SaveMode saveMode)
		{
			ArgumentValidator.ThrowIfNull(writer, "writer");

			if (_updateUrl != null)
				writer.WriteAttributeString("updateUrl", ValueConverter.FromStringNA(_updateUrl));
			if (_browseUpdate)
				writer.WriteAttributeString("browseUpdate", "true");
            if (_showForm)
                writer.WriteAttributeString("shouldShowForm", "true");
			if (_message != null)
				writer.WriteAttributeString("message", _message);

			return base.WriteXmlAttributes(writer, saveMode);
		}

        public bool IsUsable(ValidationContext context)
        {
            LimitStatus limvar = base.QueryState(context);
            // Expo and grace states count as unusable; every other status is usable.
            if (limvar == LimitStatus.StateExpo || limvar == LimitStatus.StateGrace)
                return false;
            return true;
        }
	}
}
