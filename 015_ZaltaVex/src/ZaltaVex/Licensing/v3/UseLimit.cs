using System;
using System.Collections;
using System.Xml;

namespace ZaltaVex.Licensing.v3
{
	/// <summary>
	/// Represents limits associated with the usage of software.
	/// </summary>
	[Serializable]
	internal class UseLimit :
		ExtendableLimit
	{
		/// <summary>
		/// The monitor is not serialized. After deserialization it is fetched again from the shared
		/// state holder.
		/// </summary>
		[NonSerialized]
		private UseMonitor _monitor = null;
		
		/// <summary>
		/// Counting is per instance by default, and a use is taken automatically on each grant.
		/// </summary>
		private UseLimitType _useLimitType = UseLimitType.Instance;
		private bool _autoUseOnValidate = true;
		private bool _autoUseOncePerSession = false;
		private bool _allowUseRemove = false;

		/// <summary>
		/// Initializes a new instance of <see cref="UseLimit" />.
		/// </summary>
		public UseLimit() {}

		/// <summary>
		/// Gets a description of the limit.
		/// </summary>
		public override string Description
		{
			get
			{
				return ResourceStrings.GetString("M_UseLimitDescription");
			}
		}

		/// <summary>
		/// Gets the name of the limit.
		/// </summary>
		public override string Name
		{
			get
			{
				return "Use";
			}
		}

		/// <summary>
		/// Gets or sets the way usage is counted.
		/// </summary>
		public UseLimitType UseLimitType
		{
			get
			{
				return _useLimitType;
			}
			set
			{
				this.ExceptionIfImmutable();

				if (_useLimitType != value)
				{
					_useLimitType = value;
					this.OnChanged("UseLimitType");
				}
			}
		}

		/// <summary>
		/// Gets or sets the number of uses allowed.
		/// </summary>
		/// <exception cref="ArgumentOutOfRangeException">
		/// The value is less than one.
		/// </exception>
		public int Uses
		{
			get
			{
				return ((IExtendableLimit)this).Amount;
			}
			set
			{
				this.ExceptionIfImmutable();

				// Zero or negative uses are rejected, so a configured limit always allows at least
				// one use.
				if(value < 1)
					throw new ArgumentOutOfRangeException(
						"Uses",value,ResourceStrings.GetString(
							"E_PropertyAtLeast",
							"Uses",1));

				if (((IExtendableLimit)this).Amount != value)
				{
					((IExtendableLimit)this).Amount = value;
					this.OnChanged("Uses");
				}
			}
		}

		/// <summary>
		///		Gets or sets a value indicating whether <see cref="Uses" /> are
		///		automatically used when the limit is granted.
		/// </summary>
		public bool AutoUseOnValidate
		{
			get
			{
				return _autoUseOnValidate;
			}
			set
			{
				this.ExceptionIfImmutable();

				if (_autoUseOnValidate != value)
				{
					_autoUseOnValidate = value;
					this.OnChanged("AutoUseOnValidate");
				}
			}
		}

		/// <summary>
		///		Gets or sets a value indicating whether <see cref="Uses" /> are
		///		automatically used no more than once per application session.
		/// </summary>
		/// <remarks>
		///		This setting is ignored when <see cref="AutoUseOnValidate" /> is <see
		///		langword="false" />.
		///		</remarks>
		public bool AutoUseOncePerSession
		{
			get
			{
				return _autoUseOncePerSession;
			}
			set
			{
				this.ExceptionIfImmutable();

				if (_autoUseOncePerSession != value)
				{
					_autoUseOncePerSession = value;
					this.OnChanged("AutoUseOncePerSession");
				}
			}
		}

		/// <summary>
		///		Gets or sets a value indicating whether usage is allowed to be reduced.
		/// </summary>
		public bool AllowUseRemove
		{
			get
			{
				return _allowUseRemove;
			}
			set
			{
				this.ExceptionIfImmutable();

				if (_allowUseRemove != value)
				{
					_allowUseRemove = value;
					this.OnChanged("AllowUseRemove");
				}
			}
		}

		/// <summary>
		/// Gets the text summary for the limit.
		/// </summary>
		public override string SummaryText
		{
			get
			{
				return string.Format("{0}, {1}", this.Uses, _useLimitType);
			}
		}

		/// <summary>
		/// Gets the monitor for this limit.
		/// </summary>
		public UseMonitor GetUseMonitor()
		{
			if(_monitor == null)
			{
				// Monitors are shared through the static state holder, keyed by limit id. Separate
				// copies of the same limit therefore share one use count.
				_monitor = License.stateholder[this.LimitId + ".Monitor"] as UseMonitor;
				if(_monitor == null)
				{
					// License is being validated for the first time
					_monitor = new UseMonitor(this);
					// The new monitor is stored under the same key, so later copies of this limit
					// attach to it.
					License.stateholder[this.LimitId + ".Monitor"] = _monitor;
				}
				else 
				{
					// License was deserialized
					_monitor.AttachLimit(this);
				}
			}
			return _monitor;
		}
		
		/// <summary>
		/// Reads the contents of this limit from the specified XML reader.
		/// </summary>
		protected override bool ReadFromXml(XmlReader reader)
		{
			if(!base.ReadFromXml(reader))
				return false;

			string usageType = reader.GetAttribute("useLimitType");
			if (usageType == null)
				return false;
   
			// The type is stored as its integer value, so reordering the UseLimitType values
			// breaks stored licenses.
			this._useLimitType = (UseLimitType)XmlHelper.ToInt32(usageType);

			// autoUseOnValidate is on unless the attribute is exactly "false". The other two flags
			// are on only when the attribute is exactly "true".
			this._autoUseOnValidate = reader.GetAttribute("autoUseOnValidate") != "false";
			this._autoUseOncePerSession = reader.GetAttribute("autoUseOncePerSession") == "true";
			this._allowUseRemove = reader.GetAttribute("allowUseRemove") == "true";

			if(reader.IsEmptyElement)
			{
				reader.Read();
				return true;
			}
			reader.Read();

			while(!reader.EOF)
			{
				if(reader.IsStartElement())
				{					
					switch(reader.Name)
					{
						case "Server":
							// The address is stored encoded and is decoded here. It is written
							// back with EncodeString in WriteToXml. A Server element without an
							// address fails the read.
							usageType = reader.GetAttribute("address");
							if (usageType == null)
								return false;
							this.Servers.Add(XmlHelper.DecodeString(usageType));
							// Only the start tag is consumed, so Server elements are expected to
							// be empty.
							reader.Read();
							break;
						case "Limit":
							if(!this.ReadExtendedLimitValues(reader))
								return false;	
							break;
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
		/// Writes the content of this limit to the specified XML writer.
		/// </summary>
		protected override bool WriteToXml(XmlWriter writer, SigningKey signing)
		{
			if (!base.WriteToXml(writer, signing))
				return false;

			// The type is always written because ReadFromXml fails when it is missing. The flags
			// are written only when they differ from their defaults.
			writer.WriteAttributeString("useLimitType",((int)_useLimitType).ToString());
			if (!_autoUseOnValidate)
				writer.WriteAttributeString("autoUseOnValidate","false");
			if (_autoUseOncePerSession)
				writer.WriteAttributeString("autoUseOncePerSession","true");
			if (_allowUseRemove)
				writer.WriteAttributeString("allowUseRemove","true");

			foreach(string address in (IEnumerable)this.Servers)
			{
				writer.WriteStartElement("Server");
				writer.WriteAttributeString("address",XmlHelper.EncodeString(address));
				writer.WriteEndElement();
			}
			return true;
		}

		/// <summary>
		/// Checks that the license conforms to the limit.
		/// </summary>
		/// <param name="context">The <see cref="ValidationContext" />.</param>
		/// <returns>
		///		A <see cref="ValidationResult" /> object.
		///		</returns>
		/// <exception cref="ArgumentNullException">
		///		The <paramref name="context" /> parameter is <see langword="null" />.
		/// </exception>
		public override ValidationResult Validate(ValidationContext context)
		{
			#region Check the arguments
			SecurityGuard.ThrowIfNull(context,"context");
			#endregion

			// Always try to preload monitor.
			this.GetUseMonitor();

			// A value of -1 means the configured Amount is used as the cap.
			if (_monitor.IsUseLimitReached(-1))
			{
				// Unused instances required? do an update if possible
				ValidationResult result = this.OnMonitorStorage(context);
				if (result != ValidationResult.Valid)
					return result;

				// The limit is checked again after the storage update, which may have changed the
				// count.
				if (_monitor.IsUseLimitReached(-1))
					return context.Invalid("E_UseLimitReached", this);
			}
				
			// Continue validation
			return base.Validate(context);
		}

		/// <summary>
		/// Called when the limit is already granted.
		/// </summary>
		/// <param name="context">The <see cref="ValidationContext" />.</param>
		/// <returns>
		///		A <see cref="ValidationResult" /> object.
		///		</returns>
		/// <exception cref="ArgumentNullException">
		///		The <paramref name="context" /> parameter is <see langword="null" />.
		///		</exception>
		public override ValidationResult Granted(ValidationContext context)
		{
			#region Check the arguments
			SecurityGuard.ThrowIfNull(context,"context");
			#endregion

			// Always try to preload monitor.
			this.GetUseMonitor();

			// Check that any use is left
			if (_monitor.IsUseLimitReached(-1))
			{
				// Unused instances required? do an update if possible
				ValidationResult result = this.OnMonitorStorage(context);
				// Valid and any other result fall through, so granting continues to the auto-use
				// step.
				switch(result)
				{
					case ValidationResult.Canceled:
					case ValidationResult.Retry:
						return result;
					case ValidationResult.Invalid:
						return context.Invalid("E_UseLimitReached", this);
				}
			}

			// Increment use
			if (_autoUseOnValidate)
			{
				// With once-per-session set, the state holder entry marks that this session
				// already used a use, so later grants in the same session take none.
				if (!_autoUseOncePerSession  ||
					License.stateholder[this.KeyName + ".AutoUse"] == null)
				{
					if(!_monitor.TryUse())
					{
						// Unused instances required? do an update if possible
						ValidationResult result = this.OnMonitorStorage(context);
						switch(result)
						{
							case ValidationResult.Canceled:
							case ValidationResult.Retry:
								return result;
							case ValidationResult.Invalid:
								return context.Invalid("E_UseLimitReached", this);
						}
					}
					
					// Change usage
					License.stateholder[this.KeyName + ".AutoUse"] = this;
				}
			}

			// Continue granting
			return base.Granted(context);
		}
		
		/// <summary>
		///		Retrieves the state of the uses left for this limit in respect to the
		///		current application context.
		/// </summary>
		/// <param name="context">The <see cref="ValidationContext" />.</param>
		public override LicenseState Peek(ValidationContext context)
		{
			this.GetUseMonitor();

			if (!_monitor.IsUseLimitReached(-1))
				return LicenseState.Unlimited;

			// Reports Some only when the license came from offline storage and a notification
			// should be sent; otherwise None.
			return !this.__AcquiredFromOffline || !this.__ShouldSendNotification
				? LicenseState.None : LicenseState.Some;
		}

		/// <summary>
		///		Gets the number of uses consumed so far.
		/// </summary>
		protected override int GetUsedCount()
		{
			// Calling this creates or attaches the monitor if needed.
			return this.GetUseMonitor().UsedCount;
		}

		/// <summary>
		///		Called to check whether the specified value is equal or higher than the
		///		limit.
		/// </summary>
		/// <param name="maxAmount">The value to test.</param>
		/// <returns>
		///		Returns <see langword="true" /> if the limit is reached; otherwise
		///		<see langword="false" />.
		///		</returns>
		protected override bool CheckLimitReached(int maxAmount)
		{
			if (this.GetUseMonitor().IsUseLimitReached(maxAmount))
				return true;

			return false;
		}

		/// <summary>
		///		Gets the number of uses already consumed when the monitor starts.
		/// </summary>
		internal int GetInitialUsedCount()
		{
			if(!SecurityGuard.IsCalledFromSubtypeOf(typeof(UseMonitor)) &&
				!SecurityGuard.IsCalledByBaseType())
				return ((IExtendableLimit)this).OfflineLimit;
			return 0;
		}

		/// <summary>
		///		Called after the used count of the monitor changed.
		/// </summary>
		internal void SetMinimumUsedCount(int offlineLimit)
		{
			if (!SecurityGuard.IsCalledFromSubtypeOf(typeof(UseMonitor)))
			{
				offlineLimit = Math.Max(offlineLimit, ((IExtendableLimit)this).OfflineLimit);
			}
		}

		/// <summary>
		/// Gets the message describing how many uses are left.
		/// </summary>
		/// <returns>
		///		A string indicating to the user how many uses are left.
		///		</returns>
		public override string DescribeUsesRemaining(ValidationContext context)
		{
			this.GetUsedCount();
			int left = ((IExtendableLimit)this).ExtensionAmount;
			int max = ((IExtendableLimit)this).Amount;

			// Remaining uses are clamped at zero. For example, with Amount 5 and 7 used, 0 is
			// shown.
			return ResourceStrings.GetString("M_UsesRemaining",Math.Max(0,max-this.GetUseMonitor().UsedCount),max-left);
		}
	}
}
namespace ZaltaVex.Licensing.v3
{
    internal sealed class UseMonitor
    {
        private UseLimit _limit;
        private int _currentUses;

        public event EventHandler UseExpired;

        private void OnUseExpired(EventArgs e)
        {
            if (this.UseExpired != null)
            {
                this.UseExpired(this, e);
            }
        }

        internal UseMonitor(UseLimit limit)
        {
            this._limit = limit;
            this._currentUses = limit.GetInitialUsedCount();
        }

        public UseLimit OwnerLimit
        {
            get
            {
                return this._limit;
            }
        }

        public int UsedCount
        {
            get
            {
                return this._currentUses;
            }
        }

        public int RemainingCount
        {
            get
            {
                // Never negative. For example, with Uses 3 and 5 used, it returns 0.
                return Math.Max(0, this._limit.Uses - this._currentUses);
            }
        }

        public bool TryUse()
        {
            // When the cap is reached, UseExpired is raised and the count stays unchanged.
            if (this._currentUses >= ((IExtendableLimit) this._limit).Amount)
            {
                this.OnUseExpired(EventArgs.Empty);
                return false;
            }
            this._currentUses++;
            if (this._limit.UseLimitType == UseLimitType.Instance)
            {
                this._limit.SetMinimumUsedCount(this._currentUses);
            }
            return true;
        }

        public void UndoUse()
        {
            // Reducing usage throws unless AllowUseRemove is set.
            if (!this._limit.AllowUseRemove)
            {
                throw new SecureLicenseException("E_CannotReduceUsage");
            }
            this._currentUses--;
            // The count is clamped so it never goes below zero.
            if (this._currentUses < 0)
            {
                this._currentUses = 0;
            }
            if (this._limit.UseLimitType == UseLimitType.Instance)
            {
                this._limit.SetMinimumUsedCount(this._currentUses);
            }
        }

        public bool IsUseLimitReached(int maxAmount)
        {
            // -1 means the limit's configured Amount. Any other value is the cap to test. The
            // check is inclusive, so reaching the cap counts as reached.
            return (this._currentUses >= ((maxAmount == -1) ? ((IExtendableLimit) this._limit).Amount : maxAmount));
        }

        /// <summary>
        /// Rebinds the shared monitor to the current limit instance after that limit was
        /// deserialized.
        /// </summary>
        internal void AttachLimit(UseLimit limit)
        {
            this._limit = limit;
        }
    }
}
