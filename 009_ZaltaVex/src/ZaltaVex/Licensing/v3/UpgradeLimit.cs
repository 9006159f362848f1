/*
 * Accepts a license only when a serial number passes a seed-range check against a
 * SerialNumberInfo. Validate either revalidates the stored serial or, when none is stored, a new
 * one is requested or the stored one came from outside, searches the command line and then the
 * configured serial numbers. Every check goes through the virtual ValidateSerialNumber, which
 * calls SerialValidate. SerialValidate asks the context to decode the serial and then tests the
 * returned seed. The XML methods persist the mask, the extensions flag and the nested serial info.
 */
using System;
using System.Xml;

namespace ZaltaVex.Licensing.v3
{
    /// <summary>
    /// Checks that the specified serial number is valid
    /// </summary>
    [Serializable]
    internal class UpgradeLimit : Limit
    {
        string upgradeMask;
        /// <summary>
        /// Created once in the constructor; ReadLimitXml resets it in place instead of replacing
        /// it, so the change subscription stays attached.
        /// </summary>
        SerialNumberInfo serialNumberInfo;

        /// <summary>
        /// Creates a new instance
        /// </summary>
        public UpgradeLimit()
        {
            // Forwarding the inner object's Changed event makes edits to the serial info count as
            // changes to this limit.
            serialNumberInfo = new SerialNumberInfo(null);
            ((IChange)serialNumberInfo).Changed += OnInnerChange;
        }
        void OnInnerChange(object sender, CollectionChangeEventArgs e)
        {
            OnChange(e);
        }

        public override string Description
        {
            get { return LicenseLog.Format("M_UpgradeLimitDescription", new object[0]); }
        }
        public override string Name
        {
            get { return "Upgrade"; }
        }

        /// <summary>
        /// Gets or sets serial number mask
        /// </summary>
        public string SerialNumberMask
        {
            get { return upgradeMask; }
            set
            {
                AssertNotReadOnly();
                if (upgradeMask != value)
                {
                    upgradeMask = value;
                    OnPropertyChanged("SerialNumberMask");
                }
            }
        }




        /// <summary>
        /// Gets or sets the current serial number
        /// </summary>
        public string SerialNumber
        {
            // Reads and writes go straight to serialNumberInfo, so change notification arrives
            // through OnInnerChange.
            get { return serialNumberInfo.SerialNumber; }
            set { serialNumberInfo.SerialNumber = value; }
        }



        /// <summary>
        /// Gets the serial number info
        /// </summary>
        public SerialNumberInfo SerialNumberInfo { get { return serialNumberInfo; } }


        bool origUsedExtensions;

        /// <summary>
        /// Gets or sets whether the original serial number for an upgrade limit allowed registration extensions
        /// </summary>
        public bool OriginalUsedExtensions
        {
            get { return origUsedExtensions; }
            set { AssertNotReadOnly(); if (origUsedExtensions != value) { origUsedExtensions = value; OnPropertyChanged("OriginalUsedExtensions"); } }
        }

        public override string SummaryText
        {
            // The summary shows only the serial info's prefix, not the full serial number.
            get { return SerialNumberInfo.Prefix; }
        }



        public override ValidationResult Validate(LicenseContext2 context)
        {
            // Searching happens when a new serial is requested, when none is stored, or when the
            // stored one came from the command line or configuration; a stored internal serial is
            // checked directly further down.
            if (context.Options.RequestNewSerialNumber || serialNumberInfo.SerialNumber == null || serialNumberInfo.SerialExternal)
            {
                string sn = FindSerialNumber(context);
                bool ext = sn != null;
                if (sn == null)
                {
                    string legacy = null;
                    if (ValidateSerialNumber(context, legacy) == ValidationResult.Valid)
                        sn = legacy;
                }
                // The error is low-severity, and its message depends on whether a new serial
                // number was requested.
                if (sn == null || sn.Length == 0)
                    return context.InvalidWithSeverity(context.Options.RequestNewSerialNumber ? "E_RequestingNewSerialNumber" : "E_MissingSerialNumberUpgrade", this, null, ErrorSeverity.Low, new object[0]);
                // SerialExternal is true only when FindSerialNumber supplied the serial, which
                // makes the next Validate search again.
                if (serialNumberInfo.SerialNumber != sn)
                {
                    serialNumberInfo.SerialNumber = sn;
                    serialNumberInfo.SerialExternal = ext;
                }
                return base.Validate(context);
            }
            // A stored internal serial is revalidated on every call, and its failure result is
            // returned as-is.
            ValidationResult result = ValidateSerialNumber(context, serialNumberInfo.SerialNumber);
            if (result != ValidationResult.Valid)
                return result;
            return base.Validate(context);
        }

