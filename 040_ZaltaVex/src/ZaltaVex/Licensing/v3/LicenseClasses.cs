#pragma warning disable 1591
#pragma warning disable 0108

using System;

namespace ZaltaVex.Licensing.v3
{
    [System.Serializable]
    public abstract class ExtendableLimit : SuperFormLimit, IExtendableLimit, IPurchaseLimit, IServerLimit
    {
        private bool _canExtendByCode;
        private bool _canExtend;
        private UriCollection _servers;
        private bool _autoExtend;
        private int _serverRetries;
        private bool _useExtensionForm;
        private string _codeMask;
        private CodeAlgorithm _codeAlgorithm;
        private bool _isSubscription;
        private string _purchaseUrl;
        private int _extendableValue;
        public abstract string GetUseDescription(SecureLicenseContext context);
        private int _extensionAmount = 1;
        private int _realExtendableValue = -1;
        private int _minExtendableValue = -1;
        private int _currentValue = -1;

#pragma warning restore 1591
        /// <summary>
        /// Changes to the server list are sent through the limit's change events as the "Servers"
        /// collection.
        /// </summary>
        protected ExtendableLimit() { _servers = new UriCollection(); _servers.Changed += _servers_Changed; }
        private void _servers_Changed(object sender, CollectionEventArgs e) { this.OnCollectionChanged(sender, "Servers", e); }
        /// <summary>
        /// Extending by code also requires CanExtend; the stored flag alone is not enough.
        /// </summary>
        public bool CanExtendByCode { get { return _canExtendByCode && _canExtend; } set { this.AssertNotReadOnly(); if (_canExtendByCode != value) { _canExtendByCode = value; this.OnChanged("CanExtendByCode"); } } }
        public bool CanExtend { get { return _canExtend; } set { this.AssertNotReadOnly(); if (_canExtend != value) { _canExtend = value; this.OnChanged("CanExtend"); } } }
        public int ExtensionAmount { get { return _extensionAmount; } set { this.AssertNotReadOnly(); if (_extensionAmount != value) { _extensionAmount = value; this.OnChanged("ExtensionAmount"); } } }
        public UriCollection Servers { get { return _servers; } }
        public bool AutoExtend { get { return _autoExtend; } set { this.AssertNotReadOnly(); if (_autoExtend != value) { _autoExtend = value; this.OnChanged("AutoExtend"); } } }
        public int ServerRetries { get { return _serverRetries; } set { this.AssertNotReadOnly(); if (_serverRetries != value) { _serverRetries = value; this.OnChanged("ServerRetries"); } } }
        public bool UseExtensionForm { get { return _useExtensionForm; } set { this.AssertNotReadOnly(); if (_useExtensionForm != value) { _useExtensionForm = value; this.OnChanged("UseExtensionForm"); } } }
        public string CodeMask { get { return _codeMask; } set { this.AssertNotReadOnly(); if (_codeMask != value) { _codeMask = value; this.OnChanged("CodeMask"); } } }
        /// <summary>
        /// An unset algorithm is reported as Advanced, so a license without a codeAlgorithm
        /// attribute behaves as Advanced.
        /// </summary>
        public CodeAlgorithm CodeAlgorithm { get { if (_codeAlgorithm == default(CodeAlgorithm)) return CodeAlgorithm.Advanced; return _codeAlgorithm; } set { this.AssertNotReadOnly(); if (_codeAlgorithm != value) { _codeAlgorithm = value; this.OnChanged("CodeAlgorithm"); } } }
        public bool IsSubscription { get { return _isSubscription; } set { this.AssertNotReadOnly(); if (_isSubscription != value) { _isSubscription = value; this.OnChanged("IsSubscription"); } } }
        /// <summary>
        /// The URL is validated before it is stored, so an invalid value leaves the previous URL in
        /// place.
        /// </summary>
        public string PurchaseUrl { get { return _purchaseUrl; } set { this.AssertNotReadOnly(); if (_purchaseUrl != value) { SharedToolbox.ValidateUrl(value, true); _purchaseUrl = value; this.OnChanged("PurchaseUrl"); } } }
        public static readonly string[] EmailTemplateVariables = new string[] { "SerialNumber", "LimitCode" };

