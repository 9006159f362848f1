/*
 * Tracks how many times one UseLimit has been used. TryConsumeUse raises the count while it is
 * below the limit's current extendable value, and raises UseExpired when it refuses. ReleaseUse
 * lowers the count when the limit allows removal. For cumulative limits, both pass the new count
 * to ApplyMaxExtendable. UseLimit keeps one monitor per LimitId in License.RuntimeState and
 * relinks it with SetLimit.
 */
using System;

namespace ZaltaVex.Licensing.v3
{
    internal sealed class UsageMonitor 
    {
        public event EventHandler UseExpired;

        private void OnUseExpired(EventArgs e)
        {
            if (UseExpired != null) UseExpired(this, e);
        }

        UseLimit useLimit;
        int useCount;

        internal UsageMonitor(UseLimit useLimit)
        {
            this.useLimit = useLimit;
            // Because this constructor is the caller, the Guard check inside GetInitialUses sees
            // UsageMonitor and the count starts at 0.
            this.useCount = useLimit.GetInitialUses();
        }

        public UseLimit OwnerLimit {get{return this.useLimit;}}
        public int BaseUses {get{return this.useCount;}}
        /// <summary>
        /// With Uses 10 and a count of 3, this gives 7; a count above Uses is clamped to 0.
        /// </summary>
        public int RemainingUses{get{return Math.Max(0, this.useLimit.Uses - this.useCount);}}

        public bool TryConsumeUse()
        {
            // The bound is strict: with an extendable value of 5, the sixth call finds the count
            // at 5 and is refused.
            if (this.useCount < ((IExtendableLimit) this.useLimit).ExtendableValue)
            {
                this.useCount++;
                if(this.useLimit.UseLimitType == UseLimitType.Cumulative)
                    this.useLimit.ApplyMaxExtendable(this.useCount);
                return true;
            }
            OnUseExpired(EventArgs.Empty);
            return false;
        }

        public void ReleaseUse()
        {
            if (!this.useLimit.AllowUseRemove)
                throw new SecureLicenseException("E_CannotReduceUsage");
            // The count never goes below zero, so extra releases are harmless.
            if (--this.useCount < 0)
                this.useCount = 0;
            if(this.useLimit.UseLimitType == UseLimitType.Cumulative)
                this.useLimit.ApplyMaxExtendable(this.useCount);
        }

        public bool IsCountReached(int useCount)
        {
            // -1 means "compare with the limit's current extendable value"; any other argument is
            // an explicit threshold. A count of 5 against a value of 5 is reached.
            return this.useCount >= (useCount == -1 ? ((IExtendableLimit) this.useLimit).ExtendableValue : useCount);
        }

        /// <summary>
        /// Swaps the owning limit but keeps the accumulated count.
        /// </summary>
        internal void SetLimit(UseLimit useLimit)
        {
            this.useLimit = useLimit;
        }
    }
}
