/*
 * Enforces a running-time or absolute-date license limit and keeps a background watcher on it.
 * CheckTrialPeriod sets when the trial or unlock period began (_started), reading it from, or
 * writing it to, encrypted SharePoint farm or settings properties. Validate, Granted and the
 * reporting members compare ElapsedSeconds against RemainingSeconds. ElapsedSeconds reads time
 * through GetPersistentTime, which applies any offline clock offset and compares the system clock
 * with the last-write times of files the OS holds open, to catch a clock set back.
 * TimeLimitMonitor, shared per license through License.Items, polls the same limit on a background
 * thread and raises TimeExpired once elapsed time exceeds the remaining time. Any member that
 * calls ElapsedSeconds needs _started set first, or it throws.
 */
using System;
using System.ComponentModel;
using System.Xml;
using System.Net.Sockets;

namespace ZaltaVex.Licensing.v3
{
	[Serializable]
	internal class TimeLimit : ExtendableLimit
	{
		/// <summary>
		/// trialName and unlockName stay empty when configuration has no GeneralSettings; they name
		/// the farm properties that CheckTrialPeriod reads.
		/// </summary>
		public TimeLimit()
		{
			if (LicenseConfiguration.GeneralSettings != null)
			{
				trialName = LicenseConfiguration.GetString("Trial"); 
				unlockName = LicenseConfiguration.GetString("Unlock"); 
			}
		}

		protected override void Dispose(bool disposing)
		{
			try
			{
				if (disposing) 
				{
					// Calling ElapsedSeconds here runs the persistent-clock read once more before
					// disposal; its result is discarded.
					if (License != null && _lastChecked != DateTime.MinValue)
					{
						ElapsedSeconds();
					}

					// Stops the monitor thread and drops the reference, so a later GetMonitor
					// looks it up again.
					if (Monitor != null)
					{
						Monitor.Stop();
						Monitor = null;
					}
				}
			}
			finally
			{
				base.Dispose (disposing);
			}
		}

		/// <summary>
		/// True once CheckTrialPeriod has set a start time; ElapsedSeconds throws before that.
		/// </summary>
		public bool due
		{
			get	{ return _started != DateTime.MinValue; }
		}

		public override string Description
		{
			get	{ return LicenseMessages.GetString("M_TimeLimitDescription"); }
		}

		public override string Name
		{
			get	{ return "Time"; }
		}

		public UpdateState Mode
		{
			get	{ return _timeLimitType; }
			set
			{
				CheckCanChange();
				if (_timeLimitType != value)
				{
					_timeLimitType = value;
					RevocationChanged("TimeLimitType");
				}
			}
		}

		/// <summary>
		/// Stored in the extendable Amount; in Absolute mode this number is counted as hours after
		/// AbsoluteBase, not as seconds.
		/// </summary>
		public int Seconds
		{
			get { return ((IExtendableLimit)this).Amount; }
			set
			{
				CheckCanChange();
				if (value < 0)
					throw new ArgumentOutOfRangeException("Time", value, LicenseMessages.GetString("E_PropertyAtLeast", "Time", 0));
				if (((IExtendableLimit)this).Amount != value)
				{
					((IExtendableLimit)this).Amount = value;
					RevocationChanged("Time");
				}
			}
		}

		public int RemainingSeconds
		{
			get 
			{
				int time = ((IExtendableLimit)this).Amount;
				// Relative mode returns the full allowance. Absolute mode returns what is left
				// until expiry, clamped at zero; e.g. an expiry 48 hours after the base, with now
				// 47 hours after it, gives 3600.
				if (_timeLimitType == UpdateState.Absolute)
				{
					if (Seconds == 0)
						time = 0;
					else
					{
						DateTime current = AbsoluteBase.AddHours(Seconds);
						DateTime now = (DateTime)GetPersistentTime();
						TimeSpan span = current - now;
						time = (int)span.TotalSeconds;
						if (time < 0) //Expired
							time = 0;
					}
				}
				return time; 
			}
		}

