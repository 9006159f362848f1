/*
 * Limits how many processes may hold this license at once by taking one slot of a named system
 * semaphore. TryAcquire builds the name from the license and limit ids, plus the site's instance
 * path under local IIS. It opens or creates a semaphore sized to AllowedInstances and takes a slot
 * without waiting; Validate runs it before the base check. Acquired names go into this instance's
 * _locked list and a static map shared by every instance, and Dispose or process exit releases
 * them.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Threading;
using System.Security;
using System.Security.AccessControl;
using System.Security.Principal;

namespace ZaltaVex.Licensing.v3
{
    [Serializable()]
    internal class ApplicationLimit : Limit
    {
        /// <summary>
        /// Shared by every ApplicationLimit in the process and keyed by semaphore name, so
        /// instances with the same name reuse one handle.
        /// </summary>
        static readonly Dictionary<string, Semaphore> _semaphores = new Dictionary<string, Semaphore>();
        string _mutexName;
        /// <summary>
        /// Names this instance holds a slot on, so repeated validation doesn't take a second slot.
        /// </summary>
        readonly List<string> _locked = new List<string>();
        /// <summary>
        /// Also the semaphore's size when this process creates it. ReadSettings resets it to 1, and
        /// WriteSettings omits it at 1.
        /// </summary>
        int _allowedInstances = 1;

        public ApplicationLimit()
        {
            // Each instance subscribes. The first handler to run clears the map, so later ones
            // find nothing to release.
            AppDomain.CurrentDomain.ProcessExit += CurrentDomain_ProcessExit;
        }

        void CurrentDomain_ProcessExit(object sender, EventArgs e)
        {
            foreach (var m in _semaphores.Values)
            {
                m.Release();
            }
            _semaphores.Clear();
        }

        /// <summary>
        /// Releases only names this instance locked that are still in the map. base.Dispose runs in
        /// finally even if a release throws.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            try
            {
                if (disposing)
                {
                    foreach (string m in _locked)
                    {
                        Semaphore m2;
                        if (_semaphores.TryGetValue(m, out m2))
                        {
                            m2.Release();
                            _semaphores.Remove(m);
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
            get
            {
                return LicenseLog.Format("M_ApplicationLimitDescription");
            }
        }

        public override string Name
        {
            get
            {
                return "Application";
            }
        }

        public int AllowedInstances
        {
            get
            {
                return _allowedInstances;
            }
            set
            {
                CheckIfCanChange();
                if (_allowedInstances != value)
                {
                    _allowedInstances = value;
                    OnChanged("AllowedInstances");
                }
            }
        }

        public override ValidationResult Validate(LicenseContext2 context)
        {
            if (TryAcquire(context, true))
                return base.Validate(context);
            else
                return ValidationResult.Invalid;
        }

        protected bool TryAcquire(LicenseContext2 context, bool fireError)
        {
            if (this._mutexName == null)
                _mutexName = String.Format("Global\\{0}.{1}", License.LicenseId, LimitId);

            string mutexName;
            if (RuntimeInfo.RunningFromLocalIIS)
                mutexName = this._mutexName + "." + System.Web.HttpContext.Current.Request.ServerVariables["INSTANCE_META_PATH"];
            else
                mutexName = this._mutexName;

            Semaphore s;
            if (!_semaphores.TryGetValue(mutexName, out s))
            {
                bool created;

                try
                {
                    s = Semaphore.OpenExisting(mutexName, SemaphoreRights.Synchronize | SemaphoreRights.Modify);
                }
                catch (WaitHandleCannotBeOpenedException)
                {
                }
                catch (UnauthorizedAccessException ex)
                {
                    context.AddException("E_CouldNotCreateApplicationMonitor", this, ex, ErrorSeverity.High);
                    return false;
                }
                catch (Exception ex)
                {
                    context.AddException("E_CouldNotCreateApplicationMonitor", this, ex, ErrorSeverity.High);
                    return false;
                }

                if (s == null)
                {
                    try
                    {
                        var m2Security = new SemaphoreSecurity();
                        // Lets processes under any account wait on and release the shared
                        // semaphore.
                        m2Security.SetAccessRule(new SemaphoreAccessRule("Everyone", SemaphoreRights.Modify | SemaphoreRights.Synchronize, AccessControlType.Allow));
                        // Initial and maximum counts are equal, so all slots start free. For
                        // example, with 2 allowed, two processes succeed and a third gets
                        // E_TooManyApplications.
                        s = new Semaphore(_allowedInstances, _allowedInstances, mutexName, out created, m2Security);
                    }
                    catch (Exception ex)
                    {
                        context.AddException("E_CouldNotCreateApplicationMonitor", this, ex, ErrorSeverity.High);
                        return false;
                    }
                }
            }

            if (!_locked.Contains(mutexName))
            {
                // A zero timeout means this never blocks. The handle is stored in the map only
                // after a slot is taken.
                if (s.WaitOne(0, false))
                {
                    _locked.Add(mutexName);
                    _semaphores[mutexName] = s;
                }
                else
                {
                    if (fireError)
                        context.AddException("E_TooManyApplications", this);

                    return false;
                }
            }

            // Reached also when this instance already holds the slot.
            return true;
        }

        protected override bool ReadSettings(XmlReader reader)
        {
            // A missing attribute restores the default of 1. The result depends on
            // ReadLicenseReference.
            string ai = reader.GetAttribute("allowedInstances");
            if (ai != null)
                _allowedInstances = XmlValueConverter.ToInt32(ai);
            else
                _allowedInstances = 1;

            return ReadLicenseReference(reader);
        }

        protected override bool WriteSettings(XmlWriter writer, SyncState writeType)
        {
            if (_allowedInstances != 1)
                writer.WriteAttributeString("allowedInstances", _allowedInstances.ToString());

            return true;
        }
    }
}
