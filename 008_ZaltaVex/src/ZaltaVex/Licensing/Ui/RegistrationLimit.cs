/*
 * Holds a license's registration settings and enforces them during validation. Validate chooses
 * between passing on to base validation, invalidating, and showing the registration form.
 * ShowRegistrationForm sets m_showReminder, which makes later non-mandatory passes skip the form.
 * Register and BeginRegister both run RegisterWorker: it copies the form values into a license,
 * registers locally or through each server in turn, marks the license registered and may open the
 * follow-up URL. WriteToXml and ReadFromXml round-trip the settings and leave defaults out, and
 * every setter checks read-only state and raises OnChanged only on a real change.
 */
using System;
using System.Collections;
using System.Threading;
using System.Web.Services.Protocols;

namespace ZaltaVex.Licensing.Ui
{
    [Serializable()]
    internal class RegistrationLimit : SuperFormLimit, IPurchaseLimit, IServerLimit
    {
        private bool _isMandatory;
        private int _reminderPeriod;
        private CustomRegistrationFieldCollection _customFields;
        private string _followUpUrl;
        private string _privacyPolicyAddress;
        private string _purchaseUrl;
        private UriCollection _servers = new UriCollection();
        private bool _canSkipServer;
        private int _serverRetries;
        private string _logoResource;
        private StringCollection _requiredFields;
        private string _serialNumberMask;
        private bool _isRegistered;
        /// <summary>
        /// MinValue means no reminder is scheduled. WriteToXml leaves nextReminder out at this
        /// value, and ReadFromXml restores it when the attribute is missing.
        /// </summary>
        private DateTime _nextReminder = DateTime.MinValue;
        private bool _showActivationOption;
        /// <summary>
        /// Defaults to true, so the XML carries only autoShowForm="false" and a missing attribute
        /// reads back as true.
        /// </summary>
        private bool _autoShowForm = true;

        /// <summary>
        /// Each collection's own change events are re-raised through OnChanged under the property
        /// names "CustomFields", "RequiredFields" and "Servers", so edits inside a collection look
        /// like edits to this limit.
        /// </summary>
        public RegistrationLimit()
        {
            _customFields = new CustomRegistrationFieldCollection();
            _customFields.Changed += new ChangeEventHandler(_customFields_Changed);
            _requiredFields = new StringCollection();
            _requiredFields.Changed += new ChangeEventHandler(RequiredFields_Changed);
            _servers.Changed += new ChangeEventHandler(Servers_Changed);
        }

        void Servers_Changed(object sender, ChangeEventArgs e)
        {
            this.OnChanged(sender, "Servers", e);
        }

        private void RequiredFields_Changed(object sender, ChangeEventArgs e)
        {
            this.OnChanged(sender, "RequiredFields", e);
        }

        void _customFields_Changed(object sender, ChangeEventArgs e)
        {
            this.OnChanged(sender, "CustomFields", e);
        }

        public bool IsMandatory
        {
            get { return _isMandatory; }
            set
            {
                base.CheckReadOnly();

                if (_isMandatory != value)
                {
                    _isMandatory = value;
                    this.OnChanged("IsMandatory");
                }
            }
        }

        public int ReminderPeriod
        {
            get { return _reminderPeriod; }
            set
            {
                this.CheckReadOnly();
                // Negative values are rejected. Zero turns reminders off: ScheduleReminder adds
                // days only when the period is above 0, and WriteToXml omits the attribute.
                ArgumentGuard.PropertyNotLessThan(value, 0, "ReminderPeriod");

                if (_reminderPeriod != value)
                {
                    _reminderPeriod = value;
                    this.OnChanged("ReminderPeriod");
                }
            }
        }

        public CustomRegistrationFieldCollection CustomFields
        {
            get { return _customFields; }
        }

