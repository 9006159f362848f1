/*
 * Caps how many machines can use a license at once by reserving a slot through a
 * ManagementLimitSponsor monitor, finishing its check later in DelayValidate. Validate refuses
 * when the sponsor type is, or derives from, the network license sponsor, or when
 * ValidationService has no listeners, and otherwise defers to the base class. The machine count,
 * port, isolation key and two timeouts in seconds are stored as XML attributes. The monitor is
 * created lazily, kept alive once a slot is granted, and stopped on dispose.
 */
namespace ZaltaVex.Licensing.v3
{
	using System;
	using System.Xml;
  using System.ComponentModel;
	using System.Threading;

#region FloatingLimit

	[Serializable()]
	internal class FloatingLimit : DelayedLimit
	{
		/// <summary>
		/// These defaults match the ones ReadFromXml applies: isolation by serial number on, a
		/// 60-second check timeout, a 300-second remote-use timeout, and a random port from 2048 to
		/// 65534.
		/// </summary>
		public FloatingLimit()
		{
			_isolateBySerialNumber = true;
			_checkTimeout = 60;
			_remoteUseTimeout = 300;
			RandomizePort();
		}
		private void RandomizePort()
		{
			Random random = new Random();
			_port = random.Next(2048, 65535);
		}
		/// <summary>
		/// The monitor is stopped and waited for only when a slot was obtained, with each step
		/// allowed up to CheckTimeout seconds. base.Dispose runs even if either step throws.
		/// </summary>
		override protected void Dispose(bool disposing)
		{
			try
			{
				if (disposing && _monitor != null && _gotLicense)
				{
					_monitor.Stop(_checkTimeout * 1000);
					_monitor.WaitForIdle(_checkTimeout * 1000);
					if (disposing)
						_monitor.Dispose();
					_monitor = null;
				}
			}
			finally
			{
				base.Dispose(disposing);
			}
		}
		override public string Description
		{
			get 
			{
				return Strings.L("M_FloatingLimitDescription");
			}
		}
		override public string Name
		{
			get
			{
				return "Floating";
			}
		}

    /// <summary>
    /// Not serialized, so a deserialized copy starts without a monitor and GetMonitor builds a new
    /// one.
    /// </summary>
    [NonSerialized()]
    private ManagementLimitSponsor _monitor;

		private bool _gotLicense = false;
		private int _machines;
		private int _port;
		private bool _isolateBySerialNumber;
		private string _isolationKey;
		private string _resolvedIsolationKey;
		private int _checkTimeout;
		private int _remoteUseTimeout;
	
		public int Machines
		{
			get
			{
				return _machines;
			}
			set
			{
            EnsureWritable();
				if (value != _machines)
				{
					_machines = value;
					OnModified("Machines");
				}
			}
		}
		public int Port
		{
			get
			{
				return _port;
			}
			set
			{
            EnsureWritable();
				if (_port != value)
				{
					_port = value;
					OnModified("Port");
				}
			}
		}
		public string IsolationKey
		{
			get
			{
				return _isolationKey;
			}
			set
			{
            EnsureWritable();
				if (_isolationKey != value)
				{
					_isolationKey = value;
					// Clearing the cached key makes ResolveIsolationKey rebuild it with the new
					// setting.
					_resolvedIsolationKey = null;
					OnModified("IsolationKey");
				}
			}
		}
		public bool IsolateBySerialNumber
		{
			get
			{
				return _isolateBySerialNumber;
			}
			set
			{
            EnsureWritable();
				if (_isolateBySerialNumber != value)
				{
					_isolateBySerialNumber = value;
					_resolvedIsolationKey = null;
					OnModified("IsolateBySerialNumber");
				}
			}
		}
		public int CheckTimeout
		{
			get
			{
				return _checkTimeout;
			}
			set
			{
            EnsureWritable();
				if (_checkTimeout != value)
				{
					_checkTimeout = value;
					OnModified("CheckTimeout");
				}
			}
		}
		public int RemoteUseTimeout
		{
			get
			{
				return _remoteUseTimeout;
			}
			set
			{
            EnsureWritable();
				if (_remoteUseTimeout != value)
				{
					_remoteUseTimeout = value;
					OnModified("RemoteUseTimeout");
				}
			}
		}

		/// <summary>
		/// The machines attribute is required, and reading fails without it. A missing port draws a
		/// new random one, and isolateBySerialNumber stays on unless the attribute is exactly
		/// "false".
		/// </summary>
		protected override bool ReadFromXml(XmlReader reader)
		{
			if (!base.ReadFromXml(reader))
				return false;
			string val = reader.GetAttribute("machines");
			if (val == null)
				return false;
			_machines = Settings.ParseInt32(val);
			val = reader.GetAttribute("port");
			if (val != null)
				_port = Settings.ParseInt32(val);
			else
				RandomizePort();
			_isolationKey = reader.GetAttribute("isolationKey");
			_isolateBySerialNumber = reader.GetAttribute("isolateBySerialNumber") != "false";
			val = reader.GetAttribute("checkTimeout");
			if (val != null)
				_checkTimeout = Settings.ParseInt32(val);
			else
				_checkTimeout = 60;
			val = reader.GetAttribute("remoteUseTimeout");
			if (val != null)
				_remoteUseTimeout = Settings.ParseInt32(val);
			else
				_remoteUseTimeout = 300;
			return ReadRemaining(reader);
		}

