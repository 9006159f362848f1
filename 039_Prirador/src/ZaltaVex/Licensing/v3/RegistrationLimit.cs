/*
 * Stores a registration requirement on a license, decides during validation whether an
 * unregistered license fails, and applies a submitted registration. Setters guard against
 * read-only state and report each real change through Notify, while the three collections forward
 * their own change events under a property name. WriteToXml and ReadFromXml form a pair:
 * attributes are written only when they differ from their defaults, and reading puts back the same
 * defaults for any attribute that is missing. A registration is applied by TryRegister, either
 * directly through ValidateWithValues or on a worker through ValidateAsync. TryRegister uses
 * FindLicenseBySerial and FindUpgradeLimit to move the registration onto another license in the
 * same file when that file holds serial-unlockable licenses. CustomRegistrationField and its
 * collection describe the extra form fields that are saved with the limit.
 */
using System;
using System.Collections;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using System.Xml;
using ZaltaVex.Licensing.v3.Resources;

namespace ZaltaVex.Licensing.v3
{
    [Serializable]
    class RegistrationLimit : SuperFormLimit, IPurchaseLimit, IServerLimit
    {
        private bool _isMandatory;
        private int _reminderPeriod;
        private CustomRegistrationFieldCollection _customFields;
        private string _followUpUrl;
        private string _privacyPolicyAddress;
        private string _purchaseUrl;
        /// <summary>
        /// Created at declaration rather than in the constructor, but its Changed handler is
        /// attached in the constructor together with the other two collections.
        /// </summary>
        private UriCollection _servers = new UriCollection();
        private bool _canSkipServer;
        private int _serverRetries;
        private string _logoResource;

        private StringCollection _required;
        private string _serialNumberMask;
        private bool _isRegistered;
        /// <summary>
        /// MinValue means no reminder is scheduled; WriteToXml leaves the attribute out and
        /// ReadFromXml restores MinValue when the attribute is absent.
        /// </summary>
        private DateTime _nextReminder = DateTime.MinValue;
        private bool _showActivationOption;
        /// <summary>
        /// Defaults to true, and ReadFromXml treats a missing attribute as true as well, so only an
        /// explicit "false" turns it off.
        /// </summary>
        private bool _autoShowForm = true;

        /// <summary>
        /// Each collection's Changed event is forwarded through NotifyChange under a property name,
        /// so edits to list contents are reported like edits to scalar properties.
        /// </summary>
        public RegistrationLimit()
        {
            _customFields = new CustomRegistrationFieldCollection();
            _customFields.Changed += new LicenseChangedEventHandler(_customFields_Changed);
            _required = new StringCollection();
            _required.Changed += new LicenseChangedEventHandler(_required_Changed);
            _servers.Changed += new LicenseChangedEventHandler(_servers_Changed);
        }

        private void _servers_Changed(object sender, EventArgs e)
        {
            NotifyChange(sender, "Servers", e);
        }

        void _required_Changed(object sender, EventArgs e)
        {
            NotifyChange(sender, "RequiredFields", e);
        }

        void _customFields_Changed(object sender, EventArgs e)
        {
            NotifyChange(sender, "CustomFields", e);
        }

        public bool IsMandatory
        {
            get { return _isMandatory; }
            set
            {
                EnsureNotReadOnly();
                if (_isMandatory != value)
                {
                    _isMandatory = value;
                    Notify("IsMandatory");
                }
            }
        }

