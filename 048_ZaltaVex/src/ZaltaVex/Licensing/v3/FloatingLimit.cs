/*
 * Gets a license by leasing it from a network license monitor reached on a configured port.
 * Validate refuses licensed types derived from the network sponsor type and requires
 * delayed-failure listeners; the inherited delayed flow then calls DelayValidate, which locates
 * the server and retries leasing until a grant, a refusal or the check timeout. The monitor is
 * created lazily, one per limit, and after a grant Dispose stops and releases it. Settings
 * round-trip through XML attributes, with defaults omitted.
 */
using System;
using System.Threading;
using System.Xml;

namespace ZaltaVex.Licensing.v3
{
	[Serializable]
	internal class FloatingLimit : DelayedLimit
	{
		#region Fields
		
		/// <summary>
		/// Not serialized, so a deserialized limit starts without a monitor and AcquireMonitor
		/// creates one on demand.
		/// </summary>
		[NonSerialized]
		private FloatingLicenseMonitor nlm;
		private bool _gotLicense;
		private int _machines;
		private int _port;
		private string _isolationKey;
		private string _resolvedIsolationKey;
		private bool _isolateBySerialNumber = true;
		/// <summary>
		/// Both timeouts are multiplied by 1000 where they are used; the defaults 60 and 300 are
		/// also the values ReadFromXml restores and WriteToXml omits.
		/// </summary>
		private int _checkTimeout = 60;
		private int _remoteUseTimeout = 300;

		#endregion

		#region Constructors
		
		public FloatingLimit()
		{
			RandomizePort();
		}
		
		#endregion

		#region Methods
		
		private void RandomizePort()
		{
			Random r = new Random();
			// Random.Next excludes its upper bound, so the port falls in 2048 to 65534.
			_port = r.Next(2048, 65535);
		}
		
		protected override void Dispose(bool disposing)
		{
			try
			{
				if (disposing)
				{
					if (nlm != null)
					{
						// Teardown runs only for a monitor that was granted a lease; Stop and
						// ProbeServer each get the check timeout times 1000, and base.Dispose runs
						// in the finally block even if they throw.
						if (_gotLicense)
						{
							nlm.Stop(_checkTimeout * 1000);
							nlm.ProbeServer(_checkTimeout * 1000);
							if (disposing)
								nlm.Dispose();
							nlm = null;
						}
					}
				}
			}
			finally
			{
				base.Dispose (disposing);
			}
		}
		
		#endregion

		#region Overriden Methods
		
		public override string Description
		{
			get { return ResourceStrings.GetString("M_FloatingLimitDescription"); }
		}
		
		public override string Name
		{
			get { return "Floating"; }
		}
		
		public int Machines
		{
			get { return _machines; }
			set
			{
				BeginLicenseEdit();
				if (value != _machines)
				{
					_machines = value;
					RaisePropertyChanged("Machines");
				}
			}
		}
		
		public int Port
		{
			get { return _port; }
			set
			{
				BeginLicenseEdit();
				if (_port != value)
				{
					_port = value;
					RaisePropertyChanged("Port");
				}
			}
		}
		
		public string IsolationKey
		{
			get { return _isolationKey; }
			set
			{
				BeginLicenseEdit();
				if (_isolationKey != value)
				{
					_isolationKey = value;
					// Clearing the cached key makes ResolveIsolationKey rebuild it from the new
					// setting.
					_resolvedIsolationKey = null;
					RaisePropertyChanged("IsolationKey");
				}
			}
		}
		
		public bool IsolateBySerialNumber
		{
			get { return _isolateBySerialNumber; }
			set
			{
				BeginLicenseEdit();
				if (_isolateBySerialNumber != value)
				{
					_isolateBySerialNumber = value;
					_resolvedIsolationKey = null;
					RaisePropertyChanged("IsolateBySerialNumber");
				}
			}
		}
		
		public int CheckTimeout
		{
			get { return _checkTimeout; }
			set
			{
				BeginLicenseEdit();
				if (_checkTimeout != value)
				{
					_checkTimeout = value;
					RaisePropertyChanged("CheckTimeout");
				}
			}
		}
		
		public int RemoteUseTimeout
		{
			get { return _remoteUseTimeout; }
			set
			{
				BeginLicenseEdit();
				if (_remoteUseTimeout != value)
				{
					_remoteUseTimeout = value;
					RaisePropertyChanged("RemoteUseTimeout");
				}
			}
		}
		
