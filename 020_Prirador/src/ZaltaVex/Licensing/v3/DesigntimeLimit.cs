/*
 * Decides whether code is running at design time. That is true when the context says so, or, when
 * host names are configured, when the entry assembly's file name matches one of them. With
 * DotNetCommandIsHost on, it also matches several .NET command-line compilers and tools.
 * DesigntimeLimit passes only in that case and reports itself Hidden otherwise. Host names
 * round-trip as Host child elements read alongside nested Limit elements, and changes to the
 * collection are forwarded as HostNames changes.
 */
using System;
using System.Xml;
using System.ComponentModel;
using System.IO;
using System.Reflection;

namespace ZaltaVex.Licensing.v3
{
    [Serializable]
    internal abstract class DesigntimeOrRuntimeLimit : Limit
    {
        readonly StringCollection _HostNames;
        /// <summary>
        /// Defaults to true; only the false value is written to XML, and reading treats anything
        /// but "false" as true.
        /// </summary>
        bool _DotNetIsHost = true;

        protected DesigntimeOrRuntimeLimit()
        {
            _HostNames = new StringCollection();
            _HostNames.Changed += new CollectionChangedHandler(_HostNames_Changed);
        }

        void _HostNames_Changed(object sender, CollectionChangedEventArgs e)
        {
            base.Changed(sender, "HostNames", e);
        }

        public StringCollection HostNames
        {
            get { return _HostNames; }
        }

        public bool DotNetCommandIsHost
        {
            get { return _DotNetIsHost; }
            set
            {
                AssertNotReadOnly();
                if (_DotNetIsHost != value)
                {
                    _DotNetIsHost = value;
                    Changed("DotNetCommandIsHost");
                }
            }
        }

        protected bool IsDesigntime(LicenseValidationContext context)
        {
            if (context.UsageMode == LicenseUsageMode.Designtime)
                return true;

            // With no hosts configured, only the context's usage mode counts, and the
            // compiler-name check is skipped too.
            if (_HostNames.Count <= 0)
                return false;

            Assembly entryAssembly = Assembly.GetEntryAssembly();
            // GetEntryAssembly returns null when the AppDomain was not started from a managed
            // executable, and that case counts as not design time.
            if (entryAssembly == null)
                return false;

            // For example, an entry assembly at C:\tools\csc.exe yields "csc".
            string processName = Path.GetFileNameWithoutExtension(entryAssembly.Location);
            if (processName == null)
                return false;

            if (_DotNetIsHost)
            {
                // Case-insensitive comparison against the fixed tool names.
                if (String.Compare(processName, "csc", true) == 0
                    || String.Compare(processName, "al", true) == 0
                    || String.Compare(processName, "vbc", true) == 0
                    || String.Compare(processName, "lc", true) == 0
                    || String.Compare(processName, "ilasm", true) == 0
                    || String.Compare(processName, "jsc", true) == 0)
                    return true;
            }

            foreach (string host in _HostNames)
            {
                if (String.Compare(host, processName, true) == 0)
                    return true;
                // A host ending in ".exe" is compared over the process name's length, so
                // "Designer.exe" matches a process named "Designer".
                if (host.Length > 4 && String.Compare(host, host.Length - 4, ".exe", 0, 4, true) == 0 && String.Compare(host, 0, processName, 0, processName.Length, true) == 0)
                    return true;
            }
            return false;
        }

        protected override bool ReadXmlAttributes(XmlReader reader)
        {
            _DotNetIsHost = reader.GetAttribute("dotNetCommandIsHost") != "false";

            StringCollection hostNames = _HostNames;
            // Cleared first, so reading replaces the host list instead of appending to it.
            hostNames.Clear();
            if (reader.IsEmptyElement)
            {
                // An empty element has no children; consuming it leaves the reader after this
                // limit.
                reader.Read();
                return true;
            }

            // Steps into the children and loops until the end element, which the break consumes.
            reader.Read();
            while (!reader.EOF)
            {
                if (!reader.IsStartElement())
                {
                    reader.Read();
                    break;
                }

                switch (reader.Name)
                {
                    case "Host":
                        // A malformed Host element aborts the whole read.
                        if (!hostNames.ReadFrom(reader, null, "Host", "name", false))
                            return false;
                        break;

                    case "Limit":
                        if (!ReadLimitFrom(reader))
                            return false;
                        break;

                    default:
                        // Unknown elements are skipped together with their subtrees.
                        reader.Skip();
                        break;
                }
            }
            return true;
        }

        protected override bool WriteXmlAttributes(XmlWriter writer, LicenseSerializationContext limitGroup)
        {
            if (!_DotNetIsHost)
                writer.WriteAttributeString("dotNetCommandIsHost", "false");
            // Each host is written as a Host element with a name attribute, the same shape the
            // reader expects.
            _HostNames.WriteTo(writer, null, "Host", "name");
            return true;
        }

        protected internal override void ResetState()
        {
            base.ResetState();
            // Also resets the host collection's own state along with the base state.
            _HostNames.ResetState();
        }
    }

    /// <summary>
    /// A limit that passes only at design time or when running inside one of the configured host processes.
    /// </summary>
    [Serializable]
    internal class DesigntimeLimit : DesigntimeOrRuntimeLimit
    {
        public DesigntimeLimit()
        { }

        public override string Description
        {
            get { return LicenseMessages.Get("M_DesigntimeLimitDescription"); }
        }

        public override string Name
        {
            get { return "Designtime"; }
        }

        public override ValidationResult Validate(LicenseValidationContext context)
        {
            if (IsDesigntime(context))
                return base.Validate(context);
            return context.AddError("E_DesigntimeOnly", this, null, ErrorSeverity.Low);
        }

        public override ExtensionState GetLicenseState(LicenseValidationContext context)
        {
            // Outside design time the limit is hidden rather than reported as cancelled.
            if (!IsDesigntime(context))
                return ExtensionState.Hidden;
            return base.GetLicenseState(context);
        }
    }
}
