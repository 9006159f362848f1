/*
 * Limit that holds a serial number, its mask and an extensions flag, and validates the serial by
 * decoding it and checking the decoded seed. Validate either searches for a serial or rechecks the
 * one already stored. The search looks first in the request's list and then in SerialLookup under
 * the requesting assembly's name. Changes raised by the owned SerialNumberInfo are re-raised as
 * changes of this limit, and the serial data round-trips through XML.
 */
using System;
using System.Xml;

namespace ZaltaVex.Licensing.v3
{
	[Serializable]
	internal class UpgradeLimit : Limit
	{
		private string serialNumberMask;
		private SerialNumberInfo serialNumberInfo;
		private bool originalUsedExtensions;

		public UpgradeLimit()
			: base()
		{
			// The handler makes edits to the owned serial number info mark this limit as changed
			// too.
			serialNumberInfo = new SerialNumberInfo(null);
			((IChange)serialNumberInfo).Changed += new StatusHandler(OnSerialNumberInfoChanged);
		}

		private void OnSerialNumberInfoChanged(object sender, ChangeEventArgs e)
			=> OnChanged(e);

		public override string Description
			=> ResourceStrings.GetString("M_UpgradeLimitDescription");

		public override string Name
			=> "Upgrade";

		public string SerialNumberMask { 
			get
				=> serialNumberMask;
			set {
				AssertNotReadOnly();
				if (serialNumberMask != value) {
					serialNumberMask = value;
					OnChanged("SerialNumberMask");
				}
			}
		}

		public string SerialNumber {
			get
				=> serialNumberInfo.SerialNumber;
			set
				=> serialNumberInfo.SerialNumber = value;
		}

		public SerialNumberInfo SerialNumberInfo
			=> serialNumberInfo;

		public bool OriginalUsedExtensions {
			get
				=> originalUsedExtensions;
			set {
				AssertNotReadOnly();
				if (originalUsedExtensions != value) {
					originalUsedExtensions = value;
					OnChanged("OriginalUsedExtensions");
				}
			}
		}

		public override string SummaryText
			=> SerialNumberInfo.Prefix;

		public override ValidationResult Validate(ValidationContext context)
		{
			// A fresh search happens when a new serial is asked for, when none is stored, or when
			// the stored one was found outside the license; a serial found by FindSerialNumber is
			// marked external.
			if (context.Request.RequestingNewSerialNumber || serialNumberInfo.SerialNumber == null || serialNumberInfo.SerialExternal) {
				string text = FindSerialNumber(context);
				bool external = (text != null);
				if (text == null) {
					string serialNumber = null;

					if (ValidateSerialNumber(context, serialNumber) == ValidationResult.Valid)
						text = serialNumber;
				}
				if (text == null || text.Length == 0)
					return context.ReportError(context.Request.RequestingNewSerialNumber ? "E_RequestingNewSerialNumber" : "E_MissingSerialNumberUpgrade", this, null, ErrorSeverity.Low);
				// The external flag is updated only together with a new serial.
				if (serialNumberInfo.SerialNumber != text) {
					serialNumberInfo.SerialNumber = text;
					serialNumberInfo.SerialExternal = external;
				}
			}
			else {
				if (serialNumberInfo.SerialNumber == null && !context.Request.SuppressSerialNumberCheck) {
					string serialNumber = null;

					if (ValidateSerialNumber(context, serialNumber) == ValidationResult.Valid)
						serialNumberInfo.SerialNumber = serialNumber;
				}
				// A stored serial is decoded again on every validation, so a serial that no longer
				// passes stops the limit here.
				if (serialNumberInfo.SerialNumber == null)
					return context.ReportError("E_MissingSerialNumberUpgrade", this, null, ErrorSeverity.Low);
				ValidationResult vr = ValidateSerialNumber(context, serialNumberInfo.SerialNumber);
				if (vr != ValidationResult.Valid)
					return vr;
			}
			return base.Validate(context);
		}

