using System;
using System.Xml;

namespace ZaltaVex.Licensing.v3
{
	/// <summary>
	/// A limit that lets you display a custom splash screen in case all of the other limits fail during validation
	/// </summary>
    [Serializable()]
    internal class SplashLimit : SuperFormLimit
    {
        private bool _showFirstTimeOnly;
        private string _splashResource;
        private int _delayContinue;
        /// <summary>
        /// Defaults to true. Any stored value other than "false", including a missing attribute,
        /// reads back as true, so the writer emits only "false".
        /// </summary>
        private bool _showOnce = true;
 
        /// <summary>
        /// Initializes a new instance of the Splash limit
        /// </summary>
        public SplashLimit() : base() {
        }

        /// <summary>
        /// Gets or sets whether to allow the Continue button to be clicked only after the delay has passed
        /// </summary>
        /// <value><c>True</c> to indicate that the delay should only be done the first time the Splash limit is invalid.  Otherwise, if <c>False</c>,
        /// the delay will happen each time the limit in invalid.</value>
        public bool ShowOnce
        {
            get { return this._showOnce; }
            set
            {
                this.ɝ();
                if (this._showOnce != value)
                {
                    this._showOnce = value;
                    this.ɑ("ShowOnce");
                }
            }
        }

        /// <summary>
        /// Gets or sets whether the limit should display its page only the first time it is invalid
        /// </summary>
        /// <value><c>True</c> if the limit should only show the page on the first invalid check.  Otherwise, if <c>False</c>, the page will
        /// be shown each time the limit is invalid.</value>
        public bool ShowFirstTimeOnly {
			get { return this._showFirstTimeOnly; }
			set {
				this.ɝ();
				if ( this._showFirstTimeOnly != value ) {
					this._showFirstTimeOnly = value;
					this.ɑ("ShowFirstTimeOnly");
				}
			}
		}

		/// <summary>
        /// Gets or sets the filename to display in response to the Splash limit failing validation
		/// </summary>
		/// <value>The file you want to display.  This can be a filename, or it can be a URL to an online resource.</value>
		/// <example>mysplash.htm, http://mycompany.example/limitfailed.aspx</example>
		/// <overloads>This can be an HTML page to display or a URL to navigate to.</overloads>
		public string SplashResource {
			get { return this._splashResource; }
			set {
				this.ɝ();
				if ( this._splashResource != value ) {
					ʈ.ɠ(value, true);
					this._splashResource = value;
					this.ɑ("SplashResource");
				}
			}
		}

        /// <summary>
        /// Gets or sets the length of time that the system should wait before allowing the Continue button to be clicked
        /// </summary>
		/// <value>The delay that must pass between when the invalid page is first displayed, and when the Continue button can be clicked</value>
		public int ContinueDelay {
			get { return this._delayContinue; }
			set {
				this.ɝ();
				ɽ.ɕ(value, 0, "ContinueDelay");
				if ( this._delayContinue != value ) {
					this._delayContinue = value;
					this.ɑ("ContinueDelay");
				}
			}
		}

        /// <summary>
        /// Gets a human-friendly description of the limit
        /// </summary>
        public override string Description
        {
            get
            {
                return ʊ.ɐ("M_SplashLimitDescription");
            }
        }

        /// <summary>
        /// Gets the name of the limit
        /// </summary>
        /// <value>A value equal to 'Splash'</value>
        public override string Name
        {
            get { return "Splash"; }
        }

        /// <summary>
        /// Gets a value indicating whether the limit uses HTML/Windows Forms
        /// </summary>
        public override bool IsGui
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Determines whether the limit is valid for software running at that moment
        /// </summary>
        /// <param name="context">Stores information about the current usage context of the software</param>
        /// <returns>One of the <see cref="ValidationResult"/> values</returns>
        public override ValidationResult Validate(ɚ context)
        {
            return base.Validate(context);
        }

        public override ɶ ɧ(ɚ context)
        {
            return base.ɧ(context);
        }

        /// <summary>
        /// Deserializes a limit from an XML reader
        /// </summary>
        /// <param name="xmlReader">The XML reader containing the already-opened &lt;Limit&gt; tag</param>
        protected override bool ɦ(System.Xml.XmlReader xmlReader)
        {
            // Every attribute is read first, while the reader is on the <Limit> start tag, because
            // GetAttribute only sees the current element. The resource is decoded with ʍ.ɮ, which
            // must stay paired with ʍ.ɭ in ɥ.
            this._splashResource = ʍ.ɮ(xmlReader.GetAttribute("splashResource"));
            string del = xmlReader.GetAttribute("continueDelay");
            if (del != null)
            {
                // A missing continueDelay means 0. The writer omits values that are not positive.
                this._delayContinue = ʍ.ɫ(del);
            }
            else
            {
                this._delayContinue = 0;
            }

            this._showOnce = xmlReader.GetAttribute("showOnce") != "false";
            // Only the exact text "true" enables showFirstTimeOnly.
            this._showFirstTimeOnly = xmlReader.GetAttribute("showFirstTimeOnly") == "true";

            if (!base.ɦ(xmlReader))
            {
                return false;
            }

            return ɛ(xmlReader);
        }

        /// <summary>
        /// Serializes the limit to an XML writer
        /// </summary>
        /// <param name="xmlWriter">The XML writer</param>
        /// <param name="target">Specifies the serialization target</param>
        protected override bool ɥ(System.Xml.XmlWriter xmlWriter, ɘ target)
        {
            if (this._splashResource != null)
            {
                xmlWriter.WriteAttributeString("splashResource", ʍ.ɭ(this._splashResource));
            }
            if (this._delayContinue > 0)
            {
                xmlWriter.WriteAttributeString("continueDelay", this._delayContinue.ToString());
            }
            if (!this._showOnce)
            {
                xmlWriter.WriteAttributeString("showOnce", "false");
            }
            if (this._showFirstTimeOnly)
            {
                xmlWriter.WriteAttributeString("showFirstTimeOnly", "true");
            }
            // This class's attributes are written before base.ɥ, since XmlWriter accepts
            // attributes only before any child content.
            return base.ɥ(xmlWriter, target);
        }
    }
}
