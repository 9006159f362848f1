using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Security.Cryptography;

namespace ZaltaVex.Licensing.v3
{
	/// <summary>
	/// Represents the input parameters for a license validation.
	/// </summary>
	public sealed class LicenseValidationRequestInfo
	{

		StringCollection _searchPaths = new StringCollection();
		bool _isReadOnly;
		SupportInfo _supportInfo;
		int _showFinalErrorReport;
		LicenseValuesDictionary _registrationInfo = new LicenseValuesDictionary();
        LicenseValuesDictionary _additionalServerProperties = new LicenseValuesDictionary();
		LicenseFile _licenseFile;
		bool _onlyCheckManualLicenseFile;
		string[] _serialNumbers;
		bool _shouldGetNewSerialNumber;
		bool _developerMode;
		bool _dontShowDeveloperModeWarning;
		bool _shouldPersistCodes;
		bool _noDelayed;
		bool _disableTrials;
		bool _disableCache;
		string _elevationCommand;
        bool _dontShowForms;
		DateTime _testDate = DateTime.MinValue;
		DateTime _testDateSet = DateTime.MinValue;

		/// <summary>
		/// Initializes a new instance of the <see cref="LicenseValidationRequestInfo" /> class.
		/// </summary>
		public LicenseValidationRequestInfo()
		{
		}

		/// <summary>
		/// Gets or sets a value representing various option defaults in the license.
		/// </summary>
		public SupportInfo SupportInfo
		{
			get { return _supportInfo; }
			set { _supportInfo = value; }
		}

		/// <summary>
		/// Gets or sets a value stating if a message box showing any errors which occurred during validation, even if validation succeeds.
		/// </summary>
		/// <returns>True if a message box should be displayed; otherwise false.</returns>
		public bool ShowFinalErrorReport
		{
			get
			{
				// Zero means never set, so the SupportInfo default applies; without SupportInfo an
				// unset value reads as true.
				if (_showFinalErrorReport == 0 && this.SupportInfo != null)
					return this.SupportInfo.ShowFinalErrorReport;
				return (_showFinalErrorReport != -1);
			}
			set
			{
				// Stored as 1 or -1 so that an explicit false stays distinct from the unset state
				// 0.
				_showFinalErrorReport = value ? 1 : -1;
			}
		}

		/// <summary>
		/// Gets or sets an existing <see cref="LicenseFile"/> instance to validate.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public LicenseFile LicenseFile
		{
			get { return _licenseFile; }
			set
			{
				// Can be set once, and the same instance may be assigned again; a different
				// instance, or any change after MakeReadOnly, throws.
				if (_isReadOnly || (_licenseFile != null && !ReferenceEquals(_licenseFile, value)))
					throw new SecureLicenseException("E_ReadOnlyProperty", "LicenseFile");
				_licenseFile = value;
			}
		}

		/// <summary>
		/// Gets or sets a value indicating that only license files added to the <see cref="SearchPaths"/> collection should be checked for validation and that the default paths should be skipped.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public bool OnlyCheckManualLicenseFile
		{
			get { return _onlyCheckManualLicenseFile; }
			set
			{
				// Locked by MakeReadOnly, like DeveloperMode, LicenseFile and ElevationCommand;
				// other options stay writable.
				if (_isReadOnly)
					throw new SecureLicenseException("E_ReadOnlyProperty", "OnlyCheckManualLicenseFile");
				_onlyCheckManualLicenseFile = value;
			}
		}

		/// <summary>
		/// Gets or sets an array of serial numbers which the user has entered to validate.
		/// </summary>
		public string[] SerialNumbers
		{
			get { return _serialNumbers; }
			set { _serialNumbers = value; }
		}

		/// <summary>
		/// Gets or sets a value stating whether the validation should try to fetch a new serial number from the user.
		/// </summary>
		public bool ShouldGetNewSerialNumber
		{
			get { return _shouldGetNewSerialNumber; }
			set { _shouldGetNewSerialNumber = value; }
		}

		/// <summary>
		/// Gets a collection of paths where validation helps will search for license files.
		/// </summary>
		/// <returns>A collection of file system paths.</returns>
		public StringCollection SearchPaths
		{
			// Get-only, so callers add paths to this one collection; it is never null.
			get { return _searchPaths; }
		}

		/// <summary>
		/// Gets or sets a value stating that validation should permit a license key generated with the developer key instead of the validation public key.
		/// </summary>
		public bool DeveloperMode
		{
			get { return _developerMode; }
			set
			{
				// Once read-only, this can no longer change which keys validation will accept.
				if (_isReadOnly)
					throw new SecureLicenseException("E_ReadOnlyProperty", "DeveloperMode");
				_developerMode = value;
			}
		}