		private ValidationResult CheckSerialNumber(ValidationContext context, string serialNumber)
		{
			byte[] extLegacyInfo;

			// Decoding writes the seed straight into serialNumberInfo, so checking any candidate
			// replaces the stored seed, even when the candidate is then rejected.
			if (!context.DecodeSerialNumber(serialNumber, serialNumberInfo, out serialNumberInfo._seed, out extLegacyInfo))
				return context.ReportError("E_InvalidSerialNumber", this, serialNumber);
			// The seed must lie in MinSeed..MaxSeed and on the Step grid counted from MinSeed:
			// with MinSeed 100 and Step 10, 130 passes and 135 fails.
			if (serialNumberInfo._seed < serialNumberInfo.MinSeed || serialNumberInfo._seed > serialNumberInfo.MaxSeed || (serialNumberInfo._seed - serialNumberInfo.MinSeed) % serialNumberInfo.Step != 0)
				return context.ReportError("E_InvalidSerialNumber", this, serialNumber);
			return ValidationResult.Valid;
		}
		/// <summary>
		/// Every search and set path in this class goes through this virtual check, so a subclass
		/// override changes them all.
		/// </summary>
		protected virtual ValidationResult ValidateSerialNumber(ValidationContext context, string serialNumber)
			=> CheckSerialNumber(context, serialNumber);

		public string FindSerialNumber(ValidationContext context)
		{
			string text = null;
			// Nulls are skipped, and so is the serial already stored unless it came from outside;
			// the first candidate that validates wins.
			var list = context.Request.SerialNumbers;
			if (list != null) {
				foreach (string s in list) {
					if (s != null)
						if (serialNumberInfo.SerialExternal || s != serialNumberInfo.SerialNumber)
							if (ValidateSerialNumber(context, s) == ValidationResult.Valid) {
								text = s;
								break;
							}
				}
			}
			// Serials looked up by the requesting assembly's simple name are tried only when the
			// request offers no valid one.
			if (text == null) {
				list = SerialLookup.GetSerialNumbers(context.Request.Assembly.GetName().Name);
				if (list != null) {
					foreach (string s in list) {
						if (s != null)
							if (serialNumberInfo.SerialExternal || s != serialNumberInfo.SerialNumber)
								if (ValidateSerialNumber(context, s) == ValidationResult.Valid) {
									text = s;
									break;
								}
					}
				}
			}
			return text;
		}

		public bool TrySetSerialNumber(ValidationContext context, string serialNumber)
		{
			if (ValidateSerialNumber(context, serialNumber) == ValidationResult.Valid) {
				serialNumberInfo.SerialNumber = serialNumber;
				return true;
			}
			return false;
		}

		public bool IsValidSerialNumber(ValidationContext context, string serialNumber)
			=> ValidateSerialNumber(context, serialNumber) == ValidationResult.Valid;

		protected override bool ReadFromXml(XmlReader reader)
		{
			// Reset first so values from an earlier read do not survive; a missing
			// originalUsedExtensions attribute reads as false.
			serialNumberInfo.Reset();
			serialNumberMask = reader.GetAttribute("mask");
			originalUsedExtensions = (reader.GetAttribute("originalUsedExtensions") == "true");

			if (reader.IsEmptyElement) {
				reader.Read();
				return true;
			}

			reader.Read();

			while (!reader.EOF) {
				if (reader.IsStartElement()) {
					switch (reader.Name) {
					case "SerialNumber":
						if (!serialNumberInfo.ReadFromXml(reader))
							return false;
						break;
					default:
						reader.Skip();
						break;
					}
				}
				else {
					// The first non-start node is taken as the end tag of this element; it is
					// consumed and reading stops.
					reader.Read();
					break;
				}
			}
			return true;
		}

		protected override bool WriteToXml(XmlWriter writer, UpdateMode mode)
		{
			// Attributes are written only when they differ from what ReadFromXml assumes when they
			// are absent.
			if (serialNumberMask != null)
				writer.WriteAttributeString("mask", serialNumberMask);
			if (originalUsedExtensions)
				writer.WriteAttributeString("originalUsedExtensions", "true");

			serialNumberInfo.WriteToXml(writer, mode);

			return true;
		}
	}
}
