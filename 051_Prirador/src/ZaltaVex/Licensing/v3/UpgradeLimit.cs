namespace ZaltaVex.Licensing.v3
{
    using System;
    using System.Xml;

    /// <summary>
    /// Limit which requires a valid serial number of a previous license to upgrade.
    /// </summary>
    [Serializable()]
    internal class UpgradeLimit : Limit
    {
        private string _mask;
        private SerialNumberInfo _serialInfo;
        private bool _origUsedExt;

        /// <summary>
        /// Creates a new <see cref="UpgradeLimit"/> instance.
        /// </summary>
        public UpgradeLimit()
            : base()
        {
            // The serial info's Changed event is forwarded, so editing the serial number or seed
            // data raises this limit's own change notification without a separate call.
            this._serialInfo = new SerialNumberInfo(null);
            ((IChange)this._serialInfo).Changed += delegate(object sender, ChangeEventArgs eventArgs)
            {
                this.OnChange(eventArgs);
            };
        }

        /// <summary>
        /// Gets the description for the limit.
        /// </summary>
        /// <value>A limit description.</value>
        public override string Description
        {
            get
            {
                return Resources.GetString("M_UpgradeLimitDescription");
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
                return "Upgrade";
            }
        }

        /// <summary>
        /// Gets or sets the mask of the serial number.
        /// </summary>
        /// <value>A mask string.</value>
        public string SerialNumberMask
        {
            get
            {
                return this._mask;
            }
            set
            {
                this.VerifyNotLocked();
                if (this._mask != value)
                {
                    this._mask = value;
                    this.OnChange("SerialNumberMask");
                }
            }
        }

        /// <summary>
        /// Gets or sets the serial number of the previous license.
        /// </summary>
        /// <value>A serial number.</value>
        public string SerialNumber
        {
            get
            {
                return this._serialInfo.SerialNumber;
            }
            set
            {
                // No lock check or change call here; any notification comes through the Changed
                // handler wired in the constructor.
                this._serialInfo.SerialNumber = value;
            }
        }

		/// <summary>
		/// Gets the <see cref="SerialNumberInfo"/> for this limit.
		/// </summary>
		/// <value>An <see cref="SerialNumberInfo"/> instance.</value>
		public SerialNumberInfo SerialNumberInfo
		{
			get
			{
				return this._serialInfo;
			}
		}

		/// <summary>
		/// Gets or sets whether the serial number was created with additional unused space in the array. 
		/// This will allow both older and newer versions of WLM to be used, rather than only an exact match.
		/// </summary>
		/// <value><b>false</b> by default.</value>
		public bool OriginalUsedExtensions
		{
			get
			{
				return this._origUsedExt;
			}
			set
			{
				this.VerifyNotLocked();
				if (this._origUsedExt != value)
				{
					this._origUsedExt = value;
					this.OnChange("OriginalUsedExtensions");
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
                return this.SerialNumberInfo.Prefix;
            }
        }

        /// <summary>
        /// Validates the license against this limit.
        /// </summary>
        /// <param name="context">The <see cref="ValidationContext"/> to validate in.</param>
        /// <returns>True if the license is valid, false otherwise.</returns>
        public override ValidationResult Validate(ValidationContext context)
        {
            // A new serial is searched for when a refresh is requested, when none is stored yet,
            // or when the stored one came from the key lists. A stored serial that did not come
            // from there is re-checked in the else branch instead.
            if (context.State.RefreshingSerial || _serialInfo.SerialNumber == null || _serialInfo.SerialExternal)
            {
                string serialNumber = this.GetPotentialSerialNumber(context);
                // A serial found by the search is marked external, so later validations search
                // again rather than trusting it.
                bool serialExt = serialNumber != null;
                if (serialNumber == null)
                {
                    string path = null;
                    if (this.DefaultLicenseFileProvider(context, path) == ValidationResult.Valid)
                    {
                        serialNumber = path;
                    }
                }
                if (serialNumber == null || serialNumber.Length == 0)
                {
                    // A refresh request and a missing serial give different messages. Both are low
                    // severity.
                    return context.CreateInvalid(context.State.RefreshingSerial ? "E_RequestingNewSerialNumber" : "E_MissingSerialNumberUpgrade", this, null, ErrorSeverity.Low);
                }
                else if (this._serialInfo.SerialNumber != serialNumber)
                {
                    this._serialInfo.SerialNumber = serialNumber;
                    this._serialInfo.SerialExternal = serialExt;
                }
            }
            else
            {
                if (this._serialInfo.SerialNumber == null && !context.State.ValidatingOffline)
                {
                    string path = null;
                    if (this.DefaultLicenseFileProvider(context, path) == ValidationResult.Valid)
                    {
                        this._serialInfo.SerialNumber = path;
                    }
                }
                if (this._serialInfo.SerialNumber == null)
                {
                    return context.CreateInvalid("E_MissingSerialNumberUpgrade", this, null, ErrorSeverity.Low);
                }
                else
                {
                    // The stored serial is decrypted and range-checked again on every validation,
                    // and a failing result is returned unchanged.
                    ValidationResult result = this.DefaultLicenseFileProvider(context, this._serialInfo.SerialNumber);
                    if (result != ValidationResult.Valid)
                    {
                        return result;
                    }
                }
            }
            // Base validation runs only after a serial has been accepted.
            return base.Validate(context);
        }

		ValidationResult DefaultValidateSerialNumber(ValidationContext context, string serialNumber)
		{
			byte[] outer;
			// Decryption writes the seed straight into the serial info, so even a serial that then
			// fails the range check leaves its seed there.
			if (!context.TryDecryptSerialNumber(serialNumber, this._serialInfo, out this._serialInfo._seed, out outer))
			{
				return context.CreateInvalid("E_InvalidSerialNumber", this, serialNumber);
			}
			// The seed must lie in [MinSeed, MaxSeed] and on the step grid that starts at MinSeed.
			// For example, with MinSeed 100, Step 5 and MaxSeed 200, seed 135 passes, but 137
			// fails because (137 - 100) % 5 = 2.
			if (this._serialInfo._seed < this._serialInfo.MinSeed || this._serialInfo._seed > this._serialInfo.MaxSeed || ((this._serialInfo._seed - this._serialInfo.MinSeed) % this._serialInfo.Step) != 0)
			{
				return context.CreateInvalid("E_InvalidSerialNumber", this, serialNumber);
			}
			return ValidationResult.Valid;
		}

		/// <summary>
		/// Called to check a serial number for this limit. Override to validate serial numbers in a different way.
		/// </summary>
		/// <param name="context">The <see cref="ValidationContext"/> that is currently being validated.</param>
		/// <param name="path">The serial number to check.</param>
		/// <returns>Valid if the serial number is accepted, otherwise the failing result.</returns>
		protected virtual ValidationResult DefaultLicenseFileProvider(ValidationContext context, string path)
		{
			// Every serial check in this class goes through this method, so an override changes
			// validation, search, SetEncryptedLicenseFile and CheckEncryptedSerialNumber together.
			return this.DefaultValidateSerialNumber(context, path);
		}

		/// <summary>
		/// Looks for a valid serial number among the keys of the current state and the installation serials.
		/// </summary>
		/// <param name="context">The <see cref="ValidationContext"/> that is currently being validated.</param>
		/// <returns>The serial number found, or null if none is valid.</returns>
		public string GetPotentialSerialNumber(ValidationContext context)
		{
			// Search order: the web license keys of the current state first, then the installation
			// serials. The first key that validates wins.
			string potentialSerial = null;

			string[] lecs = context.State.WebLicenseKeys;
			if (lecs != null)
			{
				foreach (string lec in lecs)
				{
					if (lec != null)
					{
                        // The stored serial is not offered again as a candidate unless it was
                        // external.
                        if (this._serialInfo.SerialExternal || lec != this._serialInfo.SerialNumber)
                        {
                            if (this.DefaultLicenseFileProvider(context, lec) == ValidationResult.Valid)
                            {
                                potentialSerial = lec;
                                break;
                            }
                        }
					}
				}
			}

			if (potentialSerial == null)
			{
				// Installation serials are looked up by the simple name of the manager's assembly.
				lecs = LicenseCache.InstallationSerials.GetLicenseKeys(context.Manager.Assembly.GetName().Name);
				if (lecs != null)
				{
					foreach (string lec in lecs)
					{
						if (lec != null)
						{
                            if (this._serialInfo.SerialExternal || lec != this._serialInfo.SerialNumber)
                            {
                                if (this.DefaultLicenseFileProvider(context, lec) == ValidationResult.Valid)
                                {                                
                                    potentialSerial = lec;
                                    break;
                                }
                            }
						}
					}
				}
			}

			// Null when no key in either list passes.
			return potentialSerial;
		}

		/// <summary>
		/// Sets the serial number of the limit if it is valid.
		/// </summary>
		/// <param name="context">The <see cref="ValidationContext"/> to verify the serial number against.</param>
		/// <param name="path">The serial number to set.</param>
		/// <returns>true if the serial number is valid, false otherwise.</returns>
		public bool SetEncryptedLicenseFile(ValidationContext context, string path)
		{
			// The serial is stored only after it validates. An invalid value leaves the current
			// serial as it was.
			if (this.DefaultLicenseFileProvider(context, path) == ValidationResult.Valid)
			{
				this._serialInfo.SerialNumber = path;
				return true;
			}
			return false;
		}

		/// <summary>
		/// Called to check if an encrypted serial number entered by the customer is
		/// valid for this limit, with the current <see cref="ValidationContext"/>.
		/// </summary>
		/// <param name="context">The <see cref="ValidationContext"/> that is currently being validated.</param>
		/// <param name="serial">The text entered by the customer.</param>
		/// <returns>true if the user was sucessful in entering a valid serial number, false otherwise.</returns>
		public bool CheckEncryptedSerialNumber(ValidationContext context, string serial)
		{
			// Only checks the serial; nothing is stored.
			return this.DefaultLicenseFileProvider(context, serial) == ValidationResult.Valid;
		}

		/// <summary>
		/// Initializes the component from an XML element.
		/// </summary>
		/// <param name="reader">The <see cref="XmlReader"/> containing the element properties.</param>
		/// <returns>True if the element was valid, otherwise false.</returns>
		protected override bool InitFromXml(XmlReader reader)
		{
			this._serialInfo.InitFromXml();

            this._mask = reader.GetAttribute("mask");
			// Only the exact text "true" turns this on. A missing attribute or any other value
			// gives false, which matches the writer omitting it when false.
			this._origUsedExt = reader.GetAttribute("originalUsedExtensions") == "true";

			// An empty element is read past and succeeds with no SerialNumber child.
			if (reader.IsEmptyElement)
			{
				reader.Read();
				return true;
			}
			else
			{
				reader.Read();
				// Children are read until the first node that is not a start element (the closing
				// tag), which is consumed before the loop ends. Unknown children are skipped
				// together with their subtree.
				while (!reader.EOF)
				{
					if (reader.IsStartElement())
					{
						switch (reader.Name)
						{
							case "SerialNumber":
                                // A SerialNumber child that fails to load fails the whole limit.
                                if (!this._serialInfo.InitFromXml(reader))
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
            // The mask is omitted when null, so reading the XML back gives null again.
            if (this._mask != null)
            {
                writer.WriteAttributeString("mask", this._mask);
            }
			if (this._origUsedExt)
			{
				writer.WriteAttributeString("originalUsedExtensions", "true");
			}

			// This must follow the attributes above: XmlWriter does not accept attributes once
			// element content has been written.
			this._serialInfo.WriteToXml(writer, signing);
			return true;
		}
    }
}