		/// <summary>
		/// Gets or sets a value stating that validation should not display a message box warning not to ship a license key generated with the developer key in a release build.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public bool DontShowDeveloperModeWarning
		{
			get { return _dontShowDeveloperModeWarning; }
			set { _dontShowDeveloperModeWarning = value; }
		}

		/// <summary>
		/// Gets or sets a value stating that validation should save the codes entered by the user to a local license file after validation succeeds.
		/// </summary>
		public bool ShouldPersistCodes
		{
			get { return _shouldPersistCodes; }
			set { _shouldPersistCodes = value; }
		}

		/// <summary>
		/// Gets a key/value pair dictionary with registration information about the validating user.
		/// </summary>
		/// <returns>A key/value pair dictionary.</returns>
		public LicenseValuesDictionary RegistrationInfo
		{
			// Get-only and never null; entries are added to this dictionary in place.
			get { return _registrationInfo; }
		}

		/// <summary>
		/// Gets a key/value pair dictionary with additional properties sent to the license server.
		/// </summary>
		/// <returns>A key/value pair dictionary.</returns>
		public LicenseValuesDictionary AdditionalServerProperties
		{
			get { return _additionalServerProperties; }
		}

		/// <summary>
		/// Gets or sets a value stating that validation should not take any delayed actions.
		/// </summary>
		public bool NoDelayed
		{
			get { return _noDelayed; }
			set { _noDelayed = value; }
		}

		/// <summary>
		/// Gets or sets a value stating that validation should not create any trial keys.
		/// </summary>
		public bool DisableTrials
		{
			get { return _disableTrials; }
			set { _disableTrials = value; }
		}

		/// <summary>
		/// Gets or sets a value stating that validation should not cache license state.
		/// </summary>
		public bool DisableCache
		{
			get { return _disableCache; }
			set { _disableCache = value; }
		}

		/// <summary>
		/// Gets or sets a value representing the full file system path and arguments of a command to run to elevate a process before creating trial keys etc.
		/// </summary>
        public string ElevationCommand
        {
            get { return _elevationCommand; }
            set
            {
                // Same set-once rule as LicenseFile: an equal string may be assigned again, but a
                // different one throws.
                if (_isReadOnly || (_elevationCommand != null && _elevationCommand != value))
                    throw new SecureLicenseException("E_ReadOnlyProperty", "ElevationCommand");
                _elevationCommand = value;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating that validation should not display a UI.
        /// </summary>
        public bool DontShowForms
        {
            get { return _dontShowForms; }
            set { _dontShowForms = value; }
        }

		/// <summary>
		/// Gets or sets date that validation should use for license expiration.
		/// </summary>
		/// <returns>A date in the future; or <see cref="DateTime.MinValue"/>.</returns>
		public DateTime TestDate
		{
			get
			{
				// MinValue means no test date, and it is returned unchanged rather than shifted.
				if (_testDate == DateTime.MinValue)
					return _testDate;
				// The test date moves forward with real time, e.g. set to 1 June at 10:00, read
				// two hours later gives 1 June at 12:00.
				return _testDate + (DateTime.UtcNow - _testDateSet);
			}
			set
			{
				// Converted to UTC first so the comparison and the later arithmetic both use
				// UtcNow.
				value = value.ToUniversalTime();
				// A test date in the past is rejected, so it can only move validation forward in
				// time.
				if (value < DateTime.UtcNow)
					throw new SecureLicenseException("E_TestDateEarlierThanSystem");
				_testDate = value;
				// Records when the date was set; the getter adds the time elapsed since then.
				_testDateSet = DateTime.UtcNow;
			}
		}

		/// <summary>
		/// Makes the guarded properties of this instance read-only.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void MakeReadOnly()
		{
			// One-way; nothing here clears the flag again.
			_isReadOnly = true;
		}


		/// <summary>
		/// For internal use only.
		/// </summary>
		public string ActivateCode { get; set; }

		/// <summary>
		/// For internal use only.
		/// </summary>
		public bool ActivateOnline { get; set; }

		/// <summary>
		/// For internal use only.
		/// </summary>
		public bool RegisterNow { get; set; }
        
		/// <summary>
		/// For internal use only.
		/// </summary>
		public string ServerId { get; set; }

		/// <summary>
		/// For internal use only.
		/// </summary>
		public bool OnlyOriginal { get; set; }

		public bool TimeAndSystemInfoOnly { get; set; }

		public bool DisallowClockRollback { get; set; }

	}
}
