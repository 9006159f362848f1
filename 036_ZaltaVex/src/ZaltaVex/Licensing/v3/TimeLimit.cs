/*
 * Enforces a time-based license limit by keeping a start moment, measuring the seconds elapsed
 * since it and comparing them with an allowed maximum. Validate, Granted and Peek all go through
 * IsWithinTimeLimit, which first loads the start time from encrypted SharePoint properties,
 * choosing the source by whether the owning limit is a TrialLimit or an ActivationLimit. It then
 * compares GetElapsedSeconds with MaxTime. GetElapsedSeconds throws until start has been set, and
 * it reads the clock through UtcNow, which adds TimeOffset and compares the clock with file
 * timestamps to detect a clock set back. Settings are saved and loaded by WriteToXml and
 * ReadFromXml as a timeLimitType attribute plus Server child elements.
 */
using SerializationContext = ZaltaVex.Licensing.v3.LicenseSaveType;
using TrialPeriod = ZaltaVex.Licensing.v3.TimeLimitMonitor;
using ValidationContext = ZaltaVex.Licensing.v3.SecureLicenseContext;
using System;
using System.ComponentModel;
using System.IO;
using System.Net.Sockets;
using System.Xml;
using Microsoft.SharePoint.Administration;
using Microsoft.Win32;
using Prirador.Licensing.Helpers;
namespace ZaltaVex.Licensing.v3
{
	[Serializable()]
	public class TimeLimit : ExtendableLimit
	{
		/// <summary>
		/// Not serialized. GetMonitor builds it lazily and shares it through License.RuntimeState,
		/// and Dispose stops it and drops the reference.
		/// </summary>
		[NonSerialized()]
		private TrialPeriod _monitor;
		/// <summary>
		/// Filled once by GetStartTimeName as "RunningTime-" followed by the integer value of the
		/// limit type.
		/// </summary>
		private string timeName;
		/// <summary>
		/// Gates the file-timestamp clock check in UtcNow. The check runs only while this is a
		/// multiple of five, and it is incremented only inside that branch, so after the first pass
		/// it stays at one.
		/// </summary>
		private int index;
		/// <summary>
		/// DateTime.MinValue means the limit has not started. HasStarted tests for this, and
		/// GetElapsedSeconds throws E_TimeNotValidated while it holds.
		/// </summary>
		private DateTime start = DateTime.MinValue;
		/// <summary>
		///    The difference between the validation time and the local clock.
		/// </summary>
		internal TimeSpan TimeOffset = TimeSpan.Zero;
		/// <summary>
		/// Names of the SharePoint farm properties that hold the encrypted trial start and unlock
		/// times. The constructor sets them only when LicenseHelper.Server is non-null; otherwise
		/// they stay empty.
		/// </summary>
		private string m_TrialStoredHash = string.Empty;
		private string m_LicenseStoredHash = string.Empty;
		private TimeLimitType m_TimeLimitType = TimeLimitType.FromFirstUse;
		private DateTime m_LastCalculation = DateTime.MinValue;
		/// <summary>
		/// Initializes a new instance of the TimeLimit class.
		/// </summary>
		public TimeLimit() : base()
		{
			// Initialize StoredHash names
			if (LicenseHelper.Server != null)
			{
				m_TrialStoredHash = LicenseHelper.GenerateLimitKey("Trial");
				m_LicenseStoredHash = LicenseHelper.GenerateLimitKey("Unlock");
			}

		}
		/// <summary>
		/// Closes the limit.
		/// </summary>
		/// <param name="disposing">The parameter <c>true</c> to release resources.</param>
		protected override void Dispose(bool disposing)
		{
			// The finally block makes base.Dispose run even when GetElapsedSeconds throws, for
			// example E_TimeNotValidated when start was never set.
			try
			{
				if (disposing)
				{
					if (License != null && m_LastCalculation!= System.DateTime.MinValue)
						GetElapsedSeconds();
					if (_monitor != null)
					{
						// Only this reference is cleared. The same monitor object stays stored in
						// License.RuntimeState under LimitId + ".Monitor".
						_monitor.Stop();
						_monitor = null;
					}
				}
			}
			finally
			{
				base.Dispose(disposing);
			}
		}
		/// <summary>
		/// Determines whether the limit has been started.
		/// </summary>
		public bool HasStarted
		{
			get
			{
				return start != DateTime.MinValue;
			}
		}
		/// <summary>
		/// Gets the limit description.
		/// </summary>
		public override string Description
		{
			get
			{
				return SR.GetString("M_TimeLimitDescription");
			}
		}
		/// <summary>
		/// Gets the limit name.
		/// </summary>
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
				return m_TimeLimitType;
			}
			set
			{
				// Rejects changes on a read-only limit before comparing. OnChanged fires only when
				// the value actually differs.
				AssertNotReadOnly();
				if (m_TimeLimitType != value)
				{
					m_TimeLimitType = value;
					OnChanged("TimeLimitType");
				}
			}
		}
		/// <summary>
		/// Gets or sets the time.
		/// </summary>
		/// <seealso cref="ZaltaVex.Licensing.v3.TimeLimit.TimeInDays">TimeInDays</seealso>
		/// <seealso cref="ZaltaVex.Licensing.v3.TimeLimit.MaxTime">MaxTime</seealso>
		public int Time
		{
			get
			{
				// Backed by the extendable value of the base class, so an extension changes it. In
				// SpecificDate mode it counts hours after BaseDate (see AbsoluteDate); otherwise
				// MaxTime treats it directly as seconds.
				return ((IExtendableLimit)this).ExtendableValue;
			}
			set
			{
				AssertNotReadOnly();
				// Negative values throw. Zero is accepted, and in SpecificDate mode it makes
				// MaxTime zero.
				if (value < 0)
					throw new System.ArgumentOutOfRangeException("Time", value, SR.GetString("E_PropertyAtLeast", "Time", 0));
				if (((IExtendableLimit)this).ExtendableValue != value)
				{
					((IExtendableLimit)this).ExtendableValue = value;
					OnChanged("Time");
				}
			}
		}
		/// <summary>
		/// Gets the number of seconds allowed by the limit.
		/// </summary>
		public int MaxTime
		{
			get
			{
				// Relative types return Time unchanged as seconds. In SpecificDate mode the result
				// is the seconds from now until BaseDate plus Time hours, clamped at zero.
				// Example: Time 48, now 47 hours after BaseDate, gives 3600.
				int result = ((IExtendableLimit)this).ExtendableValue;
				if (m_TimeLimitType == TimeLimitType.SpecificDate)
				{
					if (Time == 0)
					{
						result = 0;
					}
					else
					{
						DateTime target = BaseDate.AddHours(Time);
						DateTime now = (DateTime)UtcNow();
						TimeSpan span = target - now;
						result = (int)span.TotalSeconds;
						if (result < 0)
							result = 0;
					}
				}
				return result;
			}
		}
		/// <summary>
		/// Gets or sets the time.
		/// </summary>
		/// <remarks>
		///    The value set is the number of days. This property converts to hours or seconds depending on
		///    what unit is currently being used.
		/// </remarks>
		/// <seealso cref="ZaltaVex.Licensing.v3.TimeLimit.Time">Time</seealso>
		/// <seealso cref="ZaltaVex.Licensing.v3.TimeLimit.MaxTime">MaxTime</seealso>
		public int TimeInDays
		{
			get
			{
				// Example for a relative type: Time 2,592,000 gives floor(2,592,000 / 86,400) =
				// 30.
				if (m_TimeLimitType == TimeLimitType.SpecificDate)
					return (int)Math.Floor((double)Time / 24d / 60d);
				else
					return (int)Math.Floor((double)Time / 24d / 60d / 60d);
			}
			set
			{
				// Always multiplies by 86,400 seconds per day. For example, 30 becomes 2,592,000.
				Time = value * 24 * 60 * 60;
			}
		}
		/// <summary>
		/// Gets or sets the absolute date for this time limit.
		/// </summary>
		/// <value>
		///    This value must be in UTC time.
		/// </value>
		public DateTime AbsoluteDate
		{
			get
			{
				// Only SpecificDate limits have an absolute date. Any other type throws
				// E_TimeNotAbsolute.
				if (m_TimeLimitType != TimeLimitType.SpecificDate)
					throw new SecureLicenseException("E_TimeNotAbsolute");
				return BaseDate.AddHours(Time);
			}
			set
			{
				// The type is switched before Time is assigned, so the stored value is read as
				// hours after BaseDate. The Time setter still performs the read-only check.
				// Partial hours are truncated: a value 90 minutes after BaseDate stores 1.
				m_TimeLimitType = TimeLimitType.SpecificDate;
				Time = (int)(value.ToUniversalTime() - BaseDate).TotalHours;
			}
		}
		/// <inheritdoc />
		public override string SummaryText
		{
			get
			{
				string formatted;
				if (m_TimeLimitType == TimeLimitType.SpecificDate)
					formatted = AbsoluteDate.ToString("MMMM d, yyyy");
				else
					formatted = Toolbox.FormatSeconds(Time, Time, true);
				// Appends the enum name of the limit type to either the formatted end date or the
				// formatted duration.
				return string.Format("{0}, {1}", formatted, m_TimeLimitType);
			}
		}
		public TrialPeriod GetMonitor()
		{
			// Reuses a monitor already stored in RuntimeState under LimitId + ".Monitor" and
			// rebinds it to this instance with SetTimeLimit. Only when none is stored is a new one
			// created and stored there.
			if (_monitor == null)
			{
				_monitor = License.RuntimeState[LimitId + ".Monitor"] as TrialPeriod;
				if (_monitor == null)
				{
					_monitor = new TrialPeriod(this);
					License.RuntimeState[LimitId + ".Monitor"] = _monitor;
				}
				else
					_monitor.SetTimeLimit(this);
			}
			return _monitor;
		}
		protected override bool ReadFromXml(XmlReader xre)
		{
			// The base attributes are read first. A missing timeLimitType attribute makes the
			// whole read fail.
			if (!base.ReadFromXml(xre))
				return false;
			string mi = xre.GetAttribute("timeLimitType");
			if (mi == null)
				return false;
			m_TimeLimitType = (TimeLimitType)Toolbox.FastParseInt32(mi);
			// An empty element has no children, so it is consumed and parsing ends here.
			if (xre.IsEmptyElement)
			{
				xre.Read();
				return true;
			}
			xre.Read();
			// Child loop: Server elements must carry an address, Limit elements go to
			// ReadChildLimit, and unknown elements are skipped. The first non-start node (the end
			// tag) is consumed and ends the loop.
			while (!xre.EOF)
			{
				if (xre.IsStartElement())
				{
					switch (xre.Name)
					{
						case "Server":
							mi = xre.GetAttribute("address");
							if (mi == null)
								return false;
							break;
						case "Limit":
							if (ReadChildLimit(xre))
								continue;
							return false;
						default:
							xre.Skip();
							continue;
					}
					// Reached only from the Server case, because every other case either continues
					// or returns.
					Servers.Add(Toolbox.XmlDecode(mi));
					xre.Read();
				}
				else
				{
					xre.Read();
					break;
				}
			}
			return true;
		}
		protected override bool WriteToXml(XmlWriter xwr, SerializationContext workspace)
		{
			if (!base.WriteToXml(xwr, workspace))
				return false;
			// The attribute is written before any Server child element, because XmlWriter cannot
			// add attributes once a child element has started.
			xwr.WriteAttributeString("timeLimitType", ((int)m_TimeLimitType).ToString());
			foreach (string server in Servers)
			{
				xwr.WriteStartElement("Server");
				xwr.WriteAttributeString("address", Toolbox.XmlEncode(server));
				xwr.WriteEndElement();
			}
			return true;
		}

		/// <summary>
		///     Validates the time limit.
		/// </summary>
		/// <param name="context">
		///     The current <see cref="ValidationContext">ValidationContext</see>.
		/// </param>
		public override ValidationResult Validate(ValidationContext context)
		{
			// Stores under UniqueId + ".DCC" whether the request asks only for time and system
			// info, or whether the license also contains a TimeServerLimit.
			License.RuntimeState[UniqueId + ".DCC"] = context.RequestInfo.TimeAndSystemInfoOnly || License.Limits[typeof(TimeServerLimit)] != null;
			if (context.RequestInfo.TestDate != DateTime.MinValue)
			{
				// A test date shifts every later clock read by the difference between the context
				// time and the real UTC time. For example, a test date one day ahead makes UtcNow
				// report one day later.
				TimeOffset = context.CurrentDateAndTime - DateTime.UtcNow;
			}
			if (!this.IsWithinTimeLimit(context, false))
			{
				// When the limit has expired, an extension is tried first. Any result other than
				// Valid is returned, and E_TimeExpired is reported unless the result is Retry.
				ValidationResult valInfo = TryExtend(context);
				if (valInfo != ValidationResult.Valid)
				{
					if (valInfo != ValidationResult.Retry)
						context.ReportError("E_TimeExpired", this);
					return valInfo;
				}
				// Checked again, because a successful extension may have raised Time.
				if (!this.IsWithinTimeLimit(context, false))
					return context.ReportError("E_TimeExpired", this);
			}
			return base.Validate(context);
		}
		/// <inheritdoc />
		public override ValidationResult Granted(ValidationContext context)
		{
			if (!this.IsWithinTimeLimit(context, true))
				return ValidationResult.Invalid;
			return base.Granted(context);
		}
		private void GetStartTimeName()
		{
			if (timeName == null)
				timeName = "RunningTime-" + (int)m_TimeLimitType;
		}
		protected bool IsWithinTimeLimit(ValidationContext context, bool executing)
		{
			// An activated license bypasses the time check completely.
			if (ParentLimits.License.IsActivated)
				return true;
			// The owner is identified by comparing its runtime type name as a string, so a renamed
			// or derived owner type matches neither branch and start is left as it was.
			if (ParentLimits.Owner.GetType().Name.Equals("TrialLimit"))
			{
				if (Prirador.Licensing.Helpers.PersistedStorage.IsPropertyExist(Microsoft.SharePoint.Administration.SPFarm.Local, m_TrialStoredHash))
				{
					// Get trial begin time
					string trialBeginTime = Prirador.Licensing.Helpers.PersistedStorage.DecryptString(Prirador.Licensing.Helpers.PersistedStorage.GetStringFromProperty(Microsoft.SharePoint.Administration.SPFarm.Local, m_TrialStoredHash));
					// The stored value is an encrypted tick count. Int64.Parse throws on a value
					// that is not a number.
					start = new DateTime(Int64.Parse(trialBeginTime)).ToUniversalTime();
				}
				else if (!LicenseHelper.IsEnterprise())
				{
					// On the first run outside the enterprise case, the current time becomes the
					// trial start and is saved as encrypted ticks, so later runs continue the same
					// trial. In the enterprise case with no stored value, start is left unchanged.
					start = DateTime.Now;
					string hashValue = Prirador.Licensing.Helpers.PersistedStorage.EncryptString(start.Ticks.ToString());
					Prirador.Licensing.Helpers.PersistedStorage.CreateOrUpdateProperty(Microsoft.SharePoint.Administration.SPFarm.Local, m_TrialStoredHash, hashValue);

				}
			}
			else if (ParentLimits.Owner.GetType().Name.Equals("ActivationLimit"))
			{
				// Enterprise installs read the unlock time from a fixed property on
				// LicenseHelper.Server. Other installs read the local farm property named by
				// m_LicenseStoredHash. If the property is missing, start is left unchanged.
				if (LicenseHelper.IsEnterprise())
				{
					if (Prirador.Licensing.Helpers.PersistedStorage.IsPropertyExist(LicenseHelper.Server, "PriradorSoftwareEnterpriseLicenseUnlockTime"))
					{
						// Get license unlocked time
						string unlockedTime = Prirador.Licensing.Helpers.PersistedStorage.DecryptString(Prirador.Licensing.Helpers.PersistedStorage.GetStringFromProperty(LicenseHelper.Server, "PriradorSoftwareEnterpriseLicenseUnlockTime"));
						start = new DateTime(Int64.Parse(unlockedTime)).ToUniversalTime();
					}
				}
				else
				{
					if (Prirador.Licensing.Helpers.PersistedStorage.IsPropertyExist(Microsoft.SharePoint.Administration.SPFarm.Local, m_LicenseStoredHash))
					{
						// Get license unlocked time
						string unlockTime = Prirador.Licensing.Helpers.PersistedStorage.DecryptString(Prirador.Licensing.Helpers.PersistedStorage.GetStringFromProperty(Microsoft.SharePoint.Administration.SPFarm.Local, m_LicenseStoredHash));
						start = new DateTime(Int64.Parse(unlockTime)).ToUniversalTime();
					}
				}
			}
			// If neither branch has set start, this call throws E_TimeNotValidated. On expiry the
			// start date is logged through LicenseHelper.AddError.
			if (GetElapsedSeconds() <= MaxTime)
				return true;
			LicenseHelper.AddError("VLM error: Time expired, started date: " + start.ToString(), context, false);
			return false;
		}
		protected override int GetCurrentValue()
		{
			return GetElapsedSeconds();
		}
		internal int GetElapsedSeconds()
		{
			if (start == DateTime.MinValue)
				throw new SecureLicenseException("E_TimeNotValidated");
			// Holds the global license lock while reading the clock, because UtcNow can change
			// index and clear License.Signature.
			lock (SecureLicenseManager.SyncRoot)
			{
				// Use the internal access path, so that the time offset
				// is checked as well.
				DateTime now = (DateTime)this.UtcNow();
				// A clock value of MaxValue is reported as exactly MaxTime elapsed, which still
				// passes the less-than-or-equal check in IsWithinTimeLimit.
				if (now == DateTime.MaxValue)
					return MaxTime;
				DateTime start = this.start;
				// A start time later than now means the clock is behind the recorded start.
				// Elapsed time is then 0 when the current context has DisallowClockRollback set,
				// and MaxTime otherwise.
				if (start > now)
				{
					ValidationContext current = SecureLicenseManager.CurrentContext;
					return (current != null && current.RequestInfo.DisallowClockRollback) ? 0 : MaxTime;
				}
				// Example: start 10:00:00 and now 10:05:30 give 330. Fractions of a second are
				// truncated.
				return (int)(now - start).TotalSeconds;
			}
		}
		private object UtcNow()
		{
			// Returned boxed as an object, so callers cast it back to DateTime.
			DateTime now = DateTime.UtcNow;
			if (TimeOffset != TimeSpan.Zero)
				now += TimeOffset;
			DateTime pageModifed = DateTime.MinValue;
			DateTime userModified = DateTime.MinValue;
			if (index % 5 == 0)
			{
				index++;
				string path;
				try
				{
					// For each drive whose GetDriveType result is 3 and whose page file exists,
					// the file is opened for writing. Only when that open throws is its last write
					// time read, and the latest such time is kept.
					foreach (string name in Environment.GetLogicalDrives())
					{
						if (SafeNativeMethods.GetDriveType(name) != 3)
							continue;
						path = Path.Combine(name, "page" + "file" + "." + "sys");
						if (!File.Exists(path))
							continue;
						try
						{
							using (File.OpenWrite(path))
							{
								// Do nothing
							}
						}
						catch
						{
							DateTime modifiedTime = File.GetLastWriteTimeUtc(path);
							if (modifiedTime > pageModifed)
								pageModifed = modifiedTime;
						}
					}
				}
				catch
				{
					// Ignore failures to access regular disk drives
				}
				try
				{
					System.Text.StringBuilder str = new System.Text.StringBuilder(256);
					// The same open-for-write probe is applied to the user hive file inside the
					// folder that SHGetFolderPath returns for id 40. A failing call leaves
					// userModified at MinValue.
					if (SafeNativeMethods.SHGetFolderPath(IntPtr.Zero, 40, IntPtr.Zero, 0, str) == 0)
					{
						str.Append('\\');
						str.Append("NT");
						str.Append("user");
						str.Append(".");
						str.Append("dat");
						path = str.ToString();
						try
						{
							using (File.OpenWrite(path))
							{
								// Do nothing
							}
						}
						catch
						{
							userModified = File.GetLastWriteTimeUtc(path);
						}
					}
				}
				catch
				{
					// Ignore failures to access windows directory
				}
				// Keeps the later of the two file timestamps.
				if (pageModifed < userModified)
					pageModifed = userModified;
				if (now < pageModifed)
				{
					// A file timestamp more than two hours ahead of now is reported as
					// E_InvalidClock and clears License.Signature. For example, a file written at
					// 15:00 with now at 12:30 is 2.5 hours ahead and is flagged; at 13:30 it is
					// 1.5 hours and is not.
					if ((pageModifed - now).TotalHours > 2)
					{
						SecureLicenseContext.ReportErrorOnCurrentContext("E_InvalidClock", this, new SecureLicenseException("Clock has been modified."), ErrorSeverity.High, true);
						License.Signature = null;
					}
				}
			}
			return now;
		}
		protected override bool CheckLimitReached(int timeslice)
		{
			// A SpecificDate limit never reports the limit as reached here. For other types the
			// base class decides.
			return m_TimeLimitType != TimeLimitType.SpecificDate && base.CheckLimitReached(timeslice);
		}
		/// <inheritdoc />
		public override PeekResult Peek(ValidationContext context)
		{
			if (IsWithinTimeLimit(context, false))
				return PeekResult.Valid;
			// An expired limit is Invalid unless it can be extended, in which case the user is
			// needed.
			if (!CanExtend)
				return PeekResult.Invalid;
			return PeekResult.NeedsUser;
		}
		/// <inheritdoc />
		public override string GetUseDescription(ValidationContext context)
		{
			// The values are widened to Int64 so that max + limited cannot overflow an int.
			// Example for a relative limit: MaxTime 86,400 and elapsed 3,600 give 82,800 remaining
			// of 86,400.
			System.Int64 max = this.MaxTime;
			System.Int64 limited = GetElapsedSeconds();
			if (m_TimeLimitType == TimeLimitType.SpecificDate)
				return SR.GetString("M_TimeRemaining", Toolbox.FormatSeconds(max, max, false), Toolbox.FormatSeconds(max + limited, max + limited, true));
			return SR.GetString("M_TimeRemaining", Toolbox.FormatSeconds(Math.Max(0, max - limited), max, false), Toolbox.FormatSeconds(max, max, true));
		}
		/// <inheritdoc />
		public override void GetUseRange(ValidationContext context, out int value, out int max, out int cumulativeValue)
		{
			// value is always 0. Within the limit, a SpecificDate max is widened to the full span
			// and the cumulative value is elapsed time capped at max; an expired limit reports the
			// full max.
			value = 0;
			max = MaxTime;
			int elapsed = GetElapsedSeconds();
			if (IsWithinTimeLimit(context, false))
			{
				if (m_TimeLimitType == TimeLimitType.SpecificDate)
					max += elapsed;
				cumulativeValue = Math.Min(elapsed, max);
			}
			else
				cumulativeValue = max;
		}
		/// <summary>
		/// Parsed once at type initialization. In SpecificDate mode, Time counts hours from this
		/// date.
		/// </summary>
		public static readonly System.DateTime BaseDate = Toolbox.FastParseSortableDate("");
	}
}
