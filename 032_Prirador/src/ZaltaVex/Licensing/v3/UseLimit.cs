/*
 * A license limit that counts uses of the licensed code and fails once the allowed number is used
 * up, unless an extension raises it. The count lives in a UseMonitor shared through
 * License.SharedState under the instance key, so every UseLimit with that key sees one count.
 * Validate and Peek only check the count, while Granted also records a use when auto-use is on.
 * Settings and server addresses round-trip through ReadFromXml and WriteToXml, which leave default
 * flag values out of the XML.
 */
namespace ZaltaVex.Licensing.v3
{
    using System;
    using System.ComponentModel;
    using System.Xml;

    [Serializable]
    internal class UseLimit : ExtendableLimit
    {
        private bool _allowUseRemove;
        private bool _autoUseOncePerSession;
        private bool _autoUseOnValidate;
        /// <summary>
        /// Not serialized, so it is null after deserialization; GetMonitor rebuilds it or
        /// reattaches it from shared state.
        /// </summary>
        [NonSerialized]
        private UseMonitor monitor;
        private UseLimitType _useLimitType;

        public UseLimit()
        {
            // These defaults match what ReadFromXml assumes when the attributes are absent:
            // auto-use on validate is on and the other flags are off.
            this._autoUseOnValidate = true;
            this._useLimitType = UseLimitType.Use;
        }

        internal int GetCarriedUnits()
        {
            // Reports 0 when the caller is UseMonitor or when running in design mode, and
            // otherwise the carried units of the extendable limit.
            if (!Toolbox.IsCalledBy(typeof(UseMonitor)) && !Toolbox.IsDesignMode())
            {
                return ((IExtendableLimit)this).CarriedUnits;
            }
            return 0;
        }

        internal void UpdateCarriedUnits(int units)
        {
            if (!Toolbox.IsCalledBy(typeof(UseMonitor)))
            {
                units = Math.Max(units, ((IExtendableLimit)this).CarriedUnits);
            }
        }

        public override string GetRemainingText(SecureLicenseContext context)
        {
            // Makes sure the monitor exists before it is read below.
            this.GetUsedCount();
            int extendedUnits = ((IExtendableLimit)this).ExtendedUnits;
            int units = ((IExtendableLimit)this).Units;
            // The first argument is the uses left, floored at zero, so 10 units with 12 used gives
            // 0. The second is units minus extended units, so 10 and 3 give 7.
            return SR.GetString("M_UsesRemaining", new object[] { Math.Max(0, units - this.GetMonitor().UsedCount), units - extendedUnits });
        }

        protected override int GetUsedCount()
        {
            return this.GetMonitor().UsedCount;
        }

        protected override bool CheckLimitReached(int maxAmount)
        {
            return this.GetMonitor().IsLimitReached(maxAmount);
        }

        public UseMonitor GetMonitor()
        {
            // Looks for a monitor stored under InstanceKey + ".Monitor" and attaches an existing
            // one to this limit. If none exists, it creates one and stores it for other instances
            // with the same key.
            if ((this.monitor == null) && (this.monitor == null))
            {
                this.monitor = License.SharedState[base.InstanceKey + ".Monitor"] as UseMonitor;
                if (this.monitor == null)
                {
                    this.monitor = new UseMonitor(this);
                    License.SharedState[base.InstanceKey + ".Monitor"] = this.monitor;
                }
                else
                {
                    this.monitor.Attach(this);
                }
            }
            return this.monitor;
        }

        protected override bool ReadFromXml(XmlReader reader)
        {
            // The base attributes are read first, and any failure there aborts the read.
            if (!base.ReadFromXml(reader))
            {
                return false;
            }
            // useLimitType is required and is stored as the enum's integer value.
            string value = reader.GetAttribute("useLimitType");
            if (value == null)
            {
                return false;
            }
            this._useLimitType = (UseLimitType)XmlHelper.ParseInt32(value);
            // autoUseOnValidate stays on unless written as exactly false. The other two flags are
            // on only when written as exactly true, which matches WriteToXml leaving default
            // values out.
            this._autoUseOnValidate = reader.GetAttribute("autoUseOnValidate") != "false";
            this._autoUseOncePerSession = reader.GetAttribute("autoUseOncePerSession") == "true";
            this._allowUseRemove = reader.GetAttribute("allowUseRemove") == "true";
            if (reader.IsEmptyElement)
            {
                reader.Read();
                return true;
            }
            reader.Read();
            // Reads Server and Limit children and skips unknown elements. It stops after reading
            // past the first node that isn't a start element, normally the closing tag. A Server
            // without an address fails the whole read.
            while (!reader.EOF)
            {
                if (reader.IsStartElement())
                {
                    switch (reader.Name)
                    {
                        case "Server":
                            value = reader.GetAttribute("address");
                            if (value == null)
                            {
                                return false;
                            }
                            this.Servers.Add(XmlHelper.DecodeString(value));
                            reader.Read();
                            break;
                        case "Limit":
                            if (!this.ReadLimitElement(reader))
                            {
                                return false;
                            }
                            break;
                        default:
                            reader.Skip();
                            break;
                    }
                }
                else
                {
                    reader.Read();
                    break;
                }
            }
            return true;
        }

