/*
 * Base for limits whose own check, DelayValidate, can be postponed. Validate runs that check at
 * once unless delay is on and the context cannot show the wizard, in which case the base check
 * decides alone. Granted runs DelayValidate or queues the limit on the context, at most once per
 * context, using an ItemData entry keyed by ItemId plus ".Validated" as a marker.
 */
using System;
using System.Xml;
using System.ComponentModel;

using ZaltaVex.Licensing.v3;

namespace ZaltaVex.Licensing.v3
{
	[Serializable()]
	internal abstract class DelayedLimit : Limit
	{
		private bool _delayValidation;
		private bool _skipDelayedIfPending;

		public bool DelayValidation
		{
			get { return _delayValidation; }
			set
			{
				CheckReadWrite();
				if (_delayValidation != value)
				{
					_delayValidation = value;
                    this.OnChanged("DelayValidation");
				}
			}
		}
		public bool SkipDelayedIfPending
		{
			get { return _skipDelayedIfPending; }
			set
			{
				CheckReadWrite();
				if (_skipDelayedIfPending != value)
				{
					_skipDelayedIfPending = value;
                    this.OnChanged("SkipDelayedIfPending");
				}
			}
        }
        protected override bool WriteToXml(XmlWriter writer, ActivationState signing)
        {
            if (_delayValidation)
                writer.WriteAttributeString("delayValidation", "true");
            if (_skipDelayedIfPending)
                writer.WriteAttributeString("skipDelayedIfPending", "true");
            return true;

        }
        protected override bool ReadFromXml(XmlReader reader)
        {
            _delayValidation = reader.GetAttribute("delayValidation") == "true";
            _skipDelayedIfPending = reader.GetAttribute("skipDelayedIfPending") == "true";
            return true;
        }
        public override ValidationResult Validate(ValidationContext context)
        {
            // The delayed path needs someone listening on SyncRoot to run the queued check later;
            // without listeners it fails.
            if (_delayValidation && !context.Status.CanShowWizard)
            {
                if (!SyncRoot.HasListeners)
                    return context.AddError("E_DelayedWithoutListeners", this);
                return base.Validate(context);
            }
            // The marker stops Granted from running DelayValidate a second time in this context.
            context.ItemData[this.ItemId + ".Validated"] = new object();
            ValidationResult valid = DelayValidate(context);
            if (valid == ValidationResult.Valid)
                return base.Validate(context);
            return valid;
        }
        public override ValidationResult Granted(ValidationContext context)
        {
            if (context.ItemData[this.ItemId + ".Validated"] == null)
            {
                context.ItemData[this.ItemId + ".Validated"] = new object();
                if (_delayValidation && !context.Status.CanShowWizard)
                {
                    // Queuing is skipped only when SkipDelayedIfPending is on and the license
                    // already has pending limits.
                    if (!_skipDelayedIfPending || License.PendingLimits == null || License.PendingLimits.Count == 0)
                        context.QueueDelayedLimit(this);
                }
                else
                {
                    return DelayValidate(context);
                }
            }
            return base.Granted(context);
        }
        protected internal abstract ValidationResult DelayValidate(ValidationContext context);
    }
}