 #pragma warning disable 1591
        int IExtendableLimit.ExtendableValue
        {
            get
            {
                // While the license is detached or being edited, only the stored value is exposed,
                // so editors never see or save an extension gained at runtime.
                if (License == null || License.IsEditing)
                    return _extendableValue;

                // The first read after loading records the stored value as the real value, so
                // later comparisons have a baseline.
                if (_realExtendableValue == -1)
                    _realExtendableValue = _extendableValue;

                // Returns the larger of the value stored in the license file and the value gained
                // from an extension. For example, stored 10 and extended 25 gives 25; stored 30
                // and extended 25 gives 30.
                return System.Math.Max(_realExtendableValue, _extendableValue);
            }
            set
            {
                this.AssertNotReadOnly();
                if (_extendableValue != value)
                {
                    _extendableValue = value;
                    OnChanged("ExtendableValue");
                }
            }
        }
        int IExtendableLimit.MaxExtendableValue { get { return int.MaxValue; } }
        /// <summary>
        /// -1 marks the minimum as unset; once 0 is fixed here, only UpdateValue or
        /// InitializeFromSerialNumber change it.
        /// </summary>
        int IExtendableLimit.MinExtendableValue { get { if (_minExtendableValue == -1) _minExtendableValue = 0; return _minExtendableValue; } }
        int IExtendableLimit.GetCurrentValue() { return this.GetCurrentValue(); }

        protected virtual int GetCurrentValue()
        {
            // Callers from outside this type are given the maximum value rather than the real
            // usage.
            if (!Check.CalledByThisType())
                return ((IExtendableLimit)this).MaxExtendableValue;

            // -1 marks the value as not loaded yet; the first read sets it to the minimum, which
            // is 0 unless an extension has raised it.
            if (_currentValue == -1)
                _currentValue = ((IExtendableLimit)this).MinExtendableValue;
            return _currentValue;
        }
#pragma warning restore 1591

        /// <summary>
        /// Extends a license based on the information in a license extension text.
        /// </summary>
        /// <param name="context">The LicenseContext instance used to validate the license extension.</param>
        /// <param name="code">The string containing the license extension text.</param>
        /// <returns>true on success; otherwise false.</returns>
        public virtual bool ExtendByCode(SecureLicenseContext context, string code)
        {
            int extendableValue;
            // The extension code is validated by the context; only a code that passes yields a
            // value, and it then goes through the same bounds checks as a server extension.
            if (context.CheckLicenseExtension(code, this, out extendableValue))
                return this.UpdateValue(extendableValue, false);
            return false;
        }

        private bool UpdateValue(int amount, bool fromServer)
        {
            // Calls from outside this type report success without changing any state.
            if (!Check.CalledByThisType())
                return true;

            // An extension must raise the value strictly above the current allowance and stay
            // within the maximum. An equal or lower amount is rejected, so replaying an old code
            // has no effect.
            if (amount <= ((IExtendableLimit)this).ExtendableValue || amount > ((IExtendableLimit)this).MaxExtendableValue)
                return false;

            // This also refuses an extension when current usage is already outside the bounds that
            // the new amount would allow.
            if (this.CheckLimitReached(amount))
                return false;

            // The usage at the moment of extension becomes the new minimum, so usage cannot drop
            // below what was consumed before the extension.
            _minExtendableValue = this.GetCurrentValue();
            _realExtendableValue = amount;
            // Only server extensions write the persisted value. Code extensions live only in the
            // runtime real value and are lost when the license is reloaded.
            if (fromServer)
                _extendableValue = amount;
            return true;
        }


        /// <summary>
        /// Initializes this limit instance based on the value encoded in a serial number.
        /// </summary>
        /// <param name="context">The LicenseContext instance used to validate the license extension.</param>
        /// <param name="serialNumber">The serial number containing the token that will be evaluated.</param>
        /// <param name="index">The offset in the decoded serial number to start reading the value.</param>
        /// <returns>true if the method was successful; otherwise false.</returns>
        public virtual bool InitializeFromSerialNumber(SecureLicenseContext context, string serialNumber, int index)
        {
            Check.NotNull(serialNumber, "serialNumber");
            if (!Check.CheckCalledByThisAssembly())
                return false;

            // Both flags are read from their fields here rather than through CanExtendByCode, but
            // the effect is the same: both must be set.
            if (!_canExtend || !_canExtendByCode)
                return false;

            int tokenType;
            byte[] signatureBytes;
            // The serial number must pass the context check before any bytes are read from its
            // signature.
            if (!context.CheckSerialNumber(serialNumber, License.SerialNumberInfo, out tokenType, out signatureBytes))
                return false;

            // Reads four bytes of the decoded serial number starting at index, so index must leave
            // at least four bytes before the end of signatureBytes or BitConverter throws.
            int value = BitConverter.ToInt32(signatureBytes, index);
            // Masking clears the high bits so the value can never be negative; for example
            // 0x80000005 becomes 5.
            value = value & 0x7FFFFFF;
            // Only the real value is set; the stored extendable value keeps what was read from
            // XML, and the getter returns the larger of the two.
            _realExtendableValue = value;
            _minExtendableValue = 0;

            return true;
        }

