/*
 * Declares the licensing library's shared enums, delegates and interfaces: result and option
 * codes, event handler signatures, extension points for custom form fields, URI schemes, hardware
 * hashing and server request data, and a COM event interface for a hosted web browser. Four enums
 * carry [Flags], so their values combine bitwise. Several other enums have sparse numbering, so
 * stored integers map back only through the exact values listed.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;

namespace ZaltaVex.Licensing.v3
{
	internal enum AdminRunRequirement
	{
		No = 0,
		ApplicationsAndServices = 1,
		All = 2,
	}

	/// <summary>
	/// Validation callback that takes the license context, an error-reporting switch and free
	/// arguments, and returns a ValidationResult.
	/// </summary>
	internal delegate ValidationResult AsyncValidationMethod(SecureLicenseContext context, bool reportError, object[] args);

	internal delegate void ChangeEventHandler(object sender, ChangeEventArgs e);

	internal delegate void CollectionEventHandler(object sender, CollectionEventArgs e);

	/// <summary>
	/// The numbering skips 3 and 6 through 15, so Custom is 16 and is not the next value after
	/// Password.
	/// </summary>
	internal enum CustomFieldType
	{
		Text = 0,
		MultiLine = 1,
		Checkbox = 2,
		Header = 4,
		Password = 5,
		Custom = 16,
	}

	/// <summary>
	/// Late-bound COM event sink: calls arrive through IDispatch by DispId, so each DispId must
	/// match the browser's event numbering, while member order does not matter. PreserveSig keeps
	/// the methods from being wrapped in HRESULT handling.
	/// </summary>
	[ComImport]
	[Guid("34A715A0-6587-11D0-924A-0020AFC7AC4D")]
	[InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
	[TypeLibType(TypeLibTypeFlags.FHidden | TypeLibTypeFlags.FDispatchable)]
	internal interface DWebBrowserEvents2
	{
		[PreserveSig, DispId(102)]
		void StatusTextChange([In, MarshalAs(UnmanagedType.BStr)] string Text);

		[PreserveSig, DispId(108)]
		void ProgressChange([In] int Progress, [In] int ProgressMax);

		[PreserveSig, DispId(105)]
		void CommandStateChange([In] int Command, [In] bool Enable);

		[PreserveSig, DispId(106)]
		void DownloadBegin();

		[PreserveSig, DispId(104)]
		void DownloadComplete();

		[PreserveSig, DispId(113)]
		void TitleChange([In, MarshalAs(UnmanagedType.BStr)] string Text);

		[PreserveSig, DispId(112)]
		void PropertyChange([In, MarshalAs(UnmanagedType.BStr)] string szProperty);

		/// <summary>
		/// Cancel is passed by reference, so a handler that sets it to true stops the navigation.
		/// </summary>
		[PreserveSig, DispId(250)]
		void BeforeNavigate2([In, MarshalAs(UnmanagedType.IDispatch)] object pDisp, [In, MarshalAs(UnmanagedType.Struct)] ref object URL, [In, MarshalAs(UnmanagedType.Struct)] ref object Flags, [In, MarshalAs(UnmanagedType.Struct)] ref object TargetFrameName, [In, MarshalAs(UnmanagedType.Struct)] ref object PostData, [In, MarshalAs(UnmanagedType.Struct)] ref object Headers, [In, Out] ref bool Cancel);

		[PreserveSig, DispId(269)]
		void SetSecureLockIcon([In] int SecureLockIcon);
	}

	internal enum EdgeScaling
	{
		Stretch = 0,
		Tile = 1,
	}

	internal enum FormResult
	{
		Unknown = 0,
		Success = 1,
		Failure = 2,
		Incomplete = 3,
		NotShown = 4,
		Retry = 5,
		Closed = 6,
		/// <summary>
		/// 524288 is the single bit 0x80000, clear of every bit that the codes 0 to 6 use, so
		/// OR-ing it onto a result leaves that result recoverable with a mask.
		/// </summary>
		DontReshowPanel = 524288,
	}

	internal enum GradientStyle
	{
		Linear = 0,
		Reflected = 1,
		Radial = 2,
	}

	internal enum HtmlLocation
	{
		Top = 0,
		Bottom = 1,
		Inline = 2,
	}

	/// <summary>
	/// Form field extension point: ValidateField checks a field by name, and the other two methods
	/// write values to or read them from a LicenseValuesDictionary under a caller-given prefix.
	/// </summary>
	internal interface ICustomFormControl : IComponent, IDisposable
	{
		bool ValidateField(string field);
		void AddValues(string prefix, LicenseValuesDictionary values);
		void InitializeFields(string prefix, LicenseValuesDictionary values);
	}

	/// <summary>
	/// Lets a custom URI scheme serve content: CanProcessUri filters URIs, and GetResourceStream
	/// returns their data as a stream.
	/// </summary>
	internal interface ICustomProtocol
	{
		bool Navigate { get; }
		string Scheme { get; }
		bool CanProcessUri(Uri uri);
		Stream GetResourceStream(Uri uri);
	}

	internal interface IMachineProfileEntryMaker
	{
		/// <summary>
		/// Returns an array of hash strings, so a single entry type may yield several hashes.
		/// </summary>
		string[] GetHardwareHash(MachineProfileEntryType type);
	}

	/// <summary>
	/// Read-only view of one server request, covering the command, license, serial number, machine
	/// profile hash, properties and licensed assembly identity. It also exposes a State hashtable
	/// whose contents callers can modify.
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
		bool DeveloperMode { get; }
		DateTime CurrentDateAndTime { get; }
	}

	internal delegate void LicenseEventHandler(object sender, LicenseEventArgs e);

	internal enum LicenseSaveType
	{
		Normal = 0,
		Signing = 1,
		SignatureCheck = 2,
	}

	[Flags]
	internal enum LocationDispositions
	{
		NotSet = 0,
		FileSystem = 1,
		Embedded = 2,
		Shared = 4,
	}

	internal enum LocationState
	{
		Unknown = 0,
		Altered = 1,
		Unaltered = 2,
	}

	[Flags]
	internal enum MessageBoxExOptions
	{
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

	/// <summary>
	/// Codes are sparse: 2, 5, 6 and 9 through 63 are unused.
	/// </summary>
	internal enum NetworkMessageCommand
	{
		NotSet = 0,
		Locate = 1,
		InUse = 3,
		RequestUse = 4,
		ReleaseUse = 7,
		ReleaseConfirm = 8,
		Welcome = 64,
		Denied = 65,
		Allowed = 66,
		Reconnect = 67,
		NotManaged = 68,
	}

	internal delegate void NetworkMessageEventHandler(object sender, NetworkMessageEventArgs e);

	internal enum NetworkMessageResult
	{
		Failed = 0,
		Success = 1,
		Timeout = 2,
		NoServer = 3,
		EncryptionError = 4,
		CommunicationError = 5,
		Reconnect = 6,
	}

	/// <summary>
	/// The values do not follow release order (WindowsCE is 16, below Windows32s at 48), so compare
	/// them by equality, not with &lt; or &gt;.
	/// </summary>
	internal enum OSProduct
	{
		NotSet = 0,
		Windows32s = 48,
		Windows9x = 64,
		WindowsNT = 65,
		Windows2000 = 80,
		WindowsXP = 81,
		Windows2003 = 82,
		WindowsVista = 96,
		WindowsCE = 16,
		Unknown = 4096,
	}

	internal enum PeekResult
	{
		Unknown = 0,
		Invalid = 2,
		NeedsUser = 4,
		Valid = 8,
	}

	internal enum PersistentDataLocationType
	{
		NotSet = 0,
		User = 1,
		Shared = 2,
		/// <summary>
		/// SharedOrUser equals User | Shared numerically (1 | 2 = 3), even though this enum has no
		/// [Flags] attribute.
		/// </summary>
		SharedOrUser = 3,
	}

	[Flags]
	internal enum SaveLocations
	{
		NotSet = 0,
		OriginalLocation = 1,
		SharedFolder = 2,
	}

	[Flags]
	internal enum SerialNumberFlags
	{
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

	internal enum ShowFormOption
	{
		Never = 0,
		Always = 1,
		BeforeExpires = 2,
		AfterExpires = 3,
		FirstTimeAndExpires = 4,
	}

	internal enum SoundEvent
	{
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

	internal enum TimeLimitType
	{
		AtATime = 0,
		Cumulative = 1,
		FromFirstUse = 2,
		SpecificDate = 3,
	}

	internal enum UseLimitType
	{
		AtATime = 0,
		Cumulative = 1,
	}

	internal delegate void ValidationHelpEventHandler(object sender, ValidationHelpEventArgs e);

	internal enum VerifySignatureResult
	{
		Invalid = 0,
		DifferentKeys = 1,
		Valid = 2,
	}
}