        private ValidationResult SerialValidate(LicenseContext2 context, string sn)
        {
            byte[] owners;
            // The out argument overwrites _seed whenever context.SerialValidate returns, even when
            // the serial is then rejected.
            if (!context.SerialValidate(sn, serialNumberInfo, out serialNumberInfo._seed, out owners))
                return context.Invalid("E_InvalidSerialNumber", this, new object[] { sn });
            // The seed must lie in [MinSeed, MaxSeed] and sit a whole number of steps above
            // MinSeed. With MinSeed 100, MaxSeed 200 and Step 10, seed 130 passes, while 135 and
            // 210 fail.
            if (!(serialNumberInfo._seed >= serialNumberInfo.MinSeed && serialNumberInfo._seed <= serialNumberInfo.MaxSeed && (serialNumberInfo._seed - serialNumberInfo.MinSeed) % serialNumberInfo.Step == 0))
                return context.Invalid("E_InvalidSerialNumber", this, new object[] { sn });
            return ValidationResult.Valid;
        }
        /// <summary>
        /// Every serial check in this class goes through this method, so an override changes
        /// Validate, FindSerialNumber, TrySetSerialNumber and IsSerialNumberValid together.
        /// </summary>
        protected virtual ValidationResult ValidateSerialNumber(LicenseContext2 context, string serial)
        {
            return SerialValidate(context, serial);
        }
        /// <summary>
        /// Finds a serial number that matches the upgrade limit
        /// </summary>
        /// <remarks>Checks the command line and the configured serial numbers</remarks>
        public string FindSerialNumber(LicenseContext2 context)
        {
            string s = null;
            if (context.Options.CommandLine != null)
            {
                // Command-line serials take priority over configured ones, and the first valid one
                // wins. The currently stored serial is skipped unless it is marked external, so an
                // internal serial cannot be "found" again.
                foreach (string sn in context.Options.CommandLine)
                    if (sn != null && (serialNumberInfo.SerialExternal || sn != serialNumberInfo.SerialNumber) && ValidateSerialNumber(context, sn) == ValidationResult.Valid)
                    {
                        s = sn;
                        break;
                    }
            }
            if (s == null)
            {
                // Configured serial numbers are looked up by the simple name of the licensed
                // type's assembly, using the same skip rule.
                var names = LicenseConfig.GetSerialNumbers(context.LicensedType.Assembly.GetName().Name);
                if (names != null)
                    foreach (var sn in names)
                    {
                        if (sn != null && (serialNumberInfo.SerialExternal || sn != serialNumberInfo.SerialNumber) && ValidateSerialNumber(context, sn) == ValidationResult.Valid)
                        {
                            s = sn;
                            break;
                        }
                    }
            }
            return s;
        }


        /// <summary>
        /// Retrieves and validates a serial number and assigns it to the limit's serial number info
        /// </summary>
        public bool TrySetSerialNumber(LicenseContext2 context, string serial)
        {
            // On failure the stored serial is left unchanged; on success SerialExternal is not
            // touched.
            if (ValidateSerialNumber(context, serial) != ValidationResult.Valid)
                return false;
            serialNumberInfo.SerialNumber = serial;
            return true;
        }
        /// <summary>
        /// Determines if a serial number is valid according to the limit's serial number info
        /// </summary>
        public bool IsSerialNumberValid(LicenseContext2 context, string serial)
        {
            return ValidateSerialNumber(context, serial) == ValidationResult.Valid;
        }


        protected override bool ReadLimitXml(XmlReader xml)
        {
            SerialNumberInfo info = serialNumberInfo;
            // Defaults are restored before reading so that values absent from the XML do not
            // survive from an earlier state.
            info.ResetToDefaults();
            string mask = xml.GetAttribute("mask");
            upgradeMask = mask;
            string origExt = xml.GetAttribute("originalUsedExtensions");
            // Only the exact text "true" sets the flag; a missing attribute or any other text
            // clears it.
            origUsedExtensions = origExt == "true";
            if (xml.IsEmptyElement)
            {
                xml.Read();
                return true;
            }
            xml.Read();
            while (!xml.EOF)
            {
                if (xml.IsStartElement())
                {
                    switch (xml.Name)
                    {
                        case "SerialNumber":
                            // info.ReadXml is responsible for advancing the reader past its
                            // element; its failure fails the whole read.
                            if (!info.ReadXml(xml)) return false;
                            break;
                        default:
                            xml.Skip();
                            break;
                    }
                }
                else
                {
                    // The first non-start node, normally this limit's end tag, is consumed and
                    // ends the loop.
                    xml.Read();
                    break;
                }
            }
            return true;
        }
        protected override bool WriteLimitXml(XmlWriter xml, SyncState data)
        {
            // The mask and flag attributes are written only when they differ from what
            // ReadLimitXml assumes when they are absent, and they come before the serial info's
            // output because XmlWriter accepts attributes only before element content.
            if (upgradeMask != null)
                xml.WriteAttributeString("mask", upgradeMask);
            if (origUsedExtensions)
                xml.WriteAttributeString("originalUsedExtensions", "true");
            serialNumberInfo.WriteXml(xml, data);
            return true;
        }
    }
}
