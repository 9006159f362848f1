/*
 * Restricts the kind of host process a license may run in. CalculateServiceType classifies the
 * current process as one ServiceTypes flag: Custom when the executable name matches ServiceNames,
 * NTService for a sandboxed app domain, WebServer or XmlWebService when there is an HTTP context,
 * and NotService otherwise. CheckServiceType passes when that flag shares a bit with Allowed.
 * Validate uses it with error messages, while CouldBeGranted uses it silently as a quick
 * pre-check. Allowed is saved as an integer attribute and the names as Service child elements.
 */
namespace ZaltaVex.Licensing.v3
{
    using System;
    using System.ComponentModel;
    using System.IO;
    using System.Reflection;
    using System.Xml;

    /// <summary>
    /// Represents a Service Limit.
    /// </summary>
    [Serializable]
    internal class ServiceLimit : Limit
    {
        /// <summary>
        /// Executable names, compared ignoring case, that make the process count as Custom.
        /// </summary>
        private StringCollection serviceNames;
        /// <summary>
        /// Flag set of permitted host kinds; the classified kind must share at least one bit with
        /// it.
        /// </summary>
        private ServiceTypes allowed;

        /// <summary>
        /// Initializes a new instance of the <see cref="ServiceLimit"/> class.
        /// </summary>
        public ServiceLimit()
        {
            this.serviceNames = new StringCollection();
            // Forwards edits to the names collection as changes to "ServiceNames".
            this.serviceNames.Changed += new FeatureEventHandler(this.ServiceNames_Changed);
        }

        private void ServiceNames_Changed(object sender, CollectionChangeArgs e)
        {
            this.OnItemChanged(sender, "ServiceNames", e);
        }

        /// <summary>
        /// Gets a collection of names.
        /// </summary>
        /// <remarks>
        /// <para>The <see cref="ServiceLimit"/> will evaluate to be Custom if
        /// the .EXE filename matches (not case-sensitive) one of these names.</para>
        /// <para>This is useful if the license is being deployed with a server
        /// application that can be a Service or a Console application.</para>
        /// </remarks>
        public StringCollection ServiceNames
        {
            get { return this.serviceNames; }
        }

        /// <summary>
        /// Gets or sets the allowed service types.
        /// </summary>
        /// <remarks>
        /// <para>Because this is a flag enum, you can specify any combination of allowed
        /// service options, for example setting the value to
        /// <c>ServiceTypes.XmlWebService | ServiceTypes.WebServer</c> means that the
        /// licensed application can only work with those two service types.</para>
        /// </remarks>
        public ServiceTypes Allowed
        {
            get { return this.allowed; }
            set
            {
                this.EnsureMutable();

                if (this.allowed != value)
                {
                    this.allowed = value;
                    this.OnItemChanged("Allowed");
                }
            }
        }

        /// <summary>
        /// Returns the description for this <see cref="Limit"/> type.
        /// </summary>
        public override string Description
        {
            get
            {
                return LicenseLog.Format("M_ServiceLimitDescription", new object[0]);
            }
        }

        /// <summary>
        /// Returns the name for this <see cref="Limit"/> type.
        /// </summary>
        public override string Name
        {
            get
            {
                return "Service";
            }
        }

        /// <summary>
        /// Gets a text description of this <see cref="Limit"/>.
        /// </summary>
        public override string SummaryText
        {
            get
            {
                return this.allowed.ToString();
            }
        }

        /// <summary>
        /// Returns exactly one flag. Name matching runs first and only when names are configured;
        /// then come the sandbox test and the HTTP test, in that order.
        /// </summary>
        protected ServiceTypes CalculateServiceType(LicenseContext2 context)
        {
            int count = this.serviceNames.Count;

            if (count > 0)
            {
                // GetEntryAssembly can return null, for example when the process was started from
                // unmanaged code, so the command line is used as a fallback.
                Assembly entryAssembly = Assembly.GetEntryAssembly();
                string assemblyName = null;

                if (entryAssembly != null)
                    assemblyName = Path.GetFileNameWithoutExtension(entryAssembly.Location);

                if (assemblyName == null || assemblyName.Length == 0)
                {
                    try
                    {
                        // The first command-line argument is the program path. Any exception is
                        // ignored and only leaves the name unset.
                        assemblyName = Environment.GetCommandLineArgs()[0];
                        // An empty path becomes null so that no name comparison takes place.
                        if (assemblyName != null && assemblyName.Length == 0)
                        {
                            assemblyName = null;
                        }
                        else
                        {
                            assemblyName = Path.GetFileNameWithoutExtension(assemblyName);
                        }
                    }
                    catch
                    {
                    }
                }

                // A configured name matches either when it equals the process name ignoring case,
                // or when it ends in ".exe" and its leading characters equal the process name. For
                // example, "MyServer.exe" matches a process named "MyServer" by comparing the
                // first 8 characters.
                if (assemblyName != null)
                    foreach (string s in this.serviceNames)
                        if (string.Compare(s, assemblyName, true) == 0)
                            return ServiceTypes.Custom;
                        else
                            if (s.Length > 4 && string.Compare(s, s.Length - 4, ".exe", 0, 4, true) == 0 && string.Compare(s, 0, assemblyName, 0, assemblyName.Length, true) == 0)
                            return ServiceTypes.Custom;
            }

            if (context.AppDomainSandboxed)
            {
                return ServiceTypes.NTService;
            }

            if (context.HasHttpContext)
            {
                // When GetWebService returns an object the result is WebServer; any other HTTP
                // context gives XmlWebService.
                if (context.GetWebService() != null)
                {
                    return ServiceTypes.WebServer;
                }

                return ServiceTypes.XmlWebService;
            }

            return ServiceTypes.NotService;
        }

