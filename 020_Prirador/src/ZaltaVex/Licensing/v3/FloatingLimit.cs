/*
 * Implements a floating license limit that lets a set number of machines share a license through a
 * network monitor. The settings are the machine count, the port, the isolation options and two
 * timeouts in seconds. They are kept in XML attributes, and values equal to their defaults are
 * left out when written. Validate only checks the preconditions; the network work happens later in
 * DelayValidate. DelayValidate gets the monitor lazily through GetMonitor, polls it until access
 * is granted or the check deadline passes, and starts it on success. Dispose stops the monitor
 * only after such a success.
 */
using NetworkLicenseMonitor = ZaltaVex.Licensing.v3.FloatingLicenseMonitor;
using LicenseSerializationContext = ZaltaVex.Licensing.v3.LicenseSaveType;
using LicenseValidationContext = ZaltaVex.Licensing.v3.SecureLicenseContext;
using System;
using System.Text;
using System.ComponentModel;
using System.Xml;
using System.Xml.Serialization;
using System.Resources;
using ZaltaVex.Licensing.v3;
using System.Threading;

namespace ZaltaVex.Licensing.v3
{
	[Serializable]
	public class FloatingLimit : DelayedLimit
	{
		/// <summary>
		/// Not serialized, so after deserialization it is null until GetMonitor creates it again.
		/// </summary>
		[NonSerialized]
		private NetworkLicenseMonitor monitor;
		/// <summary>
		/// Set only when DelayValidate gets a Success reply; Dispose uses it to skip stopping a
		/// monitor that was never started.
		/// </summary>
		private bool monitorActive = false;

		public FloatingLimit()
		{
			// Random.Next excludes its upper bound, so the port falls in 2048..65534.
			this.AssignRandomPort();
		}
		private void AssignRandomPort()
		{
			var random = new Random();
			this.port = random.Next(2048, 65535);
		}

		protected override void Dispose(bool disposing)
		{
			try
			{
				// The stop wait is checkTimeout converted to milliseconds, for example 60 seconds
				// gives 60000.
				if (disposing && this.monitor != null && this.monitorActive)
				{
					this.monitor.Stop(this.checkTimeout * 1000);
					this.monitor.Stop(this.checkTimeout * 1000);
					this.monitor.Dispose();
					this.monitor = null;
				}
			}
			finally
			{
				// Runs in finally so the base class is disposed even if stopping the monitor
				// throws.
				base.Dispose(disposing);
			}
		}

		public override string Description
		{
			get { return SR.GetString("M_FloatingLimitDescription"); }
		}

		public override string Name
		{
			get { return "Floating"; }
		}

		private int machines;

		/// <summary>
		/// No range check is made; any int, including zero or a negative value, is stored.
		/// </summary>
		public int Machines
		{
			get
			{
				return this.machines;
			}
			set
			{
				AssertNotReadOnly();
				if (value != this.machines)
				{
					this.machines = value;
					this.OnChanged("Machines");
				}
			}
		}

		private int port;

		public int Port
		{
			get
			{
				return this.port;
			}
			set
			{
				AssertNotReadOnly();
				if (this.port == value)
				{
					return;
				}
				this.port = value;
				this.OnChanged("Port");
			}
		}

		private string isolationKey;
		/// <summary>
		/// Holds the result of GetIsolationKey; both isolation setters clear it so the next call
		/// rebuilds it.
		/// </summary>
		private string cachedIsolationKey;

		public string IsolationKey
		{
			get
			{
				return this.isolationKey;
			}
			set
			{
				AssertNotReadOnly();
				if (this.isolationKey != value)
				{
					this.isolationKey = value;
					this.cachedIsolationKey = null;
					this.OnChanged("IsolationKey");
				}
			}
		}

		private bool isolateBySerialNumber = true;

		public bool IsolateBySerialNumber
		{
			get
			{
				return this.isolateBySerialNumber;
			}
			set
			{
				AssertNotReadOnly();
				if (this.isolateBySerialNumber != value)
				{
					this.isolateBySerialNumber = value;
					this.cachedIsolationKey = null;
					this.OnChanged("IsolateBySerialNumber");
				}
			}
		}

		/// <summary>
		/// Seconds; used both as the server search and polling deadline and as the stop wait.
		/// </summary>
		private int checkTimeout = 60;

		public int CheckTimeout
		{
			get
			{
				return this.checkTimeout;
			}
			set
			{
				AssertNotReadOnly();
				if (this.checkTimeout != value)
				{
					this.checkTimeout = value;
					this.OnChanged("CheckTimeout");
				}
			}
		}

		/// <summary>
		/// Seconds; the default of 300 is also what reading and writing treat as "absent".
		/// </summary>
		private int remoteUseTimeout = 300;

		public int RemoteUseTimeout
		{
			get
			{
				return this.remoteUseTimeout;
			}
			set
			{
				AssertNotReadOnly();
				if (this.remoteUseTimeout != value)
				{
					this.remoteUseTimeout = value;
					this.OnChanged("RemoteUseTimeout");
				}
			}
		}