        public string FollowUpUrl
        {
            get { return _followUpUrl; }
            set
            {
                this.CheckReadOnly();

                if (_followUpUrl != value)
                {
                    // ClipboardService.Validate runs on the new value before it is stored and only
                    // when the value differs. If the call throws, the old value stays in place.
                    ClipboardService.Validate(value, true);
                    _followUpUrl = value;
                    this.OnChanged("FollowUpUrl");
                }
            }
        }

        public string PrivacyPolicyAddress
        {
            get { return _privacyPolicyAddress; }
            set
            {
                this.CheckReadOnly();

                if (_privacyPolicyAddress != value)
                {
                    ClipboardService.Validate(value, true);
                    _privacyPolicyAddress = value;
                    this.OnChanged("PrivacyPolicyAddress");
                }
            }
        }

        public string PurchaseUrl
        {
            get { return _purchaseUrl; }
            set
            {
                this.CheckReadOnly();

                if (_purchaseUrl != value)
                {
                    ClipboardService.Validate(value, true);
                    _purchaseUrl = value;
                    this.OnChanged("PurchaseUrl");
                }
            }
        }

        public UriCollection Servers
        {
            get { return _servers; }
        }

        public bool CanSkipServer
        {
            get { return _canSkipServer; }
            set
            {
                this.CheckReadOnly();

                if (_canSkipServer != value)
                {
                    _canSkipServer = value;
                    this.OnChanged("CanSkipServer");
                }
            }
        }

        public int ServerRetries
        {
            get { return _serverRetries; }
            set
            {
                this.CheckReadOnly();

                // No range is enforced here. A value of 0 or less is not written to XML and reads
                // back as 0.
                if (_serverRetries != value)
                {
                    _serverRetries = value;
                    this.OnChanged("ServerRetries");
                }
            }
        }

        public string LogoResource
        {
            get { return _logoResource; }
            set
            {
                this.CheckReadOnly();

                if (_logoResource != value)
                {
                    ClipboardService.Validate(value, true);
                    _logoResource = value;
                    this.OnChanged("LogoResource");
                }
            }
        }

        public StringCollection RequiredFields
        {
            get { return _requiredFields; }
        }

        public string SerialNumberMask
        {
            get { return _serialNumberMask; }
            set
            {
                this.CheckReadOnly();

                if (_serialNumberMask != value)
                {
                    _serialNumberMask = value;
                    this.OnChanged("SerialNumberMask");
                }
            }
        }

        public bool IsRegistered
        {
            get { return _isRegistered; }
            set
            {
                this.CheckReadOnly();

                if (_isRegistered != value)
                {
                    _isRegistered = value;
                    this.OnChanged("IsRegistered");
                }
            }
        }

        public DateTime NextReminder
        {
            get { return _nextReminder; }
            set
            {
                this.CheckReadOnly();

                if (_nextReminder != value)
                {
                    _nextReminder = value;
                    this.OnChanged("NextReminder");
                }
            }
        }

        public bool ShowActivationOption
        {
            get { return _showActivationOption; }
            set
            {
                this.CheckReadOnly();

                if (_showActivationOption != value)
                {
                    _showActivationOption = value;
                    this.OnChanged("ShowActivationOption");
                }
            }
        }

        public override string Description => Localizer.GetString("M_RegistrationLimitDescription");

        public override string Name => "Registration";

        /// <summary>
        /// With AutoShowForm set, the limit always counts as GUI-based, since Validate may open the
        /// form. Otherwise the base class decides.
        /// </summary>
        public override bool IsGui
        {
            get
            {
                if (_autoShowForm)
                    return true;

                return base.IsGui;
            }
        }

        public bool AutoShowForm
        {
            get { return _autoShowForm; }
            set
            {
                this.CheckReadOnly();

                if (_autoShowForm != value)
                {
                    _autoShowForm = value;
                    this.OnChanged("AutoShowForm");
                }
            }
        }

        /// <summary>
        /// Freezes the custom and required field collections together with the base state, so no
        /// property can change after this call.
        /// </summary>
        protected internal override void MakeReadOnly()
        {
            base.MakeReadOnly();

            _customFields.MakeReadOnly();
            _requiredFields.MakeReadOnly();
        }