		/// <summary>
		/// Machines and port are always written, so a reloaded limit keeps the same port instead of
		/// drawing a new one.
		/// </summary>
		protected override bool WriteToXml(XmlWriter writer, Signature signing)
		{
			if (!base.WriteToXml(writer, signing))
				return false;
			writer.WriteAttributeString("machines", _machines.ToString());
			writer.WriteAttributeString("port", _port.ToString());
			if (!IsolateBySerialNumber)
				writer.WriteAttributeString("isolateBySerialNumber", "false");
			if (IsolationKey != null)
				writer.WriteAttributeString("isolationKey", IsolationKey);
			if (_checkTimeout != 60)
				writer.WriteAttributeString("checkTimeout", _checkTimeout.ToString());
			if (_remoteUseTimeout != 300)
				writer.WriteAttributeString("remoteUseTimeout", _remoteUseTimeout.ToString());
			return true;
		}

    public ManagementLimitSponsor GetMonitor(ValidationContext context)
    {
      if (_monitor == null && _monitor == null)
      {
        _monitor = new ManagementLimitSponsor(this);
      }

      // At design time the monitor is told to skip its machine check. The flag is set on each call
      // made with a design-time context and is not cleared here.
      if (context != null && context.Settings.Designtime)
      {
        _monitor.IgnoreMachineCheck = true;
      }

      return _monitor;
    }

		public override ValidationResult Validate(ValidationContext context)
		{
			// produce an error if we're being protected by the NetworkLicenseSponsor
			Type type = context.SponsorType;
			while (type != typeof(object) && type != null)
			{
				if (type.FullName == "ZaltaVex.Licensing.Management.v3.NetworkLicenseSponsor")
					return context.AddError("E_NetworkSponsorProtectedByFloating", this, null, ErrorSeverity.Low);
				type = type.BaseType;
			}
			if (!ValidationService.HasListeners)
				return context.AddError("E_DelayedWithoutListeners", this);
			return base.Validate(context);
		}

		protected internal override ValidationResult DelayValidate(ValidationContext context)
		{
			// Both timeouts are in seconds and are converted to milliseconds. After the monitor
			// starts, Reserve is retried until the check timeout expires. Valid starts the
			// keepalive and succeeds, Invalid fails at once, and LimitReached ends the loop after
			// a 10-second pause. Error or NotValidated retry after only the 100 ms pause if
			// CheckStatus reports the monitor valid, and fail otherwise.
			Timeout checkTimeout = new Timeout(_checkTimeout * 1000);
			Timeout remoteUseTimeout = new Timeout(_remoteUseTimeout * 1000);
			ManagementLimitSponsor monitor = GetMonitor(context);

			// pause while monitor starts up
			if (!monitor.Start(checkTimeout.IsoKey))
				return context.AddError("E_CouldNotFindNetworkLicenseMonitor", this, _port);

			bool limitReached = false;
			while (!checkTimeout.IsExpired && !limitReached)
			{
				Thread.Sleep(100);
				MonitorResult result = monitor.Reserve(checkTimeout.IsoKey);
				switch (result)
				{
					case MonitorResult.Valid:
						_gotLicense = true;
            _monitor.BeginKeepalive();
						return ValidationResult.Valid;
					case MonitorResult.LimitReached:
						limitReached = true;
						break;
					case MonitorResult.Invalid:
						return context.AddError("E_InvalidNetworkLicenseMonitor", this);
					case MonitorResult.Error:
					case MonitorResult.NotValidated:
						if (monitor.CheckStatus() == MonitorResult.Valid)
							continue;
						return context.AddError("E_CouldNotFindNetworkLicenseMonitor", this, _port);
				}
				Thread.Sleep(10000);
			}
			// The error shows how the loop ended: either the limit was full or the timeout ran
			// out.
			return context.AddError(limitReached ? "E_FloatingLimitReached" : "E_CouldNotAcquireLicense", this);
		}

		/// <summary>
		/// Uses IsolationKey, or the license key when none is set, and appends ':' and the serial
		/// number when IsolateBySerialNumber is on. For example, key K and serial S give "K:S". The
		/// result is cached until either setting changes.
		/// </summary>
		internal string ResolveIsolationKey()
		{
			if (_resolvedIsolationKey == null)
			{
				_resolvedIsolationKey = _isolationKey == null ? License.Key : _isolationKey;
				if (_isolateBySerialNumber)
					_resolvedIsolationKey += ':' + License.SerialNumber;
			}
			return _resolvedIsolationKey;
		}
	}
#endregion

}
