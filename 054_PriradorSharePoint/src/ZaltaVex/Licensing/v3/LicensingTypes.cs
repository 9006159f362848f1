/*
 * Shared delegate, interface and enum declarations for the licensing library. They cover
 * event-handler signatures, contracts for custom license forms and their controls, custom URI
 * protocols, machine-profile hashing and server request context, plus result and option codes.
 * None of these types holds logic; implementations elsewhere supply it. DWebBrowserEvents2 is a
 * COM dispatch event interface imported by GUID, so each method's DispId must match the COM
 * numbering for events to reach the right handler.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace ZaltaVex.Licensing.v3 {
	internal delegate ValidationResult AsyncValidationMethod( SecureLicenseContext context, bool reportError, object[] args );

	internal delegate void ChangeEventHandler( object sender, ChangeEventArgs e );

	internal delegate void CollectionEventHandler( object sender, CollectionEventArgs e );

	/// <summary>
	/// ComImport with InterfaceIsIDispatch makes the runtime dispatch calls by DispId, so method
	/// order and names in this declaration do not affect binding.
	/// </summary>
	[ComImport]
	[TypeLibType( TypeLibTypeFlags.FHidden | TypeLibTypeFlags.FDispatchable )]
	[InterfaceType( ComInterfaceType.InterfaceIsIDispatch )]
	[Guid( "34A715A0-6587-11D0-924A-0020AFC7AC4D" )]
	internal interface DWebBrowserEvents2 {
		/// <summary>
		/// PreserveSig stops HRESULT-to-exception translation, and InternalCall leaves the
		/// implementation to the runtime's COM interop.
		/// </summary>
		[MethodImpl( MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall )]
		[DispId( 102 )]
		void StatusTextChange( [In] [MarshalAs( UnmanagedType.BStr )] string Text );

		[MethodImpl( MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall )]
		[DispId( 108 )]
		void ProgressChange( [In] int Progress, [In] int ProgressMax );

		[MethodImpl( MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall )]
		[DispId( 105 )]
		void CommandStateChange( [In] int Command, [In] bool Enable );

		[MethodImpl( MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall )]
		[DispId( 106 )]
		void DownloadBegin();

		[MethodImpl( MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall )]
		[DispId( 104 )]
		void DownloadComplete();

		[MethodImpl( MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall )]
		[DispId( 113 )]
		void TitleChange( [In] [MarshalAs( UnmanagedType.BStr )] string Text );

		[MethodImpl( MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall )]
		[DispId( 112 )]
		void PropertyChange( [In] [MarshalAs( UnmanagedType.BStr )] string szProperty );

		/// <summary>
		/// The ref object parameters are marshaled as VARIANTs. Cancel is in/out, so a value a
		/// handler sets is returned to the event source.
		/// </summary>
		[MethodImpl( MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall )]
		[DispId( 250 )]
		void BeforeNavigate2( [In] [MarshalAs( UnmanagedType.IDispatch )] object pDisp,
			[In] [MarshalAs( UnmanagedType.Struct )] ref object URL,
			[In] [MarshalAs( UnmanagedType.Struct )] ref object Flags,
			[In] [MarshalAs( UnmanagedType.Struct )] ref object TargetFrameName,
			[In] [MarshalAs( UnmanagedType.Struct )] ref object PostData,
			[In] [MarshalAs( UnmanagedType.Struct )] ref object Headers,
			[In] [Out] ref bool Cancel );

		[MethodImpl( MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall )]
		[DispId( 269 )]
		void SetSecureLockIcon( [In] int SecureLockIcon );
	}

	/// <summary>
	/// Codes 0 to 6 run in sequence, while DontReshowPanel is the single bit 2^19, far outside that
	/// range.
	/// </summary>
	internal enum FormResult {
		Unknown = 0,
		Success = 1,
		Failure = 2,
		Incomplete = 3,
		NotShown = 4,
		Retry = 5,
		Closed = 6,
		DontReshowPanel = 524288,
	}

	internal enum GradientStyle {
		Linear = 0,
		Reflected = 1,
		Radial = 2,
	}

	internal enum HtmlLocation {
		Top = 0,
		Bottom = 1,
		Inline = 2,
	}

	internal interface ICustomForm {
		FormResult Show( SecureLicenseContext context, Limit limit, string pageId );
	}

	/// <summary>
	/// Controls must also be IComponent and IDisposable, so a host can site and dispose them like
	/// other components.
	/// </summary>
	internal interface ICustomFormControl : IComponent, IDisposable {
		bool ValidateField( string field );
		void AddValues( string prefix, LicenseValuesDictionary values );
		void InitializeFields( string prefix, LicenseValuesDictionary values );
	}

	internal interface ICustomProtocol {
		bool Navigate { get; }
		string Scheme { get; }
		bool CanProcessUri( Uri uri );
		Stream GetResourceStream( Uri uri );
	}

	internal interface IMachineProfileEntryMaker {
		string[] GetHardwareHash( MachineProfileEntryType type );
	}

	internal interface IServerRequestContext {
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
		bool DeveloperMode { get; }
		DateTime CurrentDateAndTime { get; }
	}

	internal interface ISuperFormLimit {
		string CustomForm { get; set; }
		bool FormShown { get; }
		SuperFormPanel CreatePanel( string pageId, SecureLicenseContext context );
	}

	internal delegate void LicenseEventHandler( object sender, LicenseEventArgs e );

	internal enum LicenseSaveType {
		Normal = 0,
		Signing = 1,
		SignatureCheck = 2,
	}

	/// <summary>
	/// SupportButtons and Default both equal 14, which is CopyButton | PrintButton | EmailButton (2
	/// + 4 + 8). DontUseHistory (32) and ScrollableMessage (256) are separate bits, and 64 and 128
	/// are unassigned.
	/// </summary>
	[Flags]
	internal enum MessageBoxExOptions {
		None = 0,
		AllowRememberChoice = 1,
		CopyButton = 2,
		PrintButton = 4,
		EmailButton = 8,
		DontUseHistory = 32,
		SupportButtons = 14,
		ScrollableMessage = 256,
		Default = 14,
	}

	internal delegate void NetworkMessageEventHandler( object sender, NetworkMessageEventArgs e );

	internal enum NetworkMessageResult {
		Failed = 0,
		Success = 1,
		Timeout = 2,
		NoServer = 3,
		EncryptionError = 4,
		CommunicationError = 5,
		Reconnect = 6,
	}

	internal delegate void PanelResultHandler( FormResult result );

	/// <summary>
	/// Apart from Unknown (0), the values are distinct powers of two: 2, 4 and 8.
	/// </summary>
	internal enum PeekResult {
		Unknown = 0,
		Invalid = 2,
		NeedsUser = 4,
		Valid = 8,
	}

	/// <summary>
	/// SharedOrUser is 3, the sum of User (1) and Shared (2).
	/// </summary>
	internal enum PersistentDataLocationType {
		NotSet = 0,
		User = 1,
		Shared = 2,
		SharedOrUser = 3,
	}

	/// <summary>
	/// Eight single-bit flags covering one byte, Flag1 = 1 through Flag8 = 128; for example Flag1 |
	/// Flag4 is 9.
	/// </summary>
	[Flags]
	internal enum SerialNumberFlags {
		None = 0,
		Flag1 = 1,
		Flag2 = 2,
		Flag3 = 4,
		Flag4 = 8,
		Flag5 = 16,
		Flag6 = 32,
		Flag7 = 64,
		Flag8 = 128,
	}

	/// <summary>
	/// Every value after NoSound is its own bit, from 2 up to 256.
	/// </summary>
	internal enum SoundEvent {
		NotSet = 0,
		NoSound = 1,
		SystemAsterisk = 2,
		SystemExclamation = 4,
		SystemExit = 8,
		SystemHand = 16,
		SystemNotification = 32,
		SystemQuestion = 64,
		SystemStart = 128,
		SystemDefault = 256,
	}

	internal delegate void ValidationHelpEventHandler( object sender, ValidationHelpEventArgs e );

	internal enum VerifySignatureResult {
		Invalid = 0,
		DifferentKeys = 1,
		Valid = 2,
	}
}