        /// <summary>
        /// Registered licenses go straight to base validation. In a non-interactive context no form
        /// can appear, so only IsMandatory decides between E_NotRegistered and passing.
        /// Interactive, non-mandatory passes skip the form when the reminder flag is set or
        /// NextReminder is still ahead of CurrentTime. Once the form reports success, Retry makes
        /// the caller validate again.
        /// </summary>
        public override ValidationResult Validate(
            ActivationState context)
        {
            if (this.IsRegistered)
            {
                return base.Validate(context);
            }

            if (!context.IsInteractive)
            {
                if (this.IsMandatory)
                {
                    return context.Invalidate("E_NotRegistered", this);
                }

                return base.Validate(context);
            }

            if (!this.IsMandatory)
            {
                // For example, when NextReminder is one day after CurrentTime, the form is not
                // shown and base validation runs.
                if (this.m_showReminder ||
                    this.NextReminder > context.CurrentTime)
                {
                    return base.Validate(context);
                }
            }

            // With the form switched off, a mandatory limit fails at once and an optional one
            // passes.
            if (!this.AutoShowForm)
            {
                if (!this.IsMandatory)
                {
                    return base.Validate(context);
                }

                return context.Invalidate(
                    "E_NotRegistered", this);
            }

            PanelResult result = this.ShowRegistrationForm(context);

            if (result == PanelResult.Success)
            {
                return ValidationResult.Retry;
            }

            // A cancelled or failed form blocks only a mandatory limit. An optional one still
            // passes.
            if (this.IsMandatory)
            {
                return context.Invalidate("E_NotRegistered", this);
            }
            else
            {
                return base.Validate(context);
            }
        }

        public override LicenseFlags Peek(ActivationState context)
        {
            // An unregistered limit that would show the form reports its own flag here without
            // consulting the base class.
            if (!this.IsRegistered && this.AutoShowForm)
            {
                return LicenseFlags.Value2;
            }

            return base.Peek(context);
        }

