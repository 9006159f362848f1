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
	internal class TimeLimit : ExtendableLimit
	{
		[NonSerialized()]
		private TrialPeriod _monitor;
		private string timeName;
		private int index;
		private DateTime start = DateTime.MinValue;
		/// <summary>
		///    The difference between the validation time and the local clock.
		/// </summary>
		internal TimeSpan TimeOffset = TimeSpan.Zero;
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
			if (LicenseContext2.TargetServer != null)
			{
				m_TrialStoredHash = LicenseContext2.BuildVersionedName("Trial");
				m_LicenseStoredHash = LicenseContext2.BuildVersionedName("Unlock");
			}

		}
		/// <summary>
		/// Closes the limit.
		/// </summary>
		/// <param name="disposing">The parameter <c>true</c> to release resources.</param>
		protected override void Dispose(bool disposing)
		{
			try
			{
				if (disposing)
				{
					if (License != null && m_LastCalculation!= System.DateTime.MinValue)
						GetElapsedSeconds();
					if (_monitor != null)
					{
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
				return ErrorMessages.GetLocalizedString("M_TimeLimitDescription");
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
				EnsureNotActivated();
				if (m_TimeLimitType != value)
				{
					m_TimeLimitType = value;
					OnNotify("TimeLimitType");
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
				return ((IExtendableLimit)this).ExtendableValue;
			}
			set
			{
				EnsureNotActivated();
				if (value < 0)
					throw new System.ArgumentOutOfRangeException("Time", value, ErrorMessages.GetLocalizedString("E_PropertyAtLeast", "Time", 0));
				if (((IExtendableLimit)this).ExtendableValue != value)
				{
					((IExtendableLimit)this).ExtendableValue = value;
					OnNotify("Time");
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
				if (m_TimeLimitType == TimeLimitType.SpecificDate)
					return (int)Math.Floor((double)Time / 24d / 60d);
				else
					return (int)Math.Floor((double)Time / 24d / 60d / 60d);
			}
			set
			{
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
				if (m_TimeLimitType != TimeLimitType.SpecificDate)
					throw new SecureLicenseException("E_TimeNotAbsolute");
				return BaseDate.AddHours(Time);
			}
			set
			{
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
					formatted = global::LicenseEnvironment.FormatSeconds(Time, Time, true);
				return string.Format("{0}, {1}", formatted, m_TimeLimitType);
			}
		}
		public TrialPeriod GetMonitor()
		{
			if (_monitor == null)
			{
				_monitor = License.RuntimeState[LimitId + ".Monitor"] as TrialPeriod;
				if (_monitor == null)
				{
					_monitor = new TrialPeriod(this);
					License.RuntimeState[LimitId + ".Monitor"] = _monitor;
				}
				else
					_monitor.Attach(this);
			}
			return _monitor;
		}
		protected override bool ReadXmlSettings(XmlReader xre)
		{
			if (!base.ReadXmlSettings(xre))
				return false;
			string mi = xre.GetAttribute("timeLimitType");
			if (mi == null)
				return false;
			m_TimeLimitType = (TimeLimitType)global::LicenseEnvironment.ToInt(mi);
			if (xre.IsEmptyElement)
			{
				xre.Read();
				return true;
			}
			xre.Read();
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
							if (ReadLimitFromXml(xre))
								continue;
							return false;
						default:
							xre.Skip();
							continue;
					}
					Servers.Add(global::LicenseEnvironment.AttributeDecode(mi));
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
		protected override bool WriteXmlSettings(XmlWriter xwr, SerializationContext workspace)
		{
			if (!base.WriteXmlSettings(xwr, workspace))
				return false;
			xwr.WriteAttributeString("timeLimitType", ((int)m_TimeLimitType).ToString());
			foreach (string server in Servers)
			{
				xwr.WriteStartElement("Server");
				xwr.WriteAttributeString("address", global::LicenseEnvironment.AttributeEncode(server));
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
			License.RuntimeState[UniqueId + ".DCC"] = context.Options.TimeAndSystemInfoOnly || License.Limits[typeof(TimeServerLimit)] != null;
			if (context.State.LicenseTimeUtc != DateTime.MinValue)
			{
				TimeOffset = context.ValidationTimeUtc - DateTime.UtcNow;
			}
			if (!this.IsWithinTimeLimit(context, false))
			{
				ValidationResult valInfo = AttemptExtend(context);
				if (valInfo != ValidationResult.Valid)
				{
					if (valInfo != ValidationResult.Retry)
						context.AddValidationError("E_TimeExpired", this);
					return valInfo;
				}
				if (!this.IsWithinTimeLimit(context, false))
					return context.AddValidationError("E_TimeExpired", this);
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
			if (ParentCollection.License.IsActivated)
				return true;
			if (ParentCollection.Owner.GetType().Name.Equals("TrialLimit"))
			{
				if (Prirador.Licensing.Helpers.PersistedStorage.IsPropertyExist(Microsoft.SharePoint.Administration.SPFarm.Local, m_TrialStoredHash))
				{
					// Get trial begin time
					string trialBeginTime = Prirador.Licensing.Helpers.PersistedStorage.Decrypt(Prirador.Licensing.Helpers.PersistedStorage.GetStringFromProperty(Microsoft.SharePoint.Administration.SPFarm.Local, m_TrialStoredHash));
					start = new DateTime(Int64.Parse(trialBeginTime)).ToUniversalTime();
				}
				else if (!LicenseContext2.IsEnterpriseLicensed())
				{
					start = DateTime.Now;
					string hashValue = Prirador.Licensing.Helpers.PersistedStorage.Encrypt(start.Ticks.ToString());
					Prirador.Licensing.Helpers.PersistedStorage.CreateOrUpdateProperty(Microsoft.SharePoint.Administration.SPFarm.Local, m_TrialStoredHash, hashValue);

				}
			}
			else if (ParentCollection.Owner.GetType().Name.Equals("ActivationLimit"))
			{
				if (LicenseContext2.IsEnterpriseLicensed())
				{
					if (Prirador.Licensing.Helpers.PersistedStorage.IsPropertyExist(LicenseContext2.TargetServer, "PriradorSoftwareEnterpriseLicenseUnlockTime"))
					{
						// Get license unlocked time
						string unlockedTime = Prirador.Licensing.Helpers.PersistedStorage.Decrypt(Prirador.Licensing.Helpers.PersistedStorage.GetStringFromProperty(LicenseContext2.TargetServer, "PriradorSoftwareEnterpriseLicenseUnlockTime"));
						start = new DateTime(Int64.Parse(unlockedTime)).ToUniversalTime();
					}
				}
				else
				{
					if (Prirador.Licensing.Helpers.PersistedStorage.IsPropertyExist(Microsoft.SharePoint.Administration.SPFarm.Local, m_LicenseStoredHash))
					{
						// Get license unlocked time
						string unlockTime = Prirador.Licensing.Helpers.PersistedStorage.Decrypt(Prirador.Licensing.Helpers.PersistedStorage.GetStringFromProperty(Microsoft.SharePoint.Administration.SPFarm.Local, m_LicenseStoredHash));
						start = new DateTime(Int64.Parse(unlockTime)).ToUniversalTime();
					}
				}
			}
			if (GetElapsedSeconds() <= MaxTime)
				return true;
			LicenseContext2.LogAndThrowValidation("VLM error: Time expired, started date: " + start.ToString(), context, false);
			return false;
		}
		protected override int GetElapsedTime()
		{
			return GetElapsedSeconds();
		}
		internal int GetElapsedSeconds()
		{
			if (start == DateTime.MinValue)
				throw new SecureLicenseException("E_TimeNotValidated");
			lock (SecureLicenseProvider.configLock)
			{
				// Use the internal access path, so that the time offset
				// is checked as well.
				DateTime now = (DateTime)this.UtcNow();
				if (now == DateTime.MaxValue)
					return MaxTime;
				DateTime start = this.start;
				if (start > now)
				{
					ValidationContext current = LicenseSession.Current;
					return (current != null && current.State != null && current.State.DisallowClockRollback) ? 0 : MaxTime;
				}
				return (int)(now - start).TotalSeconds;
			}
		}
		private object UtcNow()
		{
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
					foreach (string name in Environment.GetLogicalDrives())
					{
						if (LimitService.GetDriveType(name) != 3)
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
					if (LimitService.GetWindowsDirectory(IntPtr.Zero, 40, IntPtr.Zero, 0, str) == 0)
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
				if (pageModifed < userModified)
					pageModifed = userModified;
				if (now < pageModifed)
				{
					if ((pageModifed - now).TotalHours > 2)
					{
						LicenseSession.AddCurrent("E_InvalidClock", this, new SecureLicenseException("Clock has been modified."), ErrorSeverity.High, true);
						License.Signature = null;
					}
				}
			}
			return now;
		}
		protected override bool CanExtendBy(int timeslice)
		{
			return m_TimeLimitType != TimeLimitType.SpecificDate && base.CanExtendBy(timeslice);
		}
		/// <inheritdoc />
		public override EvaluationResult GetGrantState(ValidationContext context)
		{
			if (IsWithinTimeLimit(context, false))
				return EvaluationResult.Available;
			if (!CanExtend)
				return EvaluationResult.Denied;
			return EvaluationResult.Extendable;
		}
		/// <inheritdoc />
		public override string GetRemainingText(ValidationContext context)
		{
			System.Int64 max = this.MaxTime;
			System.Int64 limited = GetElapsedSeconds();
			if (m_TimeLimitType == TimeLimitType.SpecificDate)
				return ErrorMessages.GetLocalizedString("M_TimeRemaining", global::LicenseEnvironment.FormatSeconds(max, max, false), global::LicenseEnvironment.FormatSeconds(max + limited, max + limited, true));
			return ErrorMessages.GetLocalizedString("M_TimeRemaining", global::LicenseEnvironment.FormatSeconds(Math.Max(0, max - limited), max, false), global::LicenseEnvironment.FormatSeconds(max, max, true));
		}
		/// <inheritdoc />
		public override void GetCounts(ValidationContext context, out int value, out int max, out int cumulativeValue)
		{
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
		public static readonly System.DateTime BaseDate = global::LicenseEnvironment.GetBaseDate("");
	}
}
