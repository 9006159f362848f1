namespace ZaltaVex.Licensing.v3
{
    using System.Xml;

    /// <summary>
    /// Limit which restricts the license to a range of versions.
    /// </summary>
    [System.Serializable()]
    internal class VersionLimit : Limit
    {
        private bool _checkFileVer;
        /// <summary>
        /// Both bounds start at 0.0 until set or loaded.
        /// </summary>
        private global::System.Version _min = new global::System.Version(0, 0);
        private global::System.Version _max = new global::System.Version(0, 0);

        /// <summary>
        /// Creates a new <see cref="VersionLimit"/> instance.
        /// </summary>
        public VersionLimit()
            : base()
        {
        }
	
		/// <summary>
		/// The first version of the assembly to be allowed.
		/// </summary>
		/// <value>Minimum version allowed to use the license.</value>
		[global::System.ComponentModel.Description("The minimum assembly version allowed to use the license.")]
		public global::System.Version Minimum 
		{
			get
			{
				return this._min;
			}
			set
			{
				// The lock is checked only after the comparison, so assigning the current value to
				// a locked limit does not throw.
				if (this._min != value)
				{
					this.VerifyNotLocked();
					this._min = value;
					this.OnChange("Minimum");
				}
			}
		}
	
		/// <summary>
		/// The last version of the assembly to be allowed.
		/// </summary>
		/// <value>Last version allowed to use the license.</value>
		public global::System.Version Maximum 
		{
			get
			{
				return this._max;
			}
			set
			{
				if (this._max != value)
				{
					this.VerifyNotLocked();
					this._max = value;
					this.OnChange("Maximum");
				}
			}
		}

		/// <summary>
		/// True to use the file's assembly version (FileVersion), false for the full assembly version (e.g., 1.0.0.0).
		/// </summary>
		/// <value>false by default.</value>
		public bool CheckFileVersion
		{
			get
			{
				return this._checkFileVer;
			}
			set
			{
				this.VerifyNotLocked();
				if (this._checkFileVer != value)
				{
					this._checkFileVer = value;
					this.OnChange("CheckFileVersion");
				}
			}
		}

		/// <summary>
		/// Gets the description for the limit.
		/// </summary>
		/// <value>A limit description.</value>
		public override string Description
		{
			get
			{
				return Resources.GetString("M_VersionLimitDescription");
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
				return "Version";
			}
		}

		/// <summary>
		/// Validates the license against this limit.
		/// </summary>
        /// <param name="context">The <see cref="ValidationContext"/> to validate in.</param>
        /// <returns>True if the license is valid, false otherwise.</returns>
		public override ValidationResult Validate(ValidationContext context)
		{
			ZaltaVex.Licensing.v3.Internal.Arg.Validate(context, "context");

			global::System.Version min, max;
			// Reversed bounds are swapped, so either order gives the same inclusive range.
			if (this._max < this._min)
			{
				max = this._min;
				min = this._max;
			}
			else
			{
				min = this._min;
				max = this._max;
			}

			global::System.Version ver;
			if (this._checkFileVer)
			{
				// Reads the file version from the assembly's file instead of the version in its
				// name.
				ver = ZaltaVex.Licensing.v3.Internal.PortableExecutable.GetFile(context.Manager.Assembly).GetFileVersion();
			}
			else
			{
				ver = context.Manager.Assembly.GetName().Version;
			}
			if (ver >= min && ver <= max)
			{
				return base.Validate(context);
			}
			else
			{
				// Equal bounds use the single-version message.
				if (min.CompareTo(max) == 0)
				{
					return context.CreateInvalid("E_VersionMismatch", null, null, ErrorSeverity.Low, this._max);
				}
				else
				{
					return context.CreateInvalid("E_VersionMismatchRange", null, null, ErrorSeverity.Low, this._min, this._max);
				}
			}
		}

		/// <summary>
		/// Initializes the element from an XML element.
		/// </summary>
		/// <param name="reader">The <see cref="XmlReader"/> containing the element properties.</param>
		/// <returns>True if the element was valid, otherwise false.</returns>
		protected override bool InitFromXml(XmlReader reader)
		{
			string min = reader.GetAttribute("minimum");
			string max = reader.GetAttribute("maximum");
			this._checkFileVer = reader.GetAttribute("checkFileVersion") == "true";
			// At least one bound is required.
			if (min == null && max == null)
				return false;
			
			// A missing bound is stored as null.
			if (min != null)
				this._min = new global::System.Version(min);
			else
				this._min = null;

			if (max != null)
				this._max = new global::System.Version(max);
			else
				this._max = null;
			
			return this.ReadLimitDefinition(reader);
		}

		/// <summary>
		/// Writes the element into the output.
		/// </summary>
		/// <param name="writer">The output to write to.</param>
		/// <param name="signing">The credential used to write the data.</param>
		/// <returns>False if no properties could be written, otherwise true.</returns>
		protected override bool WriteToXml(XmlWriter writer, Credential signing)
		{
			// Nothing is written when both bounds are null, and a null bound is left out. This
			// mirrors InitFromXml.
			if (this._min == null && this._max == null)
				return false;

			if (this._max != null)
				writer.WriteAttributeString("maximum", this._max.ToString());

			if (this._min != null)
				writer.WriteAttributeString("minimum", this._min.ToString());

			if (this._checkFileVer)
				writer.WriteAttributeString("checkFileVersion", "true");

			return true;
		}
    }
}