        /// <summary>
        /// All attributes are written before base.WriteToXml and the child elements, since
        /// XmlWriter accepts attributes only before an element's content. Flags are written only
        /// when they differ from their defaults.
        /// </summary>
        protected override bool WriteToXml(
            System.Xml.XmlWriter writer,
            LicenseSigner signing)
        {
            // The registered state and the reminder time are stored only when signing is
            // LicenseSigner.Limit. Under other signing modes they are left out.
            if (signing == LicenseSigner.Limit &&
                this.IsRegistered == true)
            {
                writer.WriteAttributeString("isRegistered", "true");
            }

            if (this.IsMandatory == true)
            {
                writer.WriteAttributeString("isMandatory", "true");
            }

            if (this.ShowActivationOption == true)
            {
                writer.WriteAttributeString("showActivationOption", "true");
            }

            if (this.CanSkipServer == true)
            {
                writer.WriteAttributeString("canSkipServer", "true");
            }

            if (this.ServerRetries > 0)
            {
                writer.WriteAttributeString(
                    "serverRetries", 
                    this.ServerRetries.ToString());
            }

            if (this.AutoShowForm == false)
            {
                writer.WriteAttributeString("autoShowForm", "false");
            }

            if (this.ReminderPeriod > 0)
            {
                writer.WriteAttributeString(
                    "reminderPeriod", 
                    this.ReminderPeriod.ToString());
            }

            if (signing == LicenseSigner.Limit &&
                this.NextReminder != DateTime.MinValue)
            {
                writer.WriteAttributeString(
                    "nextReminder",
                    LimitValueHelper.FormatDateTime(this.NextReminder));
            }

            if (this.SerialNumberMask != null)
            {
                writer.WriteAttributeString(
                    "serialNumberMask",
                    this.SerialNumberMask);
            }

            if (this.PurchaseUrl != null)
            {
                writer.WriteAttributeString(
                    "purchaseUrl",
                    LimitValueHelper.EncodeValue(this.PurchaseUrl));
            }

            if (this.FollowUpUrl != null)
            {
                writer.WriteAttributeString(
                    "followUpUrl",
                    LimitValueHelper.EncodeValue(this.FollowUpUrl));
            }

            if (this.PrivacyPolicyAddress != null)
            {
                writer.WriteAttributeString(
                    "privacyPolicyAddress",
                    LimitValueHelper.EncodeValue(this.PrivacyPolicyAddress));
            }

            if (this.LogoResource != null)
            {
                writer.WriteAttributeString(
                    "logoResource",
                    LimitValueHelper.EncodeValue(this.LogoResource));
            }

            // A failure in the base writer stops the write before any child elements are added.
            if (!base.WriteToXml(writer, signing))
            {
                return false;
            }

            if (this.RequiredFields.Count > 0)
            {
                this.RequiredFields.WriteXml(writer, null, "Required", "field");
            }

            foreach (CustomRegistrationField field in
                this.CustomFields)
            {
                writer.WriteStartElement("Custom");

                // A custom field without a Name makes the whole write return false, which leaves
                // the Custom element already started.
                if (field.Name == null)
                {
                    return false;
                }

                writer.WriteAttributeString("field", field.Name);

                if (field.DisplayName != null)
                {
                    writer.WriteAttributeString(
                        "displayName", field.DisplayName);
                }

                // The type is stored as its integer value, and ReadFromXml casts that integer back
                // to LicenseEdition.
                writer.WriteAttributeString(
                    "type", ((int)field.FieldType).ToString());

                // customType is written only for LicenseEdition.Value5. For other types the name
                // is dropped even when it is set.
                if (field.CustomTypeName != null &&
                    field.FieldType == LicenseEdition.Value5)
                {
                    writer.WriteAttributeString(
                        "customType", field.CustomTypeName);
                }

                writer.WriteEndElement();
            }

            foreach (string address in this.Servers)
            {
                writer.WriteStartElement("Server");
                writer.WriteAttributeString("address", LimitValueHelper.EncodeValue(address));
                writer.WriteEndElement();
            }

            return true;
        }

