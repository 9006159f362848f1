/*
 * Counts uses of a license against the extendable maximum that Uses exposes, with a UseMonitor
 * holding the live count. GetUseMonitor shares one monitor per LimitId through
 * License.RuntimeState, so limit objects with the same id share a count. In Cumulative mode the
 * count is persisted as "UseCount" through GetStoredUses and SetStoredUses; in PerSession mode it
 * lives only in the monitor. Validate and Peek only test whether the maximum is reached, trying
 * TryExtend when it is. Granted also records a use when AutoUseOnValidate is set. The XML methods
 * add the mode, flags, Server children and child limits to the base extendable limit's data.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using System.Xml;

namespace ZaltaVex.Licensing.v3
{
    /// <summary>
    /// Cumulative counts are written to persistent data. PerSession counts are never stored and
    /// start from 0 in each new monitor.
    /// </summary>
    public enum UseLimitType
    {
        Cumulative,
        PerSession
    }

    [Serializable]
    public class UseLimit : ExtendableLimit
    {
        /// <summary>
        /// Not serialized; GetUseMonitor recovers or rebuilds it from the runtime state on first
        /// use.
        /// </summary>
        [NonSerialized]
        private UseMonitor _monitor;
        private bool _autoUseOnValidate = true;
        private bool _autoUseOncePerSession;
        private bool _allowUseRemove;
        private UseLimitType _useLimitType = UseLimitType.Cumulative;

        public UseLimit()
        {
        }

        public override string Description
        {
            get { return SR.GetString("M_UseLimitDescription"); }
        }

        public override string Name
        {
            get { return "Use"; }
        }

        public UseLimitType UseLimitType
        {
            get { return _useLimitType; }
            set
            {
                AssertNotReadOnly();

                if (_useLimitType != value)
                {
                    _useLimitType = value;
                    OnChanged("UseLimitType");
                }
            }
        }

        /// <summary>
        /// Backed by the extendable value, so extending the limit raises the allowed uses. Values
        /// below 1 are rejected before any comparison.
        /// </summary>
        public int Uses
        {
            get { return ((IExtendableLimit)this).ExtendableValue; }
            set
            {
                AssertNotReadOnly();

                if (value < 1)
                    throw new ArgumentOutOfRangeException("Uses", value, SR.GetString("E_PropertyAtLeast", "Uses", 1));

                if (((IExtendableLimit)this).ExtendableValue != value)
                {
                    ((IExtendableLimit)this).ExtendableValue = value;
                    OnChanged("Uses");
                }
            }
        }

        public bool AutoUseOnValidate
        {
            get { return _autoUseOnValidate; }
            set
            {
                AssertNotReadOnly();

                if (_autoUseOnValidate != value)
                {
                    _autoUseOnValidate = value;
                    OnChanged("AutoUseOnValidate");
                }
            }
        }

        public bool AutoUseOncePerSession
        {
            get { return _autoUseOncePerSession; }
            set
            {
                AssertNotReadOnly();

                if (_autoUseOncePerSession != value)
                {
                    _autoUseOncePerSession = value;
                    OnChanged("AutoUseOncePerSession");
                }
            }
        }

        public bool AllowUseRemove
        {
            get { return _allowUseRemove; }
            set
            {
                AssertNotReadOnly();

                if (_allowUseRemove != value)
                {
                    _allowUseRemove = value;
                    OnChanged("AllowUseRemove");
                }
            }
        }

        public override string SummaryText
        {
            // Produces text such as "5, Cumulative" from the allowed uses and the mode.
            get { return string.Format("{0}, {1}", Uses, _useLimitType); }
        }

        #region Monitor handling
        /// <summary>
        /// Looks first for a monitor registered under LimitId + ".Monitor". A found monitor is
        /// reconnected to this instance. Otherwise a new one is created, which loads the stored
        /// count, and registered for others. The result is cached in the field for later calls.
        /// </summary>
        public UseMonitor GetUseMonitor()
        {
            if (_monitor == null)
            {
                //if we don't have the monitor yet, try to find one defined in the runtimestate..
                if (_monitor == null)
                {
                    _monitor = License.RuntimeState[LimitId + ".Monitor"] as UseMonitor;
                    if (_monitor == null)
                    {
                        //..or create our own if its premiere
                        _monitor = new UseMonitor(this);
                        License.RuntimeState[LimitId + ".Monitor"] = _monitor;
                    }
                    else
                        _monitor.Connect(this);
                 }
            }
            return _monitor;
       }

        #endregion

        /// <summary>
        /// Base data is read first. A missing useLimitType attribute makes the whole read fail.
        /// Boolean attributes default to AutoUseOnValidate true and the other two false. After an
        /// empty element, or the closing node, reading stops with the reader past this element.
        /// </summary>
        protected override bool ReadFromXml(XmlReader reader)
        {
            if (!base.ReadFromXml(reader))
                return false;

            string attrib = reader.GetAttribute("useLimitType");
            if (attrib == null)
                return false;

            _useLimitType = (UseLimitType) Toolbox.FastParseInt32(attrib);
            _autoUseOnValidate = reader.GetAttribute("autoUseOnValidate") != "false";
            _autoUseOncePerSession = reader.GetAttribute("autoUseOncePerSession") == "true";
            _allowUseRemove = reader.GetAttribute("allowUseRemove") == "true";
			
            if (reader.IsEmptyElement)
            {
                reader.Read();
                return true;
            }

            reader.Read();
            while (!reader.EOF)
            {
                if (reader.IsStartElement())
                {
                    switch (reader.Name)
                    {
						// A Server element without an address fails the read. The decoded address
						// is appended to Servers, and the reader moves past the element.
						case "Server":
			                attrib = reader.GetAttribute("address");
			                if (attrib == null)
				                return false;

			                Servers.Add(Toolbox.XmlDecode(attrib));
			                reader.Read();
			                break;

						case "Limit":
							if (!ReadChildLimit(reader))
								return false;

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

        /// <summary>
        /// useLimitType is written unconditionally, since ReadFromXml refuses data without it.
        /// Flags appear only when they differ from their read defaults, and each server becomes an
        /// encoded Server element.
        /// </summary>
        protected override bool WriteToXml(XmlWriter writer, LicenseSaveType signing)
        {
            if ( ! base.WriteToXml(writer, signing) )
                return false;

            writer.WriteAttributeString("useLimitType", ((int) _useLimitType).ToString());
            if (!_autoUseOnValidate)
                writer.WriteAttributeString("autoUseOnValidate", "false");
            if (_autoUseOncePerSession)
                writer.WriteAttributeString("autoUseOncePerSession", "true");
            if (_allowUseRemove)
				writer.WriteAttributeString("allowUseRemove", "true");

			foreach (string server in Servers)
			{
				writer.WriteStartElement("Server");
				writer.WriteAttributeString("address", Toolbox.XmlEncode(server));
				writer.WriteEndElement();
			}

            return true;
        }

        /// <summary>
        /// Passing -1 compares against the current extendable value. When the maximum is already
        /// reached, a non-valid extension result is returned as is. If the count still reaches the
        /// maximum after extending, E_UseLimitReached is reported. No use is added here.
        /// </summary>
        public override ValidationResult Validate(SecureLicenseContext context)
        {
            Check.NotNull(context, "context");

            UseMonitor monitor = GetUseMonitor();

            // If we are already over limit... try to extend
            if (monitor.CheckLimitReached(-1))
            {             
                ValidationResult result = TryExtend(context);
                if (result != ValidationResult.Valid)
                    return result;

                // if we are still not valid... give up
                if (monitor.CheckLimitReached(-1))
                    return context.ReportError("E_UseLimitReached", this);
            }

            return base.Validate(context);
        }

        /// <summary>
        /// Example: Uses 3, Cumulative, stored count 2. The count is not yet reached, so AddUse
        /// makes it 3 and persists 3. The next call finds the maximum reached and goes to TryExtend
        /// first. Only Invalid, Canceled and Retry stop the grant. Any other extension result
        /// carries on.
        /// </summary>
        public override ValidationResult Granted(SecureLicenseContext context)
        {
            Check.NotNull(context, "context");

            UseMonitor monitor = GetUseMonitor();

            // If we are already over limit... try to extend
            if (monitor.CheckLimitReached(-1))
            {
                ValidationResult result = TryExtend(context);
                switch (result)
                {
                    case ValidationResult.Invalid:
                        return context.ReportError("E_UseLimitReached", this);

                    case ValidationResult.Canceled:
                    case ValidationResult.Retry:
                        return result;
                }
            }

            // add the use
            if (_autoUseOnValidate)
            {
				// check to see if we already added a use (auto one is for login controls)
                if (!_autoUseOncePerSession || License.RuntimeState[UniqueId + ".AutoUse"] == null)
                {
                    if (!monitor.AddUse())
                    {
                        // if we added it and failed, retry once...
                        ValidationResult result = TryExtend(context);
                        switch (result)
                        {
                            case ValidationResult.Invalid:
                                return context.ReportError("E_UseLimitReached", this);

                            case ValidationResult.Canceled:
                            case ValidationResult.Retry:
                                return result;
                        }
                    }

                    // The marker is set after both a successful use and an extension that did not
                    // stop the grant.
                    License.RuntimeState[UniqueId + ".AutoUse"] = this;
                }
            }

            return base.Granted(context);
        }

        public override PeekResult Peek(SecureLicenseContext context)
        {
            UseMonitor monitor = GetUseMonitor();
            // Reaching the maximum always yields NeedsUser, whatever UseExtensionForm and
            // CanExtend hold; below it, the result is Valid.
            return monitor.CheckLimitReached(-1) ? (UseExtensionForm && CanExtend ? PeekResult.NeedsUser : PeekResult.NeedsUser) : PeekResult.Valid;
        }

        protected override int GetCurrentValue()
        {
            return GetUseMonitor().UseCount;
        }

        protected override bool CheckLimitReached(int maxAmount)
        {
            if (GetUseMonitor().CheckLimitReached(maxAmount))
            {
                return true;    //use limit reached
            }

            return false;
        }

        // Trusted method... used by the Monitor only, but patchable for DRM to or block others from having limit reached.
        internal int GetStoredUses()
        {
            // Callers other than UseMonitor or UseLimit receive MaxExtendableValue instead of the
            // stored count.
            if (!Check.CalledByType(typeof(UseMonitor)) && !Check.CalledByThisType())
            {
                return ((IExtendableLimit)this).MaxExtendableValue;
            }
            
            // Only Cumulative mode reads the persisted "UseCount"; PerSession, or nothing stored,
            // gives 0.
            if (_useLimitType == UseLimitType.Cumulative)
            {
                object o = GetPersistentData("UseCount");
                if (o != null)
                    return (int) o;
            }

            return 0;
        }

        // Trusted method... used by the Monitor only, but patchable for DRM to or block others from having limit reached.
        internal void SetStoredUses(int uses)
        {
            // Counts from callers other than UseMonitor are raised to at least MaxExtendableValue.
            // Example: MaxExtendableValue 10 and uses 4 stores 10.
            if (!Check.CalledByType(typeof(UseMonitor)))
            {
                uses = Math.Max(uses, ((IExtendableLimit)this).MaxExtendableValue);
            }
            
            if (_useLimitType == UseLimitType.Cumulative)
                SetPersistentData("UseCount", uses);
        }

        /// <summary>
        /// Remaining uses are the extendable value minus the live count, floored at 0. The total is
        /// the extendable value minus the minimum extendable value. Example: extendable 5, minimum
        /// 0, count 7 gives 0 remaining of 5.
        /// </summary>
        public override string GetUseDescription(SecureLicenseContext context)
        {
            int useCount = GetCurrentValue();
            int minValue = ((IExtendableLimit)this).MinExtendableValue;
            int maxValue = ((IExtendableLimit)this).ExtendableValue;

            return SR.GetString("M_UsesRemaining", Math.Max(0, maxValue - GetUseMonitor().UseCount), maxValue - minValue);
        }
    }

    /// <summary>
    /// Holds the live use count for one LimitId. The count is loaded once from GetStoredUses at
    /// construction. Afterwards it changes only through AddUse and RemoveUse, which write it back
    /// in Cumulative mode.
    /// </summary>
    public sealed class UseMonitor
    {
        private UseLimit _useLimit;
        private int _useCount;

        internal UseMonitor(UseLimit limit)
        {
            _useLimit = limit;
            _useCount = limit.GetStoredUses();
        }

        public UseLimit UseLimit
        {
            get { return _useLimit; }
        }

        public int UseCount
        {
            get { return _useCount; }
        }

        /// <summary>
        /// Uses equals the extendable value, so this matches the remaining count that
        /// GetUseDescription shows.
        /// </summary>
        public int UsesRemaining
        {
            get { return Math.Max(0, _useLimit.Uses - _useCount); }
        }

        /// <summary>
        /// At or above the extendable value, UseExpired is raised and false returned without
        /// counting. Example: maximum 3 and count 3 gives false, while count 2 becomes 3.
        /// </summary>
        public bool AddUse()
        {
            if (_useCount >= ((IExtendableLimit)_useLimit).ExtendableValue)
            {
                OnUseExpired(EventArgs.Empty);
                return false;
            }

            ++_useCount;
            if (_useLimit.UseLimitType == UseLimitType.Cumulative)
				_useLimit.SetStoredUses(_useCount);

            return true;
        }

        /// <summary>
        /// Throws unless the limit allows removal. The count never drops below 0, so removing from
        /// 0 leaves 0.
        /// </summary>
        public void RemoveUse()
        {
            if (!_useLimit.AllowUseRemove)
                throw new SecureLicenseException("E_CannotReduceUsage");

            --_useCount;
            if (_useCount < 0)
                _useCount = 0;

            if (_useLimit.UseLimitType == UseLimitType.Cumulative)
                _useLimit.SetStoredUses(_useCount);
        }

        /// <summary>
        /// -1 stands for the limit's current extendable value. Any other value is used directly as
        /// the maximum. Example: extendable 5, count 5 and max -1 gives true, while max 6 gives
        /// false.
        /// </summary>
        public bool CheckLimitReached(int max)
        {
            return (_useCount >= ((max == -1) ? ((IExtendableLimit)_useLimit).ExtendableValue : max));
        }

		/// <summary>
		/// Only the owning limit changes; the accumulated count is kept, which is how instances
		/// sharing a LimitId share uses.
		/// </summary>
		internal void Connect(UseLimit limit)
		{
			_useLimit = limit;
		}

        public event EventHandler UseExpired;

        private void OnUseExpired(EventArgs e)
        {
            if (UseExpired != null)
                UseExpired(this, e);
        }
    }
}
