/*
 * Base for limits whose real check, DelayValidate, can run now or be put off. Validate runs the
 * check at once, recording a "<ProductId>.Validated" marker in the context metadata, unless
 * DelayValidation is on outside design time, in which case it only needs live failure handlers to
 * exist. Granted uses the same marker so the check runs at most once per context: it either runs
 * DelayValidate directly or registers the limit with the context to be checked later. Both flags
 * round-trip as XML attributes written only when true.
 */
using System;
using System.Xml;

namespace ZaltaVex.Licensing.v3
{
	[Serializable()]
	internal abstract class DelayedLimit : Limit
	{
		protected DelayedLimit() : base()
		{
		}

		private bool _delayValidation;
		private bool _skipDelayedIfPending;
		
		public bool DelayValidation
		{
			get
			{
				return _delayValidation;
			}
			set
			{
				CheckReadOnly();
				if(_delayValidation != value)
				{
					_delayValidation = value;
					OnPropertyChanged("DelayValidation");
				}
			}
		}

		public bool SkipDelayedIfPending
		{
			get
			{
				return _skipDelayedIfPending;
			}
			set
			{
				CheckReadOnly();
				if(_skipDelayedIfPending != value)
				{
					_skipDelayedIfPending = value;
					OnPropertyChanged("SkipDelayedIfPending");
				}
			}
		}

		protected override bool WriteToXml(XmlWriter writer, LicenseSigner signing)
		{
			if(_delayValidation)
				writer.WriteAttributeString("delayValidation", "true");

			if(_skipDelayedIfPending)
				writer.WriteAttributeString("skipDelayedIfPending", "true");

			return true;
		}

		protected override bool ReadFromXml(XmlReader reader)
		{
			_delayValidation = reader.GetAttribute("delayValidation") == "true";
			_skipDelayedIfPending = reader.GetAttribute("skipDelayedIfPending") == "true";
			return true;
		}

		public override ValidationResult Validate(SecureLicenseContext context)
		{
			// Delayed at run time: nothing is checked here, and the result of the warning is
			// returned when no failure handler is listening.
			if(_delayValidation && ! context.Options.IsDesigntime) {
				if( ! SecureLicenseProvider.HasLiveFailureHandlers)
					return context.ReportWarning("E_DelayedWithoutListeners", this);
				return base.Validate(context);
			}

			// The marker is set before checking so Granted on this context does not run
			// DelayValidate again.
			context.Metadata[ProductId + ".Validated"] = new object();

			ValidationResult result = DelayValidate(context);
			if(result != ValidationResult.Valid)
				return result;

			return base.Validate(context);
		}

		protected internal abstract ValidationResult DelayValidate(SecureLicenseContext context);

		public override ValidationResult Granted(SecureLicenseContext context)
		{
			// No marker means Validate did not run the check for this context.
			if(context.Metadata[ProductId + ".Validated"] == null) {
				context.Metadata[ProductId + ".Validated"] = new object();

				// Here the check's own result is returned in place of base.Granted.
				if( ! _delayValidation || context.Options.IsDesigntime)
					return DelayValidate(context);

				// the limit is skipped while other licenses are still pending
				if( ! _skipDelayedIfPending || License.BatchLicenses == null || License.BatchLicenses.Count == 0)
					context.RegisterDelayedLimit(this);
			}
			return base.Granted(context);
		}
	}
}
