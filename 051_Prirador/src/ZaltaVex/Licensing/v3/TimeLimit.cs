/*
 * Enforces a time-based license limit. It measures the seconds elapsed since a recorded start
 * instant and compares them against an allowance that is either a fixed number of seconds or a
 * deadline at a given hour. Validate and Granted both go through ɒ, which loads the start instant
 * from persisted farm properties according to the owning limit's type, then calls ɓ, which reads
 * the clock through GetCurrentTime. GetCurrentTime applies the offset that Validate stores in ɐɖ
 * and compares the clock against the write times of system files. Settings round-trip through XML
 * in ɥ and ɦ, and a per-license monitor object is shared through License.RuntimeState.
 */
namespace ZaltaVex.Licensing.v3
{
    using System;
    using System.IO;
    using System.Text;
    using System.Xml;
    using Microsoft.SharePoint.Administration;
    using Prirador.Licensing.Helpers;

    [Serializable]
    internal class TimeLimit : ExtendableLimit
    {
        /// <summary>
        /// The monitor is not serialized, so a deserialized instance starts with none; ɐ() then
        /// fetches the shared one from RuntimeState or creates it.
        /// </summary>
        [NonSerialized]
        private ɺ monitor;
        /// <summary>
        /// Built once by EnsureRunningTimeKey from the limit type's integer value; a later change
        /// of TimeLimitType does not rebuild it.
        /// </summary>
        private string runningTimeKey;
        /// <summary>
        /// MinValue means no start has been loaded or recorded yet; ɓ throws in that state, and
        /// HasStarted reports it.
        /// </summary>
        private DateTime startTime = DateTime.MinValue;
        /// <summary>
        /// Offset added to UtcNow by GetCurrentTime; Validate sets it to context.af_ minus UtcNow,
        /// so later readings follow the context's clock rather than the local one.
        /// </summary>
        internal TimeSpan ɐɖ = TimeSpan.Zero;
        private int checkCounter;
        /// <summary>
        /// Farm property names for the trial and unlock stamps; the constructor fills them only
        /// when ʗ.rb is non-null, otherwise they stay empty.
        /// </summary>
        private string trialStampKey = string.Empty; // Trial Time Stamp
        private string unlockStampKey = string.Empty; // Activation Time Stamp

        // Fields
        private TimeLimitType timeLimitType = TimeLimitType.FromFirstUse;
        /// <summary>
        /// Reference instant from which Time is counted in hours when the type is SpecificDate (see
        /// AbsoluteDate and MaxTime).
        /// </summary>
        public static readonly DateTime ɐɗ = ʍ.ɩ("");
        private DateTime lastAccess = DateTime.MinValue;

        // Methods
        public TimeLimit()
        {
            if (ʗ.rb != null)
            {
                trialStampKey = ʗ.ɑ("Trial");
                unlockStampKey = ʗ.ɑ("Unlock");
            }

        }

