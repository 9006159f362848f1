/*
 * Base for limits whose real check, DelayValidate, can run right away or be postponed. With
 * DelayValidation on and the request not forbidding delays, Validate only requires a
 * delayed-validation listener, and Granted registers the limit with the context; otherwise
 * DelayValidate runs immediately. A per-limit marker in context.Items keeps Granted from running
 * DelayValidate again once it has run in the same context.
 */
using System;
using System.Xml;
using System.ComponentModel;

namespace ZaltaVex.Licensing.v3
{
	[Serializable]
	public abstract class DelayedLimit : Limit
	{
		private bool _delayValidation;
		public bool DelayValidation
		{
            get { return _delayValidation; }
			set
            {
                AssertNotReadOnly();
                if (_delayValidation != value)
                {
                    _delayValidation = value;
                    OnChanged("DelayValidation");
                }
			}
		}

		private bool _skipDelayedIfPending;
		public bool SkipDelayedIfPending
		{
            get { return _skipDelayedIfPending; }
			set
            {
                AssertNotReadOnly();
                if (_skipDelayedIfPending != value)
                {
                    _skipDelayedIfPending = value;
                    OnChanged("SkipDelayedIfPending");
                }
			}
		}

		protected override bool WriteToXml(XmlWriter writer, LicenseSaveType signing)
		{
			if(_delayValidation)
				writer.WriteAttributeString("delayValidation", "true");
			if(_skipDelayedIfPending)
				writer.WriteAttributeString("skipDelayedIfPending", "true");
			return true;
		}

		protected override bool ReadFromXml(XmlReader reader)
		{
			_delayValidation = (reader.GetAttribute("delayValidation") == "true");
			_skipDelayedIfPending = (reader.GetAttribute("skipDelayedIfPending") == "true");
			return true;
		}

		#region Validaton
		public override ValidationResult Validate(SecureLicenseContext context)
		{
			if(_delayValidation && !context.RequestInfo.NoDelayed)
			{
                if(!SecureLicenseManager.IsListeningForDelayed)
                    return context.ReportError("E_DelayedWithoutListeners", this);             

                return base.Validate(context);
			}
			// The marker tells Granted that DelayValidate already ran for this context, so it is
			// not repeated.
			context.Items[LimitId + ".Validated"] = new object();
            var result = this.DelayValidate(context);
            if (result == ValidationResult.Valid)
                return base.Validate(context);
            return result;
		}

        protected internal abstract ValidationResult DelayValidate(SecureLicenseContext context);

		public override ValidationResult Granted(SecureLicenseContext context)
		{
			// Reached without a prior immediate check, e.g. when validation was delayed; the
			// marker is set first so a second Granted call skips this block.
			if(context.Items[LimitId + ".Validated"] == null)
			{
				context.Items[LimitId + ".Validated"] = new object();
				if(_delayValidation && !context.RequestInfo.NoDelayed)
				{
					// With SkipDelayedIfPending set, registration is skipped while the license has
					// pending contexts; otherwise the limit is always registered.
					if(!_skipDelayedIfPending || License._pendingContexts == null || License._pendingContexts.Count == 0)
						context.RegisterForDelayedValidation(this);
				}
				else
					return this.DelayValidate(context);
			}
			return base.Granted(context);
		}
        #endregion
    }
}
