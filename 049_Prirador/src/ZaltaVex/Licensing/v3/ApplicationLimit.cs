/*
 * Caps how many processes can hold this license at once, using a named system-wide counting
 * semaphore whose initial and maximum count are both AllowedInstances. Validate calls
 * TryAcquireInstance, which builds a semaphore name from the application and product ids (plus the
 * IIS site path in web applications), opens or creates that semaphore, and takes one slot without
 * waiting. Each instance records in _cookies the names it holds a slot for, while the open
 * semaphores are cached in a static dictionary shared by every instance in the AppDomain. Dispose
 * releases this instance's slots, and a ProcessExit handler releases whatever is still cached.
 */
using System;

using System.Threading;
using System.Security.AccessControl;
using System.Xml;
using System.Collections.Generic;

namespace ZaltaVex.Licensing.v3
{
	[Serializable()]
	internal class ApplicationLimit : Limit
	{
		public ApplicationLimit() : base()
		{
			// The handler releases every cached semaphore, not only this instance's; with several
			// instances, the first handler to run clears the cache, so later handlers release
			// nothing more.
			System.AppDomain.CurrentDomain.ProcessExit += new EventHandler(CurrentDomain_ProcessExit);
		}

		/// <summary>
		/// Keyed by semaphore name and shared by all instances; an entry is added only after a slot
		/// was taken, so each entry stands for one held slot to give back.
		/// </summary>
		static readonly Dictionary<string, Semaphore> _semaphores = new Dictionary<string, Semaphore>();

		protected override void Dispose(bool disposing)
		{
			try {
				if (disposing) {
					//remove the current process/appdomain from the _semaphores tracking
					//decrement the semaphore calling Release once only
					Semaphore _semaphore;
					// Only names this instance acquired are released, and removing the cache entry
					// keeps ProcessExit from releasing the same slot a second time.
					foreach (string cookie in _cookies) {
						if (_semaphores.TryGetValue(cookie, out _semaphore)) {
							_semaphore.Release();
							_semaphores.Remove(cookie);
						}
					}
				}
			}
			finally {
				base.Dispose(disposing);
			}
		}

		//ensures that if the called doesn't Dispose of the license context, the semaphores are released
		void CurrentDomain_ProcessExit(object sender, EventArgs e)
		{
			foreach(Semaphore semaphore in _semaphores.Values)
				semaphore.Release();

			_semaphores.Clear();
		}

		#region Properties

		private string _baseCookie;

		private readonly List<string> _cookies = new List<string>(); //tracks the what semaphore cookies are incremented by this context

		/// <summary>
		/// Default of 1 matches the fallback in ReadFromXml and the value WriteToXml leaves out.
		/// </summary>
		private int _allowedInstances = 1;

		public override string Description
		{
			get
			{
				return ResourceStrings.GetString("M_ApplicationLimitDescription");
			}
		}

		public override string Name
		{
			get
			{
				return "Application"; // don't localize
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
				CheckReadOnly();
				if(_allowedInstances != value)
				{
					_allowedInstances = value;
					OnPropertyChanged("AllowedInstances");
				}
			}
		}

		#endregion

		#region Methods

		public override ValidationResult Validate(SecureLicenseContext context)
		{
			// Passing true makes a full semaphore record an E_TooManyApplications warning before
			// Invalid is returned.
			if( ! TryAcquireInstance(context, true))
				return ValidationResult.Invalid;
			return base.Validate(context);
		}

		protected bool TryAcquireInstance(SecureLicenseContext context, bool report)
		{
			// Built once per instance, e.g. application id "App" and product id "P" give
			// "Global\App.P"; the Global prefix puts the name in the machine-wide namespace shared
			// across sessions.
			if(_baseCookie == null)
				_baseCookie = string.Format("Global\\{0}.{1}", License.ApplicationId, ProductId);

			string cookieName = _baseCookie;
			// Appending the site's metapath makes each IIS site count its instances separately.
			if(ConfigValueParser.IsWebApplication)
				cookieName += '.' + System.Web.HttpContext.Current.Request.ServerVariables["INSTANCE_META_PATH"];

			Semaphore semaphore;
			// On a cache miss another process may already have created the semaphore, so opening
			// is tried first, asking only for the rights that WaitOne and Release need.
			if( ! _semaphores.TryGetValue(cookieName, out semaphore)) {
				bool createdNew;
				// open the semaphore if it already exists, otherwise it is created below
				try {
					semaphore = Semaphore.OpenExisting(cookieName, SemaphoreRights.Modify | SemaphoreRights.Synchronize);
				} catch(WaitHandleCannotBeOpenedException) {
					// semaphore isn't opened yet, create the semaphore below
				} catch(UnauthorizedAccessException ex) {
					context.ReportError("E_CouldNotCreateApplicationMonitor", this, ex, ErrorSeverity.High);
					return false;
				} catch(Exception ex) {
					context.ReportError("E_CouldNotCreateApplicationMonitor", this, ex, ErrorSeverity.High);
					return false;
				}

				// Still null only after WaitHandleCannotBeOpenedException; the Everyone rule lets
				// processes under other accounts open it later, and if another process creates it
				// first, the constructor opens that one and ignores the counts given here.
				if(semaphore == null) {
					try {
						SemaphoreSecurity semaphoreSecurity = new SemaphoreSecurity();
						semaphoreSecurity.SetAccessRule(new SemaphoreAccessRule("Everyone", SemaphoreRights.Modify | SemaphoreRights.Synchronize, AccessControlType.Allow));
						semaphore = new Semaphore(AllowedInstances, AllowedInstances, cookieName, out createdNew, semaphoreSecurity);
					} catch(Exception ex) {
						context.ReportError("E_CouldNotCreateApplicationMonitor", this, ex, ErrorSeverity.High);
						return false;
					}
				}
			}
			
			// A name this instance already holds returns true without another wait, so repeated
			// Validate calls use one slot.
			if( _cookies.Contains(cookieName) ) {
				//already owns this cookie, do nothing
				return true;
			} else {
				// Zero timeout polls the count: with AllowedInstances 2 and two processes already
				// holding slots, the count is 0 and a third process fails at once.
				if(semaphore.WaitOne(0, false)) //not signaled before timeout=0 or "immediatly"
					_cookies.Add(cookieName);
				else{
					if(report)
						context.ReportWarning("E_TooManyApplications", this);
					return false;
				}
			}

			_semaphores[cookieName] = semaphore; //update the cached Semaphore
			return true;
		}

		protected override bool ReadFromXml(XmlReader reader)
		{
			// A missing attribute resets to 1 rather than keeping an earlier value.
			string attr = reader.GetAttribute("allowedInstances");
			if(attr != null)
				_allowedInstances = ConfigValueParser.ParseInt32(attr);
			else
				this._allowedInstances = 1;

			return SkipLimitEnd(reader);
		}


		protected override bool WriteToXml(XmlWriter writer, LicenseSigner signing)
		{
			// Only a non-default count is written, so a round trip of 1 produces no attribute.
			if(_allowedInstances != 1)
				writer.WriteAttributeString("allowedInstances", _allowedInstances.ToString());
			return true;
		}

		#endregion
	}
}
