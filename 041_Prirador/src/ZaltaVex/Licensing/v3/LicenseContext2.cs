/*
 * Holds the options and state for a single license check, which callers read and write through
 * properties. LicenseFile, OnlyCheckManualLicenseFile, DeveloperMode and ElevationCommand reject
 * changes once Lock has run, throwing a SecureLicenseException with id E_ReadOnlyProperty and the
 * property name. LicenseFile and ElevationCommand also reject replacing a value that is already
 * set. Enabled defers to Settings until it is set explicitly, and TestDate runs a simulated clock
 * forward from the moment it was set.
 */
using System;

namespace ZaltaVex.Licensing.v3
{
	internal sealed class LicenseContext2
	{
		public LicenseContext2()
		{
		}

		private bool isLocked=false;

		public LicenseSettings Settings
		{
			get
			{
				return settings;
			}
			set
			{
				settings=value;
			}
		}
		private LicenseSettings settings=null;

		/// <summary>
		/// Three states: 0 means never set, so the answer comes from Settings, or true when there
		/// are no Settings. 1 and -1 are an explicit true and false.
		/// </summary>
		public bool Enabled
		{
			get
			{
				if(enabledState==0&&this.Settings!=null)
				{
					return Settings.IsEnabled;
				}
				else
				{
					return enabledState!=-1;
				}
			}
			set
			{
				enabledState=value?1:-1;
			}
		}
		/// <summary>
		/// Only the Enabled setter changes this field, and it never restores 0.
		/// </summary>
		private int enabledState=0;

		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Advanced)]
		public LicenseFile LicenseFile
		{
			get
			{
				return licenseFile;
			}
			set
			{
				// The comparison is by reference, so assigning the same instance again passes, as
				// does any first assignment. Replacing a set file with a different object or with
				// null throws even before Lock.
				if(isLocked||(licenseFile!=null&&(object)licenseFile!=(object)value))
					throw new SecureLicenseException("E_ReadOnlyProperty",new object[]{"LicenseFile"});

				licenseFile=value;
			}
		}

		private LicenseFile licenseFile=null;

		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Advanced)]
		public bool OnlyCheckManualLicenseFile
		{
			get
			{
				return onlyCheckManualLicenseFile;
			}
			set
			{
				if(isLocked)
					throw new SecureLicenseException("E_ReadOnlyProperty",new object[]{"OnlyCheckManualLicenseFile"});

				onlyCheckManualLicenseFile=value;
			}
		}

		private bool onlyCheckManualLicenseFile=false;

		public string[] LicenseFileNames
		{
			get
			{
				return licenseFileNames;
			}
			set
			{
				licenseFileNames=value;
			}
		}

		private string[] licenseFileNames=null;

		public bool RequireOnline
		{
			get
			{
				return requireOnline;
			}
			set
			{
				requireOnline=value;
			}
		}

		private bool requireOnline=false;


		public bool DeveloperMode
		{
			get
			{
				return developerMode;
			}
			set
			{
				if(isLocked)
					throw new SecureLicenseException("E_ReadOnlyProperty",new object[]{"DeveloperMode"});

				developerMode=value;
			}
		}

		private bool developerMode=false;

		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		public bool DisableValidation
		{
			get
			{
				return disableValidation;
			}
			set
			{
				disableValidation=value;
			}
		}

		private bool disableValidation=false;

		public bool AllowTrial
		{
			get {return allowTrial;}
			set {allowTrial=value;}
		}	private bool allowTrial=false;

		/// <summary>
		/// Get-only: the dictionary instance is fixed, and callers fill it in place. DefaultValues
		/// works the same way.
		/// </summary>
		public LicenseValuesDictionary LicenseValues
		{
			get
			{
				return licenseValues;
			}
		}
		
		LicenseValuesDictionary licenseValues=new LicenseValuesDictionary();
		
		public LicenseValuesDictionary DefaultValues
		{
			get
			{
				return defaultValues;
			}
		}

		LicenseValuesDictionary defaultValues=new LicenseValuesDictionary();

		public bool ForceRefresh
		{
			get
			{
				return forceRefresh;
			}
			set
			{
				forceRefresh=value;
			}
		}	private bool forceRefresh=false;

		public bool IsPortable
		{
			get
			{
				return isPortable;
			}
			set
			{
				isPortable=value;
			}
		}	private bool isPortable=false;

		public bool ElevationRequired
		{
			get
			{
				return elevationRequired;
			}
			set
			{
				elevationRequired=value;
			}
		}	private bool elevationRequired=false;

		public string ElevationCommand
		{
			get
			{
				return elevationCommand;
			}
			set
			{
				// Compared by string value, so assigning an equal string again is accepted before
				// Lock.
				if(isLocked||(elevationCommand!=null&&elevationCommand!=value))
					throw new SecureLicenseException("E_ReadOnlyProperty",new object[]{"ElevationCommand"});

				elevationCommand=value;
			}
		}private string elevationCommand=null;

		public bool IsOffline
		{
			get {return isOffline;}
			set {isOffline=value;}
		}private bool isOffline=false;

		/// <summary>
		/// An unset value (MinValue) is returned as is. Otherwise the stored date advances with
		/// real time: set to 10:00 UTC at 09:00 real UTC time, it reads 10:30 at 09:30.
		/// </summary>
		public DateTime TestDate
		{
			get
			{
				if(testDate==DateTime.MinValue)
					return testDate;
				else
					return testDate+(DateTime.UtcNow-testDateSetAt);
			}
			set
			{
				// The value is converted to UTC first; a date earlier than the current UTC time
				// throws E_TestDateEarlierThanSystem and leaves the previous value in place.
				value=value.ToUniversalTime();
			
				if(value<DateTime.UtcNow)
					throw new SecureLicenseException("E_TestDateEarlierThanSystem");

				testDate=value;
				testDateSetAt=DateTime.UtcNow;
			}
		}private DateTime testDate=DateTime.MinValue;private DateTime testDateSetAt=DateTime.MinValue;

		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		public void Lock()
		{
			isLocked=true;
		}

		public string LicensePath
		{
			get
			{
				return licensePath;
			}
			set
			{
				licensePath=value;
			}
		}private string licensePath=null;
	
		/// <summary>
		/// Unlike the other flags here, IsCached starts as true.
		/// </summary>
		public bool IsCached
		{
			get
			{
				return isCached;
			}
			set
			{
				isCached=value;
			}
		}private bool isCached=true;

		public bool IsVerified
		{
			get
			{
				return this.isVerified;
			}
			set
			{
				this.isVerified=value;
			}
		}private bool isVerified=false;

		public string Signature
		{
			get
			{
				return this.signature;
			}
			set
			{
				this.signature=value;
			}
		
		}private string signature=null;

		public bool IsRegistered
		{
			get
			{
				return isRegistered;
			}
			set
			{
				isRegistered=value;
			}
		}private bool isRegistered=false;


	}
}
