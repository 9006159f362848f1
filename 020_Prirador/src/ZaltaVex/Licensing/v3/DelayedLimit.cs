/*
 * Base for limits whose real check, ValidateDelayed, can be postponed. Validate runs that check at
 * once unless DelayValidation is set and the settings do not force immediate validation; in that
 * case it needs listeners and passes on to the base checks instead. A "LimitId.Validated" marker
 * in context.DelayedLimitsValidated makes sure Granted does not run or queue the check again for
 * the same context. SkipDelayedIfPending stops queueing while the license already has pending
 * delayed limits.
 */
using System;
using System.Xml;

namespace ZaltaVex.Licensing.v3
{
    [Serializable]
    internal abstract class DelayedLimit : Limit
    {
        bool _DelayValidation;
        bool _SkipDelayedIfPending;

        protected DelayedLimit()
        {
        }

        /// <summary>
        /// Subclasses implement the actual check here; a non-Valid result from the immediate path
        /// is returned without running the base checks.
        /// </summary>
        protected internal abstract ValidationResult ValidateDelayed(LicenseValidationContext context);

        public bool DelayValidation
        {
            get { return _DelayValidation; }
            set
            {
                AssertNotReadOnly();
                if (_DelayValidation != value)
                {
                    _DelayValidation = value;
                    Changed("DelayValidation");
                }
            }
        }

        public bool SkipDelayedIfPending
        {
            get { return _SkipDelayedIfPending; }
            set
            {
                AssertNotReadOnly();
                if (_SkipDelayedIfPending != value)
                {
                    _SkipDelayedIfPending = value;
                    Changed("SkipDelayedIfPending");
                }
            }
        }

        protected override bool WriteXmlAttributes(XmlWriter writer, LicenseSerializationContext limitGroup)
        {
            if (_DelayValidation)
                writer.WriteAttributeString("delayValidation", "true");
            if (_SkipDelayedIfPending)
                writer.WriteAttributeString("skipDelayedIfPending", "true");
            return true;
        }

        protected override bool ReadXmlAttributes(XmlReader reader)
        {
            // Only the exact text "true" turns either flag on; a missing attribute leaves both
            // false.
            _DelayValidation = reader.GetAttribute("delayValidation") == "true";
            this._SkipDelayedIfPending = reader.GetAttribute("skipDelayedIfPending") == "true";
            return true;
        }

        public override ValidationResult Validate(LicenseValidationContext context)
        {
            if (_DelayValidation && !context.Settings.ValidateImmediately)
            {
                // Without listeners, nothing could receive a deferred result, so deferring is
                // refused with an error.
                if (!ListenerState.HasListeners)
                    return context.AddError("E_DelayedWithoutListeners", this);
                return base.Validate(context);
            }

            // Set before the check runs, so a later Granted on this context sees it as done.
            context.DelayedLimitsValidated[LimitId + ".Validated"] = new object();
            ValidationResult result = ValidateDelayed(context);
            if (result != ValidationResult.Valid)
                return result;
            return base.Validate(context);
        }

        public override ValidationResult Granted(LicenseValidationContext context)
        {
            // A null marker means neither Validate nor an earlier Granted has handled this limit
            // in the current context.
            object validated = context.DelayedLimitsValidated[LimitId + ".Validated"];
            if (validated == null)
            {
                context.DelayedLimitsValidated[LimitId + ".Validated"] = new object();
                // On the immediate path, the delayed check's result is returned in place of
                // base.Granted.
                if (!_DelayValidation || context.Settings.ValidateImmediately)
                    return ValidateDelayed(context);

                // Queues the limit unless skipping is on and pending limits exist; for example,
                // with SkipDelayedIfPending set and two pending limits, nothing is queued.
                if (!_SkipDelayedIfPending || License.PendingDelayedLimits == null || License.PendingDelayedLimits.Count == 0)
                    context.QueueDelayedLimit(this);
            }
            return base.Granted(context);
        }
    }
}