		public int Days
		{
			get
			{
				// Absolute mode divides the stored hour count by 1440, while relative mode divides
				// seconds by 86400, so 172800 gives 2; the setter always multiplies by 86400.
				if (_timeLimitType == UpdateState.Absolute)
				{
					return unchecked((int)Math.Floor(Seconds / 1440.0)); //60 * 24
				}
				
				return unchecked((int)Math.Floor(Seconds / 86400.0)); //60 * 60 * 24
				
			}
			set { Seconds = value * 86400; }
		}

		public DateTime AbsoluteExpiry
		{
			get	
			{
				if (_timeLimitType != UpdateState.Absolute)
					throw new SecureLicenseException("E_TimeNotAbsolute");
				return AbsoluteBase.AddHours(Seconds); 
			}
			set
			{
				_timeLimitType = UpdateState.Absolute;
				// Switches to Absolute first, then stores whole hours after AbsoluteBase,
				// truncated, so an expiry 90 minutes after the base stores 1.
				Seconds = (int)(value.ToUniversalTime() - AbsoluteBase).TotalHours;
			}
		}
		
		public override string SummaryText
		{
			get
			{
				string richtext;
				if (_timeLimitType == UpdateState.Absolute)
					richtext = AbsoluteExpiry.ToString("MMMM d, yyyy"); //No i18n
				else
					richtext = LicenseConverter.DRemainingTime(Seconds, Seconds, true);
					
				// The mode name is appended after the date or the remaining-time text.
				return string.Format("{0}, {1}", richtext, _timeLimitType);
			}
		}

		public TimeLimitMonitor GetMonitor()
		{
			// Reuses one monitor per LimitId from License.Items, so several TimeLimit instances
			// for the same license share one watcher thread; an existing monitor is rebound to
			// this instance.
			if (Monitor == null)
			{
				Monitor = License.Items[ LimitId + ".Monitor" ] as TimeLimitMonitor;
				if (Monitor == null)
				{
					Monitor = new TimeLimitMonitor(this);
					License.Items[LimitId + ".Monitor"] = Monitor;
				}
				else Monitor.SetLimit(this);
			}
			return Monitor;
		}

		protected override bool ReadFromXml(XmlReader reader)
		{
			if (!base.ReadFromXml(reader))
				return false;

			string conver; 

			// This attribute is required, and its integer value is cast to UpdateState; a missing
			// attribute fails the read.
			conver = reader.GetAttribute ("timeLimitType");
			if (conver == null)
				return false;

			_timeLimitType = (UpdateState)LicenseConverter.ToInt32(conver);

			if (reader.IsEmptyElement)
			{
				reader.Read();
				return true;
			}
			reader.Read();
			
			// Server addresses go to ServerAddresses and Limit children to
			// ReadChildAdditionalData. Other elements are skipped, and the closing tag is consumed
			// and ends the loop.
			while (!reader.EOF)
			{
				if (reader.IsStartElement())
				{
					switch (reader.Name)
					{
						case "Server":
							conver = reader.GetAttribute ("address");
							if (conver == null)
								return false;
							break;

						case "Limit":
							if (ReadChildAdditionalData(reader))
								continue;
							else
								return false;

						default:
							reader.Skip();
							continue;
					}

					ServerAddresses.Add(LicenseConverter.FromBase64String(conver));
					reader.Read();
				}
				else
				{
					reader.Read();
					break;
				}
			}

			return true;
		}

		protected override bool WriteToXml(XmlWriter writer, SigningContext signing)
		{
			if (!base.WriteToXml(writer, signing))
				return false;

			writer.WriteAttributeString("timeLimitType", ((int)_timeLimitType).ToString()); 

			foreach (string address in ServerAddresses)
			{
				writer.WriteStartElement("Server");
				writer.WriteAttributeString("address", LicenseConverter.ToBase64String(address)); 
				writer.WriteEndElement();
			}
			return true;
		}

