/*
 * Limits how many holders can use this license limit at once. It does this with a named
 * system-wide semaphore whose count is AllowedInstances. During a web request, the name also
 * carries the request's INSTANCE_META_PATH server variable, so each web site has its own count.
 * TryAcquire opens or creates the semaphore and takes one slot without waiting. Each acquired name
 * is recorded in this instance's _Monitored list and in the static Monitors map. Dispose releases
 * this instance's slots, a process-exit handler releases every semaphore left in the map, and
 * Validate reaches the base checks only once a slot is held.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Xml;
using System.Threading;
using System.Security.AccessControl;

namespace ZaltaVex.Licensing.v3
{
    /// <summary>
    /// A limit that counts the number of application instances.
    /// </summary>
    [Serializable]
    internal class ApplicationLimit : Limit
    {
        /// <summary>
        /// Base semaphore name, built on the first TryAcquire and reused afterwards; the "Global\"
        /// prefix places it in the global kernel namespace, so processes in different sessions
        /// share one count.
        /// </summary>
        string _MemoryKey;
        /// <summary>
        /// Names this instance already holds a slot on, so a repeated TryAcquire does not take a
        /// second slot and Dispose knows what to give back.
        /// </summary>
        readonly List<string> _Monitored = new List<string>();
        /// <summary>
        /// Defaults to 1, which is also the value that ReadXmlAttributes assumes when the attribute
        /// is absent and that WriteXmlAttributes leaves out.
        /// </summary>
        int _AllowedInstances = 1;
        /// <summary>
        /// Static, so it is shared by every ApplicationLimit in the AppDomain and keyed by full
        /// semaphore name.
        /// </summary>
        static readonly Dictionary<string, Semaphore> Monitors = new Dictionary<string, Semaphore>();

        public ApplicationLimit()
        {
            // Lets slots be returned when the process ends, even if Dispose is never called.
            AppDomain.CurrentDomain.ProcessExit += CurrentDomain_ProcessExit;
        }

        void CurrentDomain_ProcessExit(object sender, EventArgs e)
        {
            // Releases one count per semaphore in the map.
            foreach (var monitor in Monitors.Values)
                monitor.Release();
            Monitors.Clear();
        }

        protected override void Dispose(bool disposing)
        {
            try
            {
                if (disposing)
                {
                    // Semaphores are released only on explicit disposal, not from a finalizer
                    // path.
                    foreach (string monitorId in _Monitored)
                    {
                        Semaphore monitor;
                        if (Monitors.TryGetValue(monitorId, out monitor))
                        {
                            // Removing the entry after releasing makes a later TryAcquire open the
                            // semaphore again instead of reusing a stale handle.
                            monitor.Release();
                            Monitors.Remove(monitorId);
                        }
                    }
                }
            }
            finally
            {
                // Runs base disposal even if Release throws, for example SemaphoreFullException
                // when the count is already at its maximum.
                base.Dispose(disposing);
            }
        }

        public override string Description
        {
            get { return LicenseMessages.Get("M_ApplicationLimitDescription"); }
        }

        public override string Name
        {
            get { return "Application"; }
        }

        public int AllowedInstances
        {
            get { return _AllowedInstances; }
            set
            {
                AssertNotReadOnly();
                if (_AllowedInstances != value)
                {
                    _AllowedInstances = value;
                    // Notifies only on a real change, so setting the same value twice raises
                    // nothing.
                    Changed("AllowedInstances");
                }
            }
        }

        public override ValidationResult Validate(LicenseValidationContext context)
        {
            // showErrors is true here, so a full semaphore records E_TooManyApplications before
            // returning Invalid.
            if (TryAcquire(context, true))
                return base.Validate(context);
            return ValidationResult.Invalid;
        }

        protected bool TryAcquire(LicenseValidationContext context, bool showErrors)
        {
            if (_MemoryKey == null)
                _MemoryKey = string.Format(@"Global\{0}.{1}", License.LicenseId, LimitId);

            string memoryKey = _MemoryKey;
            // For example, LicenseId L and LimitId X inside a web request give the name
            // "Global\L.X." followed by the meta path.
            if (NumberParser.HasHttpContext)
                memoryKey = _MemoryKey + "." + HttpContext.Current.Request.ServerVariables["INSTANCE_META_PATH"];

            Semaphore monitor;
            // A semaphore already in the process-wide map is reused instead of being opened again.
            if (!Monitors.TryGetValue(memoryKey, out monitor))
            {
                bool createdMonitor;
                try
                {
                    // Opens with only Synchronize and Modify rights, which is what WaitOne and
                    // Release need.
                    monitor = Semaphore.OpenExisting(memoryKey, SemaphoreRights.Synchronize | SemaphoreRights.Modify);
                }
                catch (WaitHandleCannotBeOpenedException)
                {
                }
                catch (UnauthorizedAccessException ex)
                {
                    // Access-denied failures are reported at high severity and stop the acquire.
                    context.AddError("E_CouldNotCreateApplicationMonitor", this, ex, ErrorSeverity.High);
                    return false;
                }
                catch (Exception ex)
                {
                    context.AddError("E_CouldNotCreateApplicationMonitor", this, ex, ErrorSeverity.High);
                    return false;
                }
                // Still null here when OpenExisting threw WaitHandleCannotBeOpenedException,
                // meaning no semaphore of that name exists yet.
                if (monitor == null)
                {
                    try
                    {
                        var ms = new SemaphoreSecurity();
                        // Grants Everyone wait and release rights, so processes running under
                        // other accounts can open the same semaphore.
                        ms.SetAccessRule(new SemaphoreAccessRule("Everyone", SemaphoreRights.Synchronize | SemaphoreRights.Modify, AccessControlType.Allow));
                        // Initial and maximum counts are both AllowedInstances, so with 3 allowed,
                        // three holders succeed and a fourth fails. If another process created the
                        // name in the meantime, this call opens that semaphore and its counts stay
                        // as they were.
                        monitor = new Semaphore(_AllowedInstances, _AllowedInstances, memoryKey, out createdMonitor, ms);
                    }
                    catch (Exception ex)
                    {
                        context.AddError("E_CouldNotCreateApplicationMonitor", this, ex, ErrorSeverity.High);
                        return false;
                    }
                }
            }

            // A holder that already has a slot for this name succeeds again without using another
            // one.
            if (_Monitored.Contains(memoryKey))
                return true;

            // A zero timeout never blocks: this returns false at once when all slots are taken.
            if (!monitor.WaitOne(0, false))
            {
                if (showErrors)
                    context.AddError("E_TooManyApplications", this);
                return false;
            }

            // The name is recorded in _Monitored and Monitors only after a slot is actually held.
            _Monitored.Add(memoryKey);
            Monitors[memoryKey] = monitor;
            return true;
        }

        protected override bool ReadXmlAttributes(XmlReader reader)
        {
            string allowedInstancesText = reader.GetAttribute("allowedInstances");
            // A missing attribute resets the count to 1, not to the previous value.
            if (allowedInstancesText != null)
                _AllowedInstances = NumberParser.ParseInt(allowedInstancesText);
            else
                _AllowedInstances = 1;
            return ReadChildLimits(reader);
        }

        protected override bool WriteXmlAttributes(XmlWriter writer, LicenseSerializationContext limitGroup)
        {
            // Only a count other than 1 is written, matching the default applied on read.
            if (_AllowedInstances != 1)
                writer.WriteAttributeString("allowedInstances", _AllowedInstances.ToString());
            return true;
        }
    }
}