        /// <summary>
        /// Bitwise AND of the classified flag with Allowed. For example, Allowed = XmlWebService |
        /// WebServer with a WebServer process gives a nonzero result and passes. With
        /// throwException false, a failure returns false without adding a message.
        /// </summary>
        protected bool CheckServiceType(LicenseContext2 context, bool throwException)
        {
            if (((int)this.CalculateServiceType(context) & (int)this.allowed) != 0)
                return true;

            if (!throwException)
                return false;

            // The message depends on Allowed. Exactly NotService gives "cannot use on server or
            // service". Without the NotService bit, the message lists the allowed types. Any other
            // mix reports a general mismatch.
            if (this.allowed == ServiceTypes.NotService)
                context.AddLicenseInvalidMessage("E_CannotUseOnServerOrService", this);
            else
                if ((this.allowed & ServiceTypes.NotService) == 0)
                context.AddLicenseInvalidMessage("E_MustUseOnServerOrService", this, XmlValueConverter.ConvertToString(this.allowed, null));
            else
                context.AddLicenseInvalidMessage("E_ServerOrServiceMismatch", this);

            return false;
        }

        /// <summary>
        /// This method is called when it is time for the <see cref="Limit"/>
        /// to validate itself.
        /// </summary>
        /// <param name="context"></param>
        /// <returns>Valid if the validation succeeded, or Invalid if it should not.</returns>
        public override ValidationResult Validate(LicenseContext2 context)
        {
            if (!this.CheckServiceType(context, true))
                return ValidationResult.Invalid;

            return base.Validate(context);
        }

        /// <summary>
        /// Method that does quick checks to see if the <see cref="Limit"/>
        /// might not be granted.
        /// </summary>
        /// <param name="context"></param>
        /// <returns>NotValid if it certainly will not be granted, otherwise
        /// the base result.</returns>
        public override RetryPolicy CouldBeGranted(LicenseContext2 context)
        {
            // Passes false so this pre-check adds no invalid-license messages.
            if (!this.CheckServiceType(context, false))
                return RetryPolicy.NotValid;

            return base.CouldBeGranted(context);
        }

        /// <summary>
        /// Saves this <see cref="Limit"/> to the specified XML stream.
        /// </summary>
        /// <param name="writer"></param>
        /// <param name="filter"></param>
        protected override bool OnSaveXml(XmlWriter writer, SyncState filter)
        {
            // Allowed is written as its integer value and omitted when zero. A missing attribute
            // is read back as NotSet.
            if ((int)this.allowed != 0)
            {
                writer.WriteAttributeString("allowed", ((int)this.allowed).ToString());
            }

            // Names are written as Service elements with a name attribute, the same names
            // OnLoadXml passes when reading them back.
            this.serviceNames.SaveXml(writer, null, "Service", "name");

            return true;
        }

        /// <summary>
        /// Reconstitutes this <see cref="Limit"/> from an XML stream.
        /// </summary>
        /// <param name="reader"></param>
        protected override bool OnLoadXml(XmlReader reader)
        {
            // Cleared first so that loading replaces the names instead of adding to them.
            serviceNames.Clear();

            string s = reader.GetAttribute("allowed");
            if (s != null)
            {
                // The saved integer is cast straight back to the flag enum.
                this.allowed = (ServiceTypes)XmlValueConverter.ParseInt32(s);
            }
            else
            {
                this.allowed = ServiceTypes.NotSet;
            }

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
                        case "Service":
                            if (!this.serviceNames.LoadXml(reader, null, "Service", "name", false))
                            {
                                return false;
                            }
                            break;

                        case "Limit":
                            if (!this.OnLoadBase(reader))
                                return false;
                            break;
                        default:
                            // Skip passes over an unknown element along with all of its children.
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
    }
}