		public override ValidationResult Validate(LicenseValidator context)
		{
			// Records whether the license is unlicensed or carries a TimeServerLimit in its
			// revocation set.
			License.Items[ StorageKey + ".DCC"] = context.revoke.isUnlicensed || License.revocation.FindElement(typeof(TimeServerLimit)) != null;

			// When an offline time was detected, keeps the gap between the validator's clock and
			// UTC so that GetPersistentTime goes on measuring on that clock.
			if (context.time.DetectedOffline != DateTime.MinValue)
			{
				_offset = context.clock - DateTime.UtcNow;
			}

			// After a failed local check, a Retry result from ValidateOnline is passed back
			// without invalidating, and a Valid result is checked locally once more.
			if (!CheckTrialPeriod(context, false))
			{
				ValidationResult result = ValidateOnline(context);
				if (result != ValidationResult.Valid)
				{
					if (result != ValidationResult.Retry)
						context.Invalidate("E_TimeExpired", this);
					return result;
				}
				else if (!CheckTrialPeriod(context, false))
					return context.Invalidate("E_TimeExpired", this);
			}
			return base.Validate(context);
		}

		public override ValidationResult Granted(LicenseValidator context)
		{
			if (!CheckTrialPeriod(context, true))
				return ValidationResult.Invalid;

			return base.Granted(context);
		}

		private void MakeTimeKey()
		{
			if (_timeKey == null)
				_timeKey = "RunningTime-" + (int)_timeLimitType; //No i18n
		}

		protected bool CheckTrialPeriod(LicenseValidator context, bool granting)
		{
			// A parent that is already validated skips the start-time lookup entirely.
			if (base.Parent.Status.isValidated)
				return true;
				
			// Dispatches on the owner's type name. A trial reads its stored start time or, on a
			// non-tenant farm with none stored, stores now as the start.
			if( base.Parent.OwnerLimit.GetType().Name.Equals("TrialLimit")){ 
				if (Prirador.Licensing.Helpers.PersistedStorage.IsPropertyExist(Microsoft.SharePoint.Administration.SPFarm.Local, trialName))
				{
					string pname = Prirador.Licensing.Helpers.PersistedStorage.GetStringFromProperty(Microsoft.SharePoint.Administration.SPFarm.Local, trialName);
					string date = Prirador.Licensing.Helpers.PersistedStorage.DecryptStoredString(pname); 
					// Stored values are local-time ticks, and ToUniversalTime treats the
					// Unspecified result as local, matching the DateTime.Now ticks written in the
					// branch below.
					_started = new DateTime(Int64.Parse(date)).ToUniversalTime(); 
				}
				else if (!LicenseConfiguration.IsTenant())
				{
					_started = DateTime.Now;
					string encrypted = Prirador.Licensing.Helpers.PersistedStorage.GenerateEncryptedValue(_started.Ticks.ToString()); 
					Prirador.Licensing.Helpers.PersistedStorage.CreateOrUpdateProperty(Microsoft.SharePoint.Administration.SPFarm.Local, trialName, encrypted);
					_started = _started.ToUniversalTime();
				}
			}
			else if (base.Parent.OwnerLimit.GetType().Name.Equals("ActivationLimit")) 
			{
				// Tenants read the unlock time from a fixed GeneralSettings property; others read
				// it from the farm property named by unlockName.
				if (LicenseConfiguration.IsTenant())
				{
					if (Prirador.Licensing.Helpers.PersistedStorage.IsPropertyExist(LicenseConfiguration.GeneralSettings, "PriradorSoftwareEnterpriseLicenseUnlockTime"))
					{
						string pname = Prirador.Licensing.Helpers.PersistedStorage.GetStringFromProperty(LicenseConfiguration.GeneralSettings, "PriradorSoftwareEnterpriseLicenseUnlockTime");
						string date = Prirador.Licensing.Helpers.PersistedStorage.DecryptStoredString(pname);
						_started = new DateTime(Int64.Parse(date)).ToUniversalTime(); 
					}
				}
				else if (Prirador.Licensing.Helpers.PersistedStorage.IsPropertyExist(Microsoft.SharePoint.Administration.SPFarm.Local, unlockName))
				{
					string pname = Prirador.Licensing.Helpers.PersistedStorage.GetStringFromProperty(Microsoft.SharePoint.Administration.SPFarm.Local, unlockName);
					string date = Prirador.Licensing.Helpers.PersistedStorage.DecryptStoredString(pname);
					_started = new DateTime(Int64.Parse(date)).ToUniversalTime(); 
				} 
			}
			// If no branch set _started, ElapsedSeconds throws SecureLicenseException instead of
			// this method returning false.
			if (ElapsedSeconds() <= RemainingSeconds)
				return true;
			LicenseConfiguration.ReportException("VLM error: Time expired, started date: " + _started.ToString(), context, false); 
			return false;
		}

