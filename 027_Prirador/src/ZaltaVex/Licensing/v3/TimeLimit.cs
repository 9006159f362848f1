using System;
using System.IO;
using System.Text;
using System.Xml;

namespace ZaltaVex.Licensing.v3
{
	/// <summary>
	/// Implements a time limit for the license.
	/// </summary>
	[Serializable()]
	internal class TimeLimit : ExtendableLimit
	{
		public static readonly DateTime AbsoluteBase = Converter.ParseDate("");

		DateTime _started = DateTime.MinValue;
		[NonSerialized]
		internal TimeSpan _offset = TimeSpan.Zero;
		string _timeKey = null;
		int _tryCount;
		DateTime _lastChecked = DateTime.MinValue;

		#region Writable TimeLimit
		/// <summary>
		/// Initializes a new instance the <see cref="TimeLimit"/> class to be included in a writing process.
		/// </summary>
		public TimeLimit()
		{
			if (Activation.UnlockProperty != null)
				trialName = Activation.GetString("Trial");
			if (Activation.UnlockProperty != null)
				unlockName = Activation.GetString("Unlock");
		}
		string trialName = string.Empty;
		string unlockName = string.Empty;


		/// <summary>
		/// Releases the unmanaged resources used by the <see cref="T:ZaltaVex.Licensing.v3.TimeLimit"/> class and optionally releases the managed resources.
		/// </summary>
		/// <param name="disposing">true to release both managed and unmanaged resources; false to release only unmanaged resources.</param>
		protected override void Dispose(bool disposing)
		{
			try
			{
				if (disposing)
				{
					if (License != null && _lastChecked != DateTime.MinValue)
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
		/// Gets whether the <see cref="TimeLimit"/> has been started.
		/// </summary>
		/// <value>
		///	<b>true</b> if the time limit has been started; otherwise, <b>false</b>.
		/// </value>
		public bool HasStarted
		{
			get
			{
				return _started != DateTime.MinValue;
			}
		}

		/// <summary>
		/// Gets a description of this object.
		/// </summary>
		/// <value>The description of this object</value>
		public override string Description
		{
			get
			{
				return Resources.GetString("M_TimeLimitDescription");
			}
		}

		/// <summary>
		/// Gets the name of the class.
		/// </summary>
		/// <value>The name of the <see cref="T:TimeLimit"></see> type.</value>
		public override string Name
		{
			get
			{
				return "Time";
			}
		}

		TimeLimitType _timeLimitType = TimeLimitType.Elapse;

		/// <summary>
		/// Gets or sets the type of time limit.
		/// </summary>
		/// <value>The <see cref="TimeLimitType"/> value of this object.</value>
		public TimeLimitType TimeLimitType
		{
			get
			{
				return _timeLimitType;
			}

			set
			{
				ThrowIfReadOnly();
				if(_timeLimitType != value)
				{
					_timeLimitType = value;
					ModifiedPropertyChanged("TimeLimitType");
				}
			}
		}

		/// <summary>
		/// Gets or sets the time amount available.
		/// </summary>
		/// <value>The time amount available in seconds, or in hours for an absolute limit.</value>
		public int TimeAmount
		{
			get
			{
				return ((IExtendableLimit)this).Extension;
			}

			set
			{
				ThrowIfReadOnly();
				if(value < 0)
					throw new ArgumentOutOfRangeException("Time", value, Resources.GetString("E_PropertyAtLeast", "Time", 0));
				if(((IExtendableLimit)this).Extension != value)
				{
					((IExtendableLimit)this).Extension = value;
					ModifiedPropertyChanged("Time");
				}
			}
		}

		/// <summary>
		/// Gets the remaining time available.
		/// </summary>
		/// <value>The remaining time in seconds.</value>
		public int RemainingSeconds
		{
			get
			{
				int secsRemaining = ((IExtendableLimit)this).Extension;
				if (_timeLimitType == TimeLimitType.Absolute)
				{
					if (TimeAmount == 0)
						secsRemaining = 0;
					else
					{
						DateTime limit = AbsoluteBase.AddHours(TimeAmount); 
						TimeSpan span = limit - (DateTime)GetUtcTime();
						secsRemaining = (int) span.TotalSeconds;
						if (secsRemaining < 0)
							secsRemaining = 0;
					}
				}
				return secsRemaining;
			}
		}

		/// <summary>
		/// Gets or sets the number of days allowed for a time based limit.
		/// </summary>
		/// <value>The number of days in the time limit.</value>
		public int Days
		{
			get
			{
				if (_timeLimitType == TimeLimitType.Absolute)
					return (int)Math.Floor(TimeAmount/(double)1440);
				else
					return (int)Math.Floor(TimeAmount/(double)86400);
			}

			set
			{
				TimeAmount = value * 86400;
			}
		}


		/// <summary>
		/// Gets or sets the time limit when the <see cref="T:ZaltaVex.Licensing.v3.TimeLimit"/> is of <see cref="F:ZaltaVex.Licensing.v3.TimeLimitType.Absolute" /> type.
		/// </summary>
		/// <value>The time limit in DateTime format.</value>
		/// <exception cref="SecureLicenseException">The <see cref="T:ZaltaVex.Licensing.v3.TimeLimit"/> is not of type Absolute.</exception>
		/// <exception cref="NotSupportedException">Invalid operation for a readonly license.</exception>
		/// <exception cref="ArgumentException">The date is not a valid date.</exception>
		public DateTime AbsoluteExpiry
		{
			get
			{
				if (_timeLimitType != TimeLimitType.Absolute)
					throw new SecureLicenseException("E_TimeNotAbsolute");
				return AbsoluteBase.AddHours(TimeAmount); 
			}

			set
			{
				_timeLimitType = TimeLimitType.Absolute;
				TimeAmount = (int)(((DateTime)value).ToUniversalTime() - AbsoluteBase).TotalHours;
			}
		}

		[NonSerialized]
		private TimeLimitMonitor _monitor = null;

		/// <summary>
		/// Gets the monitor based on the elapsed time kept track by the <see cref="T:TimeLimit"/> object.
		/// </summary>
		/// <returns>The <see cref="T:ZaltaVex.Licensing.v3.TimeLimitMonitor" /> object for this <see cref="T:ZaltaVex.Licensing.v3.TimeLimit"/> type.</returns>
		public TimeLimitMonitor GetMonitor()
		{
			if (_monitor == null)
			{
				_monitor = License.ConfigurationProperties[Key + ".Monitor"] as TimeLimitMonitor;
				if (_monitor == null)
				{
					_monitor = new TimeLimitMonitor(this);
					License.ConfigurationProperties[Key + ".Monitor"] = _monitor;
				}
				else
					_monitor.SetLimit(this);
			}
			return _monitor;
		}

		public override string SummaryText
		{
			get
			{
				string time;
				if (TimeLimitType == TimeLimitType.Absolute)
					time = AbsoluteExpiry.ToString("MMMM d, yyyy");
				else
					time = Converter.timeText(TimeAmount, TimeAmount, true);
				return String.Format("{0}, {1}", time, TimeLimitType);
			}
		}
		#endregion

		#region XML Methods
		/// <summary>
		/// Reads the object from XML.
		/// </summary>
		/// <param name="reader">The XML reader to read.</param>
		/// <returns>true if a value could be read, false otherwise.</returns>
		protected override bool ReadFromXml(XmlReader reader)
		{
			if (!base.ReadFromXml(reader))
				return false;

			string type = reader.GetAttribute("timeLimitType");
			if (type == null)
				return false;
			_timeLimitType = (TimeLimitType) Converter.enumValue(type);

			if (reader.IsEmptyElement)
			{
				reader.Read();
				return true;
			}

			reader.Read();
			while(!reader.EOF)
			{
				if (reader.IsStartElement())
				{
					switch (reader.Name)
					{
						case "Server":
							string address = reader.GetAttribute("address");
							if (address == null)
								return false;
							TimeServers.Add(Converter.decodeString(address));
							reader.Read();
							break;
						case "Limit":
							if (ReadLimit(reader))
								continue;
							return false;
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
		/// Writes the object to XML.
		/// </summary>
		/// <param name="writer">The XML writer used to write this object.</param>
		/// <param name="signing">The signing state.</param>
		/// <returns>
		/// true if the data was signed; otherwise, false.
		/// </returns>
		protected override bool WriteToXml(XmlWriter writer, ActivationState signing)
		{
			if (!base.WriteToXml(writer, signing))
				return false;
			writer.WriteAttributeString("timeLimitType", ((int)_timeLimitType).ToString());

			foreach (string address in TimeServers)
			{
				writer.WriteStartElement("Server");
				writer.WriteAttributeString("address", Converter.encodeString(address));
				writer.WriteEndElement();
			}
			return true;
		}
		#endregion

		#region Validation
		public override ValidationResult Validate(ValidationContext context)
		{
			License.ConfigurationProperties[InternalKey + ".DCC"] = (context.TimeAgreement.Demand || License.Limits[typeof(TimeServerLimit)] != null); 
			if (context.ClockSeed.ValueLocal != DateTime.MinValue)
				_offset = context.ValidatedTime - DateTime.UtcNow;
			if (!CheckTimeValid(context, false))
			{
				ValidationResult result = CheckCanUseTime(context);
				switch(result)
				{
					case ValidationResult.Valid:
						if (!CheckTimeValid(context, false))
							return context.Failure("E_TimeExpired", this);
						break;
					case ValidationResult.Retry:
						return result;
					default:
						context.Failure("E_TimeExpired", this);
						return result;
				}
			}

			return base.Validate(context);
		}

		public override ValidationResult Granted(ValidationContext context)
		{
			if (!CheckTimeValid(context, true))
				return ValidationResult.Invalid;
			return base.Granted(context);
		}

		void GetTimeKey()
		{
			if(_timeKey == null)
				_timeKey = "RunningTime-" + (int)_timeLimitType;
		}

		protected bool CheckTimeValid(ValidationContext context, bool startPeriod)
		{
			if (base.Manager.TimeAgreement.UntilExpires)
				return true;

			if (base.Manager.ParentLimit.GetType().Name.Equals("TrialLimit"))
			{
				if (Prirador.Licensing.Helpers.PersistedStorage.IsPropertyExist(Microsoft.SharePoint.Administration.SPFarm.Local, trialName))
				{
					var value = Prirador.Licensing.Helpers.PersistedStorage.GetStringFromProperty(Microsoft.SharePoint.Administration.SPFarm.Local, trialName);
					var test = Prirador.Licensing.Helpers.PersistedStorage.GetNumberFromString(value);
					_started = new DateTime(long.Parse(test)).ToUniversalTime();
				}
				else
				{
					if (!Activation.IsProperty())
					{
						_started = DateTime.Now;
						var valueS = Prirador.Licensing.Helpers.PersistedStorage.EncryptPropertyNumber(_started.Ticks.ToString());
						Prirador.Licensing.Helpers.PersistedStorage.CreateOrUpdateProperty(Microsoft.SharePoint.Administration.SPFarm.Local, trialName, valueS);
						_started = _started.ToUniversalTime();
					}
				}
			}
			else if (base.Manager.ParentLimit.GetType().Name.Equals("ActivationLimit"))
			{
				if (Activation.IsProperty())
				{
					if (Prirador.Licensing.Helpers.PersistedStorage.IsPropertyExist(Activation.UnlockProperty, "PriradorSoftwareEnterpriseLicenseUnlockTime"))
					{
						var valueU = Prirador.Licensing.Helpers.PersistedStorage.GetStringFromProperty(Activation.UnlockProperty, "PriradorSoftwareEnterpriseLicenseUnlockTime");
						var testU = Prirador.Licensing.Helpers.PersistedStorage.GetNumberFromString(valueU);
						_started = new DateTime(long.Parse(testU)).ToUniversalTime();
					}
				}
				else
				{
					if (Prirador.Licensing.Helpers.PersistedStorage.IsPropertyExist(Microsoft.SharePoint.Administration.SPFarm.Local, unlockName))
					{
						var value = Prirador.Licensing.Helpers.PersistedStorage.GetStringFromProperty(Microsoft.SharePoint.Administration.SPFarm.Local, unlockName);
						var test = Prirador.Licensing.Helpers.PersistedStorage.GetNumberFromString(value);
						_started = new DateTime(long.Parse(test)).ToUniversalTime();
					}
				}
			}

			if (GetElapsedSeconds() <= RemainingSeconds)
				return true;
			
			Activation.Log("VLM error: Time expired, started date: " + _started.ToString(), context, false);
			return false;
		}

		protected override int GetElapsedTime()
		{
			return GetElapsedSeconds();
		}

		internal int GetElapsedSeconds()
		{
			if (_started == DateTime.MinValue)
				throw new SecureLicenseException("E_TimeNotValidated");

			lock(SyncRoot.Instance)
			{
				DateTime utcTime = (DateTime)GetUtcTime();
				if (utcTime == DateTime.MaxValue)
					return RemainingSeconds;

				DateTime stamp = _started;
				if (stamp > utcTime)
				{
					ValidationContext ctx = ValidationContext.Local;
					if (ctx != null && ctx.ClockSeed != null && ctx.ClockSeed.TrustLocalTime)
						return 0;
					return RemainingSeconds;
				}
				return (int)(utcTime - stamp).TotalSeconds;
			}
		}

		private object GetUtcTime()
		{
			System.DateTime UtcTime = DateTime.UtcNow;
			if(_offset != TimeSpan.Zero)
				UtcTime += _offset;

			DateTime lastTime = DateTime.MinValue;
			DateTime fsLast = DateTime.MinValue;

			if (_tryCount%5 == 0)
			{
				_tryCount++;
				string path;
				try
				{
					string[] logicalDrives = Environment.GetLogicalDrives();

					foreach (string drive in logicalDrives)
					{
						if (NativeMethods.GetDriveType(drive) == 3) //DRIVE_FIXED
						{
							path = System.IO.Path.Combine(drive, string.Concat("page", "file", ".", "sys"));
							if (File.Exists(path))
							{
								try
								{
									using (FileStream fs = File.OpenWrite(path))
									{
									}
								}
								catch
								{
									DateTime lastWrite = File.GetLastWriteTimeUtc(path);
									if (lastWrite > lastTime)
										lastTime = lastWrite;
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
					StringBuilder builder = new StringBuilder(256);
					int getAppDataResult = NativeMethods.SHGetFolderPath(IntPtr.Zero, 40, IntPtr.Zero, 0, builder);

					if (getAppDataResult == 0)
					{
						builder.Append('\\');
						builder.Append("NT");
						builder.Append("user");
						builder.Append(".");
						builder.Append("dat");
						path = builder.ToString();
						try
						{
							using (FileStream fs = File.OpenWrite(path))
							{
							}
						}
						catch
						{
							fsLast = File.GetLastWriteTimeUtc(path);
						}
					}
				}
				catch
				{
				}

				if (lastTime < fsLast)
					lastTime = fsLast;
				{
					if(UtcTime < lastTime)
					{
						TimeSpan diff = lastTime - UtcTime;
						if (diff.TotalHours > 2)
						{
							ValidationContext.HandleError("E_InvalidClock", this, new SecureLicenseException("Clock has been modified."), ErrorSeverity.High, true);
							this.License.Manager = null;
						}
					}
				}
			}
			return UtcTime;
		}
		#endregion

		protected override bool CheckLimitReached(int maxAmount)
		{
			if (_timeLimitType == TimeLimitType.Absolute)
				return false;

			return base.CheckLimitReached(maxAmount);
		}

		public override PeekState Peek(ValidationContext context)
		{
			if (CheckTimeValid(context, false))
				return PeekState.Valid;
			if (!IsReached)
				return PeekState.Limited;
			return PeekState.Unlimited;
		}

		public override string GetRemainingText(ValidationContext context)
		{
			long amount = RemainingSeconds;
			int used = GetElapsedSeconds();

			if (_timeLimitType == TimeLimitType.Absolute)
				return Resources.GetString("M_TimeRemaining", Converter.timeText(amount, amount, false), Converter.timeText(amount + used, amount + used, true));
			return Resources.GetString("M_TimeRemaining", Converter.timeText(Math.Max(0L, amount - used), amount, false), Converter.timeText(amount, amount, true));
		}

		public override void GetUsage(ValidationContext context, out int day0, out int span0, out int used0)
		{
			day0 = 0;
			span0 = RemainingSeconds;
			int flushSeconds = GetElapsedSeconds();
			if (CheckTimeValid(context, false))
			{
				if (_timeLimitType == TimeLimitType.Absolute)
					span0 = span0 + flushSeconds;
				used0 = Math.Min(flushSeconds, span0);
			}
			else
				used0 = span0;
		}
	}
}