        /// <summary>
        /// Every setting is first reset straight from the attributes, bypassing the setters, so no
        /// read-only check or change event happens and any missing attribute restores its default.
        /// After base.ReadFromXml, the child elements are read until the parent's end tag.
        /// </summary>
        protected override bool ReadFromXml(
            System.Xml.XmlReader reader)
        {
            // Clearing the collections first means a second read replaces their contents instead
            // of adding to them.
            this.Servers.Clear();
            this._canSkipServer = reader.GetAttribute("canSkipServer") == "true";

            string serverRetries = reader.GetAttribute("serverRetries");

            if (serverRetries != null)
            {
                this._serverRetries = LimitValueHelper.ParseInt32(serverRetries);
            }
            else
            {
                this._serverRetries = 0;
            }

            this.CustomFields.Clear();
            this.RequiredFields.Clear();
            this._isMandatory = reader.GetAttribute("isMandatory") == "true";
            // Any value other than the literal "false", including a missing attribute, leaves the
            // form enabled.
            this._autoShowForm = reader.GetAttribute("autoShowForm") != "false";
            this._isRegistered = reader.GetAttribute("isRegistered") == "true";
            this._serialNumberMask = reader.GetAttribute("serialNumberMask");
            this._showActivationOption = reader.GetAttribute("showActivationOption") == "true";

            string reminderPeriod = reader.GetAttribute("reminderPeriod");

            if (reminderPeriod != null)
            {
                this._reminderPeriod = LimitValueHelper.ParseInt32(reminderPeriod);
            }
            else
            {
                this._reminderPeriod = 0;
            }

            string nextReminder = reader.GetAttribute("nextReminder");

            if (nextReminder != null)
            {
                this._nextReminder = LimitValueHelper.ParseDateTime(nextReminder);
            }
            else
            {
                this._nextReminder = DateTime.MinValue;
            }

            this._purchaseUrl = LimitValueHelper.DecodeValue(reader.GetAttribute("purchaseUrl"));
            this._followUpUrl = LimitValueHelper.DecodeValue(reader.GetAttribute("followUpUrl"));
            this._privacyPolicyAddress = LimitValueHelper.DecodeValue(reader.GetAttribute("privacyPolicyAddress"));
            this._logoResource = LimitValueHelper.DecodeValue(reader.GetAttribute("logoResource"));

            if (!base.ReadFromXml(reader))
            {
                return false;
            }

            // A self-closing element has no children, so one Read moves past it and parsing ends.
            if (reader.IsEmptyElement)
            {
                reader.Read();
                return true;
            }

            reader.Read();

            // The loop handles one child per pass and leaves the reader on the next node each
            // time. A non-start node is taken as the parent's end tag: it is consumed and the loop
            // stops.
            while (!reader.EOF)
            {
                if (reader.IsStartElement())
                {
                    string serverAddress;

                    switch (reader.Name)
                    {
                        // A Server element breaks out of the switch, and its decoded address is
                        // added after the switch. A missing address aborts the read with false.
                        case "Server":
                        {
                            serverAddress = reader.GetAttribute("address");

                            if (serverAddress == null)
                            {
                                return false;
                            }

                            break;
                        }

                        case "Custom":
                        {
                            string name = reader.GetAttribute("field");

                            if (name == null)
                            {
                                return false;
                            }

                            string displayName = reader.GetAttribute("displayName");
                            string type_ = reader.GetAttribute("type");

                            if (type_ == null)
                            {
                                return false;
                            }

                            string customType = reader.GetAttribute("customType");

                            // A missing field name or type aborts the read, while displayName and
                            // customType may be null.
                            this.CustomFields.AddField(new CustomRegistrationField(
                                name, displayName, (LicenseEdition)LimitValueHelper.ParseInt32(type_), customType));

                            // Moves past the Custom start element before the loop looks at the
                            // next node.
                            reader.Read();
                            continue;
                        }

                        case "Required":
                        {
                            // No Read follows this call, because ReadXml is relied on to leave the
                            // reader on the next node.
                            this.RequiredFields.ReadXml(
                                reader, null, "Required", "field", false);

                            continue;
                        }

                        case "Limit":
                        {
                            if (!this.ReadLimitFromXml(reader))
                            {
                                return false;
                            }

                            continue;
                        }

                        default:
                        {
                            // Unknown elements are skipped whole, children included, so newer
                            // content does not break parsing.
                            reader.Skip();
                            continue;
                        }
                    }
                    
                    this.Servers.Add(LimitValueHelper.DecodeValue(serverAddress));
                    reader.Read();
                }
                else
                {
                    reader.Read();
                    break;
                }
            }

            return true;
        }
        

        /// <summary>
        /// After the form closes, m_showReminder stays as it was only when the limit is mandatory
        /// and the form was not cancelled. In every other case it is set, and later non-mandatory
        /// validations skip the form.
        /// </summary>
        public PanelResult ShowRegistrationForm(ActivationState context)
        {
            PanelResult result = this.ShowForm(context, "DEFAULT");
            
            if (result == PanelResult.Cancel)
            {
                this.m_showReminder = true;
            }
            else if (!this.IsMandatory)
            {
                this.m_showReminder = true;
            }

            return result;
        }

        /// <summary>
        /// Refuses for mandatory limits. With ReminderPeriod 7, NextReminder becomes seven days
        /// after CurrentTime, and with 0 the call succeeds without scheduling anything.
        /// </summary>
        public virtual bool ScheduleReminder(ActivationState context)
        {
            if (this.IsMandatory)
            {
                return false;
            }

            if (this.ReminderPeriod > 0)
            {
                this._nextReminder = context.CurrentTime.AddDays(this.ReminderPeriod);
                this.OnChanged("NextReminder");
            }

            return true;
        }

