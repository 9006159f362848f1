/*
 * Caps how many copies of a licensed product run at once, holding one slot per limit in a named
 * system-wide semaphore sized to AllowedInstances. Validate acquires a slot before deferring to
 * the base check. Slots taken are recorded in this instance's _cookies and in a static dictionary
 * shared by all instances. Dispose releases this instance's slots, and process exit releases every
 * slot in the dictionary.
 */
using System;
using System.Xml;
using System.Security.AccessControl;
using System.Threading;
using System.Security.Principal;
using System.Collections.Generic;

using ZaltaVex.Licensing.v3;

namespace ZaltaVex.Licensing.v3
{
	[Serializable()]
	internal class ApplicationLimit : Limit
	{
        private string _baseCookie;
        /// <summary>
        /// Semaphore names this instance has acquired, so repeat validations do not take a second
        /// slot.
        /// </summary>
        private readonly List<string> _cookies = new List<string>();
		private int _allowedInstances = 1;

		/// <summary>
		/// Static, so it is shared by all instances and keyed by semaphore name.
		/// </summary>
		static readonly Dictionary<string, Semaphore> _semaphores = new Dictionary<string,Semaphore>();

		public ApplicationLimit()
			:
			base()
		{
			// Each instance subscribes, and the first handler to run releases and clears every
			// held semaphore.
			AppDomain.CurrentDomain.ProcessExit += new EventHandler(CurrentDomain_ProcessExit);
		}
		void CurrentDomain_ProcessExit(object sender, EventArgs e)
		{
			foreach (Semaphore semaphore in _semaphores.Values)
            {
                semaphore.Release();
            }
            _semaphores.Clear();
        }

		protected override void Dispose(bool disposing)
		{
			try
			{
				if (disposing)
				{
					Semaphore semaphore;
					foreach (string cookie in _cookies)
					{
						if (_semaphores.TryGetValue(cookie, out semaphore))
						{
							semaphore.Release();
							_semaphores.Remove(cookie);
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
			get { return Resources.GetMessage("M_ApplicationLimitDescription"); }
		}
		public override string Name
		{
			get { return "Application"; }
		}
		public int AllowedInstances
		{
			get { return _allowedInstances; }
			set
			{
				CheckReadWrite();
				if (_allowedInstances != value)
				{
					_allowedInstances = value;
                    this.OnChanged("AllowedInstances");
				}
			}
		}
		public override ValidationResult Validate(ValidationContext context)
		{
            if (TryAcquireInstance(context, true))
                return base.Validate(context);
            return ValidationResult.Invalid;
        }

        /// <summary>
        /// Tries to take one slot without blocking and returns false with an error when none is
        /// free; for example, with AllowedInstances 2 a third process gets E_TooManyApplications.
        /// </summary>
        protected bool TryAcquireInstance(ValidationContext context, bool errors)
        {
            if (_baseCookie == null)
                _baseCookie = String.Format("Global\\{0}.{1}", License.ProductId, this.ItemId);
            string name;
            if (!Converter.IsWeb)
                name = _baseCookie;
            else
                name = _baseCookie + '.' + System.Web.HttpContext.Current.Request.ServerVariables["INSTANCE_META_PATH"];

            Semaphore semaphore;
            if (!_semaphores.TryGetValue(name, out semaphore))
            {
                bool createdNew;
                try
                {
                    // Opening first lets this process share a semaphore created by another
                    // process.
                    semaphore = Semaphore.OpenExisting(name, SemaphoreRights.Modify | SemaphoreRights.Synchronize);
				}
				catch (UnauthorizedAccessException ea)
				{
					context.AddErrorFormat("E_CouldNotCreateApplicationMonitor", this, ea, ErrorSeverity.High);
					return false;
				}
                catch (WaitHandleCannotBeOpenedException)
                {
                    // semaphore doesn't exist yet so we need to create it.
                }
                catch (Exception ex)
                {
                    context.AddErrorFormat("E_CouldNotCreateApplicationMonitor", this, ex, ErrorSeverity.High);
                    return false;
                }
                if (semaphore == null)
                {
                    try
                    {
                        SemaphoreSecurity security = new SemaphoreSecurity();
						// Granting Everyone modify and synchronize lets processes under other
						// accounts open the same semaphore.
						security.SetAccessRule(new SemaphoreAccessRule("Everyone", SemaphoreRights.Modify | SemaphoreRights.Synchronize, AccessControlType.Allow));
						// Initial and maximum counts are both AllowedInstances, so at most that
						// many slots exist.
						semaphore = new Semaphore(_allowedInstances, _allowedInstances, name, out createdNew, security);
                    }
                    catch (Exception ex)
                    {
                        context.AddErrorFormat("E_CouldNotCreateApplicationMonitor", this, ex, ErrorSeverity.High);
                        return false;
                    }
                }
            }
            if (!_cookies.Contains(name))
            {
				// A timeout of 0 makes this a non-blocking test.
				if (semaphore.WaitOne(0, false))
                {
                    _cookies.Add(name);
                    _semaphores[name] = semaphore;
                }
                else
                {
                    if (errors)
                        context.AddError("E_TooManyApplications", this);
                    return false;
                }
            }
            return true;
        }
		protected override bool ReadFromXml(XmlReader reader)
		{
			// An absent attribute means one instance, matching WriteXml, which omits the default.
			string val = reader.GetAttribute("allowedInstances");
			if (val == null)
				_allowedInstances = 1;
			else
				_allowedInstances = Converter.ToInt32(val);

			return ReadCustom(reader);
		}
		protected override bool WriteToXml(XmlWriter writer, ActivationState signing)
		{
			if (_allowedInstances != 1)
			{
				writer.WriteAttributeString("allowedInstances", _allowedInstances.ToString());
			}

			return true;
		}
	}
}