		/// <summary>
		/// The machines attribute is required; without it the method returns false. A missing port
		/// gets a new random one, and isolateBySerialNumber stays true unless the attribute is
		/// exactly "false", so "False" reads as true.
		/// </summary>
		protected override bool ReadFromXml(XmlReader reader)
		{
			if (base.ReadFromXml(reader))
			{
				string value;
				if ((value = reader.GetAttribute("machines")) != null)
				{
					this.machines = Toolbox.FastParseInt32(value);
					if ((value = reader.GetAttribute("port")) != null)
					{
						this.port = Toolbox.FastParseInt32(value);
					}
					else
					{
						this.AssignRandomPort();
					}
					this.isolationKey = reader.GetAttribute("isolationKey");
					this.isolateBySerialNumber = reader.GetAttribute("isolateBySerialNumber") != "false";
					if ((value = reader.GetAttribute("checkTimeout")) != null)
					{
						this.checkTimeout = Toolbox.FastParseInt32(value);
					}
					else
					{
						this.checkTimeout = 60;
					}
					if ((value = reader.GetAttribute("remoteUseTimeout")) != null)
					{
						this.remoteUseTimeout = Toolbox.FastParseInt32(value);
					}
					else
					{
						this.remoteUseTimeout = 300;
					}
					return this.ReadChildLimits(reader);
				}
			}
			return false;
		}

		/// <summary>
		/// Machines and port are always written; the other values are written only when they differ
		/// from their defaults, matching the fallbacks in ReadFromXml.
		/// </summary>
		protected override bool WriteToXml(XmlWriter writer, LicenseSerializationContext serializationContext)
		{
			if (base.WriteToXml(writer, serializationContext))
			{
				writer.WriteAttributeString("machines", this.machines.ToString());
				writer.WriteAttributeString("port", this.port.ToString());
				if (!this.isolateBySerialNumber)
				{
					writer.WriteAttributeString("isolateBySerialNumber", "false");
				}
				if (this.isolationKey != null)
				{
					writer.WriteAttributeString("isolationKey", this.isolationKey);
				}
				if (this.checkTimeout != 60)
				{
					writer.WriteAttributeString("checkTimeout", this.checkTimeout.ToString());
				}
				if (this.remoteUseTimeout != 300)
				{
					writer.WriteAttributeString("remoteUseTimeout", this.remoteUseTimeout.ToString());
				}
				return true;
			}
			return false;
		}

		public NetworkLicenseMonitor GetMonitor(LicenseValidationContext context)
		{
			if (this.monitor == null)
			{
				this.monitor = new NetworkLicenseMonitor(this);
			}
			// Silent is only ever switched on here, never back off, so one silent request keeps
			// the shared monitor silent.
			if (context != null && context.RequestInfo.DontShowForms)
			{
				this.monitor.Silent = true;
			}
			return this.monitor;
		}

		public override ValidationResult Validate(LicenseValidationContext context)
		{
			Type type = context.LicensedType;
			// Walks the licensed type and all its base types, so a subclass of the named sponsor
			// type is rejected as well.
			while (type != typeof(object) && type != null)
			{
				if (type.FullName == "ZaltaVex.Licensing.Management.v3.NetworkLicenseSponsor")
				{
					return context.ReportError("E_NetworkSponsorProtectedByFloating", this, null, ErrorSeverity.Low);
				}
				type = type.BaseType;
			}
			// Floating checks run only in delayed validation, so without delayed listeners they
			// could never happen.
			if (!SecureLicenseManager.IsListeningForDelayed)
			{
				return context.ReportError("E_DelayedWithoutListeners", this);
			}
			return base.Validate(context);
		}

		protected internal override ValidationResult DelayValidate(LicenseValidationContext context)
		{
			// Server search and polling share this single deadline; with checkTimeout 60 the whole
			// attempt is bounded by about 60 seconds plus the sleeps.
			TimeoutWrapper checkDeadline = new TimeoutWrapper(this.checkTimeout * 1000);
			new TimeoutWrapper(this.remoteUseTimeout * 1000);
			NetworkLicenseMonitor networkMonitor = this.GetMonitor(context);
			if (!networkMonitor.FindNetworkServer(checkDeadline.RemainingTime))
			{
				return context.ReportError("E_CouldNotFindNetworkLicenseMonitor", this, this.port);
			}
			bool limitReached = false;
			while (!checkDeadline.Expired && !limitReached)
			{
				Thread.Sleep(100);
				// Failed ends the loop, but only after the 10-second sleep below; unknown results
				// also wait 10 seconds and retry.
				switch (networkMonitor.CheckAllowed(checkDeadline.RemainingTime))
				{
					case NetworkMessageResult.Success:
						this.monitorActive = true;
						this.monitor.Start();
						return ValidationResult.Valid;
					case NetworkMessageResult.Failed:
						limitReached = true;
						break;
					case NetworkMessageResult.EncryptionError:
						return context.ReportError("E_InvalidNetworkLicenseMonitor", this);
					case NetworkMessageResult.NoServer:
					case NetworkMessageResult.CommunicationError:
						// A successful reconnect continues immediately, skipping the 10-second
						// wait.
						if (networkMonitor.ReconnectToServer() != NetworkMessageResult.Success)
						{
							return context.ReportError("E_CouldNotFindNetworkLicenseMonitor", this, this.port);
						}
						continue;
					default:
						break;
				}
				Thread.Sleep(10000);
			}
			// limitReached is true only after a Failed reply; otherwise the deadline ran out.
			return context.ReportError(limitReached ? "E_FloatingLimitReached" : "E_CouldNotAcquireLicense", this);
		}

		/// <summary>
		/// Uses IsolationKey if set, otherwise the license id, then appends ":" and the serial
		/// number when enabled, for example key K and serial S give "K:S".
		/// </summary>
		internal string GetIsolationKey()
		{
			if (this.cachedIsolationKey == null)
			{
				if (this.isolationKey != null)
				{
					this.cachedIsolationKey = this.isolationKey;
				}
				else
				{
					this.cachedIsolationKey = License.LicenseId;
				}
				if (this.isolateBySerialNumber)
				{
					this.cachedIsolationKey = this.cachedIsolationKey + ":" + License.SerialNumber;
				}
			}
			return this.cachedIsolationKey;
		}
	}
}