        /// <summary>
        /// A mandatory limit cannot be marked registered this way and returns false. Otherwise the
        /// flag is set directly, so the read-only check in the IsRegistered setter does not apply.
        /// </summary>
        public virtual bool MarkAsRegistered(ActivationState context)
        {
            if (this.IsMandatory)
            {
                return false;
            }

            this._isRegistered = true;
            this.OnChanged("IsRegistered");
            return true;
        }

        /// <summary>
        /// Runs the registration on the calling thread. BeginRegister passes the same worker and
        /// arguments to an OnlineActivation.
        /// </summary>
        public ValidationResult Register(
            ActivationState context,
            bool interactive,
            LicenseValuesDictionary fields)
        {
            return this.RegisterWorker(context, interactive, new object[] { fields });
        }

        /// <summary>
        /// When another redistributable license is in the collection, the serialNumber field
        /// chooses the target license. Otherwise this license is the target. The form values are
        /// copied into the target's Values, then it is registered locally when no servers are
        /// listed, or else the servers are called in order. Success can trigger auto-activation and
        /// an upgrade, and can open FollowUpUrl.
        /// </summary>
        private ValidationResult RegisterWorker(
            ActivationState context,
            bool interactive,
            object[] parameters)
        {
            try
            {
                bool hasOtherLicenses = false;
                SecureLicense tmpLicense = this.License;
                Limit limit = this;
                LicenseValuesDictionary fields = parameters[0] as LicenseValuesDictionary;
                ValidationRecord invalidRecord = new ValidationRecord(
                    "E_CouldNotRegister", this, null, ErrorSeverity.Normal);

                // A single redistributable license other than this one is enough to route
                // registration through the serial number.
                foreach (SecureLicense license in this.License.Collection.Licenses)
                {
                    if (license != this.License && license.IsRedistributable)
                    {
                        hasOtherLicenses = true;
                        break;
                    }
                }

                if (hasOtherLicenses)
                {
                    // With limit null, CallServer gets no limit for this registration call.
                    limit = null;

                    string serialNumber = fields["serialNumber"];

                    tmpLicense = this.FindLicenseBySerial(context, serialNumber);

                    if (tmpLicense == null ||
                        !tmpLicense.IsRegistered(context, serialNumber))
                    {
                        // An unknown serial, or one the found license does not accept as
                        // registered, cancels without contacting any server.
                        return ValidationResult.Canceled;
                    }
                }
                
                // Keys and values are cast with "as string", so any non-string entry is stored as
                // null.
                foreach (DictionaryEntry field in fields)
                {
                    tmpLicense.Values[field.Key as string] = field.Value as string;
                }

                // With no servers configured, registration succeeds locally without any network
                // call.
                if (this.Servers.Count == 0)
                {
                    // Auto-activation runs only when the form asked for it, activation is enabled,
                    // and the target has an ActivationLimit with at least one server.
                    if (fields["_autoactivate"] == "true" &&
                        LimitValueHelper.IsActivationEnabled(null))
                    {
                        ActivationLimit activation = 
                            tmpLicense.Limits.GetLimit(
                                typeof(ActivationLimit), true) as ActivationLimit;

                        if (activation != null &&
                            activation.Servers.Count > 0)
                        {
                            activation.Activate(context, true, null);
                        }
                    }

                    // Upgrade applies only when the serial chose a different license. A failed
                    // upgrade cancels, and a missing upgrade limit is not an error.
                    if (tmpLicense != this.License)
                    {
                        UpgradeLimit upgrade = this.FindUpgradeLimit(
                            context, tmpLicense, fields["upgradeSerialNumber"]);

                        if (upgrade != null &&
                            !upgrade.Upgrade(context, fields["upgradeSerialNumber"]))
                        {
                            return ValidationResult.Canceled;
                        }
                    }

                    // Only registration of this license sets the flag, but the change event is
                    // raised in both cases.
                    if (!hasOtherLicenses)
                    {
                        this._isRegistered = true;
                    }

                    this.OnChanged("IsRegistered");

                    if (this.FollowUpUrl != null)
                    {
                        ClipboardService.Navigate(
                            LimitValueHelper.ResolveUrl(this.FollowUpUrl,
                                ActivationState.CreateForLicense(tmpLicense, context)).ToString(),
                            true);
                    }

                    // Registering this license is valid at once. A license chosen by serial is
                    // validated afresh with its own collection and build date.
                    return tmpLicense == this.License
                        ? ValidationResult.Valid
                        : context.Validate(
                            tmpLicense.Collection,
                            tmpLicense.m_buildDate);
                }

                ServerResult serverResult = null;

                foreach (string address in this.Servers)
                {
                    serverResult = context.CallServer(
                        "REGISTER",
                        address,
                        limit,
                        tmpLicense,
                        null,
                        false);

                    // The first server that asks for a retry ends the loop with Retry. The
                    // remaining servers are not tried.
                    if (serverResult.Retry)
                    {
                        return ValidationResult.Retry;
                    }

                    // The first successful server ends the loop, and later addresses are never
                    // contacted.
                    if (serverResult.Success)
                    {
                        if (fields["_autoactivate"] == "true" &&
                            LimitValueHelper.IsActivationEnabled(null))
                        {
                            ActivationLimit activation = 
                                tmpLicense.Limits.GetLimit(
                                    typeof(ActivationLimit), true) as ActivationLimit;

                            if (activation != null &&
                                activation.Servers.Count > 0)
                            {
                                activation.Activate(context, true, null);
                            }
                        }

                        if (tmpLicense != this.License)
                        {
                            UpgradeLimit upgrade = this.FindUpgradeLimit(
                                context, tmpLicense, fields["upgradeSerialNumber"]);

                            if (upgrade != null &&
                                !upgrade.Upgrade(context, fields["upgradeSerialNumber"]))
                            {
                                return ValidationResult.Canceled;
                            }
                        }

                        if (!hasOtherLicenses)
                        {
                            this._isRegistered = true;
                        }

                        this.OnChanged("IsRegistered");

                        if (this.FollowUpUrl != null)
                        {
                            ClipboardService.Navigate(
                                LimitValueHelper.ResolveUrl(this.FollowUpUrl,
                                    ActivationState.CreateForLicense(tmpLicense, context)).ToString(),
                                true);
                        }

                        return tmpLicense == this.License
                            ? ValidationResult.Valid
                            : context.Validate(
                                tmpLicense.Collection,
                                tmpLicense.m_buildDate);
                    }
                    else
                    {
                        // Each failed server adds a sub-record. It is a Warning when CanSkipServer
                        // allows going on without a server, and an Error otherwise.
                        invalidRecord.SubRecords.Add(
                            "E_CouldNotRegisterWithServer",
                            this,
                            serverResult.Exception,
                            (this.CanSkipServer)?ErrorSeverity.Warning:ErrorSeverity.Error);
                    }
                }

                // The combined failure record is reported to the context only in interactive
                // calls.
                if (interactive)
                {
                    context.Invalidate(invalidRecord);
                }

                bool networkError = false;
                bool webError = false;

                // serverResult holds only the last server tried, so only its exception decides the
                // error kind.
                if (serverResult != null && serverResult.Exception != null)
                {
                    if (serverResult.Exception.InnerException is System.Net.WebException)
                    {
                        networkError = true;
                    }

                    if (serverResult.Exception.InnerException is SoapException)
                    {
                        webError = true;
                    }
                }
                
                // A plain network failure with no SOAP fault, and CanSkipServer set, is accepted
                // as success. _isRegistered is not set, so Validate still sees the license as
                // unregistered next time.
                if (networkError && !webError && this.CanSkipServer)
                {
                    if (this.FollowUpUrl != null)
                    {
                        ClipboardService.Navigate(
                            LimitValueHelper.ResolveUrl(this.FollowUpUrl, context).ToString(),
                            true);
                    }

                    return tmpLicense == this.License
                        ? ValidationResult.Valid
                        : context.Validate(
                            tmpLicense.Collection,
                            tmpLicense.m_buildDate);
                }

                return ValidationResult.Invalid;
            }
            catch (ThreadAbortException)
            {
                // An aborted thread clears IsMandatory on this instance and reports Canceled.
                this._isMandatory = false;
                return ValidationResult.Canceled;
            }
        }

