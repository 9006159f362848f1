/*
 * A license limit on how many times the license may be used. The count lives in a UsageMonitor
 * stored in License.RuntimeState under LimitId + ".Monitor", so it outlives any one UseLimit
 * instance. Validate only checks whether the count has reached Uses and consults ValidateServers
 * when it has. Granted may also consume a use. It does so when AutoUseOnValidate is set, and, if
 * AutoUseOncePerSession is set, only while no UniqueId + ".AutoUse" entry exists. Settings are
 * stored as XML attributes plus Server child elements.
 */
using System;
using System.Xml;

namespace ZaltaVex.Licensing.v3
{
    [Serializable]
    internal class UseLimit : ExtendableLimit
    {
        /// <summary>
        /// Not serialized; GetUsageMonitor finds or rebuilds it on first use.
        /// </summary>
        [NonSerialized] private UsageMonitor monitor;
        private bool autoUseOnValidate = true;
        private bool autoUseOncePerSession;
        private UseLimitType useLimitType = UseLimitType.Cumulative;
        private bool allowUseRemove;

        public UseLimit() { }

        public override string Description
        {
            get { return LicenseLog.Format("M_UseLimitDescription"); }
        }

        public override string Name
        {
            get { return "Use"; }
        }

        /// <summary>
        /// Gets or sets how the number the license has been used is determined.
        /// </summary>
        public UseLimitType UseLimitType
        {
            get { return this.useLimitType; }
            set
            {
                // The read-only check comes before the equality test, so a read-only limit throws
                // even when the value is unchanged.
                this.AssertNotReadOnly();
                if (this.useLimitType == value)
                    return;
                this.useLimitType = value;
                this.OnDirty("UseLimitType");
            }
        }

        /// <summary>
        /// Gets or sets the maximum use count
        /// </summary>
        public int Uses
        {
            // Uses is the extendable value itself, so extending the limit raises the allowed use
            // count.
            get { return ((IExtendableLimit) this).ExtendableValue; }
            set
            {
                this.AssertNotReadOnly();
                if (value < 1)
                    throw new ArgumentOutOfRangeException("Uses", value, LicenseLog.Format("E_PropertyAtLeast", "Uses", 1));
                if (((IExtendableLimit) this).ExtendableValue == value)
                    return;
                ((IExtendableLimit) this).ExtendableValue = value;
                this.OnDirty("Uses");
            }
        }

        /// <summary>
        /// Gets or sets whether the use limit is incremented automatically when <see cref="Validate">Validated</see>.
        /// </summary>
        public bool AutoUseOnValidate
        {
            get { return this.autoUseOnValidate; }
            set
            {
                this.AssertNotReadOnly();
                if (this.autoUseOnValidate == value)
                    return;
                this.autoUseOnValidate = value;
                this.OnDirty("AutoUseOnValidate");
            }
        }

        /// <summary>
        /// Gets or sets whether the use limit is incremented automatically the first time it is <see cref="Validate">Validated</see> in a session.
        /// </summary>
        public bool AutoUseOncePerSession
        {
            get { return this.autoUseOncePerSession; }
            set
            {
                this.AssertNotReadOnly();
                if (this.autoUseOncePerSession == value)
                    return;
                this.autoUseOncePerSession = value;
                this.OnDirty("AutoUseOncePerSession");
            }
        }

        /// <summary>
        /// Gets or sets whether the consumer is allowed to reduce the use count by releasing a use.
        /// </summary>
        public bool AllowUseRemove
        {
            get { return this.allowUseRemove; }
            set
            {
                this.AssertNotReadOnly();
                if (this.allowUseRemove == value)
                    return;
                this.allowUseRemove = value;
                this.OnDirty("AllowUseRemove");
            }
        }

        public override string SummaryText
        {
            get { return $"{this.Uses}, {this.useLimitType}"; }
        }

        public UsageMonitor GetUsageMonitor()
        {
            // The lookup runs only the first time for this instance. An existing monitor in
            // RuntimeState is preferred, so the count carries over; a new one is created and
            // registered otherwise.
            if (this.monitor == null)
            {
                this.monitor = License.RuntimeState[this.LimitId + ".Monitor"] as UsageMonitor;
                if (this.monitor == null)
                {
                    this.monitor = new UsageMonitor(this);
                    License.RuntimeState[this.LimitId + ".Monitor"] = this.monitor;
                }
                else
                    this.monitor.SetLimit(this); // UseLimit can be deserialized after the Monitor is created, need to link them here
            }

            return this.monitor;
        }

        protected override bool ReadXml(XmlReader source)
        {
            if (!base.ReadXml(source))
                return false;
            // A missing useLimitType attribute fails the read. The flag attributes below mirror
            // WriteXml, which writes only non-default values: autoUseOnValidate stays true unless
            // it is exactly "false", and the others are true only when exactly "true".
            string str = source.GetAttribute("useLimitType");
            if (str == null)
                return false;
            this.useLimitType = (UseLimitType) RuntimeInfo.ParseInt(str);
            this.autoUseOnValidate = source.GetAttribute("autoUseOnValidate") != "false";
            this.autoUseOncePerSession = source.GetAttribute("autoUseOncePerSession") == "true";
            this.allowUseRemove = source.GetAttribute("allowUseRemove") == "true";
            // A self-closing element has no children; reading past it leaves the reader on the
            // next node.
            if (source.IsEmptyElement)
            {
                source.Read();
                return true;
            }
            source.Read();
            // Server elements add each address from RuntimeInfo.SplitList, Limit elements load
            // nested limits, and unknown elements are skipped. The first non-start node is
            // consumed and ends the loop.
            while (!source.EOF)
            {
                if (source.IsStartElement())
                {
                    switch (source.Name)
                    {
                        case "Server":
                            string a = source.GetAttribute("address");
                            if (a == null)
                                return false;
                            Servers.AddRange(RuntimeInfo.SplitList(a));
                            source.Read();
                            break;
                        case "Limit":
                            if (!this.LoadLimit(source))
                                return false;
                            break;
                        default:
                            source.Skip();
                            break;
                    }
                }
                else
                {
                    source.Read();
                    break;
                }
            }

            return true;
        }

