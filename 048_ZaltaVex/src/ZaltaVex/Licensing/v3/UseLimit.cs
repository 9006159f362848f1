/*
 * Implements a license limit that counts uses and, once the count reaches Uses, refuses or asks
 * for an extension. The running count lives in a UsageMonitor cached in License.RuntimeState under
 * this limit's Id. Limit objects with the same Id in that state therefore share one counter, and
 * the monitor gets its starting count from the limit. Validate only checks the count, while
 * Granted may also consume a use, at most once per session when AutoUseOncePerSession is set.
 * Settings round-trip through XML attributes plus Server and nested Limit child elements.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Xml;

namespace ZaltaVex.Licensing.v3
{
    /// <summary>
    /// Limits the number of times the license can be used.
    /// </summary>
    [Serializable]
    internal class UseLimit : ExtendableLimit
    {
        public UseLimit()
        {
        }

        #region Properties

        /// <summary>
        /// Gets a description of the limit as presented to the publisher.
        /// </summary>
        public override string Description
        {
            get { return ResourceStrings.GetString("M_UseLimitDescription"); }
        }

        /// <summary>
        /// Gets the common name of the limit type.
        /// </summary>
        public override string Name
        {
            get { return "Use"; }
        }

        /// <summary>
        /// Specifies when the use count is incremented.
        /// </summary>
        public TrialMode UseLimitType
        {
            get { return _useLimitType; }
            set
            {
                // BeginLicenseEdit runs before the equality check, so even assigning the current
                // value goes through it.
                BeginLicenseEdit();
                if (_useLimitType == value)
                    return;
                _useLimitType = value;
                RaisePropertyChanged("UseLimitType");
            }
        }

        /// <summary>
        /// Reads and writes the base limit's Value through the interface. Values below 1 throw
        /// before the stored value changes.
        /// </summary>
        public int Uses
        {
            get { return ((IExtendableLimit)this).Value; }
            set
            {
                BeginLicenseEdit();
                if (value < 1)
                    throw new ArgumentOutOfRangeException(nameof(Uses), (object)value
                        , ResourceStrings.GetString("E_PropertyAtLeast", nameof(Uses), 1));
                if (((IExtendableLimit)this).Value == value)
                    return;
                ((IExtendableLimit)this).Value = value;
                RaisePropertyChanged(nameof(Uses));
            }
        }

        /// <summary>
        /// Specifies if the use count is automatically incremented when the license validates successfully.
        /// </summary>
        public bool AutoUseOnValidate
        {
            get { return _autoUseOnValidate; }
            set
            {
                BeginLicenseEdit();
                if (_autoUseOnValidate == value)
                    return;
                _autoUseOnValidate = value;
                RaisePropertyChanged(nameof(AutoUseOnValidate));
            }
        }

        /// <summary>
        /// Specifies if the use count is automatically incremented once per session when the license validates successfully.
        /// </summary>
        public bool AutoUseOncePerSession
        {
            get { return _autoUseOncePerSession; }
            set
            {
                BeginLicenseEdit();
                if (_autoUseOncePerSession == value)
                    return;
                _autoUseOncePerSession = value;
                RaisePropertyChanged(nameof(AutoUseOncePerSession));
            }
        }

        public bool AllowUseRemove
        {
            get { return _allowUseRemove; }
            set
            {
                BeginLicenseEdit();
                if (_allowUseRemove == value)
                    return;
                _allowUseRemove = value;
                RaisePropertyChanged(nameof(AllowUseRemove));
            }
        }
        #endregion

        public override string SummaryText
        {
            get
            {
                // For example, Uses 10 with WhenValidated renders as "10, WhenValidated".
                return string.Format("{0}, {1}", Uses, _useLimitType);
            }
        }

        /// <summary>
        /// The monitor is not serialized. After deserialization it is fetched again from
        /// RuntimeState on first use.
        /// </summary>
        [NonSerialized]
        private UsageMonitor _monitor;

        /// <summary>
        /// Reuses a monitor stored in RuntimeState and points it at this instance, so its bound
        /// comes from the current object's Uses. Otherwise it creates a monitor, whose starting
        /// count comes from InitialUsage, and stores it for later instances.
        /// </summary>
        public UsageMonitor GetMonitor()
        {
            if (_monitor == null)
            {
                _monitor = License.RuntimeState[Id + ".Monitor"] as UsageMonitor;
                if (_monitor != null)
                    _monitor.SetOwner(this);
                else
                {
                    _monitor = new UsageMonitor(this);
                    License.RuntimeState[Id + ".Monitor"] = _monitor;
                }
            }
            return _monitor;
        }

        protected override bool ReadFromXml(XmlReader reader)
        {
            if (!base.ReadFromXml(reader)) return false;

            // useLimitType is required, and without it loading fails. autoUseOnValidate counts as
            // true unless it is literally "false", and the other two flags are true only when
            // literally "true". This matches WriteToXml, which writes only non-default values.
            var attr = reader.GetAttribute("useLimitType");
            if (attr == null) return false;
            _useLimitType = (TrialMode)ConfigValues.ParseInt32(attr);

            _autoUseOnValidate = reader.GetAttribute("autoUseOnValidate") != "false";
            _autoUseOncePerSession = reader.GetAttribute("autoUseOncePerSession") == "true";
            _allowUseRemove = reader.GetAttribute("allowUseRemove") == "true";

            // An empty element has no children, so the reader moves past it and loading ends
            // there.
            if (reader.IsEmptyElement)
            {
                reader.Read();
                return true;
            }

            reader.Read();
            // Child elements are consumed until the first non-start node, the closing tag, which
            // is read past before the loop stops.
            while (!reader.EOF)
            {
                if (reader.IsStartElement())
                {
                    switch (reader.Name)
                    {
                        case "Server":
                            attr = reader.GetAttribute("address");
                            if (attr == null)
                                return false;
                            // Server addresses are kept decoded and are encoded again by
                            // WriteToXml.
                            Servers.Add(ConfigValues.DecodeAddress(attr));
                            reader.Read();
                            break;
                        case "Limit":
                            if (!ReadChild(reader))
                                return false;
                            break;
                        default:
                            // Unknown children are skipped whole, so unrecognised elements do not
                            // stop loading.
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

        protected override bool WriteToXml(XmlWriter writer, SerializationMode signing)
        {
            if (!base.WriteToXml(writer, signing))
                return false;
            // These attributes must be written before the Server child elements, because XmlWriter
            // cannot add attributes once a child element has started.
            writer.WriteAttributeString("useLimitType", ((int)_useLimitType).ToString());
            if (!_autoUseOnValidate)
                writer.WriteAttributeString("autoUseOnValidate", "false");
            if (_autoUseOncePerSession)
                writer.WriteAttributeString("autoUseOncePerSession", "true");
            if (_allowUseRemove)
                writer.WriteAttributeString("allowUseRemove", "true");

            foreach (string server in (IEnumerable)Servers)
            {
                writer.WriteStartElement("Server");
                writer.WriteAttributeString("address", ConfigValues.EncodeAddress(server));
                writer.WriteEndElement();
            }
            return true;
        }

        public override ValidationResult Validate(SecureLicenseContext context)
        {
            LicenseGuard.RequireNotNull(context, nameof(context));
            var monitor = GetMonitor();
            // Passing -1 means the check compares against Uses. At the limit, an extension must
            // succeed and must also raise the limit; otherwise a warning is returned instead of
            // base validation.
            if (monitor.IsLimitReached(-1))
            {
                var result = TryExtend(context);
                if (result != ValidationResult.Valid)
                    return result;
                if (monitor.IsLimitReached(-1))
                    return context.ReportWarning("E_UseLimitReached", this);
            }
            return base.Validate(context);
        }

        public override ValidationResult Granted(SecureLicenseContext context)
        {
            LicenseGuard.RequireNotNull(context, nameof(context));
            var monitor = GetMonitor();
            // This is the same limit check as in Validate. Here an Invalid extension result
            // becomes a warning, Canceled and Retry are passed back, and any other result goes on
            // to grant.
            if (monitor.IsLimitReached(-1))
            {
                var result = TryExtend(context);
                switch (result)
                {
                    case ValidationResult.Invalid: return context.ReportWarning("E_UseLimitReached", this);
                    case ValidationResult.Canceled:
                    case ValidationResult.Retry:
                        return result;
                }
            }
            // Auto-use runs when it is enabled. In once-per-session mode it also requires that no
            // earlier grant left the .AutoUse marker in RuntimeState.
            if (_autoUseOnValidate && (!_autoUseOncePerSession || License.RuntimeState[QualifiedId + ".AutoUse"] == null))
            {
                // TryConsume fails once the count equals Uses, and an extension is then tried. A
                // result other than Invalid, Canceled or Retry records the session marker and
                // continues.
                if (!monitor.TryConsume())
                {
                    var result = TryExtend(context);
                    switch (result)
                    {
                        case ValidationResult.Invalid: return context.ReportWarning("E_UseLimitReached", this);
                        case ValidationResult.Canceled:
                        case ValidationResult.Retry:
                            return result;
                        default:
                            License.RuntimeState[QualifiedId + ".AutoUse"] = this;
                            break;
                    }
                }
            }
            return base.Granted(context);
        }

        /// <summary>
        /// Below Uses the license is usable. At the limit it is Expiring if an extension is
        /// possible right now, and otherwise its usage has expired.
        /// </summary>
        public override UpdateLevel Peek(SecureLicenseContext context)
        {
            var monitor = GetMonitor();
            if (!monitor.IsLimitReached(-1))
                return UpdateLevel.ValidUsable;
            if (IsExtendable && CanExtendNow)
                return UpdateLevel.Expiring;
            return UpdateLevel.ValidUsageExpired;
        }

        protected override int UsedAmount()
        {
            // The used amount comes from the shared monitor rather than from the stored UsedValue.
            return GetMonitor().UsedCount;
        }

        protected override bool CheckLimitReached(int maxAmount)
        {
            // maxAmount is passed straight through, so -1 checks against Uses.
            if (GetMonitor().IsLimitReached(maxAmount))
                return true;
            return false;
        }

        internal int InitialUsage()
        {
            // Returns 0 when the caller is UsageMonitor, as in its constructor, or is declared in
            // UseLimit or a subclass. Any other caller gets the stored UsedValue.
            if (LicenseGuard.IsCallerAssignableTo(typeof(UsageMonitor))) return 0;
            if (LicenseGuard.IsCallerDerived())
                return 0;
            return ((IExtendableLimit)this).UsedValue;
        }

        internal void ClampUsedCount(int used)
        {
            if (!LicenseGuard.IsCallerAssignableTo(typeof(UsageMonitor)))
                used = Math.Max(used, ((IExtendableLimit)this).UsedValue);
        }

        /// <summary>
        /// The first number is the monitor's uses left, floored at 0: Uses 10 with 7 used gives 3.
        /// The second number is Value minus ExtendedValue.
        /// </summary>
        public override string DescribeUsesRemaining(SecureLicenseContext context)
        {
            var summary = UsedAmount();
            var used = ((IExtendableLimit)this).ExtendedValue;
            var max = ((IExtendableLimit)this).Value;
            return ResourceStrings.GetString("M_UsesRemaining", Math.Max(0, max - GetMonitor().UsedCount), max - used);
        }

        #region Properties and fields

        /// <summary>
        /// Specifies if the use count is automatically incremented when the license validates successfully.
        /// </summary>
        private bool _autoUseOnValidate = true;
        bool _autoUseOncePerSession, _allowUseRemove;
        TrialMode _useLimitType = TrialMode.WhenValidated;
        #endregion
    }

    /// <summary>
    /// Holds the live use count for one UseLimit. The count starts from InitialUsage, and the bound
    /// it checks comes from the owner, which SetOwner replaces when a new UseLimit instance adopts
    /// this cached monitor.
    /// </summary>
    internal sealed class UsageMonitor
    {
        internal UsageMonitor(UseLimit limit)
        {
            _limit = limit;
            _used = limit.InitialUsage();
        }

        /// <summary>
        /// Raised on every refused TryConsume, not just the first one.
        /// </summary>
        public event EventHandler UseExpired;

        void OnUseExpired(EventArgs e)
        {
            if (UseExpired != null) UseExpired(this, e);
        }

        public UseLimit OwnerLimit
        {
            get { return _limit; }
        }

        public int UsedCount
        {
            get { return _used; }
        }

        public int RemainingCount
        {
            get
            {
                // The result is floored at 0, so a count above a lowered Uses never shows as
                // negative: Uses 5 with 7 used gives 0.
                return Math.Max(0, _limit.Uses - _used);
            }
        }

        /// <summary>
        /// The count increments only while below Uses. For example, Uses 3 allows three successful
        /// calls; the fourth raises UseExpired and returns false. In WhenValidated mode each new
        /// count is passed to the owner.
        /// </summary>
        public bool TryConsume()
        {
            if (_used < _limit.Uses)
            {
                _used++;
                if (_limit.UseLimitType == TrialMode.WhenValidated)
                    _limit.ClampUsedCount(_used);
                return true;
            }
            OnUseExpired(EventArgs.Empty);
            return false;
        }

        /// <summary>
        /// Throws unless AllowUseRemove is set. The count never drops below 0, so removing a use at
        /// 0 leaves it at 0.
        /// </summary>
        public void RemoveUse()
        {
            if (!_limit.AllowUseRemove)
                throw new SecureLicenseException("E_CannotReduceUsage");
            _used--;
            if (_used < 0) _used = 0;
            if (_limit.UseLimitType == TrialMode.WhenValidated)
                _limit.ClampUsedCount(_used);
        }

        /// <summary>
        /// A bound of -1 selects the owner's Uses; any other value is used as given. Reaching the
        /// bound counts as reached: used 3 with bound 3 gives true.
        /// </summary>
        public bool IsLimitReached(int maxAmount)
        {
            return _used >= (maxAmount == -1 ? _limit.Uses : maxAmount);
        }

        internal void SetOwner(UseLimit limit)
        {
            _limit = limit;
        }

        private UseLimit _limit;
        private int _used;
    }
}