        public int ReminderPeriod
        {
            get { return _reminderPeriod; }
            set
            {
                EnsureNotReadOnly();
                // The value is checked against a minimum of 0 before the comparison and the
                // assignment, so a rejected value never replaces the stored period.
                Validation.EnsureIntRange(value, 0, "ReminderPeriod");
                if (_reminderPeriod != value)
                {
                    _reminderPeriod = value;
                    Notify("ReminderPeriod");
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
                EnsureNotReadOnly();
                if (_followUpUrl != value)
                {
                    // Validation runs only when the value actually differs and before the field is
                    // assigned; the second argument is passed the same way for every URL-like
                    // property here.
                    Utils.ValidateUrl(value, true);
                    _followUpUrl = value;

                    Notify("FollowUpUrl");
                }
            }
        }

        public string PrivacyPolicyAddress
        {
            get { return _privacyPolicyAddress; }
            set
            {
                EnsureNotReadOnly();
                if (_privacyPolicyAddress != value)
                {
                    Utils.ValidateUrl(value, true);
                    _privacyPolicyAddress = value;
                    Notify("PrivacyPolicyAddress");
                }
            }
        }

        public string PurchaseUrl
        {
            get { return _purchaseUrl; }
            set
            {
                EnsureNotReadOnly();
                if (_purchaseUrl != value)
                {
                    Utils.ValidateUrl(value, true);
                    _purchaseUrl = value;
                    Notify("PurchaseUrl");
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
                EnsureNotReadOnly();
                if (_canSkipServer != value)
                {
                    _canSkipServer = value;
                    Notify("CanSkipServer");
                }
            }
        }

        public int ServerRetries
        {
            get { return _serverRetries; }
            set
            {
                EnsureNotReadOnly();
                if (_serverRetries != value)
                {
                    _serverRetries = value;
                    Notify("ServerRetries");
                }
            }
        }

        public string LogoResource
        {
            get
            {
                return _logoResource;
            }
            set
            {
                EnsureNotReadOnly();
                if (_logoResource != value)
                {
                    Utils.ValidateUrl(value, true);
                    _logoResource = value;
                    Notify("LogoResource");
                }
            }
        }

        public StringCollection RequiredFields
        {
            get { return _required; }
        }

        public string SerialNumberMask
        {
            get { return _serialNumberMask; }
            set
            {
                EnsureNotReadOnly();
                if (_serialNumberMask != value)
                {
                    _serialNumberMask = value;
                    Notify("SerialNumberMask");
                }
            }
        }

        public bool IsRegistered
        {
            get { return _isRegistered; }
            set
            {
                EnsureNotReadOnly();
                if (_isRegistered != value)
                {
                    _isRegistered = value;
                    Notify("IsRegistered");
                }
            }
        }

        public DateTime NextReminder
        {
            get { return _nextReminder; }
            set
            {
                EnsureNotReadOnly();
                if (_nextReminder != value)
                {
                    _nextReminder = value;
                    Notify("NextReminder");
                }
            }
        }

        public bool ShowActivationOption
        {
            get
            {
                return _showActivationOption;
            }
            set
            {
                EnsureNotReadOnly();
                if (_showActivationOption != value)
                {
                    _showActivationOption = value;
                    Notify("ShowActivationOption");
                }
            }
        }

        /// <summary>
        /// Freezes the custom field and required field collections along with the base state, so
        /// their contents can't be edited through the getters once the limit is read-only.
        /// </summary>
        protected internal override void MakeReadOnly()
        {
            base.MakeReadOnly();
            _customFields.MakeReadOnly();
            _required.MakeReadOnly();
        }

        public override string Description
        {
            get { return Resource.String("M_RegistrationLimitDescription"); }
        }

        public override string Name
        {
            get { return "Registration"; }
        }

        /// <summary>
        /// While the form is shown automatically the limit always reports itself as needing a GUI;
        /// otherwise the base decides.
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
                EnsureNotReadOnly();
                if (_autoShowForm != value)
                {
                    _autoShowForm = value;
                    Notify("AutoShowForm");
                }
            }
        }

