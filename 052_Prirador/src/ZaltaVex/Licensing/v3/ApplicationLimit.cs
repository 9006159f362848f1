/*
 * Caps how many processes may run at once under one license limit, using a named system-wide
 * semaphore. The name combines the license id and limit id under "Global\", and in web
 * applications it also includes the IIS instance metadata path so each site is counted separately.
 * TryAcquire opens or creates the semaphore with AllowedInstances slots and takes one slot without
 * waiting. Each slot is remembered in this instance's HeldMonitors and in the static Monitors map,
 * and slots are released on Dispose for names this instance holds, or for all cached semaphores at
 * process exit.
 */
using System;
using System.Xml;
using System.ComponentModel;
using System.Threading;
using System.Security.AccessControl;
using System.Collections.Generic;
using System.Web;
using Microsoft.Win32;
using System.Windows.Forms;
using System.Security.Permissions;

namespace ZaltaVex.Licensing.v3
{
	[Serializable]
	class ApplicationLimit : Limit
	{
		private string _semaphoreName;
		private readonly List<string> HeldMonitors = new List<string>();

		/// <summary>
		/// Shared by every instance in the process and keyed by semaphore name; an entry is added
		/// only after a slot has been taken.
		/// </summary>
		private static readonly Dictionary<string, Semaphore> Monitors = new Dictionary<string, Semaphore>();

        public ApplicationLimit()
        {
            // Every instance subscribes; the first handler to run releases each cached semaphore
            // once and clears the map, so later handlers find nothing to release.
            AppDomain.CurrentDomain.ProcessExit += new EventHandler(CurrentDomain_ProcessExit);
        }

        void CurrentDomain_ProcessExit(object sender, EventArgs e)
        {
            foreach (Semaphore sem in Monitors.Values)
                sem.Release();
            Monitors.Clear();
        }

        protected override void Dispose(bool disposing)
        {
            try
            {
                if (disposing)
                {
                    foreach (string name in HeldMonitors)
                    {
                        Semaphore sem;
                        if (Monitors.TryGetValue(name, out sem))
                        {
                            sem.Release();
                            Monitors.Remove(name);
                        }
                    }
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
        }

		public override string Description
		{
			get { return ResourceStrings.Format("M_ApplicationLimitDescription"); }
		}

		public override string Name
		{
			get { return "Application"; }
		}

		int _allowedInstances = 1;
		public int AllowedInstances
		{
			get { return _allowedInstances; }
			set
			{
				CheckIsReadOnly();
				if (_allowedInstances != value)
				{
					_allowedInstances = value;
					OnChanged("AllowedInstances");
				}
			}
		}

		public override ValidationResult Validate(ValidationContext context)
		{
			if (TryAcquire(context, true))
				return base.Validate(context);
			return ValidationResult.Invalid;
		}

		protected bool TryAcquire(ValidationContext context, bool throwOnFalse)
		{
			if(_semaphoreName == null)
				_semaphoreName = String.Format(@"Global\{0}.{1}", License.LicenseId, LimitId);

			string name;
			if (!ValueConverter.IsWebApplication)
				name = _semaphoreName;
			else
				name = _semaphoreName + "." + HttpContext.Current.Request.ServerVariables["INSTANCE_META_PATH"];
				
			Semaphore sm;
			if (!Monitors.TryGetValue(name, out sm))
			{
				bool ignored;
				try
				{
                    // A missing semaphore is not an error here; sm stays null and the semaphore is
                    // created below. Access denial and other failures are reported with High
                    // severity.
                    sm = Semaphore.OpenExisting(name, SemaphoreRights.Synchronize | SemaphoreRights.Modify);
				}
				catch (WaitHandleCannotBeOpenedException)
				{
				}
				catch(UnauthorizedAccessException ex)
				{
					context.Inconclusive("E_CouldNotCreateApplicationMonitor", this, ex, ErrorSeverity.High);
					return false;
				}
				catch (Exception ex)
				{
					context.Inconclusive("E_CouldNotCreateApplicationMonitor", this, ex, ErrorSeverity.High);
					return false;
				}
				if (sm == null)
				{
					try
					{
                        SemaphoreSecurity sec = new SemaphoreSecurity();
                        // Grants Everyone synchronize and modify rights so processes under other
                        // accounts can share the count. With AllowedInstances 2, two processes
                        // each take a slot and a third fails the zero-timeout wait.
                        sec.SetAccessRule(new SemaphoreAccessRule(@"Everyone", SemaphoreRights.Synchronize | SemaphoreRights.Modify, AccessControlType.Allow));
                        sm = new Semaphore(_allowedInstances, _allowedInstances, name, out ignored, sec);
					}
					catch(Exception ex)
					{
						context.Inconclusive("E_CouldNotCreateApplicationMonitor", this, ex, ErrorSeverity.High);
						return false;
					}
				}
			}
			// Repeated validation by the same instance reuses its held slot instead of taking
			// another.
			if (!HeldMonitors.Contains(name))
			{
				if (sm.WaitOne(0, false))
				{
					HeldMonitors.Add(name);
					Monitors[name] = sm;
				}
				else
				{
					if (throwOnFalse)
						context.Inconclusive("E_TooManyApplications", this);
					return false;
				}
			}
			return true;
		}

		protected override bool ReadXmlAttributes(XmlReader reader)
		{
            string val = reader.GetAttribute("allowedInstances");
            // A missing attribute means one instance; WriteXmlAttributes writes the value only
            // when it differs from 1, so a round trip keeps it.
            if (val == null)
                _allowedInstances = 1;
            else
                _allowedInstances = Int32.Parse(val);
			return ReadFromXmlT2(reader);
		}

		protected override bool WriteXmlAttributes(XmlWriter writer, SaveMode saveMode)
		{
			if(_allowedInstances != 1)
				writer.WriteAttributeString("allowedInstances", _allowedInstances.ToString());
			return true;
		}
	}
}
