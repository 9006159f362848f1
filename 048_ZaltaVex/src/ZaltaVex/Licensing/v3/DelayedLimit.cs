/*
 * Lets a limit run its real check, DelayValidate, either at once or later. When DelayValidation is
 * off or the context asks for immediate validation, it runs during Validate or Granted; otherwise
 * Granted registers the limit with the context for deferred checking. A per-context value keyed by
 * Id plus ".Validated" records that the check has run or been scheduled, so Granted acts at most
 * once per context.
 */
using System;
using System.Xml;

namespace ZaltaVex.Licensing.v3
{
	[Serializable]
	internal abstract class DelayedLimit : Limit
	{
		#region Methods
		
		protected internal abstract ValidationResult DelayValidate(SecureLicenseContext context);
		
		#endregion

		#region Fields
		
		private bool _delayValidation;
		private bool _skipDelayedIfPending;
		
		#endregion

		#region Properties
		
		public bool DelayValidation
		{
			get { return _delayValidation; }
			set
			{
				BeginLicenseEdit();
				if (_delayValidation != value)
				{
					_delayValidation = value;
					RaisePropertyChanged("DelayValidation");
				}
			}
		}
		
		public bool SkipDelayedIfPending
		{
			get { return _skipDelayedIfPending; }
			set
			{
				BeginLicenseEdit();
				if (_skipDelayedIfPending != value)
				{
					_skipDelayedIfPending = value;
					RaisePropertyChanged("SkipDelayedIfPending");
				}
			}
		}
		
		#endregion

		#region Methods
		
		protected override bool WriteToXml(XmlWriter writer, SerializationMode signing)
		{
			if (_delayValidation)
			{
				writer.WriteAttributeString("delayValidation", "true");
			}
			if (_skipDelayedIfPending)
			{
				writer.WriteAttributeString("skipDelayedIfPending", "true");
			}
			
			return true;
		}
		
		protected override bool ReadFromXml(XmlReader reader)
		{
			// Only the literal "true" turns a flag on, matching WriteToXml, which omits false
			// flags.
			_delayValidation = reader.GetAttribute("delayValidation") == "true";
			_skipDelayedIfPending = reader.GetAttribute("skipDelayedIfPending") == "true";
			
			return true;
		}

		public override ValidationResult Validate(SecureLicenseContext context)
		{
			if (!_delayValidation || context.Options.ValidateImmediately)
			{
				context.Values[Id + ".Validated"] = new Object();
				ValidationResult result = DelayValidate(context);
				if (result == ValidationResult.Valid)
					return base.Validate (context);
				return result;
			}

			// Deferred validation is refused with a warning when nothing subscribes to
			// delayed-validation failures.
			if (!SecureLicenseProvider.HasDelayedValidationFailedSubscribers)
				return context.ReportWarning("E_DelayedWithoutListeners", this);
			return base.Validate (context);
		}
		
		public override ValidationResult Granted(SecureLicenseContext context)
		{
			if (context.Values[Id + ".Validated"] == null)
			{
				context.Values[Id + ".Validated"] = new Object();
				if (!_delayValidation || context.Options.ValidateImmediately)
					return DelayValidate(context);

				// With SkipDelayedIfPending set, registration is skipped when the license already
				// has pending limits: a count of 2 skips it, while a null or empty list still
				// registers.
				if (!_skipDelayedIfPending
					|| License.PendingLimits == null
					|| License.PendingLimits.Count == 0)
						context.RegisterDelayedLimit(this);
			}
			return base.Granted(context);
		}
		
		#endregion
	}
}