        /// <summary>
        /// Only two paths fail with E_NotRegistered, and both need an unregistered, mandatory
        /// limit: either a run that isn't a pure evaluation, or a pure evaluation with AutoShowForm
        /// off. A registered limit, a non-mandatory one, and a pure evaluation with AutoShowForm on
        /// all defer to base validation. For example, if IsMandatory is false, the form is not yet
        /// shown and NextReminder is later than context.Moment, the first PureEvaluation branch
        /// returns the base result.
        /// </summary>
        public override ValidationResult Validate(ValidationContext context)
        {
            if (_isRegistered)
                return base.Validate(context);

            if (!context.PureEvaluation)
            {
                if (_isMandatory)
                    return context.Fail("E_NotRegistered", this);
                return base.Validate(context);
            }

            if (!_isMandatory)
            {
                if (FormShown || _nextReminder > context.Moment)
                    return base.Validate(context);
            }
            
            if(!_autoShowForm)
            {
                if(_isMandatory)
                    return context.Fail("E_NotRegistered", this);

                return base.Validate(context);
            }

            return base.Validate(context);
        }

        /// <summary>
        /// An unregistered limit that shows its form automatically needs no server connection for
        /// that step, so it reports Offline before the base is consulted.
        /// </summary>
        public override ConnectionMode Peek(ValidationContext context)
        {
            if (!_isRegistered && _autoShowForm)
                return ConnectionMode.Offline;
            return base.Peek(context);
        }

        /// <summary>
        /// Attributes are written first because XmlWriter accepts attributes only before an
        /// element's content starts. isRegistered and nextReminder are written only under
        /// SigningOptions.Ful, so other signing modes never carry registration progress. Booleans
        /// appear only when they differ from their defaults: true for most, "false" for
        /// autoShowForm.
        /// </summary>
        protected override bool WriteToXml(XmlWriter writer, SigningOptions signing)
        {
            if (signing == SigningOptions.Ful && _isRegistered)
                writer.WriteAttributeString("isRegistered", "true");
            if (_isMandatory)
                writer.WriteAttributeString("isMandatory", "true");
            if (_showActivationOption)
                writer.WriteAttributeString("showActivationOption", "true");
            if (_canSkipServer)
                writer.WriteAttributeString("canSkipServer", "true");
            // Counts of zero are left out, and ReadFromXml reads a missing value back as 0, so a
            // round trip keeps the value.
            if (_serverRetries > 0)
                writer.WriteAttributeString("serverRetries", _serverRetries.ToString());
            if (!_autoShowForm)
                writer.WriteAttributeString("autoShowForm", "false");
            if (_reminderPeriod > 0)
                writer.WriteAttributeString("reminderPeriod", _reminderPeriod.ToString());
            if (signing == SigningOptions.Ful && _nextReminder != DateTime.MinValue)
                writer.WriteAttributeString("nextReminder", Tools.GetLicenseDateTime(_nextReminder));
            if (_serialNumberMask != null)
                writer.WriteAttributeString("serialNumberMask", _serialNumberMask);
            if (_purchaseUrl != null)
                writer.WriteAttributeString("purchaseUrl", Tools.VerifyPrintableString(_purchaseUrl));
            if (_followUpUrl != null)
                writer.WriteAttributeString("followUpUrl", Tools.VerifyPrintableString(_followUpUrl));
            if (_privacyPolicyAddress != null)
                writer.WriteAttributeString("privacyPolicyAddress", Tools.VerifyPrintableString(_privacyPolicyAddress));
            if (_logoResource != null)
                writer.WriteAttributeString("logoResource", Tools.VerifyPrintableString(_logoResource));

            // The base result gates the child elements; if it returns false, nothing from
            // Required, Custom or Server is written.
            if (!base.WriteToXml(writer, signing))
                return false;

            if (_required.Count > 0)
                _required.WriteToXml(writer, null, "Required", "field");
            // Each custom field becomes an empty Custom element whose type is the enum's integer
            // value; customType is written only when the type is CustomFieldType.Custom.
            foreach (CustomRegistrationField field in _customFields)
            {
                writer.WriteStartElement("Custom");
                if (field.Name == null)
                    return false;
                writer.WriteAttributeString("field", field.Name);
                if (field.DisplayName != null)
                    writer.WriteAttributeString("displayName", field.DisplayName);
                writer.WriteAttributeString("type", ((int)field.FieldType).ToString());
                if (field.CustomTypeName != null && field.FieldType == CustomFieldType.Custom)
                    writer.WriteAttributeString("customType", field.CustomTypeName);
                writer.WriteEndElement();
            }
            foreach (string server in _servers)
            {
                writer.WriteStartElement("Server");
                writer.WriteAttributeString("address", Tools.VerifyPrintableString(server));
                writer.WriteEndElement();
            }
            return true;
        }

