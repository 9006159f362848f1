/*
 * Restricts a license by the kind of process it runs in. DetermineServiceType sorts the current
 * process into one ServiceTypes value: first by matching its executable name against ServiceNames,
 * then by the web and service flags of the license context. CheckServiceAllowed tests that value
 * against the Allowed flags and can report an error whose wording depends on how Allowed is set.
 * Validate reports errors and Peek stays silent, and both go on to the base class only when the
 * check passes. Allowed is saved as an integer attribute and the names as Service child elements.
 */
using LicenseContext = ZaltaVex.Licensing.v3.SecureLicenseContext;
using ExpirationHandler = ZaltaVex.Licensing.v3.CollectionEventHandler;
using ActivationHandler = ZaltaVex.Licensing.v3.ChangeEventHandler;
using ActivationEventArgs = ZaltaVex.Licensing.v3.ChangeEventArgs;
using ChangedEventArgs = ZaltaVex.Licensing.v3.CollectionEventArgs;
using LicenseValidator = ZaltaVex.Licensing.v3.SecureLicenseManager;
using ExtensionForm = ZaltaVex.Licensing.v3.AsyncValidationRequest;
namespace ZaltaVex.Licensing.v3
{
    using System;
    using System.IO;
    using System.Reflection;
    using System.Xml;

    [Serializable]
    public class ServiceLimit : Limit
    {
        /// <summary>
        /// Process names that count as Custom; edits are passed on as collection changes under the
        /// name "ServiceNames".
        /// </summary>
        private StringCollection serviceNames;
        /// <summary>
        /// Flag set tested with a bitwise AND, so a process passes when its detected type matches
        /// any flag set here.
        /// </summary>
        private ServiceTypes allowed;

        public ServiceLimit()
        {
            this.serviceNames = new StringCollection();
            this.serviceNames.Changed += new ExpirationHandler(this.OnServiceNamesChanged);
        }

        private void OnServiceNamesChanged(object sender, ChangedEventArgs e)
        {
            this.OnCollectionChanged(sender, "ServiceNames", e);
        }

        public StringCollection ServiceNames
        {
            get
            {
                return this.serviceNames;
            }
        }

        public ServiceTypes Allowed
        {
            get
            {
                return this.allowed;
            }
            set
            {
                this.AssertNotReadOnly();
                if (this.allowed != value)
                {
                    this.allowed = value;
                    this.OnChanged("Allowed");
                }
            }
        }

        public override string Description
        {
            get
            {
                return SR.GetString("M_ServiceLimitDescription", new object[0]);
            }
        }

        public override string Name
        {
            get
            {
                return "Service";
            }
        }

        public override string SummaryText
        {
            get
            {
                return this.Allowed.ToString();
            }
        }

        /// <summary>
        /// Returns one ServiceTypes value. A match on a name in ServiceNames wins over the context
        /// flags, and a service request is checked before a web request.
        /// </summary>
        protected ServiceTypes DetermineServiceType(LicenseContext context)
        {
            if (this.serviceNames.Count > 0)
            {
                string processName = null;
                // GetEntryAssembly can return null, for example when the process was started from
                // unmanaged code, so the first command-line argument is the fallback source of the
                // process name.
                Assembly entryAssembly = Assembly.GetEntryAssembly();
                if (entryAssembly != null)
                {
                    processName = Path.GetFileNameWithoutExtension(entryAssembly.Location);
                }
                if ((processName == null) || (processName.Length == 0))
                {
                    try
                    {
                        processName = Environment.GetCommandLineArgs()[0];
                        // An empty first argument counts as no name; an exception while reading
                        // the command line is swallowed.
                        if ((processName != null) && (processName.Length == 0))
                        {
                            processName = null;
                        }
                        else
                        {
                            processName = Path.GetFileNameWithoutExtension(processName);
                        }
                    }
                    catch
                    {
                    }
                }
                if (processName != null)
                {
                    foreach (string serviceName in this.serviceNames)
                    {
                        // A name matches when it equals the process name ignoring case, or when it
                        // ends in ".exe" and begins with the process name; for example, "Host.exe"
                        // matches the process "Host".
                        if (string.Compare(serviceName, processName, true) == 0)
                        {
                            return ServiceTypes.Custom;
                        }
                        if (((serviceName.Length > 4) && (string.Compare(serviceName, serviceName.Length - 4, ".exe", 0, 4, true) == 0)) && (string.Compare(serviceName, 0, processName, 0, processName.Length, true) == 0))
                        {
                            return ServiceTypes.Custom;
                        }
                    }
                }
            }
            // With no name match the context decides: a service request gives NTService, a web
            // request with an HttpContext gives WebServer and one without gives XmlWebService, and
            // everything else gives NotService.
            if (context.IsServiceRequest)
            {
                return ServiceTypes.NTService;
            }
            if (context.IsWebRequest)
            {
                if (context.GetHttpContext() != null)
                {
                    return ServiceTypes.WebServer;
                }
                return ServiceTypes.XmlWebService;
            }
            return ServiceTypes.NotService;
        }