		protected override int ComputeElapsedSeconds()
		{
			return ElapsedSeconds();
		}

		internal int ElapsedSeconds()
		{
			if (_started == DateTime.MinValue)
				throw new SecureLicenseException("E_TimeNotValidated");

			// ClockLock serializes clock reads with any other holder of that lock, including the
			// monitor thread through ElapsedSeconds.
			lock (LicenseLocks.ClockLock)
			{
				DateTime now = (DateTime)GetPersistentTime();
				if(now == DateTime.MaxValue)
					return RemainingSeconds;
				DateTime started = _started;

				// A start in the future counts as zero elapsed if the validator flagged
				// backdating; otherwise the whole allowance counts as used.
				if (started > now)
				{
					LicenseValidator ctx = LicenseValidator.Current;
					if (ctx != null && ctx.time != null && ctx.time.isBackdated)
						return 0;
					return RemainingSeconds;
				}

				// E.g. a start at 10:00 UTC with now at 10:05 UTC gives 300.
				return (int)(now - started).TotalSeconds;
			}
		}

		/// <summary>
		/// Returns UTC shifted by _offset, boxed as an object.
		/// </summary>
		private object GetPersistentTime()
		{
			DateTime now = DateTime.UtcNow;
			if (_offset != TimeSpan.Zero)
				now = now + _offset;

			DateTime osTime = DateTime.MinValue;
			DateTime fsTime = DateTime.MinValue;
			// The file-time check runs while _tryCount is a multiple of five, starting with the
			// first call, and _tryCount advances only inside this branch.
			if ((_tryCount % 5) == 0)
			{
				_tryCount++;

				try 
				{
					string[] drives = Environment.GetLogicalDrives();
					foreach (string drive in drives)
					{
						// For each fixed drive that holds a paging file, opening it for writing is
						// expected to fail while the OS holds it; only then is its last write time
						// taken, keeping the latest.
						if (NativeMethods.GetDriveType(drive) == 3) //DRIVE_FIXED = 3
						{
							string path = System.IO.Path.Combine(drive, "page" + "file" + "." + "sys");
							if (System.IO.File.Exists(path))
							{
								try 
								{
									using (System.IO.FileStream file = System.IO.File.OpenWrite(path))
									{
									}
								}
								catch
								{
									DateTime time = System.IO.File.GetLastWriteTimeUtc(path);
									if (time > fsTime)
										fsTime = time;
								}
							}
						}
					}
				}
				catch
				{
				}

				try
				{
					System.Text.StringBuilder sysDir = new System.Text.StringBuilder(256);
					// Asks NativeMethods for the current user's profile folder and, on a zero
					// result, appends the user hive file name; that file's write time is read the
					// same way.
					int sysDirSize = NativeMethods.GetSystemDirectory(IntPtr.Zero, /*CSIDL_PROFILE=*/ 0x0028, IntPtr.Zero, /*SHGFP_TYPE_CURRENT=*/ 0x0000, sysDir);
					if (sysDirSize == 0) //S_OK = 0
					{
						sysDir.Append('\\');
						sysDir.Append("NT" + "user"); 
						sysDir.Append("."); 
						sysDir.Append("d" + "at"); 

						string ps = sysDir.ToString();
	
						try 
						{
							using (System.IO.FileStream file = System.IO.File.OpenWrite(ps))
							{
							}
						}
						catch
						{
							osTime = System.IO.File.GetLastWriteTimeUtc(ps);
						}
					}
				}
				catch
				{
				}

				// The later of the two file times serves as a lower bound on the real time.
				if (fsTime < osTime)
					fsTime = osTime;

				// A clock more than two hours behind that bound fails validation with
				// E_InvalidClock and clears License.LastValidation; e.g. now at 08:00 and a file
				// written at 11:00 differ by 3 hours. Smaller gaps are tolerated.
				if (now < fsTime)
				{
					TimeSpan diff = fsTime - now;
					if (diff.TotalHours > 2)
					{
						SecureLicenseException ex = new SecureLicenseException("Clock has been modified.");
						LicenseValidator.Fail("E_InvalidClock", this, ex, ErrorSeverity.High, true); 
						License.LastValidation = null;
					}
				}
			}
			// The shifted clock is returned, never the file time.
			return now;
		}

