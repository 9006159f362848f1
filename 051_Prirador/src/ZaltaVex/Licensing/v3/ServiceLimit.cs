using System;
using System.Xml;

namespace ZaltaVex.Licensing.v3
{
    /// <summary>
    /// A limit that checks whether the current software is running as an NT service, Web Service, or ASP.NET
    /// </summary>
	[Serializable()]
    internal class ServiceLimit : Limit
    {
        private StringCollection _serviceNames = null;
        private ServiceTypes _allowed;
 
        /// <summary>
        /// Initializes a new instance of the Service limit
        /// </summary>
        public ServiceLimit() : base() {
            _serviceNames = new StringCollection();
			_serviceNames.Changed += new ʒ(OnCollectionChanged);
        }

		private void OnCollectionChanged(object sender, ʓ e) {
			this.ɐ(sender, "ServiceNames", e);
		}

        /// <summary>
        /// Lists the named Windows Services that will be allowed when the Allowed property of
        /// the limit object is set to Custom
        /// </summary>
        public StringCollection ServiceNames
        {
            get { return _serviceNames; }
        }

        /// <summary>
        /// Specifies the type of process that will activate the license
        /// </summary>
        /// <remarks>This may be one or more of the <see cref="ServiceTypes"/> flag values.</remarks>
        public ServiceTypes Allowed
        {
            get { return _allowed; }
            set
            {
                this.ɝ();
                if (_allowed != value)
                {
                    _allowed = value;
                    this.ɑ("Allowed");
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
                return ʊ.ɐ("M_ServiceLimitDescription");
            }
        }

        /// <summary>
        /// Gets the name of the limit
        /// </summary>
        /// <value>A value equal to 'Service'</value>
        public override string Name
        {
            get { return "Service"; }
        }

        /// <summary>
        /// Gets summary text for the limit
        /// </summary>
        /// <value>The name of the <see cref="ServiceTypes"/> value that specifies the types of services allowed</value>
        public override string SummaryText
        {
            get { return _allowed.ToString(); }
        }

        /// <summary>
        /// Custom is reported only when ServiceNames is non-empty and the process name matches an
        /// entry. Otherwise the result comes from the context, and the NT service check wins over
        /// the web checks.
        /// </summary>
        protected ServiceTypes GetServiceType(ɚ context)
        {
            if (_serviceNames.Count > 0) {
                System.Reflection.Assembly asm = System.Reflection.Assembly.GetEntryAssembly();
                string serviceName = null;
                // The process name is the entry assembly file name without extension;
                // "C:\svc\Agent.exe" gives "Agent".
                if ( asm != null ) serviceName = System.IO.Path.GetFileNameWithoutExtension(asm.Location);
                // GetEntryAssembly is null in processes started by unmanaged code, such as ASP.NET
                // hosting. In that case the first command-line argument is used instead.
                if ( serviceName == null || serviceName.Length == 0 )
                {
                    try
                    {
			            serviceName = System.Environment.GetCommandLineArgs()[0];
				        // An empty argument becomes null, so no name can match. A failure leaves
				        // serviceName unchanged.
				        if ( serviceName != null && serviceName.Length == 0 ) serviceName = null;
				        else
                        {
                            serviceName = System.IO.Path.GetFileNameWithoutExtension(serviceName);
                        }
                    }
                    catch
                    {
                    }
                }

                if (serviceName != null) {
                    foreach (string name in this._serviceNames)
                    {
                        // Matching ignores case. It accepts an exact name, or a listed name ending
                        // in ".exe" whose first serviceName.Length characters equal the process
                        // name; "Agent.exe" matches "Agent".
                        if (String.Compare(name, serviceName, true) == 0)
                        {
                            return ServiceTypes.Custom;
                        }
                        else if (name.Length > 4 && String.Compare(name, name.Length - 4, ".exe", 0, 4, true) == 0 && String.Compare(name, 0, serviceName, 0, serviceName.Length, true) == 0)
                        {
                            return ServiceTypes.Custom;
                        }
                    }
                }
            }

            if (context.j_)
            {
                return ServiceTypes.NTService;
            }
            else if (context.h_)
            {
                if (context.ɘ() != null) return ServiceTypes.WebServer;
                else return ServiceTypes.XmlWebService;
            }
            else
            {
				return ServiceTypes.NotService;
            }
        }

		protected bool IsServiceAllowed(ɚ context, bool reportErrors) {
			// Allowed is a flags value, so any shared bit passes.
			if ((this.GetServiceType(context) & this._allowed) != 0) {
				return true;
			}
			else if (reportErrors) {
				// The error names the mismatch. If only NotService is allowed, service use is
				// refused. If NotService is not among the allowed types, the allowed types are
				// listed. Any other combination reports a general mismatch.
				if (this._allowed == ServiceTypes.NotService) {
					context.ɢ("E_CannotUseOnServerOrService", this);
				}
				else if ((this._allowed & ServiceTypes.NotService) == 0) {
					context.ɢ("E_MustUseOnServerOrService", this, ZaltaVex.Licensing.v3.ʍ.ɬ(this._allowed, null));
				}
				else {
					context.ɢ("E_ServerOrServiceMismatch", this);
				}
			}
			return false;
		}

		/// <summary>
        /// Determines whether the limit is valid for software running at that moment
        /// </summary>
        /// <param name="context">Stores information about the current usage context of the software</param>
        /// <returns>One of the <see cref="ValidationResult"/> values</returns>
        public override ValidationResult Validate(ɚ context)
        {
			if (this.IsServiceAllowed(context, true)) {
				return base.Validate(context);
            }
			return ValidationResult.Invalid;
        }

        public override ɶ ɧ(ɚ context)
        {
			// The same test is made without reporting errors.
			if (!this.IsServiceAllowed(context, false)) {
                return ɶ.ɑ;
            }
			return base.ɧ(context);
        }

        /// <summary>
        /// Serializes the limit to an XML writer
        /// </summary>
        /// <param name="xmlWriter">The XML writer</param>
        /// <param name="target">Specifies the serialization target</param>
        protected override bool ɥ(System.Xml.XmlWriter xmlWriter, ɘ target)
        {
            // Allowed is stored as an integer and omitted when zero. On read, a missing attribute
            // becomes NotSet.
            if (_allowed != 0) xmlWriter.WriteAttributeString("allowed", ((int)this._allowed).ToString());

            _serviceNames.ɘ(xmlWriter, null, "Service", "name");
            
            return true;
        }

        /// <summary>
        /// Deserializes a limit from an XML reader
        /// </summary>
        /// <param name="xmlReader">The XML reader containing the already-opened &lt;Limit&gt; tag</param>
        /// <returns><c>True</c> if the limit was read successfully; otherwise <c>False</c></returns>
        protected override bool ɦ(System.Xml.XmlReader xmlReader)
        {
            // The names are cleared so that reading again does not append to old entries.
            _serviceNames.Clear();

            string allowed = xmlReader.GetAttribute("allowed");
            if (allowed != null) {
                _allowed = (ServiceTypes)ʍ.ɫ(allowed);
            }
			else {
				_allowed = ServiceTypes.NotSet;
			}

			if (xmlReader.IsEmptyElement) {
				xmlReader.Read();
				return true;
			}
			xmlReader.Read();
			while (!xmlReader.EOF) {
				if (xmlReader.IsStartElement()) {
					switch (xmlReader.Name) {
						case "Service":
							if (!_serviceNames.ə(xmlReader, null, "Service", "name", false)) return false;
							break;
						case "Limit":
							if (!this.ɚ(xmlReader)) return false;
							break;
						default:
							// Unknown elements are skipped whole, together with their children.
							xmlReader.Skip();
							break;
					}
				}
				else {
					xmlReader.Read();
					break;
				}
			}
			
            return true;
        }
    }
}