        /// <summary>
        /// The work sits in try/finally so that base.Dispose still runs if ɓ throws (for example,
        /// with no start time) or the monitor fails to stop.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            try
            {
                if (disposing)
                {
                    if ((License != null) && (lastAccess != DateTime.MinValue))
                        ɓ();

                    if (monitor != null)
                    {
                        monitor.Stop();
                        monitor = null;
                    }
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
        }

        // Properties
        public bool HasStarted
        {
            get
            {
                return startTime != DateTime.MinValue;
            }
        }

        public override string Description
        {
            get
            {
                return ʊ.ɐ("M_TimeLimitDescription");
            }
        }

        public override string Name
        {
            get
            {
                return "Time";
            }
        }

        public TimeLimitType TimeLimitType
        {
            get
            {
                return timeLimitType;
            }
            set
            {
                // ɝ runs before any change; ɑ is raised only when the value actually differs, so
                // assigning the same type fires no notification.
                ɝ();
                if (timeLimitType != value)
                {
                    timeLimitType = value;
                    ɑ("TimeLimitType");
                }
            }
        }

        /// <summary>
        /// The unit depends on the type: seconds for elapsed-time modes (TimeInDays stores days ×
        /// 86400), hours from ɐɗ for SpecificDate (AbsoluteDate stores TotalHours).
        /// </summary>
        public int Time
        {
            get
            {
                return ((IExtendableLimit)this).ExtendableValue;
            }
            set
            {
                ɝ();
                if (value < 0)
                {
                    throw new ArgumentOutOfRangeException("Time", value, ʊ.ɐ("E_PropertyAtLeast", "Time", 0));
                }
                if (((IExtendableLimit)this).ExtendableValue != value)
                {
                    ((IExtendableLimit)this).ExtendableValue = value;
                    ɑ("Time");
                }
            }
        }

        /// <summary>
        /// Gives the allowance in seconds. For SpecificDate it is the time left until ɐɗ plus Time
        /// hours, clamped at 0. For example, Time = 48 with the current time 24 h after ɐɗ gives
        /// 86400. A Time of 0 always yields 0.
        /// </summary>
        public int MaxTime
        {
            get
            {
                int num = ((IExtendableLimit)this).ExtendableValue;
                if (timeLimitType == TimeLimitType.SpecificDate)
                {
                    if (Time == 0)
                        num = 0;
                    else
                    {
                        DateTime time = ɐɗ.AddHours((double)Time);
                        DateTime now = (DateTime)GetCurrentTime();
                        TimeSpan span = (TimeSpan)(time - now);
                        num = (int)span.TotalSeconds;

                        if (num < 0)
                            num = 0;
                    }
                }

                return num;
            }
        }

        public int TimeInDays
        {
            get
            {
                if (timeLimitType == TimeLimitType.SpecificDate)
                    return (int)Math.Floor((double)(((double)Time) / 1440.0));
                else
                    return (int)Math.Floor((double)(((double)Time) / 86400.0));
            }
            set
            {
                Time = value * 86400;
            }
        }

        public DateTime AbsoluteDate
        {
            get
            {
                if (timeLimitType != TimeLimitType.SpecificDate)
                    throw new SecureLicenseException("E_TimeNotAbsolute");

                return ɐɗ.AddHours((double)Time);
            }
            set
            {
                // The type is forced to SpecificDate before Time is written. The date is converted
                // to UTC and truncated to whole hours, so minutes are lost.
                timeLimitType = TimeLimitType.SpecificDate;
                Time = (int)((value.ToUniversalTime() - ɐɗ).TotalHours);
            }
        }

        public override string SummaryText
        {
            get
            {
                string limitString;
                // SpecificDate shows the deadline as a date; the other modes format Time through
                // ʍ.ɧ. Either way, the enum name is appended after a comma.
                if (timeLimitType == TimeLimitType.SpecificDate)
                    limitString = AbsoluteDate.ToString("MMMM d, yyyy");
                else
                    limitString = ʍ.ɧ(Time, Time, true);

                return string.Format("{0}, {1}", limitString, timeLimitType);
            }
        }

        // Internal Methods
        public ɺ ɐ()
        {
            // Caches one monitor per license under LimitId + ".Monitor". An existing monitor is
            // rebound to this instance through ɔ rather than replaced, so every TimeLimit with the
            // same LimitId shares it.
            if (this.monitor == null)
            {
                this.monitor = base.License.RuntimeState[base.LimitId + ".Monitor"] as ɺ;
                if (this.monitor == null)
                {
                    this.monitor = new ɺ(this);
                    base.License.RuntimeState[base.LimitId + ".Monitor"] = this.monitor;
                }
                else
                    this.monitor.ɔ(this);
            }

            return this.monitor;
        }

        // Protected Methods
        protected override bool ɦ(XmlReader reader)
        {
            // The timeLimitType attribute is required. Child Server elements add decoded addresses
            // to Servers, nested Limit elements go to ɚ, and other elements are skipped. The first
            // non-start node, the closing tag, is consumed and ends the loop.
            if (!base.ɦ(reader))
                return false;

            string str = reader.GetAttribute("timeLimitType");
            if (str == null)
                return false;

            timeLimitType = (TimeLimitType)ʍ.ɫ(str);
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
                        case "Server":
                            str = reader.GetAttribute("address");
                            if (str == null)
                                return false;

                            Servers.ɐ(ʍ.ɮ(str));
                            reader.Read();
                            continue;

                        case "Limit":
                            if (this.ɚ(reader))
                                continue;
                            return false;
                    }

                    reader.Skip();
                    continue;
                }

                reader.Read();
                break;
            }