		protected override bool CheckLimitReached(int maxAmount)
		{
			// Absolute limits expire by date, so this count-based check never reports them as
			// reached.
			if (_timeLimitType == UpdateState.Absolute)
				return false;
			return base.CheckLimitReached (maxAmount);
		}

		public override LicenseFlags Peek(LicenseValidator context)
		{
			if (CheckTrialPeriod(context, false))
				return LicenseFlags.PermanentlyExpired;
			else if (!Available)
				return LicenseFlags.LicenselimitReached;
			return LicenseFlags.Temporary;
		}

		public override string GetRemainingText(LicenseValidator context)
		{
			long max = this.RemainingSeconds;
			int runningTime = ElapsedSeconds();
			// In Absolute mode, remaining is RemainingSeconds and the total adds the elapsed time
			// back. In relative mode, remaining is the allowance minus elapsed, floored at zero,
			// and the total is the allowance.
			if (_timeLimitType == UpdateState.Absolute)
				return LicenseMessages.GetString("M_TimeRemaining", LicenseConverter.DRemainingTime(max, max, false), LicenseConverter.DRemainingTime(max + runningTime, max + runningTime, true));

			return LicenseMessages.GetString("M_TimeRemaining", LicenseConverter.DRemainingTime(Math.Max(0, max - runningTime), max, false), LicenseConverter.DRemainingTime(max, max, true));
		}

		public override void GetCounts(LicenseValidator context, out int current, out int max, out int amount)
		{
			current = 0;
			max = RemainingSeconds;

			int runningTime = ElapsedSeconds();
			// While within the period, amount is the elapsed time capped at max. In Absolute mode
			// max first gains the elapsed time, e.g. 1000 left and 500 elapsed give max 1500 and
			// amount 500. Otherwise amount equals max.
			if (CheckTrialPeriod(context, false))
			{
				if (_timeLimitType == UpdateState.Absolute)
					max = max + runningTime;

				amount = Math.Min(runningTime, max);
				return;
			}
			amount = max;
		}

		public static readonly DateTime AbsoluteBase = LicenseConverter.ParseISO8601("");
		/// <summary>
		/// Not serialized with the limit because it owns a live thread.
		/// </summary>
		[NonSerialized] private TimeLimitMonitor Monitor;
		private string _timeKey;