        protected override bool WriteXml(XmlWriter sink, SyncState saveFlags)
        {
            if (!base.WriteXml(sink, saveFlags))
                return false;
            sink.WriteAttributeString("useLimitType", ((int) this.useLimitType).ToString());
            if (!this.autoUseOnValidate)
                sink.WriteAttributeString("autoUseOnValidate", "false");
            if (this.autoUseOncePerSession)
                sink.WriteAttributeString("autoUseOncePerSession", "true");
            if (this.allowUseRemove)
                sink.WriteAttributeString("allowUseRemove", "true");
            // Each server is written as its own Server element.
            foreach (string server in (System.Collections.IEnumerable) Servers)
            {
                sink.WriteStartElement("Server");
                sink.WriteAttributeString("address", RuntimeInfo.EncodeValue(server));
                sink.WriteEndElement();
            }

            return true;
        }

        public override ValidationResult Validate(LicenseContext2 context)
        {
            var param = context;
            Guard.ThrowIfNull(param, nameof(context));
            GetUsageMonitor();
            // Validation never consumes a use. When the count is reached, ValidateServers runs
            // first, and the count is rechecked only after it returns Valid.
            if (this.monitor.IsCountReached(-1))
            {
                ValidationResult validationResult = ValidateServers(context);
                if (validationResult != ValidationResult.Valid)
                    return validationResult;
                if (this.monitor.IsCountReached(-1))
                    return context.AddError("E_UseLimitReached", this);
            }
            return base.Validate(context);
        }

        public override ValidationResult Granted(LicenseContext2 context)
        {
            var param = context;
            Guard.ThrowIfNull(param, nameof(context));
            GetUsageMonitor();
            // If the count is already reached on entry, a Valid server result still ends in
            // E_UseLimitReached. Indeterminate and Invalid are returned as they are, and any other
            // result falls through to the consume step.
            if (this.monitor.IsCountReached(-1))
            {
                var serverResult = ValidateServers(context);
                switch (serverResult)
                {
                    case ValidationResult.Valid:
                        return context.AddError("E_UseLimitReached", this);
                    case ValidationResult.Indeterminate:
                    case ValidationResult.Invalid:
                        return serverResult;
                }
            }
            // The per-session gate is the UniqueId + ".AutoUse" entry in RuntimeState. That entry
            // is written only in the default branch below, after a refused use.
            if (this.AutoUseOnValidate && (!this.AutoUseOncePerSession || License.RuntimeState[this.UniqueId + ".AutoUse"] == null))
            {
                if (!this.monitor.TryConsumeUse())
                {
                    var validationResult = ValidateServers(context);
                    switch (validationResult)
                    {
                        // A refused use is handled the same way as a count reached on entry. Only
                        // a server result other than Valid, Indeterminate or Invalid records this
                        // limit and lets Granted continue.
                        case ValidationResult.Valid:
                            return context.AddError("E_UseLimitReached", this);
                        case ValidationResult.Indeterminate:
                        case ValidationResult.Invalid:
                            return validationResult;
                        default:
                            License.RuntimeState[this.UniqueId + ".AutoUse"] = this;
                            break;
                    }
                }
            }
            return base.Granted(context);
        }

        public override RetryPolicy GetExtensionState(LicenseContext2 context)
        {
            GetUsageMonitor();
            // Extension only matters once the count is reached. It is then offered when the
            // extension form is enabled and CanExtend allows it.
            if (!this.monitor.IsCountReached(-1))
                return RetryPolicy.NotRequired;
            if (this.UseExtensionForm && this.CanExtend)
                return RetryPolicy.Available;
            return RetryPolicy.Unavailable;
        }

        protected override int GetConsumedCount()
        {
            return GetUsageMonitor().BaseUses;
        }

        protected override bool HasReachedLimit(int useCount)
        {
            return GetUsageMonitor().IsCountReached(useCount);
        }

        internal int GetInitialUses()
        {
            // Returns 0 when called from UsageMonitor, or from a member of UseLimit or a subtype;
            // any other caller gets MaxExtendableValue.
            if (Guard.IsCallerAssignableTo(typeof(UsageMonitor)) || Guard.IsCallerOfSameType())
                return 0;
            return ((IExtendableLimit) this).MaxExtendableValue;
        }

        internal void ApplyMaxExtendable(int value)
        {
            if (!Guard.IsCallerAssignableTo(typeof(UsageMonitor)))
                value = Math.Max(value, ((IExtendableLimit) this).MaxExtendableValue);
        }

        public override string DescribeRemaining(LicenseContext2 context)
        {
            int num = GetConsumedCount();
            int extendableValue1 = ((IExtendableLimit) this).MinExtendableValue;
            int extendableValue = ((IExtendableLimit) this).ExtendableValue;
            // With ExtendableValue 10, MinExtendableValue 3 and 4 uses, the message receives 6
            // remaining and 7.
            return LicenseLog.Format("M_UsesRemaining", Math.Max(0, extendableValue - GetUsageMonitor().BaseUses), extendableValue - extendableValue1);
        }
    }
}