        /// <summary>
        /// Passes when the detected type shares a bit with Allowed. On failure, an Allowed of
        /// exactly NotService reports that servers and services are barred. An Allowed with no
        /// NotService bit reports that only the listed service types may run. Any other mix reports
        /// a general mismatch.
        /// </summary>
        protected bool CheckServiceAllowed(LicenseContext context, bool reportErrors)
        {
            ServiceTypes serviceType = this.DetermineServiceType(context);
            if ((serviceType & this.allowed) != 0)
            {
                return true;
            }
            if (reportErrors)
            {
                if (this.allowed == ServiceTypes.NotService)
                {
                    context.ReportError("E_CannotUseOnServerOrService", this, new object[0]);
                }
                else if ((this.allowed & ServiceTypes.NotService) == 0)
                {
                    context.ReportError("E_MustUseOnServerOrService", this, new object[] { Toolbox.ToDisplayString(this.allowed, null) });
                }
                else
                {
                    context.ReportError("E_ServerOrServiceMismatch", this, new object[0]);
                }
            }
            return false;
        }

        public override ValidationResult Validate(LicenseContext context)
        {
            if (this.CheckServiceAllowed(context, true))
            {
                return base.Validate(context);
            }
            return ValidationResult.Invalid;
        }

        public override PeekResult Peek(LicenseContext context)
        {
            if (!this.CheckServiceAllowed(context, false))
            {
                return PeekResult.Invalid;
            }
            return base.Peek(context);
        }

        /// <summary>
        /// Writes Allowed as its integer value and leaves it out when it is zero; on read, a
        /// missing attribute sets Allowed to NotSet.
        /// </summary>
        protected override bool WriteToXml(XmlWriter writer, LicenseSaveType context)
        {
            if (this.allowed != 0)
            {
                writer.WriteAttributeString("allowed", ((int) this.allowed).ToString());
            }
            this.serviceNames.WriteToXml(writer, null, "Service", "name");
            return true;
        }

        protected override bool ReadFromXml(System.Xml.XmlReader reader)
        {
            this.serviceNames.Clear();
            string allowedValue = reader.GetAttribute("allowed");
            if (allowedValue != null)
            {
                this.allowed = (ServiceTypes) Toolbox.FastParseInt32(allowedValue);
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
            // Unknown child elements are skipped whole with Skip; the first node that is not a
            // start element is consumed and ends the element.
            while (!reader.EOF)
            {
                if (reader.IsStartElement())
                {
                    string elementName;
                    if ((elementName = reader.Name) != null)
                    {
                        switch (elementName)
                        {
                            case "Service":
                                if (!this.serviceNames.ReadFromXml(reader, null, "Service", "name", false))
                                {
                                    return false;
                                }
                                continue;

                            case "Limit":
                                if (!base.ReadChildLimit(reader))
                                {
                                    return false;
                                }
                                continue;
                        }
                    }
                    reader.Skip();
                    continue;
                }
                reader.Read();
                break;
            }
            return true;
        }
    }
}