        /// <summary>
        /// Initiates a request to extend this license from the license server running at the URL defined in the Servers property.
        /// </summary>
        /// <param name="context">The LicenseContext instance used to validate the license.</param>
        /// <param name="reportError">A bool indicating if an error record should be reported if the server request does not succeed.</param>
        /// <returns>A ValidationResult indicating the result of the method.</returns>
        public ValidationResult ExtendAtServer(SecureLicenseContext context, bool reportError)
        {
            return ExtendAtServerInternal(context, reportError, null);
        }

        /// <summary>
        /// Initiates an asynchronous request to extend this license from the license server running at the URL indicated by the Servers property.
        /// </summary>
        /// <param name="context">The LicenseContext instance used to validate the license.</param>
        /// <param name="reportError">A bool indicating if an error record should be reported if the server request does not succeed.</param>
        /// <param name="completedHandler">Optional event handler to call when the task is completed.</param>
        public AsyncValidationRequest ExtendAtServerAsync(SecureLicenseContext context, bool reportError, EventHandler completedHandler)
        {
            return new AsyncValidationRequest(this.ExtendAtServerInternal, context, reportError, null, completedHandler);
        }

        /// <summary>
        /// Each server is tried in order. The first success returns at once, and every failure is
        /// added as a sub-record of one combined error.
        /// </summary>
        private ValidationResult ExtendAtServerInternal(SecureLicenseContext context, bool reportError, object[] args)
        {
            ValidationRecord errors = new ValidationRecord("E_CannotExtendAtServer", this, null, ErrorSeverity.Normal);
            try
            {
                // With no servers, only a low-severity note is recorded, and the result is
                // Invalid.
                if (this.Servers.Count == 0)
                {
                    errors.SubRecords.Add("E_NoServersDefined", this, null, ErrorSeverity.Low);
                }
                else
                    foreach (string url in this.Servers)
                    {
                        LicenseValuesDictionary values = new LicenseValuesDictionary();
                        // The values of every extendable limit in the license are sent, not only
                        // this one, so the server can see the full license state.
                        Limit[] limits = this.License.Limits.FindExtendableLimits();
                        if (limits != null)
                            foreach (IExtendableLimit extLimit in limits)
                            {
                                ((Limit)extLimit).Peek(context);

                                values[((Limit)extLimit).LimitId + ".ExtendableValue"] = extLimit.ExtendableValue.ToString();
                                values[((Limit)extLimit).LimitId + ".CurrentValue"] = extLimit.GetCurrentValue().ToString();
                            }

                        ServerResult result = context.CallServer("EXTEND", url, this, null, values, false);
                        if (result.Success)
                        {
                            // A successful reply may still ask for a retry; in that case the
                            // caller gets Retry and the remaining servers are not tried.
                            if (result.Retry)
                                return ValidationResult.Retry;

                            // The server returns a copy of the license; this limit is matched in
                            // it by LimitId.
                            IExtendableLimit extLimit = result.CopyLicense.Limits.FindLimitById(this.LimitId) as IExtendableLimit;
                            if (extLimit != null)
                            {
                                // The shared lock keeps an asynchronous extension from racing
                                // another update of the limit's values or the license signature.
                                lock (SecureLicenseManager.AsyncLock)
                                {
                                    if (this.UpdateValue(extLimit.ExtendableValue, true))
                                    {
                                        // The signature is taken from the server's copy together
                                        // with the new value, so the changed license still
                                        // verifies.
                                        this.License.Signature = extLimit.License.Signature;
                                        return ValidationResult.Valid;
                                    }
                                }
                            }
                            else
                                return context.RetryWith(result.CopyLicense.LicenseFile, result.CopyLicense.LicenseId);
                        }

                        // A reply that succeeds but is rejected by UpdateValue has no exception,
                        // so it falls through to the next server without a record.
                        if (result.Exception != null)
                        {
                            SecureLicenseException secexception = result.Exception as SecureLicenseException;
                            if (secexception != null)
                                errors.SubRecords.Add(secexception.ErrorId, this, result.Exception, ErrorSeverity.High, url);
                            else
                                errors.SubRecords.Add("E_UnexpectedErrorFromServer", this, result.Exception, ErrorSeverity.High, url);
                        }
                    }
            }
            catch (System.Threading.ThreadAbortException exception)
            {
                errors.SubRecords.Add("E_AbortedByUser", this, exception, ErrorSeverity.Low);
            }
            // Errors are reported only on request; the result is Invalid either way.
            if (reportError)
                context.ReportError(errors);
            return ValidationResult.Invalid;
        }