            return true;
        }

        protected override bool ɥ(XmlWriter writer, ɘ args)
        {
            if (!base.ɥ(writer, args))
                return false;

            // The type is written as its integer value, which ɦ parses back with ʍ.ɫ.
            writer.WriteAttributeString("timeLimitType", ((int)timeLimitType).ToString());

            foreach (string str in Servers)
            {
                writer.WriteStartElement("Server");
                writer.WriteAttributeString("address", ʍ.ɭ(str));
                writer.WriteEndElement();
            }

            return true;
        }

        public override ValidationResult Validate(ɚ context)
        {
            // Records under UniqueId + ".DCC" whether context.t_.ɞ is set or the license also
            // carries a TimeServerLimit.
            License.RuntimeState[UniqueId + ".DCC"] = context.t_.ɞ || (License.Limits[typeof(TimeServerLimit)] != null);

            if (context.s_.ɥ != DateTime.MinValue)
                ɐɖ = context.af_ - DateTime.UtcNow;

            // On a first failure, ɓ(context) gets a chance to recover. Retry is returned without
            // recording E_TimeExpired, any other non-Valid result records it, and Valid leads to a
            // second ɒ check that must pass.
            if (!ɒ(context, false))
            {
                ValidationResult result = ɓ(context);
                if (result != ValidationResult.Valid)
                {
                    if (result != ValidationResult.Retry)
                        context.ɢ("E_TimeExpired", this);

                    return result;
                }
                else
                {
                    if (!ɒ(context, false))
                        return context.ɢ("E_TimeExpired", this);
                }
            }

            return base.Validate(context);
        }

        public override ValidationResult Granted(ɚ context)
        {
            if (!ɒ(context, true))
                return ValidationResult.Invalid;

            return base.Granted(context);
        }

        // Private Methods
        private void EnsureRunningTimeKey()
        {
            if (this.runningTimeKey == null)
                this.runningTimeKey = "RunningTime-" + ((int)this.timeLimitType).ToString();
        }

        /// <summary>
        /// Activated licenses pass at once. Otherwise the start instant comes from persisted
        /// storage. Trial owners read their stored stamp, or, when there is none and ʗ.ɐ() is
        /// false, record the current time as the stamp. Activation owners read either the
        /// enterprise unlock property on ʗ.rb or their own unlock stamp. If no branch loads a
        /// start, ɓ throws.
        /// </summary>
        protected bool ɒ(ɚ context, bool granting)
        {
            if (ParentCollection.License.IsActivated)
                return true;

            if (ParentCollection.Owner.GetType().Name.Equals("TrialLimit"))
            {
                if (PersistedStorage.IsPropertyExist(SPFarm.Local, trialStampKey))
                {

                    // Stored values are encoded tick counts: ɑ decodes them and long.Parse turns
                    // the result into a DateTime, so a malformed value throws here.
                    var dateTicksStr = PersistedStorage.ɑ(PersistedStorage.GetStringFromProperty(SPFarm.Local, trialStampKey));
                    this.startTime = new DateTime(long.Parse(dateTicksStr)).ToUniversalTime();
                }                
                // Important! Register As Evaluation
                else if (!ʗ.ɐ())
                {
                    startTime = DateTime.Now;
                    var dateTicks = PersistedStorage.ɐ(startTime.Ticks.ToString());
                    PersistedStorage.CreateOrUpdateProperty(SPFarm.Local, trialStampKey, dateTicks);
                }
            }
            else if (ParentCollection.Owner.GetType().Name.Equals("ActivationLimit"))
            {
                if (ʗ.ɐ())
                {
                    if (PersistedStorage.IsPropertyExist(ʗ.rb, "PriradorSoftwareEnterpriseLicenseUnlockTime"))
                    {
                        var dateTicksStr = PersistedStorage.ɑ(PersistedStorage.GetStringFromProperty(ʗ.rb, "PriradorSoftwareEnterpriseLicenseUnlockTime"));
                        this.startTime = new DateTime(long.Parse(dateTicksStr)).ToUniversalTime();
                    }
                }
                else if (PersistedStorage.IsPropertyExist(SPFarm.Local, this.unlockStampKey))
                {
                    var dateTicksStr = PersistedStorage.ɑ(PersistedStorage.GetStringFromProperty(SPFarm.Local, this.unlockStampKey));
                    this.startTime = new DateTime(long.Parse(dateTicksStr)).ToUniversalTime();
                }
            }

            // The limit fails only when the elapsed seconds strictly exceed the allowance; elapsed
            // equal to MaxTime still passes.
            if (ɓ() > MaxTime)
            {
                ʗ.ɕ("VLM error: Time expired, started date: " + this.startTime.ToString(), context, false);
                return false;
            }

            return true;
        }

        protected override int an()
        {
            return ɓ();
        }

        /// <summary>
        /// Returns the seconds elapsed since startTime, serialized on the shared lock ɡ.ka.
        /// </summary>
        internal int ɓ()
        {
            if (startTime == DateTime.MinValue)
                throw new SecureLicenseException("E_TimeNotValidated");

            lock (ZaltaVex.Licensing.v3.ɡ.ka)
            {
                DateTime now = (DateTime)GetCurrentTime();
                if (now == DateTime.MaxValue)
                    return MaxTime;

                DateTime time2 = startTime;

                //hack protection
                if (time2 > now)
                {
                    var context = ɚ.ae_;
                    if (context != null && context.s_ != null && context.s_.ɖ)
                        return 0;

                    return MaxTime;
                }

                return (int)((TimeSpan)(now - time2)).TotalSeconds;
            }
        }

        private object GetCurrentTime()
        {
            DateTime utcNow = DateTime.UtcNow;
            if (ɐɖ != TimeSpan.Zero)
                utcNow += ɐɖ;

            DateTime time2 = DateTime.MinValue;
            DateTime time3 = DateTime.MinValue;

            // checkCounter is incremented only inside this branch. The first call moves it from 0
            // to 1, after which 1 % 5 is non-zero, so this instance runs the file check only once.
            if ((this.checkCounter % 5) == 0)
            {
                this.checkCounter++;
                string fileName;

                try
                {
                    foreach (string str2 in Environment.GetLogicalDrives())
                    {
                        // For each drive accepted by ʆ.ɱ with result 3, an existing pagefile.sys
                        // is opened for writing. Only when that open throws is the file's last
                        // write time taken, and the latest such time across drives is kept.
                        if (ʆ.ɱ(str2) == 3)
                        {
                            fileName = Path.Combine(str2, "page" + "file" + "." + "sys");
                            if (!File.Exists(fileName))
                                continue;

                            try
                            {
                                using (File.OpenWrite(fileName))
                                { }
                            }
                            catch
                            {
                                DateTime exWriteTimeUtc = File.GetLastWriteTimeUtc(fileName);
                                if (exWriteTimeUtc > time2)
                                    time2 = exWriteTimeUtc;
                            }
                        }
                    }
                }
                catch
                { }

                try
                {
                    StringBuilder systemDirectory = new StringBuilder(0x100);
                    // A zero return from ʆ.ʂ means the builder holds a directory path, to which
                    // \NTuser.dat is appended. The same open-then-read-write-time step gives
                    // time3.
                    if (ʆ.ʂ(IntPtr.Zero, 40, IntPtr.Zero, 0, systemDirectory) == 0)
                    {
                        systemDirectory.Append('\\');
                        systemDirectory.Append("NT");
                        systemDirectory.Append("user");
                        systemDirectory.Append(".");
                        systemDirectory.Append("dat");
                        fileName = systemDirectory.ToString();
                        try
                        {
                            using (File.OpenWrite(fileName))
                            { }
                        }
                        catch
                        {
                            time3 = File.GetLastWriteTimeUtc(fileName);
                        }
                    }
                }
                catch
                { }

                if (time2 < time3)
                    time2 = time3;
                // Only a clock more than 2 hours behind the latest file write time is reported.
                // For example, utcNow 10:00 with a file time of 13:00 is 3 h behind and is
                // flagged, while 11:30 is not. Flagging raises E_InvalidClock at high severity and
                // clears the license Signature.
                if (utcNow < time2)
                {
                    if (((TimeSpan)(time2 - utcNow)).TotalHours > 2.0)
                    {
                        ɚ.ɥ("E_InvalidClock", this, new SecureLicenseException("Clock has been modified."), ErrorSeverity.High, true);
                        base.License.Signature = null;
                    }
                }
            }

            return utcNow;
        }

        protected override bool ɟ(int value)
        {
            // A deadline limit cannot be extended; other types defer to the base rule.
            if (TimeLimitType == TimeLimitType.SpecificDate)
                return false;

            return base.ɟ(value);
        }

        public override ɶ ɧ(ɚ context)
        {
            // ɶ.ɓ means the limit is still within bounds, ɶ.ɑ that it has run out and cannot be
            // extended, and ɶ.ɒ that it has run out but can be extended.
            if (ɒ(context, false))
                return ɶ.ɓ;

            if (!CanExtend)
                return ɶ.ɑ;

            return ɶ.ɒ;
        }

        public override string al(ɚ context)
        {
            long time = MaxTime;
            long num2 = ɓ();

            // For SpecificDate, MaxTime is already the remaining time, so the total is remaining
            // plus elapsed. Otherwise remaining is MaxTime minus elapsed, floored at 0. For
            // example, 2592000 − 864000 gives 1728000 seconds left.
            if (TimeLimitType == TimeLimitType.SpecificDate)
                return ʊ.ɐ("M_TimeRemaining", ʍ.ɧ(time, time, false), ʍ.ɧ(time + num2, time + num2, true));
            else
                return ʊ.ɐ("M_TimeRemaining", ʍ.ɧ(Math.Max(0L, (long)(time - num2)), time, false), ʍ.ɧ(time, time, true));
        }

        public override void am(ɚ context, out int min, out int max, out int current)
        {
            min = 0;
            max = this.MaxTime;
            int intValue = this.ɓ();
            // An expired limit reports current equal to max. For SpecificDate, max is widened to
            // remaining plus elapsed so that current measures elapsed against the whole span.
            if (this.ɒ(context, false))
            {
                if (this.timeLimitType == TimeLimitType.SpecificDate)
                    max += intValue;

                current = Math.Min(intValue, max);
            }
            else
                current = max;
        }
    }
}