        public OnlineActivation BeginRegister(
            ActivationState context,
            bool interactive,
            LicenseValuesDictionary fields,
            EventHandler done)
        {
            // RegisterWorker is wrapped with the same argument array shape as Register, and done
            // is passed along to the OnlineActivation.
            return new OnlineActivation(
                new ValidationHandler(RegisterWorker),
                context,
                interactive,
                new object[] { fields },
                done);
        }

        /// <summary>
        /// Returns the first other redistributable license that is valid for the running assembly
        /// and decodes the serial with its AppCode. When candidates existed but none decoded it,
        /// E_InvalidSerialNumber is recorded and null is returned.
        /// </summary>
        public SecureLicense FindLicenseBySerial(
            ActivationState context, 
            string serialNumber)
        {
            ArgumentGuard.PropertyNotEmpty(context, "context");
            ArgumentGuard.PropertyNotEmpty(serialNumber, "serialNumber");

            bool serialTypeMismatch = false;
            int serialKey;
            byte[] privateKey;

            foreach (SecureLicense isLicense in
                this.License.Collection.Licenses)
            {
                if (isLicense.IsRedistributable &&
                    isLicense != this.License &&
                    isLicense.IsValidProduct(context.RuntimeAssembly.FullName))
                {
                    serialTypeMismatch = true;

                    if (context.DecodeSerialNumber(
                        serialNumber,
                        isLicense.AppCode,
                        out serialKey,
                        out privateKey))
                    {
                        return isLicense;
                    }
                }
            }

            if (serialTypeMismatch)
            {
                context.Invalidate("E_InvalidSerialNumber", this, serialNumber);
            }

            return null;
        }

