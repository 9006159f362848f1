/*
 * Describes a GUI limit that requires a splash form to be shown. It holds the form resource, a
 * delay before the form can be closed, and flags for how often the form is required. Validation
 * and state queries pass straight to SuperFormLimit; this class adds checks on its property
 * setters and its own XML attributes, then lets the base read or write its part. Attributes equal
 * to their defaults are left out on save and set back to those defaults on load.
 */
using System;
using System.Xml;

namespace ZaltaVex.Licensing.v3
{
	/// <summary>
	/// Used to ensure the legally required simple form is displayed. 
	/// </summary>
	[Serializable]
	internal class SplashLimit : SuperFormLimit
	{
        private bool showFirstTimeOnly;
        /// <summary>
        /// Defaults to true, unlike the other flags; the XML writer stores it only when false.
        /// </summary>
        private bool showOnce = true;
        private string splashResource;
        private int continueDelay;

		/// <summary>
		/// Constructor
		/// </summary>
		public SplashLimit()
		{
		}
        
		#region Public Properties

		/// <summary>
		/// Gets/sets whether only once form is required per validation context.				
		/// </summary>
        public bool ShowOnce
		{
			get
			{
					return this.showOnce;
			}
			set
			{
                this.CheckModify();
                if (this.showOnce != value)
                {
                    this.showOnce = value;
                    this.ChildChanged("ShowOnce");
                }
			}
		}

		/// <summary>
		/// Gets/sets whether the form should be considered required only once per product and user account.
		/// </summary>
        public bool ShowFirstTimeOnly
		{
			get
			{
				return this.showFirstTimeOnly;
			}
			set
			{
                this.CheckModify();
                if (this.showFirstTimeOnly != value)
                {
                    this.showFirstTimeOnly = value;
                    this.ChildChanged("ShowFirstTimeOnly");
                }
			}
		}


		/// <summary>
		/// Gets/sets the simple form that is associated with the limit.
		/// </summary>
        public string SplashResource
		{
			get
			{
				return this.splashResource;
			}
			set
			{
                this.CheckModify();
                if (this.splashResource != value)
                {
                    // The resource text is parsed before assignment, so if parsing throws, the
                    // previous resource stays in place.
                    ResourceValidator.ParseFormResource(value, true);
                    this.splashResource = value;
                    this.ChildChanged("SplashResource");
                }
			}
		}

		/// <summary>
		/// Gets/sets how long to wait before the closed button becomes active, in milliseconds.
		/// </summary>
        public int ContinueDelay
		{
			get
			{
				return this.continueDelay;
			}
			set
			{
                this.CheckModify();
                // Negative delays are rejected; zero means no delay and is the default.
                ArgumentValidator.ThrowIfLess(value, 0, "ContinueDelay");
                if (this.continueDelay != value)
				{
					this.continueDelay = value;
                    this.ChildChanged("ContinueDelay");
                }
			}
		}
		#endregion Public Properties

		#region Limit Implementation
		/// <summary>
		/// Gets a description of the limit.
		/// </summary>
		public override string Description
		{
			get
			{
                return ResourceStrings.GetString("M_SplashLimitDescription");
			}
		}

		/// <summary>
		/// Returns the name of the limit.
		/// </summary>
		public override string Name
		{
			get
			{
				return "Splash";
			}
		}
        
		/// <summary>
		/// Indicates whether this limit impacts the user interface.
		/// </summary>
		public override bool IsGui
		{
			get
			{
				return true;
			}
		}
		/// <summary>
		/// Validates the limit.
		/// </summary>
		/// <param name="context">The context provided to the exception.</param>
		/// <returns>A boolean indicating whether the limit is in compliance.</returns>
		public override ValidationResult Validate(ValidationContext context)
		{
            return base.Validate(context);
		}
        
		/// <summary>
		/// Determines the state of the license for this limit.
		/// </summary>
		/// <param name="context">The validation context.</param>
		/// <returns>Returns the state of the feature.</returns>
		public override LimitStatus StateQuery(ValidationContext context)
		{
            return base.StateQuery(context);
		}

		/// <summary>
		/// Loads the license values from an XML node.
		/// </summary>
		protected override bool ReadFromXml(XmlReader reader)
		{
            // Load std attributes.
            this.splashResource = ValueConverter.RemovePath(reader.GetAttribute("splashResource"));
            // A missing delay attribute resets the value to zero rather than keeping an earlier
            // value.
            string attrib = reader.GetAttribute("continueDelay");
            if (attrib != null)
                this.continueDelay = ValueConverter.ParseInt(attrib);
            else
                this.continueDelay = 0;

            // showOnce stays true unless the attribute is exactly "false", and showFirstTimeOnly
            // is set only by exactly "true", mirroring what WriteToXml emits.
            this.showOnce = reader.GetAttribute("showOnce") != "false";
            this.showFirstTimeOnly = reader.GetAttribute("showFirstTimeOnly") == "true";
            
			// The base reads its own part first; only if that succeeds are nested child limits
			// loaded.
			if (!base.ReadFromXml(reader))
				return false;
			return this.ReadChildLimits(reader);
		}

		/// <summary>
		/// Saves the license values to an XML node.
		/// </summary>
		protected override bool WriteToXml(XmlWriter writer, SaveMode type)
		{
		    // Save the proper attributes. 
            if (this.splashResource != null)
                writer.WriteAttributeString("splashResource", ValueConverter.AddPath(this.splashResource));
            // Only a positive delay is written, matching the zero default on load.
            if (this.continueDelay > 0)
                writer.WriteAttributeString("continueDelay", this.continueDelay.ToString());
            if (!this.showOnce)
                writer.WriteAttributeString("showOnce", "false");
            if (this.showFirstTimeOnly)
                writer.WriteAttributeString("showFirstTimeOnly", "true");

			// The base then writes its own attributes and content after these.
			return base.WriteToXml (writer, type);
		}
		#endregion Limit Implementation
	}
}