        /// <summary>
        /// Updates this instance of the license to the new values supplied by the license server.
        /// </summary>
        /// <param name="values">The values supplied by the server.</param>
        public virtual void UpdateAtServer(LicenseValuesDictionary values, int extensionAmount)
        {
            this.AssertNotReadOnly();
            // Missing keys fall back to the stored allowance and a current value of 0.
            int extendableValue = _extendableValue;
            int currentValue = 0;

            // int.Parse throws on a value that is not numeric, and nothing here catches it.
            if (values[this.LimitId + ".ExtendableValue"] != null)
                extendableValue = int.Parse(values[this.LimitId + ".ExtendableValue"]);
            if (values[this.LimitId + ".CurrentValue"] != null)
                currentValue = int.Parse(values[this.LimitId + ".CurrentValue"]);
            if (extensionAmount == -1)
                extensionAmount = -_extensionAmount;
            // When shrinking and the client reported usage, the new allowance is the usage plus
            // the reduction size. For example, usage 3 with a reduction of 5 gives 8. Otherwise
            // the amount is added to the old allowance: 10 plus 1 gives 11.
            if (extensionAmount < -1 && currentValue > 0) // allows us to remove all the way if we are close to the initial value
                _extendableValue = currentValue + (-extensionAmount);
            else
                _extendableValue = extendableValue + extensionAmount;
        }

        /// <summary>
        /// Indicates if an Extendable Limit has reached its limits.
        /// </summary>
        /// <param name="maxAmount">The maximum value of the limit.</param>
        protected virtual bool CheckLimitReached(int maxAmount)
        {
            // The limit is reached when usage is above maxAmount or below the minimum.
            int currentValue = this.GetCurrentValue();
            return currentValue > maxAmount || currentValue < ((IExtendableLimit)this).MinExtendableValue;
        }


        /// <summary>
        /// Imports entries from an XmlReader object.
        /// </summary>
        /// <param name="reader">A XmlReader instance containing the element with all the entries to read.</param>
        protected override bool ReadFromXml(System.Xml.XmlReader reader)
        {
            // Boolean attributes are true only for the exact text "true"; any other value, or no
            // attribute, is false.
            _canExtendByCode = reader.GetAttribute("canExtendByCode") == "true";
            _canExtend = reader.GetAttribute("canExtend") == "true";
            _autoExtend = reader.GetAttribute("autoExtend") == "true";
            // Missing numeric attributes are reset to their defaults, so reading the same instance
            // twice leaves no stale values.
            string val = reader.GetAttribute("serverRetries");
            if (val != null)
                _serverRetries = Toolbox.FastParseInt32(val);
            else
                _serverRetries = 0;
            _isSubscription = reader.GetAttribute("isSubscription") == "true";
            _purchaseUrl = reader.GetAttribute("purchaseUrl");
            _useExtensionForm = reader.GetAttribute("useExtensionForm") == "true";
            _codeMask = reader.GetAttribute("codeMask");
            val = reader.GetAttribute("extendableValue");
            if (val != null)
                _extendableValue = Toolbox.FastParseInt32(val);
            else
                _extendableValue = 0;
            val = reader.GetAttribute("extensionAmount");
            if (val != null)
                _extensionAmount = Toolbox.FastParseInt32(val);
            else
                _extensionAmount = 1;
            val = reader.GetAttribute("codeAlgorithm");
            if (val != null)
                _codeAlgorithm = (CodeAlgorithm)Toolbox.FastParseInt32(val);
            else
                _codeAlgorithm = CodeAlgorithm.Advanced;
            // Base attributes are read after this type's own attributes.
            return base.ReadFromXml(reader);
        }

        /// <summary>
        /// Writes the object to an XmlWriter.
        /// </summary>
        /// <param name="writer">The XmlWriter instance to use when writing the license to disk.</param>
        /// <param name="signing">The LicenseSaveType value indicating the format to use to save the license file.</param>
        protected override bool WriteToXml(System.Xml.XmlWriter writer, LicenseSaveType signing)
        {
            // Attributes equal to their defaults are left out. ReadFromXml restores the same
            // defaults, so a round trip keeps the values.
            if (_extendableValue != 0)
                writer.WriteAttributeString("extendableValue", _extendableValue.ToString());
            if (_canExtendByCode)
                writer.WriteAttributeString("canExtendByCode", "true");
            if (_canExtend)
                writer.WriteAttributeString("canExtend", "true");
            if (_isSubscription)
                writer.WriteAttributeString("isSubscription", "true");
            if (_autoExtend)
                writer.WriteAttributeString("autoExtend", "true");
            if (_serverRetries > 0)
                writer.WriteAttributeString("serverRetries", _serverRetries.ToString());
            if (_extensionAmount != 1)
                writer.WriteAttributeString("extensionAmount", _extensionAmount.ToString());
            if (_useExtensionForm)
                writer.WriteAttributeString("useExtensionForm", "true");
            if (_codeMask != null)
                writer.WriteAttributeString("codeMask", _codeMask);
            // Advanced is the read default, so it is left out just like the unset value.
            if (_codeAlgorithm != default(CodeAlgorithm) && _codeAlgorithm != CodeAlgorithm.Advanced)
                writer.WriteAttributeString("codeAlgorithm", ((int)_codeAlgorithm).ToString());
            if (_purchaseUrl != null)
                writer.WriteAttributeString("purchaseUrl", _purchaseUrl);
            return base.WriteToXml(writer, signing);
        }

