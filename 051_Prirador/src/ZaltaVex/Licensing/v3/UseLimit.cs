namespace ZaltaVex.Licensing.v3
{
    using System;
    using System.Collections;
    using System.Xml;

    /// <summary>
    /// Limit which restricts the number of times the license can be used.
    /// </summary>
    [Serializable()]
    internal class UseLimit : ExtendableLimit
    {

        /// <summary>
        /// The monitor is not serialized. GetMonitor restores it from the runtime state.
        /// </summary>
        [NonSerialized]
        UsageInfo _info;

        /// <summary>
        /// These defaults match the reader's, because the writer only emits these flags when they
        /// differ from false.
        /// </summary>
        private bool _autoUseOncePerSess = false, _allowUseRemove = false;
        private UseLimitType _usageType = UseLimitType.Cumulative;
        /// <summary>
        /// True by default, and only ever written as "false".
        /// </summary>
        private bool _autoUseOnValidate = true;

        /// <summary>
        /// Creates a new <see cref="UseLimit"/> instance.
        /// </summary>
        public UseLimit()
            : base()
        {
        }

        /// <summary>
        /// Gets the description for the limit.
        /// </summary>
        /// <value>A limit description.</value>
        public override string Description
        {
            get
            {
                return Resources.GetString("M_UseLimitDescription");
            } 
        }

        /// <summary>
        /// Gets the name for the limit.
        /// </summary>
        /// <value>A limit description.</value>
        public override string Name
        {
            get
            {
                return "Use";
            }
        }

        /// <summary>
        /// The way that the uses are tracked.
        /// </summary>
        /// <value>A <see cref="UseLimitType"/> value.</value>
        public UseLimitType UseLimitType
        {
            get
            {
                return this._usageType;
            }
            set
            {
                this.VerifyNotLocked();
                if (this._usageType != value)
                {
                    this._usageType = value;
                    this.OnChange("UseLimitType");
                }
            }
        }

		/// <summary>
		/// The maximum number of uses to allow.
		/// </summary>
		public int Uses
		{
			get
			{
				return ((IExtendableLimit)this).ExtendableValue;
			}
			set
			{
				this.VerifyNotLocked();
				// Zero and negative values are rejected; at least one use is required.
				if (value < 1)
				{
					throw new ArgumentOutOfRangeException("Uses", value, Resources.GetString("E_PropertyAtLeast", "Uses", 1));
				}
				if (((IExtendableLimit)this).ExtendableValue != value)
				{
					((IExtendableLimit)this).ExtendableValue = value;
					this.OnChange("Uses");
				}
			}
		}

		/// <summary>
		/// Whether to use a use the first time the license is validated.
		/// </summary>
		/// <value>True by default.</value>
		public bool AutoUseOnValidate
		{
			get
			{
				return this._autoUseOnValidate;
			}
			set
			{
				this.VerifyNotLocked();
				if (this._autoUseOnValidate != value)
				{
					this._autoUseOnValidate = value;
					this.OnChange("AutoUseOnValidate");
				}
			}
		}
		
		/// <summary>
		/// Whether to mark one use for a particular limit each time the license is refreshed, or just once per run.
		/// </summary>
		/// <value>False by default.</value>
		public bool AutoUseOncePerSession
		{
			get
			{
				return this._autoUseOncePerSess;
			}
			set
			{
				this.VerifyNotLocked();
				if (this._autoUseOncePerSess != value)
				{
					this._autoUseOncePerSess = value;
					this.OnChange("AutoUseOncePerSession");
				}
			}
		}
		
		/// <summary>
		/// Whether uses that were taken may be given back.
		/// </summary>
		public bool AllowUseRemove
		{
			get
			{
				return this._allowUseRemove;
			}
			set
			{
				this.VerifyNotLocked();
				if (this._allowUseRemove != value)
				{
					this._allowUseRemove = value;
					this.OnChange("AllowUseRemove");
				}
			}
		}
	
		/// <summary>
		/// Gets a offline-editable summary of the limit.
		/// </summary>
		public override string SummaryText
		{
			get
			{
				return string.Format("{0}, {1}", this.Uses, this._usageType);
			}
		}		

        /// <summary>
        /// Returns the usage monitor
        /// </summary>
        /// <returns>the <see cref="UsageInfo"/></returns>
		public UsageInfo GetMonitor()
		{
			if (this._info == null)
			{
				// The monitor is shared through the runtime state under LimitId + ".Monitor". A
				// new instance of this limit therefore picks up the existing count rather than
				// starting again. ReplaceLimit then points the monitor at this instance so its
				// settings apply.
				this._info = License.RuntimeState[LimitId + ".Monitor"] as UsageInfo;
				if (this._info == null)
				{
					this._info = new UsageInfo(this);
					License.RuntimeState[LimitId + ".Monitor"] = this._info;
				}
				else
				{
					this._info.ReplaceLimit(this);
				}
			}
			return this._info;
		}

		/// <summary>
		/// Initializes the element from an XML element.
		/// </summary>
		/// <param name="reader">The <see cref="XmlReader"/> containing the element properties.</param>
		/// <returns>True if the element was valid, otherwise false.</returns>
		protected override bool InitFromXml(XmlReader reader)
		{
            // Base attributes are read first, and any base failure stops the load.
            if (!base.InitFromXml(reader))
            {
                return false;
            }

			string type = reader.GetAttribute("useLimitType");
			// The useLimitType attribute is required; without it the element fails to load.
			if (type == null)
				return false;

			this._usageType = (UseLimitType)Util.ParseEnum((string)type);

			// Any value other than the exact text "false" keeps auto-use on.
			this._autoUseOnValidate = reader.GetAttribute("autoUseOnValidate") != "false";
			
			this._autoUseOncePerSess = reader.GetAttribute("autoUseOncePerSession") == "true";

			this._allowUseRemove = reader.GetAttribute("allowUseRemove") == "true";   

			if (reader.IsEmptyElement)
			{
				reader.Read();
				return true;
			}

			reader.Read();
			while (!reader.EOF)
			{
				if (reader.IsStartElement())
				{
					switch (reader.Name)
					{
						case "Server":
							// Each Server needs an address, which is stored encoded and decoded
							// here.
							type = reader.GetAttribute("address");
							if (type == null)
								return false;
							Servers.Add(Util.DecodeString(type));
							// Read rather than Skip, so a Server element is expected to have no
							// children.
							reader.Read();
							break;
						case "Limit":

							if (!this.ReadLimitDefinition(reader))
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
		/// Writes the element into the output.
		/// </summary>
		/// <param name="writer">The output to write to.</param>
		/// <param name="signing">The credential used to write the data.</param>
		/// <returns>False if no properties could be written, otherwise true.</returns>
		protected override bool WriteToXml(XmlWriter writer, Credential signing)
		{
			if (!base.WriteToXml(writer, signing))
				return false;

			// The type is written as its integer value, which ParseEnum reads back.
			writer.WriteAttributeString("useLimitType", ((int)_usageType).ToString());

			if (!this._autoUseOnValidate)
				writer.WriteAttributeString("autoUseOnValidate", "false");

			if (this._autoUseOncePerSess)
				writer.WriteAttributeString("autoUseOncePerSession", "true");

			if (this._allowUseRemove)
				writer.WriteAttributeString("allowUseRemove", "true");

			// Servers are written as child elements, after all attributes.
			foreach (string end in (IEnumerable)this.Servers)
			{
				writer.WriteStartElement("Server");
				writer.WriteAttributeString("address", Util.EncodeString(end));
				writer.WriteEndElement();
			}

			return true;

		}

		/// <summary>
		/// Validates the license against this limit.
		/// </summary>
		/// <param name="context">The <see cref="ValidationContext"/> to validate in.</param>
		/// <returns>True if the license is valid, false otherwise.</returns>
		public override ValidationResult Validate(ValidationContext context)
		{
			Internal.Arg.Validate(context, "context");

			this.GetMonitor();
			// When every use is gone, an extension is tried. If the count is still at the cap
			// afterwards, the limit is reported as reached.
			if (this._info.IsExpired(-1))
			{
				ValidationResult uses = this.CheckExtension(context);
				if (uses != ValidationResult.Valid)
					return uses;
				else if (this._info.IsExpired(-1))
					return context.CreateInvalid("E_UseLimitReached", this);
			}

			return base.Validate(context);
		}

		/// <summary>
		/// Called once a license is granted to allow a limit to take action.
		/// </summary>
		/// <param name="context">The <see cref="ValidationContext"/> that successfully validated the license.</param>
		public override ValidationResult Granted(ValidationContext context)
		{
			Internal.Arg.Validate(context, "context");

			this.GetMonitor();
			// In Granted, a Valid extension result is still reported as limit reached, Invalid and
			// Expired are passed through, and any other result goes on to counting.
			if (this._info.IsExpired(-1))
			{
				ValidationResult uses = this.CheckExtension(context);
				switch (uses)
				{
					case ValidationResult.Valid:
						return context.CreateInvalid("E_UseLimitReached", this);
					case ValidationResult.Invalid:
					case ValidationResult.Expired:
						return uses;
				}
			}

			// A use is counted only when auto-use is on. In once-per-session mode it is counted
			// only if this UniqueId has not been marked in the runtime state yet.
			if (this.AutoUseOnValidate && 
			   (!this.AutoUseOncePerSession || License.RuntimeState[UniqueId + ".AutoUse"] == null))
			{
				// False means the count is already at the cap and nothing was added.
				if (!this._info.IncrementUse())
				{
					ValidationResult uses = this.CheckExtension(context);
					switch (uses)
					{
						case ValidationResult.Valid:
							return context.CreateInvalid("E_UseLimitReached", this);
						case ValidationResult.Invalid:
						case ValidationResult.Expired:
							return uses;
					}
				}
				// The marker is keyed by UniqueId, while the monitor is keyed by LimitId.
				License.RuntimeState[UniqueId + ".AutoUse"] = this;
			}

			return base.Granted(context);
		}	

		/// <summary>
		/// Checks whether the uses of the limit are used up.
		/// </summary>
		/// <param name="context">The <see cref="ValidationContext"/> to validate against.</param>
		/// <returns>Valid if uses are left, Expired if the uses are gone but can be extended with the extension form,
		/// Invalid otherwise.</returns>
		public override ExtendableLimitResult IsExpired(ValidationContext context)
		{
			this.GetMonitor();
			// Valid while uses remain. Expired only when the extension form is on and the limit
			// can be extended. Otherwise Invalid.
			if (!this._info.IsExpired(-1))
			{
				return ExtendableLimitResult.Valid;

			}
			else if (this.UseExtensionForm && this.CanExtend)
			{
				return ExtendableLimitResult.Expired;
			}
			else
			{
				return ExtendableLimitResult.Invalid;
			}
		}

		/// <summary>
		/// Gets the current value of the extendable limit.
		/// </summary>
		/// <returns>An <see cref="System.Int32"/> value.</returns>
		protected override int GetExtendableValue()
		{
			// The value reported is the usage count, not the cap.
			return this.GetMonitor().UsageCount;
		}

		/// <summary>
		/// Sets a new value for the extendable limit.
		/// </summary>
		/// <param name="value">The new value.</param>
		/// <returns>True if the new value is accepted. False otherwise.</returns>
		protected override bool SetExtendableValue(int value)
		{
			// True when the count already meets the proposed value. With 3 uses taken, 3 gives
			// true and 5 gives false. The value itself is not stored here.
			if (this.GetMonitor().IsExpired(value))
			{
				return true;
			}
			else
			{
				return false;
			}
		}

        internal int GetMaxCumulativeUses()
        {
            if (!Internal.Arg.InFrame(typeof(UsageInfo)) && !Internal.Arg.IsWebStyleProtection())
            {
                return ((IExtendableLimit)this).MaxExtendableValue;
            }
            return 0;
        }

        internal void SetMaxCumulativeUses(int maxUses)
        {
            if (!Internal.Arg.InFrame(typeof(UsageInfo)))
            {
                maxUses = Math.Max(maxUses, ((IExtendableLimit)this).MaxExtendableValue);
            }
        }

		/// <summary>
		/// Gets a summary for the current usage.
		/// </summary>
		/// <param name="context">The <see cref="ValidationContext"/> being used to validate.</param>
		/// <returns>A <see cref="String"/> value.</returns>
		public override string GetStatus(ValidationContext context)
		{
			this.GetExtendableValue();

			int minimum = ((IExtendableLimit)this).MinExtendableValue, value = ((IExtendableLimit)this).ExtendableValue;
			// Remaining uses are value - UsageCount, floored at 0, and the total is value -
			// minimum. With value 10, 4 uses taken and minimum 0, the arguments are 6 and 10.
			return Resources.GetString("M_UsesRemaining", Math.Max(0, (value - this.GetMonitor().UsageCount)), value - minimum);
		}
    }

    /// <summary>
    /// Manages usage counters.
    /// </summary>
    internal sealed class UsageInfo
	{
		/// <summary>
		/// Called when all of the uses have been expired.
		/// </summary>
		public event EventHandler UseExpired;

		private void OnUseExpired(EventArgs e)
		{
			if (this.UseExpired != null)
			{
				this.UseExpired(this, e);
			}
		}

		private UseLimit _limit;

		private int _uses;
		
		/// <summary>
		/// Initializes the class.
		/// </summary>
		/// <param name="limit">The limit.</param>
		internal UsageInfo(UseLimit limit)
		{
			_limit = limit;
			// The starting count comes from GetMaxCumulativeUses.
			_uses = (int)limit.GetMaxCumulativeUses();
		}

		/// <summary>
		/// Gets the limit.
		/// </summary>
		public UseLimit Limit
		{
			get
			{
				return _limit;
			}
		}

		/// <summary>
		/// Gets the number of uses that have already occurred.
		/// </summary>
		public int UsageCount
		{
			get
			{
				return this._uses;
			}
		}

		/// <summary>
		/// Gets the number of uses that are left.
		/// </summary>
		public int UsesLeft
		{
			get
			{
				// Floored at zero. With Uses 5 and 7 uses counted, the result is 0.
				return Math.Max(0, this._limit.Uses - this._uses);
			}
		}

		/// <summary>
		/// Increases the use count.
		/// </summary>
		/// <returns><b>true</b> if the use count was increased without exceeding the uses value on the limit, <b>false</b> otherwise.</returns>
		public bool IncrementUse()
		{
            // The cap is the extendable value. At the cap, UseExpired is raised and the count
            // stays unchanged.
            if (this._uses >= ((IExtendableLimit)this._limit).ExtendableValue)
            {
                this.OnUseExpired(EventArgs.Empty);
                return false;
            }
            else
            {
                this._uses++;
                if (this._limit.UseLimitType == UseLimitType.Cumulative)
                {
                    this._limit.SetMaxCumulativeUses(this._uses);
                }
                return true;
            }
		}

        /// <summary>
        /// Relieves a use if the license does not use it.
        /// </summary>
        public void RelieveUse()
        {
            // Throws before the count is touched when removing uses is not allowed.
            if (!this._limit.AllowUseRemove)
            {
                throw new SecureLicenseException("E_CannotReduceUsage");
            }
            this._uses--;
            // The count never goes below zero.
            if (this._uses < 0)
            {
                this._uses = 0;
            }
            if (this._limit.UseLimitType == UseLimitType.Cumulative)
            {
                this._limit.SetMaxCumulativeUses(this._uses);
            }
        }

		/// <summary>
		/// Returns whether the count has been exceeded or not.
		/// </summary>
		/// <param name="value">The value to compare or -1 to check the entire limit.</param>
		/// <returns><b>true</b> if all of the uses in the limit are gone or the count exceeds the specified value, <b>false</b> otherwise.</returns>
		public bool IsExpired(int value)
		{
			// -1 compares against the full cap, and any other value is compared directly. With 3
			// uses counted, IsExpired(3) is true and IsExpired(4) is false.
			return this._uses >= (value == -1 ? ((IExtendableLimit)this._limit).ExtendableValue : value);
		}

		internal void ReplaceLimit(UseLimit limit)
		{
			// The count is kept; only the limit whose settings apply is switched.
			_limit = limit;
		}
	}
}
