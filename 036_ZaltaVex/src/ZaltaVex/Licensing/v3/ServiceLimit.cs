/*
 * Limits where licensed code may run by comparing the kind of host process with an allowed set of
 * ServiceTypes flags. DetectServiceType classifies the process, first by matching its executable
 * name against ServiceNames and then by asking the ValidationContext. CheckServiceAllowed tests
 * that result against Allowed. Validate calls it with throwing on and Evaluate calls it with
 * throwing off. The XML form stores Allowed as an integer attribute and each name as a Service
 * element.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Reflection;
using System.IO;
using System.Xml;
using System.Security;
using System.Runtime.ConstrainedExecution;
using System.Web;

namespace ZaltaVex.Licensing.v3
{
#region ServiceLimit

    [Serializable()]
    internal class ServiceLimit : Limit
    {
        /// <summary>
        /// Executable names that mark this process as a Custom service.
        /// </summary>
        private StringCollection serviceNames;
        private ServiceTypes allowed;

        public ServiceLimit() 
        {
            serviceNames = new StringCollection();
            // Edits to the name list are reported as a change of the ServiceNames member.
            serviceNames.Changed += OnServiceNamesChanged;
        }

        private void OnServiceNamesChanged(object sender, CollectionChangedArgs e)
        {
            OnChanged(sender, "ServiceNames", e);
        }

        public StringCollection ServiceNames
        {
            get { return serviceNames; }
        }

        public ServiceTypes Allowed
        {
            get { return allowed; }
            set
            {
                AssertNotReadOnly();
                if (allowed != value)
                {
                    allowed = value;
                    OnChanged("Allowed");
                }
            }
        }

        public override string Description
        {
            get
            {
                return LocalizedStrings.GetString("M_ServiceLimitDescription");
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
                return allowed.ToString();
            }
        }

        protected ServiceTypes DetectServiceType(ValidationContext context)
        {
            if (serviceNames.Count > 0)
            {
                // The entry assembly's file name is used first; the first command-line argument is
                // the fallback when there is no entry assembly or its name is empty.
                Assembly assembly = Assembly.GetEntryAssembly();
                string name = null;
                if (assembly != null)
                    name = Path.GetFileNameWithoutExtension(assembly.Location);
                if ((name == null) || (name.Length == 0))
                {
                    try
                    {
                        name = Environment.GetCommandLineArgs()[0];
                        // An empty argument sets name to null, which skips name matching; an
                        // exception leaves name as it was.
                        if ((name != null) && (name.Length == 0))
                            name = null;
                        else
                            name = Path.GetFileNameWithoutExtension(name);
                    }
                    catch
                    {
                    }
                }
                if (name != null)
                    foreach (string serviceName in serviceNames)
                    {
                        // A name matches ignoring case, either exactly or as the start of an entry
                        // ending in .exe. For example, process MyApp matches both MyApp and
                        // MyApp.exe, because only the first name.Length characters of the entry
                        // are compared.
                        if (string.Compare(serviceName, name, true) == 0)
                            return ServiceTypes.Custom;
                        else if (serviceName.Length > 4 && 0 == string.Compare(serviceName, serviceName.Length - 4, ".exe", 0, 4, true) && 
                            0 == string.Compare(serviceName, 0, name, 0, name.Length, true))
                            return ServiceTypes.Custom;
                    }
            }
            // Without a name match the context decides: IsUIService gives NTService, a web service
            // with an HTTP context gives WebServer, and a web service without one gives
            // XmlWebService.
            if (context.IsUIService)
                return ServiceTypes.NTService;
            else if (context.IsWebService)
            {
                if (context.GetHttpContext() != null)
                    return ServiceTypes.WebServer;
                else
                    return ServiceTypes.XmlWebService;
            }
            return ServiceTypes.NotService;
        }

        protected bool CheckServiceAllowed(ValidationContext context, bool throwException)
        {
            ServiceTypes type = DetectServiceType(context);

            // Allowed is a flag set, so any shared bit passes; e.g. a detected WebServer passes
            // whenever WebServer is among the allowed flags.
            if ((type & allowed) != 0)
                return true;

            if (throwException)
            {
                // The error depends on Allowed: exactly NotService, no NotService bit (the message
                // includes the allowed set), or a mix.
                if (allowed == ServiceTypes.NotService)
                    context.Throw("E_CannotUseOnServerOrService", this);
                else if ((allowed & ServiceTypes.NotService) == 0)
                    context.Throw("E_MustUseOnServerOrService", this, VersionNumberParser.ToInvariantString(allowed, null));
                else
                    context.Throw("E_ServerOrServiceMismatch", this);
            }

            return false;
        }

        public override ValidationResult Validate(ValidationContext context)
        {
            if (CheckServiceAllowed(context, true))
                return base.Validate(context);
            return ValidationResult.Invalid;
        }

        public override EvaluationResult Evaluate(ValidationContext context)
        {
            if (!CheckServiceAllowed(context, false))
                return EvaluationResult.Denied;
            return base.Evaluate(context);
        }

        protected override bool WriteXml(XmlWriter writer, SerializationContext importance)
        {
            // Zero is not written, and ReadXml turns a missing attribute into NotSet.
            if (allowed != 0)
                writer.WriteAttributeString("allowed", ((int)allowed).ToString());
            serviceNames.WriteXml(writer, null, "Service", "name");
            return true;
        }

        protected override bool ReadXml(XmlReader reader)
        {
            // The name list is cleared first so that names read from XML replace any earlier ones
            // instead of adding to them.
            serviceNames.Clear();
            string v = reader.GetAttribute("allowed");
            if (v != null)
                allowed = (ServiceTypes)VersionNumberParser.ParseInt(v);
            else
                allowed = ServiceTypes.NotSet;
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
                            if (serviceNames.ReadXml(reader, null, "Service", "name", false))
                                continue;
                            return false;

                        case "Limit":
                            if (ReadChildLimit(reader))
                                continue;
                            return false;
                        default:
                            // Unknown elements are skipped whole, including their children.
                            reader.Skip();
                            continue;
                    }
                }
                reader.Read();
                break;
            }
            return true;
        }
    }
#endregion

}