        /// <summary>
        /// Gets the usage allowance information of the limit.
        /// </summary>
        /// <param name="context">The LicenseContext instance used to validate the license.</param>
        /// <param name="min">The minimum value of the limit allowed to be used.</param>
        /// <param name="max">The maximum value of the limit allowed to be used.</param>
        /// <param name="current">The current value of the limit.</param>
        public virtual void GetUseRange(SecureLicenseContext context, out int min, out int max, out int current)
        {
            // min, max and current come from the runtime values, including any extension that has
            // been applied.
            min = ((IExtendableLimit)this).MinExtendableValue;
            max = ((IExtendableLimit)this).ExtendableValue;
            current = this.GetCurrentValue();
        }

        /// <summary>
        /// If the Limit permits license extension, this method initiates the attempt to extend the license based on the license instance that contains the limit.
        /// </summary>
        /// <param name="context">The SecureLicenseContext instance used to validate the license.</param>
        protected ValidationResult TryExtend(SecureLicenseContext context)
        {
            // Auto-extend runs at most once per context; the marker key blocks later attempts in
            // the same validation.
            if (this.AutoExtend && context.Items[this.UniqueId + ".TriedAuto"] == null)
            {
                context.Items[this.UniqueId + ".TriedAuto"] = true;
                // A server extension is tried only when the extension form will not be shown. If
                // the form is enabled, extension is allowed and a window can be shown, the form
                // handles it instead.
                if (!this.UseExtensionForm || !this.CanExtend || !context.CanShowWindowsForm)
                {
                    ValidationResult result = this.ExtendAtServer(context, true);
                    // Valid or Retry is passed back to the caller; Invalid falls through to the
                    // common Invalid result.
                    if (result != ValidationResult.Invalid)
                        return result;
                }
            }
            // The extension form (as 044's ExtendableLimit shows it): ExtensionPanel extends by code or at the servers.
            if (this.UseExtensionForm && this.CanExtend && context.CanShowWindowsForm)
            {
                FormResult answer = this.ShowForm(context, "DEFAULT");
                if (answer == FormResult.Success) return ValidationResult.Valid;
                if (answer == FormResult.Retry) return ValidationResult.Retry;
            }
            return ValidationResult.Invalid;
        }

        internal override SuperFormPanel CreatePanel(string pageId, SecureLicenseContext context)
        {
            if (this.CustomForm == null && pageId == "DEFAULT")
                return new ExtensionPanel(true, this.ParentLimits.FindExtendableLimits(true));
            return base.CreatePanel(pageId, context);
        }
    }

    /// <summary>
    /// Allows use only when the machine's or request's local IP address falls inside one of the
    /// configured ranges.
    /// </summary>
    [Serializable]
    public class IPAddressLimit : Limit
    {
        IPRangeCollection _ranges = new IPRangeCollection();

        public IPAddressLimit() { _ranges.Changed += this._ranges_Changed; }
        /// <summary>
        /// Range changes are passed to the license too, so edits to a range mark the license as
        /// changed.
        /// </summary>
        private void _ranges_Changed(object sender, CollectionEventArgs e) { this.OnCollectionChanged(sender, "Ranges", e); if (this.License != null) this.License.AttachChangeBubbler(e); }

        /// <summary>
        /// Gets the collection of the IP addresses or IP Address ranges.
        /// </summary>
        public IPRangeCollection Ranges { get { return _ranges; } }

        /// <summary>
        /// Gets the description text for this limit.
        /// </summary>
        public override string Description { get { return SR.GetString("M_IPLimitDescription"); } }

