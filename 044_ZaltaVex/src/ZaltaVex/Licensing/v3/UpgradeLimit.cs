/*
 * Implements an upgrade limit that accepts a license only with a serial number passing a context
 * check and a seed range test. The serial is held in a SerialNumberInfo, whose change events the
 * constructor forwards as this limit's own. Validate finds a serial in three places, in this
 * order: the request's serial list, the configuration for the licensed assembly, and a value
 * persisted under "SerialNumber" plus the license file's release version. Every candidate goes
 * through VerifySerialNumber. Outside developer mode, an accepted serial is written back to that
 * persisted key. Unlock and CanUnlock apply the same check for callers, and the XML methods store
 * the mask, a flag and a SerialNumber child element.
 */
using System;
using System.ComponentModel;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace ZaltaVex.Licensing.v3
{
    [Serializable]
    public class UpgradeLimit : Limit
    {
        private string _serialNumberMask;
        private SerialNumberInfo _serialNumberInfo;
        private bool _originalUsedExtensions;

        /// <summary>
        /// Subscribing here makes edits reported by SerialNumberInfo show up as changes of this
        /// limit.
        /// </summary>
        public UpgradeLimit()
        {
            _serialNumberInfo = new SerialNumberInfo(null);
            ((IChange)_serialNumberInfo).Changed += _serialNumberInfo_Changed;
        }

        void _serialNumberInfo_Changed(object sender, ChangeEventArgs e)
        {
            OnChanged(e);
        }

        public override string Description
        {
            get { return SR.GetString("M_UpgradeLimitDescription"); }
        }

        public override string Name
        {
            get { return "Upgrade"; }
        }

        /// <summary>
        /// Within this class the mask is only read from and written to the "mask" attribute;
        /// validation does not use it.
        /// </summary>
        public string SerialNumberMask
        {
            get { return _serialNumberMask; }
            set
            {
                AssertNotReadOnly();

                if (_serialNumberMask != value)
                {
                    _serialNumberMask = value;
                    OnChanged("SerialNumberMask");
                }
            }
        }

        public string SerialNumber
        {
            get { return _serialNumberInfo.SerialNumber; }
            set { _serialNumberInfo.SerialNumber = value; }
        }

        public SerialNumberInfo SerialNumberInfo
        {
            get { return _serialNumberInfo; }
        }

        public bool OriginalUsedExtensions
        {
            get { return _originalUsedExtensions; }
            set
            {
                AssertNotReadOnly();

                if (_originalUsedExtensions != value)
                {
                    _originalUsedExtensions = value;
                    OnChanged("OriginalUsedExtensions");
                }
            }
        }

        /// <summary>
        /// Summarised by the serial number prefix taken from SerialNumberInfo.
        /// </summary>
        public override string SummaryText
        {
            get { return SerialNumberInfo.Prefix; }
        }

        /// <summary>
        /// A new serial is looked for when the request asks for one, when none is held, or when the
        /// held one came from outside. Otherwise the held serial is re-verified on each call. Any
        /// accepted path ends in base.Validate.
        /// </summary>
        public override ValidationResult Validate(SecureLicenseContext context)
        {
            if (context.RequestInfo.ShouldGetNewSerialNumber || _serialNumberInfo.SerialNumber == null || _serialNumberInfo.SerialExternal)
            {
                string upgradeSerial = GetUpgradeSerialFromContext(context);
                // Captured before the persisted fallback, so a serial recovered from persistent
                // data is marked as not external.
                bool upgradeSerialExternal = upgradeSerial != null;

                if (upgradeSerial == null)
                {
                    string serialNumber = GetPersistentData("SerialNumber" + License.LicenseFile.ReleaseVersion, PersistentDataLocationType.SharedOrUser) as string;

                    if (VerifySerialNumber(context, serialNumber) == ValidationResult.Valid)
                        upgradeSerial = serialNumber;
                }

                // An empty string is treated like no serial. The low-severity error names a
                // requested new serial, if the request asked for one, or a missing upgrade serial
                // otherwise.
                if (upgradeSerial == null || upgradeSerial.Length == 0)
                    return context.ReportError(context.RequestInfo.ShouldGetNewSerialNumber ? "E_RequestingNewSerialNumber" : "E_MissingSerialNumberUpgrade", this, null, ErrorSeverity.Low);

                // Both fields are assigned only on a change of serial, so an unchanged serial
                // keeps its previous SerialExternal value.
                if (_serialNumberInfo.SerialNumber != upgradeSerial)
                {
                    _serialNumberInfo.SerialNumber = upgradeSerial;
                    _serialNumberInfo.SerialExternal = upgradeSerialExternal;
                }
            }
            else
            {
                if (_serialNumberInfo.SerialNumber == null && !context.RequestInfo.DeveloperMode)
                {
                    string serialNumber = GetPersistentData("SerialNumber" + License.LicenseFile.ReleaseVersion, PersistentDataLocationType.SharedOrUser) as string;

                    if (VerifySerialNumber(context, serialNumber) == ValidationResult.Valid)
                        _serialNumberInfo.SerialNumber = serialNumber;
                }

                if (_serialNumberInfo.SerialNumber == null)
                    return context.ReportError("E_MissingSerialNumberUpgrade", this, null, ErrorSeverity.Low);

                // Re-checking also refreshes the stored seed and, outside developer mode, the
                // persisted serial. A non-valid result is returned as is.
                ValidationResult result = VerifySerialNumber(context, _serialNumberInfo.SerialNumber);
                if (result != ValidationResult.Valid)
                    return result;
            }

            return base.Validate(context);
        }

        /// <summary>
        /// context.CheckSerialNumber writes the decoded seed straight into _serialNumberInfo._seed.
        /// The seed must lie within MinSeed to MaxSeed inclusive and sit a whole number of Steps
        /// above MinSeed. Example: MinSeed 100, MaxSeed 200, Step 10 accepts 130, but rejects 135
        /// (remainder 5) and 210 (above the maximum).
        /// </summary>
        private ValidationResult TrySerialNumber(SecureLicenseContext context, string serialNumber)
        {
            byte[] outRawSerial;

            // Because of the out parameter, every completed check overwrites the held seed,
            // including checks of candidates that are later rejected or never adopted.
            if (!context.CheckSerialNumber(serialNumber, _serialNumberInfo, out _serialNumberInfo._seed, out outRawSerial))
                return context.ReportError("E_InvalidSerialNumber", this, serialNumber);

            if (_serialNumberInfo._seed < _serialNumberInfo.MinSeed || _serialNumberInfo._seed > _serialNumberInfo.MaxSeed || (_serialNumberInfo._seed - _serialNumberInfo.MinSeed) % _serialNumberInfo.Step != 0)
                return context.ReportError("E_InvalidSerialNumber", this, serialNumber);

            // Persisted per release version, so each release keeps its own accepted serial.
            // Developer mode leaves persistent data untouched.
            if (!context.RequestInfo.DeveloperMode)
                SetPersistentData("SerialNumber" + License.LicenseFile.ReleaseVersion, serialNumber, PersistentDataLocationType.SharedOrUser);

            return ValidationResult.Valid;
        }

        /// <summary>
        /// Single point every serial passes through (Validate, candidate search, Unlock,
        /// CanUnlock). Subclasses can override it to change acceptance.
        /// </summary>
        protected virtual ValidationResult VerifySerialNumber(SecureLicenseContext context, string serialNumber)
        {
            return TrySerialNumber(context, serialNumber);
        }

        /// <summary>
        /// Request serials are tried before configured ones, and the first verified candidate wins.
        /// Null entries are skipped, and so is the currently held serial unless it is marked
        /// external, so it is not offered again as its own upgrade. Returns null when nothing
        /// verifies.
        /// </summary>
        public string GetUpgradeSerialFromContext(SecureLicenseContext context)
        {
            string upgradeSerial = null;

            string[] possibleSerials = context.RequestInfo.SerialNumbers;
            if (possibleSerials != null)
            {
                foreach (string possibleSerial in possibleSerials)
                {
                    if (possibleSerial == null)
                        continue;

                    if (!_serialNumberInfo.SerialExternal && possibleSerial == _serialNumberInfo.SerialNumber)
                        continue;

                    if (VerifySerialNumber(context, possibleSerial) == ValidationResult.Valid)
                    {
                        upgradeSerial = possibleSerial;
                        break;
                    }
                }
            }

            if (upgradeSerial == null)
            {
                // Configuration serials are looked up by the simple name of the licensed type's
                // assembly.
                possibleSerials = Config.GetSerialNumber(context.LicensedType.Assembly.GetName().Name);

                if (possibleSerials != null)
                {
                    foreach (string possibleSerial in possibleSerials)
                    {
                        if (possibleSerial == null)
                            continue;

                        if (!_serialNumberInfo.SerialExternal && possibleSerial == _serialNumberInfo.SerialNumber)
                            continue;

                        if (VerifySerialNumber(context, possibleSerial) == ValidationResult.Valid)
                        {
                            upgradeSerial = possibleSerial;
                            break;
                        }
                    }
                }
            }

            return upgradeSerial;
        }

        /// <summary>
        /// On success only SerialNumber changes; SerialExternal keeps its previous value.
        /// </summary>
        public bool Unlock(SecureLicenseContext context, string serialNumber)
        {
            if (VerifySerialNumber(context, serialNumber) == ValidationResult.Valid)
            {
                _serialNumberInfo.SerialNumber = serialNumber;
                return true;
            }
            return false;
        }

        public bool CanUnlock(SecureLicenseContext context, string serialNumber)
        {
            return VerifySerialNumber(context, serialNumber) == ValidationResult.Valid;
        }

        /// <summary>
        /// Clears the held serial data first, so an element without a SerialNumber child leaves it
        /// empty. An empty element is consumed and accepted. Otherwise child elements are read
        /// until the first non-start node, which is consumed as the closing tag. Unknown children
        /// are skipped, and a SerialNumber child that fails to read makes the whole read fail.
        /// </summary>
        protected override bool ReadFromXml(XmlReader reader)
        {
            _serialNumberInfo.Clear();

            _serialNumberMask = reader.GetAttribute("mask");
            _originalUsedExtensions = reader.GetAttribute("originalUsedExtensions") == "true";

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
                        case "SerialNumber":
                            if (!_serialNumberInfo.ReadFromXml(reader))
                                return false;
                            break;

                        default:
                            {
                                reader.Skip();
                                break;
                            }
                    }
                }
                else
                {
                    reader.Read();	//</Limit>
                    break;
                }
            }

            return true;
        }

        /// <summary>
        /// Attributes are written only for non-default values: a mask that is not null, and the
        /// flag when true. The serial element follows, and the method always reports success.
        /// </summary>
        protected override bool WriteToXml(XmlWriter writer, LicenseSaveType signing)
        {
            if (_serialNumberMask != null)
                writer.WriteAttributeString("mask", _serialNumberMask);
            if (_originalUsedExtensions)
                writer.WriteAttributeString("originalUsedExtensions", "true");

            _serialNumberInfo.WriteToXml(writer, signing);
            return true;
        }
    }
}