        /// <summary>
        /// Tries each UpgradeLimit's UpgradeCode on the serial and returns the first that decodes
        /// it. A null serial gives null without any error. A failed match is recorded only when the
        /// license is redistributable and has upgrade limits.
        /// </summary>
        public UpgradeLimit FindUpgradeLimit(
            ActivationState context, 
            SecureLicense license,
            string serialNumber)
        {
            ArgumentGuard.PropertyNotEmpty(context, "context");
            ArgumentGuard.PropertyNotEmpty(license, "license");

            if (serialNumber == null)
            {
                return null;
            }

            Limit[] limits = license.Limits.GetLimits(typeof(UpgradeLimit), true);
            UpgradeLimit limit;
            int serialKey;
            byte[] privateKey;

            foreach (Limit check in limits)
            {
                limit = (UpgradeLimit)check;

                if (context.DecodeSerialNumber(
                    serialNumber,
                    limit.UpgradeCode,
                    out serialKey,
                    out privateKey))
                {
                    return limit;
                }
            }

            if (license.IsRedistributable &&
                limits.Length > 0)
            {
                context.Invalidate("E_InvalidSerialNumber", license, serialNumber);
            }

            return null;
        }

        protected override SuperFormPanel CreateLimitHandler(string formName, ActivationState context)
        {
            // The RegistrationPanel is built only for the "DEFAULT" form and only while m_ui is
            // null. All other cases go to the base handler.
            if (this.m_ui == null &&
                formName == "DEFAULT")
            {
                return new RegistrationPanel(this);
            }

            return base.CreateLimitHandler(formName, context);
        }
    }
}