        /// <summary>
        /// Gets the name for this limit.
        /// </summary>
        public override string Name { get { return "IP Address"; } }
        protected internal override string GetLimitName() { return "IPAddress"; }
        public override ValidationResult Validate(SecureLicenseContext context)
        {
            if (this.IsIPValid(context, true))
                return base.Validate(context);
            return ValidationResult.Invalid;
        }
        protected bool IsIPValid(SecureLicenseContext context, bool reportError)
        {
            try
            {
                System.Web.HttpContext webcontext = context.GetHttpContext();
                // Outside a web request, the machine's own addresses are checked; inside one, the
                // server address of the request is checked.
                if (webcontext == null)
                {
                    // The DNS lookup is cached in the context per limit, so repeated checks in one
                    // validation resolve the name only once.
                    System.Net.IPHostEntry address = context.Items[this.LimitId + ".MachineIp"] as System.Net.IPHostEntry;
                    if (address == null)
                    {
                        address = System.Net.Dns.Resolve(System.Environment.MachineName);
                        context.Items[this.LimitId + ".MachineIp"] = address;
                    }
                    // Any one of the machine's addresses inside any range is enough.
                    foreach (System.Net.IPAddress ip in address.AddressList)
                        foreach (IPRange range in this.Ranges)
                            if (range.Contains(ip))
                                return true;
                    // With no ranges configured, this is always reached, so the limit fails.
                    if (reportError)
                        context.ReportError("E_InvalidMachineIP", this);
                }
                else
                {
                    // LOCAL_ADDR is the server-side address that received the request, not the
                    // client's address.
                    System.Net.IPAddress address = System.Net.IPAddress.Parse(webcontext.Request.ServerVariables["LOCAL_ADDR"]);
                    foreach (IPRange range in this.Ranges)
                        if (range.Contains(address))
                            return true;
                    if (reportError)
                        context.ReportError("E_InvalidRequestIP", this, address);
                }
            }
            catch (System.Exception e)
            { if (reportError) context.ReportError("E_InvalidMachineIP", this, e, ErrorSeverity.High); }
            return false;
        }

        /// <summary>
        /// Compares two IP addresses.
        /// </summary>
        /// <param name="ip1">The first IP address.</param>
        /// <param name="ip2">The second IP address.</param>
        /// <returns>a positive number if ip1 > ip2; a negative number if ip1 < ip2; 0 if they are the same.</returns>
        public static int CompareIPAddresses(System.Net.IPAddress ip1, System.Net.IPAddress ip2)
        {
            // A null address sorts before any address, so Contains(null) is false for any range
            // with a non-null first address.
            if (ip1 == null && ip2 == null)
                return 0;
            if (ip1 == null)
                return -1;
            if (ip2 == null)
                return 1;

            // Addresses of different families are ordered by family alone and are never
            // byte-compared, so an IPv4 address is never inside an IPv6 range.
            if (ip1.AddressFamily != ip2.AddressFamily)
                return ip1.AddressFamily.CompareTo(ip2.AddressFamily);

            byte[] bytes1 = ip1.GetAddressBytes();
            byte[] bytes2 = ip2.GetAddressBytes();
            for (int i = 0; i < bytes1.Length; i++)
            {
                int comp = bytes1[i].CompareTo(bytes2[i]);
                if (comp != 0)
                    return comp;
            }
            return 0;
        }
        public override ValidationResult Granted(SecureLicenseContext context)
        {
            if (this.IsIPValid(context, true))
                return base.Granted(context);
            return ValidationResult.Invalid;
        }
        public override PeekResult Peek(SecureLicenseContext context)
        {
            // Peek checks quietly, with no error report.
            if (this.IsIPValid(context, false))
                return base.Peek(context);
            return PeekResult.Invalid;
        }

        
        /// <summary>
        /// Imports entries from an XmlReader object.
        /// </summary>
        /// <param name="reader">A XmlReader instance containing the element with all the entries to read.</param>
        protected override bool ReadFromXml(System.Xml.XmlReader reader)
        {
            // Clears existing ranges first, so a repeated read replaces the ranges rather than
            // adding to them.
            _ranges.Clear();
            if (reader.IsEmptyElement)
            {
                // An empty element is consumed so that the reader moves past it.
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
                        case "Range":
                            string firstip = reader.GetAttribute("first");
                            string lastip = reader.GetAttribute("last");
                            // A Range without both bounds fails the whole read.
                            if (firstip == null || firstip.Length == 0)
                                return false;
                            if (lastip == null || lastip.Length == 0)
                                return false;
                            // Parse throws on malformed text, and the IPRange constructor throws
                            // on mixed families or None addresses; neither is caught here.
                            _ranges.Add(new IPRange(System.Net.IPAddress.Parse(firstip), System.Net.IPAddress.Parse(lastip)));
                            reader.Read();
                            break;
                        case "Limit":
                            if (!this.ReadChildLimit(reader))
                                return false;
                            break;
                        default:
                            reader.Skip();
                            break;
                    }
                }
                else
                {
                    // The first non-start node, normally the end tag, is consumed and ends the
                    // loop.
                    reader.Read();
                    break;
                }
            }