        /// <summary>
        /// Every field is reset from the attributes, with defaults for missing ones, so reading
        /// into a used instance replaces its whole state. Fields are assigned directly rather than
        /// through the setters, which skips both the read-only check and Notify.
        /// </summary>
        protected override bool ReadFromXml(XmlReader reader)
        {
            _servers.Clear();
            _canSkipServer = reader.GetAttribute("canSkipServer") == "true";
            string attValue = reader.GetAttribute("serverRetries");
            if (attValue != null)
                _serverRetries = Tools.ParseInt(attValue);
            else
                _serverRetries = 0;

            _customFields.Clear();
            _required.Clear();
            _isMandatory = reader.GetAttribute("isMandatory") == "true";
            // Any value other than the literal "false", including a missing attribute, leaves the
            // form on automatic display.
            _autoShowForm = reader.GetAttribute("autoShowForm") != "false";
            _isRegistered = reader.GetAttribute("isRegistered") == "true";
            _serialNumberMask = reader.GetAttribute("serialNumberMask");
            _showActivationOption = reader.GetAttribute("showActivationOption") == "true";
            attValue = reader.GetAttribute("reminderPeriod");
            if (attValue != null)
                _reminderPeriod = Tools.ParseInt(attValue);
            else
                _reminderPeriod = 0;
            attValue = reader.GetAttribute("nextReminder");
            if (attValue != null)
                _nextReminder = Tools.ParseLicenseDateTime(attValue);
            else
                _nextReminder = DateTime.MinValue;

            _purchaseUrl = Tools.UnverifyPrintableString(reader.GetAttribute("purchaseUrl"));
            _followUpUrl = Tools.UnverifyPrintableString(reader.GetAttribute("followUpUrl"));
            _privacyPolicyAddress = Tools.UnverifyPrintableString(reader.GetAttribute("privacyPolicyAddress"));
            _logoResource = Tools.UnverifyPrintableString(reader.GetAttribute("logoResource"));

            if (!base.ReadFromXml(reader))
                return false;
            // An empty element has no children; reading past it leaves the reader on the next
            // sibling, just as the non-empty path does after its end tag.
            if (reader.IsEmptyElement)
            {
                reader.Read();
                return true;
            }
            reader.Read();
            // Children are handled in any order; unknown elements are skipped whole, and the first
            // node that isn't a start element, normally this element's end tag, is consumed and
            // ends the loop.
            while (!reader.EOF)
            {
                if (reader.IsStartElement())
                {
                    switch (reader.Name)
                    {
                        case "Server":
                            attValue = reader.GetAttribute("address");
                            if (attValue == null)
                                return false;
                            _servers.Add(Tools.UnverifyPrintableString(attValue));
                            // Server and Custom elements are written empty, so one Read moves past
                            // each of them.
                            reader.Read();
                            break;
                        case "Custom":
                            string field = reader.GetAttribute("field");
                            if (field == null)
                                return false;
                            string display = reader.GetAttribute("displayName");
                            attValue = reader.GetAttribute("type");
                            if (attValue == null)
                                return false;
                            string customTypeName = reader.GetAttribute("customType");
                            // The type attribute is parsed as an integer and cast to
                            // CustomFieldType without a range check, which mirrors the integer
                            // that WriteToXml writes.
                            _customFields.AddField(new CustomRegistrationField(field, display, (CustomFieldType)Tools.ParseInt(attValue), customTypeName));
                            reader.Read();
                            break;
                        case "Required":
                            // The collection reads its own Required element, including its field
                            // children, and leaves the reader positioned after it.
                            _required.ReadFromXml(reader, null, "Required", "field", false);
                            break;
                        case "Limit":
                            if (!ReadLimitFromXml(reader))
                                return false;
                            break;
                        default:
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

        /// <summary>
        /// Postponing is refused for mandatory limits. With ReminderPeriod 7 the next reminder
        /// becomes context.Moment plus 7 days; with 0 NextReminder keeps its old value and the call
        /// still succeeds.
        /// </summary>
        public virtual bool RegisterLater(ValidationContext context)
        {
            if (_isMandatory)
                return false;
            if (_reminderPeriod > 0)
            {
                _nextReminder = context.Moment.AddDays(_reminderPeriod);
                Notify("NextReminder");
            }
            return true;
        }

        /// <summary>
        /// Declining is recorded by marking the limit as registered, so later Validate calls take
        /// the first branch and defer to the base. Mandatory limits refuse. The field is set
        /// directly, which skips the read-only check.
        /// </summary>
        public virtual bool DontRegister(ValidationContext context)
        {
            if (_isMandatory)
                return false;
            _isRegistered = true;
            Notify("IsRegistered");
            return true;
        }

        public ValidationResult ValidateWithValues(ValidationContext context, bool includePrompt, LicenseValuesDictionary registrationCollection)
        {
            return TryRegister(context, includePrompt, new object[] { registrationCollection });
        }

        /// <summary>
        /// The signature matches ExtensionValidationDelegate so ValidateAsync can run the same
        /// code; the dictionary travels in state[0]. Any exception thrown along the way becomes
        /// ValidationResult.Invalid.
        /// </summary>
        private ValidationResult TryRegister(ValidationContext context, bool includePrompt, object[] state)
        {
            try
            {
                bool serialProtected = false;
                SecureLicense otherLicense = License;
                LicenseValuesDictionary registrationCollection = state[0] as LicenseValuesDictionary;
                ValidationRecord result = new ValidationRecord("E_CouldNotRegister", this);
                // The registration is moved onto another license whenever some other license in
                // the same file can be unlocked by serial; otherwise it stays on this one.
                foreach (SecureLicense lic in License.LicenseFile.Licenses)
                    if (lic != License && lic.CanUnlockBySerial)
                    {
                        serialProtected = true;
                        break;
                    }
                if (serialProtected)
                {
                    string serial = registrationCollection["serialNumber"];
                    otherLicense = FindLicenseBySerial(context, serial);
                    // A missing match, or a serial unlock that is refused, cancels before any
                    // registration value is copied.
                    if (otherLicense == null || !otherLicense.DemandSerialUnlock(context, serial))
                        return ValidationResult.Canceled;
                }

                // Every submitted entry, including control keys such as _autoactivate, is copied
                // into RegistrationInfo of the chosen license.
                foreach (DictionaryEntry entry in registrationCollection)
                    otherLicense.RegistrationInfo[entry.Key as string] = entry.Value as string;
                if (registrationCollection["_autoactivate"] == "true" && Tools.HasLicenseRelServer(null))
                {
                    // Activation is attempted only when the chosen license has an ActivationLimit
                    // with at least one server; its result doesn't change the outcome of
                    // registration.
                    ActivationLimit limit = otherLicense.Limits.Find(typeof(ActivationLimit), true) as ActivationLimit;
                    if (limit != null && limit.Servers.Count > 0)
                        limit.TryActivate(context, true, null);
                }

                // Upgrade serials apply only when the registration moved to another license. A
                // missing upgradeSerialNumber gives a null limit, so this step is skipped rather
                // than cancelled.
                if (otherLicense != License)
                {
                    UpgradeLimit limit = FindUpgradeLimit(context, otherLicense, registrationCollection["upgradeSerialNumber"]);
                    if (limit != null && !limit.TryApplyUpgradeSerial(context, registrationCollection["upgradeSerialNumber"]))
                        return ValidationResult.Canceled;
                }

                // With serial protection this limit stays unregistered; the chosen license carries
                // the registration, but the change is still announced.
                if (!serialProtected)
                    _isRegistered = true;
                Notify("IsRegistered");

                if (_followUpUrl != null)
                    Utils.LaunchUrl(Tools.Format(_followUpUrl, ValidationContext.WithLicense(otherLicense, context)).ToString(), true);

                // A registration that moved to another license is answered by revalidating that
                // license within its own file.
                return otherLicense == License ? ValidationResult.Valid : context.Revalidate(otherLicense.LicenseFile, otherLicense.LicenseId);
            }
            catch (Exception)
            {
                return ValidationResult.Invalid;
            }
        }

        /// <summary>
        /// Wraps TryRegister with the same arguments packed into an object array, and passes
        /// completedHandler to the ProcessHelper.
        /// </summary>
        public ProcessHelper ValidateAsync(ValidationContext context, bool includePrompt, LicenseValuesDictionary registrationCollection, EventHandler completedHandler)
        {
            return new ProcessHelper(new ExtensionValidationDelegate(TryRegister), context, includePrompt, new object[] { registrationCollection }, completedHandler);
        }

        /// <summary>
        /// Only licenses other than this one that can unlock by serial and match the current
        /// platform's product are tried, in file order, and the first whose serial info accepts the
        /// number wins. If at least one was tried and none matched, E_InvalidSerialNumber is
        /// recorded on the context; if none qualified, null comes back with no failure recorded.
        /// The seed and decoded data are discarded.
        /// </summary>
        public SecureLicense FindLicenseBySerial(ValidationContext context, string serialNumber)
        {
            Validation.EnsureArgNotNull(context, "context");
            Validation.EnsureArgNotNull(serialNumber, "serialNumber");

            bool serialProtected = false;
            foreach (SecureLicense lic in License.LicenseFile.Licenses)
                if (lic.CanUnlockBySerial && lic != License && lic.CheckProduct(context.Platform.FullName))
                {
                    serialProtected = true;
                    int seed;
                    byte[] serialData;
                    if (context.CheckSerialNumber(serialNumber, lic.SerialNumberInfo, out seed, out serialData))
                        return lic;
                }
            if (serialProtected)
            {
                context.Fail("E_InvalidSerialNumber", this, serialNumber);
            }
            return null;
        }

        /// <summary>
        /// A null serial returns null without recording anything. Each UpgradeLimit found in the
        /// license is tried in turn, and the first whose serial info accepts the serial is
        /// returned.
        /// </summary>
        public UpgradeLimit FindUpgradeLimit(ValidationContext context, SecureLicense license, string upgradeSerial)
        {
            Validation.EnsureArgNotNull(context, "context");
            Validation.EnsureArgNotNull(license, "license");

            if (upgradeSerial == null)
                return null;
            Limit[] limits = license.Limits.FindAll(typeof(UpgradeLimit), true);
            foreach(UpgradeLimit limit in limits)
            {
                int seed;
                byte[] serialData;
                if (context.CheckSerialNumber(upgradeSerial, limit.SerialNumberInfo, out seed, out serialData))
                    return limit;
            }

            // A failure is recorded only when the license is serial-unlockable and has at least
            // one upgrade limit; otherwise a non-matching serial silently yields null.
            if (license.CanUnlockBySerial && limits.Length != 0)
            {
                context.Fail("E_InvalidSerialNumber", license, upgradeSerial);
            }
            return null;
        }
    }

    /// <summary>
    /// Describes one extra registration form field. Each setter checks the read-only flag and
    /// raises Changed with the property name only when the value really differs. Once MakeReadOnly
    /// is called through IChange the flag can't be cleared, so every later setter call throws.
    /// </summary>
    [Serializable]
    sealed class CustomRegistrationField : IChange
    {
        public event MachineEventHandler Changed;
        private void OnChanged(PropertyChangedEventArgs e)
        {
            if (Changed != null)
                Changed(this, e);
        }

        private bool _isReadOnly;
        private string _name;
        private string _displayName;
        private CustomFieldType _fieldType;
        private string _customTypeName;

        public CustomRegistrationField() { }

        public CustomRegistrationField(string name, string displayName, CustomFieldType fieldType, string customTypeName)
        {
            _name = name;
            _displayName = displayName;
            _fieldType = fieldType;
            _customTypeName = customTypeName;
        }

        public string Name
        {
            get { return _name; }
            set
            {
                EnsureNotReadOnly();
                if (_name != value)
                {
                    _name = value;
                    OnChanged(new PropertyChangedEventArgs("Name", this));
                }
            }
        }

        public string DisplayName
        {
            get { return _displayName; }
            set
            {
                EnsureNotReadOnly();
                if (_displayName != value)
                {
                    _displayName = value;
                    OnChanged(new PropertyChangedEventArgs("DisplayName", this));
                }
            }
        }

        public CustomFieldType FieldType
        {
            get { return _fieldType; }
            set
            {
                EnsureNotReadOnly();
                if (_fieldType != value)
                {
                    _fieldType = value;
                    OnChanged(new PropertyChangedEventArgs("FieldType", this));
                }
            }
        }

        public string CustomTypeName
        {
            get { return _customTypeName; }
            set
            {
                EnsureNotReadOnly();
                if (_customTypeName != value)
                {
                    _customTypeName = value;
                    OnChanged(new PropertyChangedEventArgs("CustomTypeName", this));
                }
            }
        }

        /// <summary>
        /// With both names set, DisplayName "Email" and Name "email" give "Email (email)". Name
        /// alone is returned as is, and with neither the base type string is used.
        /// </summary>
        public override string ToString()
        {
            if (_displayName != null)
                return string.Format("{0} ({1})", _displayName, _name);

            if (_name != null)
                return _name;
            return base.ToString();
        }

        void IChange.MakeReadOnly()
        {
            _isReadOnly = true;
        }

        private void EnsureNotReadOnly()
        {
            if (_isReadOnly)
                throw new SecureLicenseException("E_LicenseReadOnly");
        }
    }

    [Serializable]
    sealed class CustomRegistrationFieldCollection : WithEventsCollection
    {
        public CustomRegistrationFieldCollection() { }

        public new CustomRegistrationField this[int index]
        {
            get { return List[index] as CustomRegistrationField; }
            set { List[index] = value; }
        }

        /// <summary>
        /// Lookup is a linear, case-insensitive comparison on Name that returns the first match, so
        /// with duplicate names later entries can't be reached this way. It returns null when
        /// nothing matches.
        /// </summary>
        public CustomRegistrationField this[string name]
        {
            get
            {
                foreach (CustomRegistrationField field in this)
                {
                    if (string.Compare(field.Name, name, true) == 0)
                        return field;
                }
                return null;
            }
        }

        /// <summary>
        /// No check for duplicate names or null items is made here; ReadFromXml adds fields through
        /// this method in document order.
        /// </summary>
        public void AddField(CustomRegistrationField item)
        {
            List.Add(item);
        }

        public void InsertField(int index, CustomRegistrationField item)
        {
            List.Insert(index, item);
        }

        public void RemoveField(CustomRegistrationField item)
        {
            List.Remove(item);
        }

        public void CopyToArray(CustomRegistrationField[] array, int index)
        {
            List.CopyTo(array, index);
        }

        public int IndexOfField(CustomRegistrationField item)
        {
            return List.IndexOf(item);
        }

        public bool ContainsField(CustomRegistrationField item)
        {
            return List.Contains(item);
        }
    }
}