        protected override bool WriteToXml(XmlWriter writer, License.Signing signing)
        {
            if (!base.WriteToXml(writer, signing))
            {
                return false;
            }
            // Attributes are written before the Server children, because XmlWriter rejects
            // attributes once child content has been written.
            writer.WriteAttributeString("useLimitType", ((int)this._useLimitType).ToString());
            if (!this._autoUseOnValidate)
            {
                writer.WriteAttributeString("autoUseOnValidate", "false");
            }
            if (this._autoUseOncePerSession)
            {
                writer.WriteAttributeString("autoUseOncePerSession", "true");
            }
            if (this._allowUseRemove)
            {
                writer.WriteAttributeString("allowUseRemove", "true");
            }
            foreach (string server in this.Servers)
            {
                writer.WriteStartElement("Server");
                writer.WriteAttributeString("address", XmlHelper.EncodeString(server));
                writer.WriteEndElement();
            }
            return true;
        }

        public override ValidationResult Validate(SecureLicenseContext context)
        {
            Toolbox.AssertNotNull(context, "context");
            this.GetMonitor();
            // Validate records no use. When the limit is reached it gives an extension a chance
            // and passes back any non-Valid result. It fails if the count is still at the limit
            // after the extension.
            if (this.monitor.IsLimitReached(-1))
            {
                ValidationResult result = this.TryExtend(context);
                if (result != ValidationResult.Valid)
                {
                    return result;
                }
                if (this.monitor.IsLimitReached(-1))
                {
                    return context.ReportError("E_UseLimitReached", this, new object[0]);
                }
            }
            return base.Validate(context);
        }

        public override ValidationResult Granted(SecureLicenseContext context)
        {
            Toolbox.AssertNotNull(context, "context");
            this.GetMonitor();
            // At the limit, an Invalid extension becomes the use-limit error and Canceled or Retry
            // are handed back to the caller. Any other result continues.
            if (this.monitor.IsLimitReached(-1))
            {
                ValidationResult extendResult = this.TryExtend(context);
                switch (extendResult)
                {
                    case ValidationResult.Invalid:
                        return context.ReportError("E_UseLimitReached", this, new object[0]);
                    case ValidationResult.Canceled:
                    case ValidationResult.Retry:
                        return extendResult;
                }
            }
            if (this._autoUseOnValidate)
            {
                // With AutoUseOncePerSession set, a use is recorded only while there is no AutoUse
                // marker in shared state under this limit's key.
                if (!this._autoUseOncePerSession || License.SharedState[base.LimitKey + ".AutoUse"] == null)
                {
                    // A failed TryUse gets the same extension handling as above.
                    if (!this.monitor.TryUse())
                    {
                        ValidationResult useResult = this.TryExtend(context);
                        switch (useResult)
                        {
                            case ValidationResult.Invalid:
                                return context.ReportError("E_UseLimitReached", this, new object[0]);
                            case ValidationResult.Canceled:
                            case ValidationResult.Retry:
                                return useResult;
                        }
                        License.SharedState[base.LimitKey + ".AutoUse"] = this;
                    }
                }
            }
            return base.Granted(context);
        }

        public override PeekResult Peek(SecureLicenseContext context)
        {
            // Nothing is used or extended here. The result is NeedsUser when the limit is reached
            // but the limit can be extended and extension is allowed.
            this.GetMonitor();
            if (!this.monitor.IsLimitReached(-1))
            {
                return PeekResult.Valid;
            }
            if (!this.CanExtend || !this.AllowExtension)
            {
                return PeekResult.Invalid;
            }
            return PeekResult.NeedsUser;
        }

        public override string SummaryText
        {
            get
            {
                // For example, 5 uses of type Use gives "5, Use".
                return string.Format("{0}, {1}", this.Uses, this._useLimitType);
            }
        }

        public bool AllowUseRemove
        {
            get
            {
                return this._allowUseRemove;
            }
            set
            {
                // Each setter first rejects changes to a read-only limit, then raises a change
                // notification only when the value differs.
                this.AssertNotReadOnly();
                if (this._allowUseRemove != value)
                {
                    this._allowUseRemove = value;
                    base.OnPropertyChanged("AllowUseRemove");
                }
            }
        }

        public bool AutoUseOncePerSession
        {
            get
            {
                return this._autoUseOncePerSession;
            }
            set
            {
                this.AssertNotReadOnly();
                if (this._autoUseOncePerSession != value)
                {
                    this._autoUseOncePerSession = value;
                    base.OnPropertyChanged("AutoUseOncePerSession");
                }
            }
        }

        public bool AutoUseOnValidate
        {
            get
            {
                return this._autoUseOnValidate;
            }
            set
            {
                this.AssertNotReadOnly();
                if (this._autoUseOnValidate != value)
                {
                    this._autoUseOnValidate = value;
                    base.OnPropertyChanged("AutoUseOnValidate");
                }
            }
        }

        public override string Description
        {
            get
            {
                return SR.GetString("M_UseLimitDescription", new object[0]);
            }
        }

        public override string Name
        {
            get
            {
                return "Use";
            }
        }

        public UseLimitType UseLimitType
        {
            get
            {
                return this._useLimitType;
            }
            set
            {
                this.AssertNotReadOnly();
                if (this._useLimitType != value)
                {
                    this._useLimitType = value;
                    base.OnPropertyChanged("UseLimitType");
                }
            }
        }

        public int Uses
        {
            get
            {
                return ((IExtendableLimit)this).Units;
            }
            set
            {
                this.AssertNotReadOnly();
                // Fewer than one use is rejected.
                if (value < 1)
                {
                    throw new ArgumentOutOfRangeException("Uses", value, SR.GetString("E_PropertyAtLeast", new object[] { "Uses", 1 }));
                }
                if (((IExtendableLimit)this).Units != value)
                {
                    ((IExtendableLimit)this).Units = value;
                    base.OnPropertyChanged("Uses");
                }
            }
        }
    }
}