            return true;
        }

        
        /// <summary>
        /// Writes the object to an XmlWriter.
        /// </summary>
        /// <param name="writer">The XmlWriter instance to use when writing the license to disk.</param>
        /// <param name="signing">The LicenseSaveType value indicating the format to use to save the license file.</param>
        protected override bool WriteToXml(System.Xml.XmlWriter writer, LicenseSaveType signing)
        {
            foreach (IPRange range in _ranges)
            {
                // A range with a missing bound stops the write part-way and returns false.
                if (range.First == null || range.Last == null)
                    return false;
                writer.WriteStartElement("Range");
                writer.WriteAttributeString("first", range.First.ToString());
                writer.WriteAttributeString("last", range.Last.ToString());
                writer.WriteEndElement();
            }
            return true;
        }
    }

    [Serializable]
#pragma warning disable 1591
    public sealed class IPRange : IChange
    {
        /// <summary>
        /// Set only by IPRangeCollection, so each range belongs to at most one collection.
        /// </summary>
        internal IPRangeCollection _collection;
        bool _isReadOnly;

        System.Net.IPAddress _first;
        System.Net.IPAddress _last;

        public event ChangeEventHandler Changed;
        private void OnChanged(ChangeEventArgs e) { if (this.Changed != null) this.Changed(this, e); }
        public IPRange() { }

/// <summary>
/// Initializes a new instance of the IPRange class.
/// </summary>
/// <param name="first">The first IP address in the range to monitor.</param>
/// <param name="last">The last IP address in the range to monitor.</param>
        public IPRange(System.Net.IPAddress first, System.Net.IPAddress last)
        {
            Check.NotNull(first, "first");
            Check.NotNull(last, "last");

            if (first.AddressFamily != last.AddressFamily)
                throw new SecureLicenseException("E_IPMustBeSameFamily");
            // The None addresses are rejected as bounds.
            if (first == System.Net.IPAddress.None || first == System.Net.IPAddress.IPv6None || last == System.Net.IPAddress.None || last == System.Net.IPAddress.IPv6None)
                throw new SecureLicenseException("E_InvalidIPRange");

            if (IPAddressLimit.CompareIPAddresses(first, last) > 0)
            {
                _first = last;
                _last = first;
            }
            else
            {
                _first = first;
                _last = last;
            }
        }

        /// <summary>
        /// Gets or sets the first IP address in the range which will be monitored.
        /// </summary>
        public System.Net.IPAddress First
        {
            get { return _first; }
            // The setters do not reorder or check the address family against the other bound, so
            // ordering is guaranteed only at construction.
            set
            {
                this.AssertNotReadOnly();
                if (_collection != null && _collection.IsReadOnly)
                    throw new SecureLicenseException("E_LicenseReadOnly");
                if (value == System.Net.IPAddress.None || value == System.Net.IPAddress.IPv6None)
                    throw new SecureLicenseException("E_InvalidIPRange");

                // The check uses reference equality, so assigning an equal but different IPAddress
                // instance still raises Changed.
                if (_first != value)
                {
                    _first = value;
                    this.OnChanged(new ChangeEventArgs("First", this));
                }
            }
        }
        /// <summary>
        /// Gets or sets the final IP address in the range which will be monitored.
        /// </summary>
        public System.Net.IPAddress Last
        {
            get { return _last; }
            set
            {
                this.AssertNotReadOnly();
                if (value == System.Net.IPAddress.None || value == System.Net.IPAddress.IPv6None)
                    throw new SecureLicenseException("E_InvalidIPRange");

                if (_last != value)
                {
                    _last = value;
                    this.OnChanged(new ChangeEventArgs("Last", this));
                }
            }
        }

        /// <summary>
        /// Checks an IP address against the First and Last boundaries of an IPRange.
        /// </summary>
        /// <param name="address">The IPAdress to check.</param>
        /// <returns>true if address is between the first and last boundaries of the range.</returns>
        public bool Contains(System.Net.IPAddress address)
        {
            // Both bounds are inclusive.
            if (IPAddressLimit.CompareIPAddresses(address, _first) >= 0 && IPAddressLimit.CompareIPAddresses(address, _last) <= 0)
                return true;
            return false;
        }
        public override string ToString()
        {
            if (_first != null && _last != null)
                return _first.ToString() + " - " + _last.ToString();
            return base.ToString();
        }

        void IChange.MakeReadOnly() { _isReadOnly = true; }
        private void AssertNotReadOnly() { if (_isReadOnly) throw new SecureLicenseException("E_ReadOnlyObject", "IPRange"); }
    }

    [Serializable]
    public sealed class IPRangeCollection : WithEventsCollection
    {
        public IPRangeCollection() { }

        /// <summary>
        /// Gets or sets the IPRange at the specified index.
        /// </summary>
        public IPRange this[int index] { get { return this.List[index] as IPRange; } set { this.List[index] = value; } }

        /// <summary>
        /// Adding a range that already belongs to a collection, including this one, throws, so a
        /// range is never shared or listed twice.
        /// </summary>
        protected override void OnChanged(CollectionEventArgs e)
        {
            // Elements are expected to be IPRange; any other element would make the ownership
            // update below fail.
            IPRange range = e.Element as IPRange;

            if (e.Action == System.ComponentModel.CollectionChangeAction.Add)
            {
                if (range._collection != null)
                    throw new NotSupportedException();
                range._collection = this;
            }
            else if (e.Action == System.ComponentModel.CollectionChangeAction.Remove)
                range._collection = null;

            base.OnChanged(e);

        }

        /// <summary>
        /// Adds an IPRange to the collection.
        /// </summary>
        /// <param name="range">The IPRange to add to the collection.</param>
        public void Add(IPRange range) { this.List.Add(range); }

        /// <summary>
        /// Adds an IPRange to the collection at a specific position.
        /// </summary>
        /// <param name="index">The placement position of range in the collection.</param>
        /// <param name="range">The IPRange to add to the collection.</param>
        public void Insert(int index, IPRange range) { this.List.Insert(index, range); }

        /// <summary>
        /// Removes an IPRange from the collection.
        /// </summary>
        /// <param name="range">The IPRange to remove from the collection.</param>
        public void Remove(IPRange range) { this.List.Remove(range); }

        /// <summary>
        /// Copies the IPRanges in the collection to an array, starting at a specific array index.
        /// </summary>
        /// <param name="array">The one-dimensional System.Array that is the destination of the elements copied from the collection.</param>
        /// <param name="index">The zero-based index in array at which copying begins.</param>
        public void CopyTo(IPRange[] array, int index) { this.List.CopyTo(array, index); }

        /// <summary>
        /// Gets the index of a particular IPrange.
        /// </summary>
        /// <param name="range">The IPRange to get the index for.</param>
        /// <returns>The index of the range in the collection.</returns>
        public int IndexOf(IPRange range) { return this.List.IndexOf(range); }

        ///<summary>Determines whether the collection contains a specified IPRange.</summary>
        ///<param name="range">The IPRange to locate in the collection.</param>
        ///<returns>true if the IPRange is contained in the collection; otherwise false.</returns>
        public bool Contains(IPRange range) { return this.List.Contains(range); }
    }

    [Serializable]
    public abstract partial class SuperFormLimit : Limit
    {
#pragma warning restore 1591
        private string _customForm;

        protected SuperFormLimit() { }

        /// <summary>
        /// Gets or sets the name of the custom form to display when using this limit.
        /// </summary>
        /// <remarks>If CustomForm is specified and SecureLicenseContext.CanShowWindowsForm is true, this form will be displayed instead of the default form.</remarks>
        public string CustomForm { get { return _customForm; } set { this.AssertNotReadOnly(); if (_customForm != value) { _customForm = value; this.OnChanged("CustomForm"); } } }

        /// <summary>
        /// Indicates if the form for this limit has been shown.
        /// </summary>
        [System.ComponentModel.Browsable(false)]
        public bool FormShown
        {
            get
            {
                if (this.License == null)
                    return false;
                object value = this.License.RuntimeState[this.UniqueId + ".FormShown"];
                return value != null && (bool)value;
            }
            // The flag lives in the license's runtime state, not in the XML, so it resets when the
            // license is reloaded; without a license, it is always false and setting it does
            // nothing.
            set { if (this.License != null) this.License.RuntimeState[this.UniqueId + ".FormShown"] = value; }
        }

#pragma warning restore 1591

        /// <summary>
        /// Writes the object to an XmlWriter.
        /// </summary>
        /// <param name="writer">The XmlWriter instance to use when writing the license to disk.</param>
        /// <param name="signing">The LicenseSaveType value indicating the format to use to save the license file.</param>
        protected override bool WriteToXml(System.Xml.XmlWriter writer, LicenseSaveType signing)
        {
            // The base class writes nothing here; only customForm is written, and only when it is
            // set.
            if (_customForm != null)
                writer.WriteAttributeString("customForm", _customForm);
            return true;
        }

        /// <summary>
        /// Imports entries from an XmlReader object.
        /// </summary>
        /// <param name="reader">A XmlReader instance containing the element with all the entries to read.</param>
        protected override bool ReadFromXml(System.Xml.XmlReader reader)
        {
            _customForm = reader.GetAttribute("customForm");
            return true;
        }
    }
}