		protected override bool ReadFromXml(XmlReader reader)
		{
			if (!base.ReadFromXml(reader))
				return false;

			string s = reader.GetAttribute("machines");
			// The machines attribute is required, and reading fails without it; a missing port
			// gets a fresh random one.
			if (s == null)
				return false;
			_machines = ConfigValues.ParseInt(s);
			
			s = reader.GetAttribute("port");
			if (s != null)
				_port = ConfigValues.ParseInt(s);
			else
				RandomizePort();

			_isolationKey = reader.GetAttribute("isolationKey");
			_isolateBySerialNumber = reader.GetAttribute("isolateBySerialNumber") != "false";
			
			s = reader.GetAttribute("checkTimeout");
			if (s != null)
				_checkTimeout = ConfigValues.ParseInt(s);
			else
				_checkTimeout = 60;
			
			s = reader.GetAttribute("remoteUseTimeout");
			if (s != null)
				_remoteUseTimeout = ConfigValues.ParseInt(s);
			else
				_remoteUseTimeout = 300;

			return ReadChildren(reader);
		}
		
		protected override bool WriteToXml(XmlWriter writer, SerializationMode signing)
		{
			if (!base.WriteToXml(writer, signing))
				return false;
			
			writer.WriteAttributeString("machines", _machines.ToString());
			writer.WriteAttributeString("port", _port.ToString());
			if (!_isolateBySerialNumber)
				writer.WriteAttributeString("isolateBySerialNumber", "false");
			if (_isolationKey != null)
				writer.WriteAttributeString("isolationKey", _isolationKey);
			if (_checkTimeout != 60)
				writer.WriteAttributeString("checkTimeout", _checkTimeout.ToString());
			if (_remoteUseTimeout != 300)
				writer.WriteAttributeString("remoteUseTimeout", _remoteUseTimeout.ToString());
			return true;
		}
		
		public FloatingLicenseMonitor AcquireMonitor(SecureLicenseContext context)
		{
			if (nlm == null)
				nlm = new FloatingLicenseMonitor(this);
			
			// Error reporting is switched on when a context asks for it and is not switched back
			// off here.
			if (context != null)
				if (context.Options.ReportErrors)
					nlm.reportErrors = true;
			return nlm;
		}
		
		public override ValidationResult Validate(SecureLicenseContext context)
		{
			Type t = context.LicensedType;
			// The licensed type and each of its base classes are checked by full name, so a type
			// derived from the network sponsor is rejected too.
			while (t != typeof(object) && t != null)
			{
				if (t.FullName == "ZaltaVex.Licensing.Management.v3.NetworkLicenseSponsor")
					return context.ReportError("E_NetworkSponsorProtectedByFloating", this, null, ErrorSeverity.Low);
				t = t.BaseType;
			}
			
			// This listener check applies whether or not DelayValidation is set.
			if (!SecureLicenseProvider.HasDelayedValidationFailedSubscribers)
				return context.ReportWarning("E_DelayedWithoutListeners", this);
			return base.Validate (context);
		}

		protected internal override ValidationResult DelayValidate(SecureLicenseContext context)
		{
			Deadline timeout = new Deadline(_checkTimeout * 1000);
			new Deadline(_remoteUseTimeout * 1000);
			FloatingLicenseMonitor nlm = AcquireMonitor(context);
			// TryLocateServer gets the whole check timeout from the new Deadline, which with the
			// default 60 is 60000.
			if (!nlm.TryLocateServer(timeout.RemainingMilliseconds))
				return context.ReportWarning("E_CouldNotFindNetworkLicenseMonitor", this, _port);

			bool limitReached = false;
			// Each pass sleeps 100 ms before renewing and 10 s after a status that does not
			// return, so the default 60000 budget allows about six attempts. LimitReached sets the
			// flag, still waits out the 10 s sleep, then ends the loop.
			while (!timeout.IsExpired && !limitReached)
			{
				Thread.Sleep(100);
				switch (nlm.RenewLease(timeout.RemainingMilliseconds))
				{
					case MonitorStatus.Granted:
						_gotLicense = true;
						this.nlm.StartWatcher();
						return ValidationResult.Valid;
					case MonitorStatus.LimitReached:
						limitReached = true;
						break;
					case MonitorStatus.Invalid:
						return context.ReportWarning("E_InvalidNetworkLicenseMonitor", this);
					case MonitorStatus.Disconnected:
					case MonitorStatus.ServerLost:
						// After a lost connection, a successful Checkout retries RenewLease on the
						// next pass without the 10 s wait; a failed one gives up with a warning.
						if (nlm.Checkout() == MonitorStatus.Granted)
							continue;
						return context.ReportWarning("E_CouldNotFindNetworkLicenseMonitor", this, _port);
				}

				Thread.Sleep(10000);
			}
			return context.ReportWarning(limitReached ? "E_FloatingLimitReached" : "E_CouldNotAcquireLicense", this);
		}

		#endregion

		#region Methods
		
		internal string ResolveIsolationKey()
		{
			if (_resolvedIsolationKey == null)
			{
				// The key is the IsolationKey, or else the license id, with ":" and the serial
				// number appended when isolating by serial; key "A" and serial "S1" give "A:S1".
				_resolvedIsolationKey = _isolationKey != null ? _isolationKey : License.LicenseId;
				if (_isolateBySerialNumber)
					_resolvedIsolationKey += ":" + License.SerialNumber;
			}
			
			return _resolvedIsolationKey;
		}
		
		#endregion
	}
}
