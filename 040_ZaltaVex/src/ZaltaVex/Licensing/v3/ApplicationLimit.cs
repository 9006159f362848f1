/*
 * Caps concurrent use of a license by taking one slot of a named system semaphore whose count
 * equals AllowedInstances. Validation opens or creates the semaphore under a name built from the
 * license and limit ids, then waits on it without blocking. Acquired names go into a per-instance
 * list and a static name-to-semaphore map; Dispose releases this instance's slots, and process
 * exit releases every slot in the map.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.Threading;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Security.Permissions;
using System.Security.Cryptography;

namespace ZaltaVex.Licensing.v3
{
	[Serializable]
	public class ApplicationLimit : Limit
	{
		public ApplicationLimit()
		{
			AppDomain.CurrentDomain.ProcessExit += new EventHandler(CurrentDomain_ProcessExit);
		}

		/// <summary>
		/// Static, so every ApplicationLimit in the process sees the same acquired names; an entry
		/// is added only after a successful WaitOne and removed once released.
		/// </summary>
		private static readonly Dictionary<string, Semaphore> _semaphores = new Dictionary<string, Semaphore>();
		private readonly List<string> _cookies = new List<string>();
		private void CurrentDomain_ProcessExit(object sender, EventArgs e)
		{
			foreach (Semaphore semaphore in _semaphores.Values)
				semaphore.Release();
			_semaphores.Clear();
		}

		protected override void Dispose(bool disposing)
		{
            try
            {
                if (disposing)
                {
                    foreach (string cookie in _cookies)
                    {
                        Semaphore mutex;
                        // Only names still in the shared map are released, so a slot already
                        // released at process exit is not released again here.
                        if (_semaphores.TryGetValue(cookie, out mutex))
                        {
                            mutex.Release();
                            _semaphores.Remove(cookie);
                        }
                    }
                }
            }
            finally { base.Dispose(disposing); }
		}

        public override string Description
        {
            get { return SR.GetString("M_ApplicationLimitDescription"); }
        }

        public override string Name
        {
            get { return "Application"; }
        }

		private int _allowedInstances = 1;
		public int AllowedInstances
		{
			get {
                return _allowedInstances;
            }
			set
			{
                AssertNotReadOnly();
                if(_allowedInstances != value)
                {
                    _allowedInstances = value;
                    OnChanged("AllowedInstances");
                }
			}
		}

		#region Validation
        public override ValidationResult Validate(SecureLicenseContext context)
        {
            if (IsApplicationValid(context, true))
                return base.Validate(context);
			return ValidationResult.Invalid;
        }
        
        private string _baseCookie;
		protected bool IsApplicationValid(SecureLicenseContext context, bool reportError)
		{
            // Built lazily on first validation, e.g. license id 12 and limit id 3 give
            // Global\12.3; the Global prefix puts the name in the machine-wide namespace, so
            // separate sessions share one count.
            if(_baseCookie == null)
                _baseCookie = string.Format("Global\\{0}.{1}", License.LicenseId, LimitId);
            string cookie;
            // Under a web request the IIS site's metabase path is appended, so each site gets its
            // own semaphore and count.
            if (Toolbox.IsWebRequest)
                cookie = _baseCookie + "." + System.Web.HttpContext.Current.Request.ServerVariables["INSTANCE_META_PATH"];
            else
                cookie = _baseCookie;

            Semaphore mutex;
            if (!_semaphores.TryGetValue(cookie, out mutex))
            {
                bool created;
                // Opening an existing semaphore is tried first; a missing one throws
                // WaitHandleCannotBeOpenedException, which is swallowed so creation below runs,
                // while access or other errors fail validation.
                try { mutex = Semaphore.OpenExisting(cookie, SemaphoreRights.Synchronize | System.Security.AccessControl.SemaphoreRights.Modify); }
                catch (WaitHandleCannotBeOpenedException) { }
                catch (UnauthorizedAccessException ex)
                {
                    context.ReportError("E_CouldNotCreateApplicationMonitor", this, ex, ErrorSeverity.High);
                    return false;
                }
                catch (Exception ex)
                {
                    context.ReportError("E_CouldNotCreateApplicationMonitor", this, ex, ErrorSeverity.High);
                    return false;
                }
                if (mutex == null)
                {
                    try
                    {
                        SemaphoreSecurity semaphoreSecurity = new SemaphoreSecurity();
                        semaphoreSecurity.SetAccessRule(new SemaphoreAccessRule("Everyone", SemaphoreRights.Synchronize | SemaphoreRights.Modify, AccessControlType.Allow));
                        // Initial and maximum count are both AllowedInstances, so with 2 allowed
                        // the first two WaitOne calls succeed and a third fails; the Everyone rule
                        // lets other accounts open the same name.
                        mutex = new Semaphore(_allowedInstances, _allowedInstances, cookie, out created, semaphoreSecurity);
                    }
                    catch (Exception ex)
                    {
                        context.ReportError("E_CouldNotCreateApplicationMonitor", this, ex, ErrorSeverity.High);
                        return false;
                    }
                }
            }
            // An instance that already holds the name does not wait again, so repeated validation
            // uses one slot, not one per call.
            if (!_cookies.Contains(cookie))
            {
                // A zero timeout makes this a non-blocking check: with no free slot validation
                // fails at once, reporting E_TooManyApplications only when reportError is set.
                if (mutex.WaitOne(0, false))
                {
                    _cookies.Add(cookie);
                    _semaphores[cookie] = mutex;
                }
                else
                {
                    if (reportError)
                        context.ReportError("E_TooManyApplications", this);
                    return false;
                }
            }
            return true;
		}
		#endregion

        #region ReadFromXml / WriteToXml

        protected override bool ReadFromXml(XmlReader reader)
        {
            string val = reader.GetAttribute("allowedInstances");
            if (val == null)
                _allowedInstances = 1;
            else
                _allowedInstances = Toolbox.FastParseInt32(val);
            return this.ReadChildLimits(reader);
        }

        protected override bool WriteToXml(XmlWriter writer, LicenseSaveType signing)
        {
            if(_allowedInstances != 1)
                writer.WriteAttributeString("allowedInstances", _allowedInstances.ToString());
            return true;
        }
        #endregion
    }
}