		private int _tryCount;
		private DateTime _started = DateTime.MinValue;
		/// <summary>
		/// Set by Validate; zero means system UTC is used as it is.
		/// </summary>
		internal TimeSpan _offset = TimeSpan.Zero;
		private string trialName = string.Empty;
		private string unlockName = string.Empty;
		private UpdateState _timeLimitType = UpdateState.Relative;
		private DateTime _lastChecked = DateTime.MinValue;

	}

	/// <summary>
	/// Watches one TimeLimit from a background thread started in its constructor, and raises
	/// TimeExpired on that thread.
	/// </summary>
	internal sealed class TimeLimitMonitor
	{
		public event EventHandler TimeExpired;

		private void OnTimeExpire(EventArgs e)
		{
			if (TimeExpired != null)
				TimeExpired(this, e);
		}

		internal TimeLimitMonitor(TimeLimit limit)
		{
			_limit = limit;

			_thread = new System.Threading.Thread(new System.Threading.ThreadStart(CheckTime));
			_thread.IsBackground = true;
			_thread.Start();

			// Domain unload and process exit both call ElapsedSeconds for an unshared, started
			// limit, forcing a final clock read.
			AppDomain.CurrentDomain.DomainUnload += new EventHandler(OnDomainUnload);
			AppDomain.CurrentDomain.ProcessExit += new EventHandler(OnProcessExit);
		}

		private void OnProcessExit(object sender, EventArgs e)
		{
			if (!_limit.isShared && _limit.due)
				_limit.ElapsedSeconds();
		}

		private void OnDomainUnload(object sender, EventArgs  e)
		{
			if (!_limit.isShared && _limit.due)
				_limit.ElapsedSeconds();
		}

		public TimeLimit Limit 
		{
			get { return _limit; }
		}

		public TimeSpan Remaining
		{
			get
			{
				// In Absolute mode RemainingSeconds already counts down to the expiry, so elapsed
				// time is subtracted only in relative mode.
				if (_limit.Mode == UpdateState.Absolute)
					return System.TimeSpan.FromSeconds(_limit.RemainingSeconds);
				return System.TimeSpan.FromSeconds(Math.Max(0, _limit.RemainingSeconds - _limit.ElapsedSeconds()));
			}
		}

		public TimeSpan Total
		{
			get { return System.TimeSpan.FromSeconds(_limit.RemainingSeconds); }
		}

		public TimeSpan Elapsed
		{
			get { return System.TimeSpan.FromSeconds(_limit.ElapsedSeconds()); }
		}

		private void CheckTime()
		{
			while (!_disposed)
			{
				// Waits for a start time, because ElapsedSeconds throws until one is set.
				while (!_disposed && !_limit.due)
					System.Threading.Thread.Sleep(1000);

				// Locks on the limit object itself; failing to get the lock within 60 seconds
				// raises TimeExpired, and the loop goes on.
				if (!System.Threading.Monitor.TryEnter(_limit, 60000))
				{
					OnTimeExpire(EventArgs.Empty);
				}
				else
				{
					try 
					{
						int runningTime = _limit.ElapsedSeconds();
						// Expiry raises the event once and ends the thread.
						if (runningTime > _limit.RemainingSeconds)
						{
							OnTimeExpire(EventArgs.Empty);
							return;
						}
					}
					finally
					{
						System.Threading.Monitor.Exit(_limit);
					}
					// Allowances under 600 are polled every second, larger ones every minute.
					if (_limit.Seconds < 600)
						System.Threading.Thread.Sleep(1000);
					else
						System.Threading.Thread.Sleep(60000);
				}
			} 
		}

		internal void Stop()
		{
			// _disposed is set only when ArgumentGuard.CanUseFinalizer returns true; otherwise the
			// thread keeps running.
			if (ArgumentGuard.CanUseFinalizer())
				_disposed = true;
		}

		internal void SetLimit(TimeLimit limit)
		{
			_limit = limit;
		}

		private System.Threading.Thread _thread;
		private bool _disposed;
		private TimeLimit _limit;
	}
}
