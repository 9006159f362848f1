/*
 * Declares the licensing library's shared vocabulary: enumerations for codes, storage locations,
 * networking, OS detection, time and use limits and validation outcomes; delegates for
 * asynchronous validation and for change, collection, license, network and help events; and
 * interfaces for extendable and server limits, machine profile hashing, custom form controls,
 * custom URI protocols and server request data. It also imports the COM event interface of the web
 * browser control. Several enumerations are bit flags, and some members are unions of others. Many
 * enumerations put NotSet or Unknown at zero, so an unassigned field reads as that value.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Drawing.Drawing2D;
using System.IO;
using System.Net.NetworkInformation;
using System.Resources;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Security.Policy;
using System.Security.Permissions;
using System.Threading;
using Microsoft.Win32;
using System.Windows.Forms;
using System.Windows.Forms.Design;
using System.Xml.Schema;
using System.Xml.Serialization;

using AccessException = ZaltaVex.Licensing.v3.AccessException;

namespace ZaltaVex.Licensing.v3
{
	#region Enumerations

	internal enum AdminRunRequirement
	{
		No,
		ApplicationsAndServices,
		All,
	};

	internal enum CodeAlgorithm
	{
		NotSet,
		Custom1,
		Custom2,
		Custom3,
		Custom4,
		SerialNumber,
		ActivationCode,
		Simple,
		Basic,
		Advanced,
	};

	internal enum CustomFieldType
	{
		Text,
		MultiLine,
		Checkbox,
		/// <summary>
		/// Header and Password jump to 4 and 5, skipping 3, and Custom is 16. Any stored or
		/// serialized values depend on these exact numbers.
		/// </summary>
		Header = 4,
		Password = 5,
		Custom = 16,
	};

	public enum DeactivationPhase
	{
		CheckPermission,
		Commit,
	};

	public enum SecureStorageRequirement
	{
		NotRequired,
		RequiredExceptWeb,
		Required,
	}

	internal enum EdgeScaling
	{
		Stretch,
		Tile,
	};

	[ Serializable ]
	internal enum ErrorSeverity
	{
		NotSet,
		Low,
		Normal,
		High,
		/// <summary>
		/// Derived is -1, below NotSet, so it compares lower than every other severity.
		/// </summary>
		Derived = -1,
	};

	internal enum FormResult
	{
		Unknown,
		Success,
		Failure,
		Incomplete,
		NotShown,
		Retry,
		Closed,
		/// <summary>
		/// DontReshowPanel has a single bit set far above the other results, so it can be combined
		/// with one of them by | without overlapping it.
		/// </summary>
		DontReshowPanel = 0x80000,
	};

	internal enum GradientStyle 
	{
		Linear,
		Reflected,
		Radial,
	};

	internal enum HtmlLocation 
	{
		Top,
		Bottom,
		Inline,
	};

	internal enum LicenseSaveType
	{
		Normal,
		Signing,
		SignatureCheck,
	};

	[ Flags ]
		internal enum LocationDispositions
	{
		/// <summary>
		/// Each named member is one bit, and NotSet is the empty combination.
		/// </summary>
		NotSet = 0,
		FileSystem = 1,
		Embedded = 2,
		Shared = 4,
	};

	internal enum LocationState
	{
		Unknown,
		Altered,
		Unaltered,
	}

	internal enum MachineProfileEntryType
	{
		FarmID = 0xA,
		ServerID = 0xB,
		/// <summary>
		/// TypeMask keeps the low 28 bits and PartialFlag is bit 30. For example, ServerID |
		/// PartialFlag is 0x4000000B, and masking that with TypeMask gives back 0xB.
		/// </summary>
		TypeMask = 0xFFFFFFF,
		PartialFlag = 0x40000000,
	};

	internal enum MachineType 
	{
		Any = 0,
		Desktop = 1,
		Laptop = 2,
	};

	[ Flags ]
		internal enum MessageBoxExOptions
	{
		None,
		AllowRememberChoice = 1,
		CopyButton = 2,
		PrintButton = 0x4,
		EmailButton = 0x8,
		DontUseHistory = 0x20,
		/// <summary>
		/// SupportButtons and Default are both 0xE, which is CopyButton | PrintButton | EmailButton
		/// (2 + 4 + 8).
		/// </summary>
		SupportButtons = 0xe,
		ScrollableMessage = 0x100,
		Default = 0xe,
	}

	internal enum NetworkMessageCommand
	{
		NotSet,
		Locate = 1,
		InUse = 3,
		RequestUse = 4,
		ReleaseUse = 7,
		ReleaseConfirm = 8,
		Welcome = 0x40,
		Denied = 0x41,
		Allowed = 0x42,
		Reconnect = 0x43,
		/// <summary>
		/// NotManaged has no initializer and so takes the next value after Reconnect, 0x44.
		/// </summary>
		NotManaged,
	}

	internal enum NetworkMessageResult
	{
		Failed,
		Success,
		Timeout,
		NoServer,
		EncryptionError,
		CommunicationError,
		Reconnect,
	}

	[ Flags ]
		internal enum OSEditions
	{
		NotSet = 0,
		Workstation = 1,
		Server = 2,
		TabletPC = 4,
		MediaCenter = 8,
		DomainController = 0x10,
		/// <summary>
		/// The bitness bits sit apart from the edition bits, so one value can carry both. Note that
		/// ThirtyTwoBit is the higher bit, 0x20000, and SixtyFourBit is 0x10000.
		/// </summary>
		ThirtyTwoBit = 0x20000,
		SixtyFourBit = 0x10000,
		Home = 0x100000,
		Professional = 0x200000,
	};

	/// <summary>
	/// These are plain numbers, not flags: WindowsNT (0x41) shares a bit with Windows9x (0x40), so
	/// tests must use == instead of &amp;.
	/// </summary>
	internal enum OSProduct
	{
		NotSet = 0,
		Windows32s = 0x30,
		Windows9x = 0x40,
		WindowsCE = 0x10,
		WindowsNT = 0x41,
		Windows2000 = 0x50,
		WindowsXP = 0x51,
		Windows2003 = 0x52,
		WindowsVista = 0x60,
		Unknown = 0x1000,
	};

	/// <summary>
	/// Invalid, NeedsUser and Valid are the separate bits 2, 4 and 8, with Unknown at 0.
	/// </summary>
	internal enum PeekResult
	{
		Unknown,
		Invalid = 2,
		NeedsUser = 4,
		Valid = 8,
	}

	internal enum PersistentDataLocationType
	{
		NotSet,
		User = 1,
		Shared = 2,
		/// <summary>
		/// SharedOrUser is 3, equal to User | Shared.
		/// </summary>
		SharedOrUser = 3,
	}

	[ Flags ]
		internal enum SaveLocations
	{
		NotSet = 0,
		OriginalLocation = 1,
		SharedFolder = 2,
	}

	[ Flags ]
		internal enum SerialNumberFlags
	{
		/// <summary>
		/// All eight flags fit in one byte, from Flag1 at 0x01 up to Flag8 at 0x80.
		/// </summary>
		None = 0x0000,
		Flag1 = 0x0001,
		Flag2 = 0x0002,
		Flag3 = 0x0004,
		Flag4 = 0x0008,
		Flag5 = 0x0010,
		Flag6 = 0x0020,
		Flag7 = 0x0040,
		Flag8 = 0x0080,
	}

	internal enum ServiceResult
	{
		NotSet,
		Success,
		ResourceProblem,
		BadArgument1,
		BadArgument2,
		BadArgument3,
		BadArgument4,
		CommunicationError,
		TooManyConcurrentUsers,
		UnhandledException,
	}

	[ Flags ]
		internal enum ServiceTypes
	{
		NotSet = 0,
		NotService = 0x0001,
		WebServer = 0x0002,
		XmlWebService = 0x0004,
		NTService = 0x0008,
		Custom = 0x0010,
		/// <summary>
		/// WebServerOrXmlService is 0x6, that is WebServer | XmlWebService. AnyServerOrService is
		/// 0xE, which adds NTService but leaves out both NotService and Custom.
		/// </summary>
		WebServerOrXmlService = 0x0006,
		AnyServerOrService = 0x000e,
	}

	internal enum ShowFormOption
	{
		Never,
		Always,
		BeforeExpires,
		AfterExpires,
		FirstTimeAndExpires,
	}

	internal enum SoundEvent
	{
		NotSet = 0,
		NoSound = 1,
		/// <summary>
		/// SystemAsterisk has no initializer and so is 2. From 4 onward each value doubles, up to
		/// SystemDefault at 0x100.
		/// </summary>
		SystemAsterisk,
		SystemExclamation = 4,
		SystemExit = 8,
		SystemHand = 0x10,
		SystemNotification = 0x20,
		SystemQuestion = 0x40,
		SystemStart = 0x80,
		SystemDefault = 0x100,
	}

	internal enum TimeLimitType
	{
		AtATime,
		Cumulative,
		FromFirstUse,
		SpecificDate,
	}

	internal enum TriBoolValue
	{
		/// <summary>
		/// No and Yes are 0 and 1, so the zero default of this type is No, not Default.
		/// </summary>
		Default = 2,
		Yes = 1,
		No  = 0,
	}

	internal enum UseLimitType
	{
		AtATime,
		Cumulative,
	}

	internal enum ValidationResult
	{
		Invalid,
		Canceled,
		Retry,
		/// <summary>
		/// Valid is 4, which leaves 3 unused. The default value of the type is Invalid.
		/// </summary>
		Valid=4,
	};

	internal enum VerifySignatureResult
	{
		Invalid,
		DifferentKeys,
		Valid,
	};
	#endregion

	#region Delegates

	internal delegate ValidationResult AsyncValidationMethod( SecureLicenseContext context, bool reportError, 
		object[] args );

	internal delegate void ChangeEventHandler( object sender, ChangeEventArgs e );

	internal delegate void CollectionEventHandler( object sender, CollectionEventArgs e );

	internal delegate void LicenseEventHandler( object sender, LicenseEventArgs e );

	internal delegate void NetworkMessageEventHandler( object sender, NetworkMessageEventArgs e );

	internal delegate void ValidationHelpEventHandler( object sender, ValidationHelpEventArgs e );

	#endregion

	#region Interfaces

	internal interface IChange
	{
		event ChangeEventHandler Changed;
		void MakeReadOnly();
	}

	internal interface ICustomFormControl : IComponent, IDisposable
	{
		bool ValidateField( string field );
		void AddValues( string prefix, LicenseValuesDictionary values );
		void InitializeFields( string prefix, LicenseValuesDictionary values );
	}

	/// <summary>
	/// Adds extension members on top of the purchase and server settings. An extension can be
	/// applied by code, at a server and waited for, or at a server asynchronously with a completion
	/// handler, with the amount bounded by MinExtendableValue and MaxExtendableValue.
	/// </summary>
	internal interface IExtendableLimit : IPurchaseLimit, IServerLimit
	{
		bool CanExtendByCode { get; }
		SecureLicense License { get; }
		bool CanExtend { get; set; }
		bool UseExtensionForm { get; set; }
		string CodeMask { get; set; }
		CodeAlgorithm CodeAlgorithm { get; set; }
		bool IsSubscription { get; set; }
		bool AutoExtend { get; set; }
		int ExtensionAmount { get; set; }
		int ExtendableValue { get; set; }
		int MaxExtendableValue { get; }
		int MinExtendableValue { get; }

		bool InitializeFromSerialNumber( SecureLicenseContext context, string serialNumber, int index );
		bool ExtendByCode( SecureLicenseContext context, string code );
		ValidationResult ExtendAtServer( SecureLicenseContext context, bool reportError );
		AsyncValidationRequest ExtendAtServerAsync( SecureLicenseContext context, bool reportError, EventHandler completedHandler );
		[ EditorBrowsable( EditorBrowsableState.Advanced ) ]
		void UpdateAtServer( LicenseValuesDictionary values, int extensionAmount );
		string GetUseDescription( SecureLicenseContext context );
		/// <summary>
		/// Reports three values at once through out parameters: the lower bound, the upper bound
		/// and the current use.
		/// </summary>
		void GetUseRange( SecureLicenseContext context, out int min, out int max, out int current );
		int GetCurrentValue();
	}

	internal interface IMachineProfileEntryMaker
	{
		/// <summary>
		/// Returns an array, so a single entry type can yield several hardware hash strings.
		/// </summary>
		string[] GetHardwareHash( MachineProfileEntryType type );
	}

	internal interface IPurchaseLimit
	{
		string PurchaseUrl { get; set; }
	}

	internal interface ICustomProtocol
	{
		bool Navigate { get; }
		string Scheme { get; }
		bool CanProcessUri( Uri uri );
		Stream GetResourceStream( Uri uri );
	}

	/// <summary>
	/// This is the web browser control's COM event interface. Events arrive by dispatch id and not
	/// by method name, so the Guid and each DispId must match the COM definition exactly.
	/// </summary>
	[ ComImport, TypeLibType( ( short ) 0x1010 ),
		Guid( "34A715A0-6587-11D0-924A-0020AFC7AC4D" ), 
		InterfaceType( ComInterfaceType.InterfaceIsIDispatch ) ]
	interface DWebBrowserEvents2
	{
		[ MethodImpl( MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall ), DispId( 102 ) ]
			void StatusTextChange( [ MarshalAs( UnmanagedType.BStr ), In ] string Text );

		[ MethodImpl( MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall ), DispId( 108 ) ]
			void ProgressChange( [ In ] int Progress, [ In ] int ProgressMax );

		[ MethodImpl( MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall ), DispId( 105 ) ]
			void CommandStateChange( [ In ] int Command, [ In ] bool Enable );

		[ MethodImpl( MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall ), DispId( 106 ) ]
			void DownloadBegin();

		[ MethodImpl( MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall ), DispId( 104 ) ]
			void DownloadComplete();

		[ MethodImpl( MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall ), DispId( 113 ) ]
			void TitleChange( [ MarshalAs( UnmanagedType.BStr ), In ] string Text );

		[ MethodImpl( MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall ), DispId( 112 ) ]
			void PropertyChange( [ MarshalAs( UnmanagedType.BStr ), In ] 
			string szProperty );

		/// <summary>
		/// Cancel is in/out: a handler that sets it to true asks the browser not to navigate.
		/// </summary>
		[ MethodImpl( MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall ), DispId( 250 ) ]
			void BeforeNavigate2(
			[ MarshalAs( UnmanagedType.IDispatch ), In ] object pDisp,
			[ MarshalAs( UnmanagedType.Struct ), In ] ref object URL,
			[ MarshalAs( UnmanagedType.Struct ), In ] ref object Flags,
			[ MarshalAs( UnmanagedType.Struct ), In ] ref object TargetFrameName,
			[ MarshalAs( UnmanagedType.Struct ), In ] ref object PostData,
			[ MarshalAs( UnmanagedType.Struct ), In ] ref object Headers,
			[ In, Out ] ref bool Cancel );

		[ MethodImpl( MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall ), DispId( 269 ) ]
			void SetSecureLockIcon( [ In ] int SecureLockIcon );
	}

	internal interface IServerLimit
	{
		UriCollection Servers { get; }
		int ServerRetries { get; set; }
	}

	/// <summary>
	/// Read-only view of a single server request, covering the command, license, serial number,
	/// machine profile hash, licensed assembly details and the current time. State exposes a
	/// Hashtable that callers can fill but cannot replace.
	/// </summary>
	internal interface IServerRequestContext
	{
		Hashtable State { get; }
		string Command { get; }
		SecureLicense License { get; }
		string SerialNumber { get; }
		string MachineProfileHash { get; }
		LicenseValuesDictionary Properties { get; }
		bool IsClientServiceRequest { get; }
		bool IsClientWebRequest { get; }
		string LicensedType { get; }
		string LicensedAssembly { get; }
		string LicensedAssemblyName { get; }
		Version LicensedAssemblyVersion { get; }
		string LicensedAssemblyFileVersion { get; }
		bool DeveloperMode { get;}
		DateTime CurrentDateAndTime { get; }
	}

	#endregion
}
