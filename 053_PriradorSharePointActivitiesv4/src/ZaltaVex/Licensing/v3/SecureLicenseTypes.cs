/*
 * Declares enums, interfaces and delegates shared by the licensing library: options for message
 * boxes and forms, save and storage rules, machine and OS descriptors, network commands and
 * results, and contracts for server requests, extendable limits, custom form controls and
 * machine-profile hashing. None of it holds logic; behaviour lives in the types that implement or
 * consume these declarations. Several enums are bit flags whose composite members are sums of
 * simpler members, so those sums must be kept in step when a flag is added.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using System.Drawing.Design;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace ZaltaVex.Licensing.v3
{
	/// <summary>
	/// SupportButtons and Default are both 14, the union CopyButton | PrintButton | EmailButton (2
	/// + 4 + 8).
	/// </summary>
	[Flags]
	public enum MessageBoxExOptions
	{
		None = 0,
		AllowRememberChoice = 1,
		CopyButton = 2,
		PrintButton = 4,
		EmailButton = 8,
		DontUseHistory = 32,
		SupportButtons = 14,
		ScrollableMessage = 256, 
		Default = 14
	}




	/// <summary>
	/// Read-only view of one request reaching a licence server: the command, licence, serial
	/// number, machine profile hash and details of the licensed assembly.
	/// </summary>
	public interface IServerRequestContext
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



	public interface ICustomProtocol
	{
		bool Navigate { get; } 
		string Scheme { get; } 
		bool CanProcessUri(Uri uri);
		System.IO.Stream GetResourceStream(Uri uri);
	}

	/// <summary>
	/// A disposable component whose field values travel through a LicenseValuesDictionary together
	/// with a prefix string.
	/// </summary>
	public interface ICustomFormControl : System.ComponentModel.IComponent, IDisposable
	{
		bool ValidateField(string field);
		void AddValues(string prefix, LicenseValuesDictionary values);
		void InitializeFields(string prefix, LicenseValuesDictionary values);
	}

	public delegate void CollectionEventHandler(object sender, CollectionEventArgs e);
	public delegate void ChangeEventHandler(object sender, ChangeEventArgs e);

	public interface IChange
	{
		event ChangeEventHandler Changed;
		void MakeReadOnly();
	}





	/// <summary>
	/// Values are not contiguous (3 and 6 to 15 are unused), so they cannot be treated as a dense
	/// range or used as array indexes.
	/// </summary>
	public enum CustomFieldType
	{
		Text = 0,
		MultiLine = 1,
		Checkbox = 2,
		Header = 4,
		Password = 5,
		Custom = 16
	}




	public interface IPurchaseLimit
	{
		string PurchaseUrl { set; get; } 
	}

	/// <summary>
	/// Joins the purchase URL and server settings to the extension contract: a limit can be
	/// extended locally by a code, shaped by CodeMask and CodeAlgorithm, or at the servers, either
	/// blocking or asynchronously with a completion handler. GetUseRange hands back min, max and
	/// current through out parameters.
	/// </summary>
	public interface IExtendableLimit : IPurchaseLimit, IServerLimit
	{
		bool CanExtendByCode { get; } 
		SecureLicense License { get; } 
		bool CanExtend { set; get; } 
		bool UseExtensionForm { set; get; } 
		string CodeMask { set; get; } 
		CodeAlgorithm CodeAlgorithm { set; get; } 
		bool IsSubscription { set; get; } 
		bool AutoExtend { set; get; } 
		int ExtensionAmount { set; get; } 
		int ExtendableValue { set; get; }
		int MaxExtendableValue { get; } 
		int MinExtendableValue { get; } 
		bool InitializeFromSerialNumber(SecureLicenseContext context, string serialNumber, int index);
		bool ExtendByCode(SecureLicenseContext context, string code);
		ValidationResult ExtendAtServer(SecureLicenseContext context, bool reportError);
		AsyncValidationRequest ExtendAtServerAsync(SecureLicenseContext context, bool reportError,EventHandler completedHandler);
		/// <summary>
		/// EditorBrowsable(Advanced) hides this member from ordinary IntelliSense listings.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		void UpdateAtServer(LicenseValuesDictionary values, int extensionAmount);
		string GetUseDescription(SecureLicenseContext context);
		void GetUseRange(SecureLicenseContext context, out int min, out int max, out int current);
		int GetCurrentValue();
	}





	public enum LicenseSaveType
	{
		Normal = 0,
		Signing = 1,
		SignatureCheck = 2
	}






	public enum SecureStorageRequirement
	{
		NotRequired = 0,
		RequiredExceptWeb = 1,
		Required = 2
	}

	/// <summary>
	/// WebServerOrXmlService is 6 (WebServer | XmlWebService) and AnyServerOrService is 14 (2 + 4 +
	/// 8), which leaves out NotService and Custom.
	/// </summary>
	[Flags]	public enum ServiceTypes
	{
		NotSet = 0,
		NotService = 1,
		WebServer = 2,
		XmlWebService = 4,
		NTService = 8,
		Custom = 16,
		WebServerOrXmlService = 6,
		AnyServerOrService = 14
	}

	public enum AdminRunRequirement
	{
		No = 0,
		ApplicationsAndServices = 1,
		All = 2
	}

	public enum MachineType
	{
		Any = 0,
		Desktop = 1,
		Laptop = 2,
	}



	public enum DeactivationPhase
	{
		CheckPermission = 0,
		Commit = 1
	}




	[Flags]	public enum SaveLocations
	{
		NotSet = 0,
		OriginalLocation = 1,
		SharedFolder = 2
	}



	/// <summary>
	/// Values are spaced as powers of two although the enum carries no Flags attribute.
	/// </summary>
	public enum PeekResult
	{
		Unknown = 0,
		Invalid = 2,
		NeedsUser = 4,
		Valid = 8
	}

	public enum ShowFormOption
	{
		Never = 0,
		Always = 1,
		BeforeExpires = 2,
		AfterExpires = 3,
		FirstTimeAndExpires = 4
	}

	/// <summary>
	/// DontReshowPanel is a single high bit, 2 to the 19th, far above the small ordinal results 0
	/// to 6.
	/// </summary>
	public enum FormResult
	{
		Unknown = 0,
		Success = 1,
		Failure = 2,
		Incomplete = 3,
		NotShown = 4,
		Retry = 5,
		Closed = 6,
		DontReshowPanel = 524288
	}








	public enum GradientStyle
	{
		Linear = 0,
		Reflected = 1,
		Radial = 2
	}

	public enum EdgeScaling
	{
		Stretch = 0,
		Tile = 1
	}

	/// <summary>
	/// SharedOrUser is 3, the bitwise union of User and Shared, even without a Flags attribute.
	/// </summary>
	public enum PersistentDataLocationType
	{
		NotSet = 0,
		User = 1,
		Shared = 2,
		SharedOrUser = User | Shared
	}

	public enum HtmlLocation
	{
		Top = 0,
		Bottom = 1,
		Inline = 2
	}



	/// <summary>
	/// Server commands use small values and client commands start at 64, so the two groups never
	/// overlap; values such as 2, 5 and 6 are left unused.
	/// </summary>
	public enum NetworkMessageCommand : int
	{
		// Server Commands
		NotSet = 0,
		Locate = 1,
		InUse = 3,
		RequestUse = 4,
		ReleaseUse = 7,
		ReleaseConfirm = 8,

		// Client Commands
		Welcome = 64,
		Denied = 65,
		Allowed = 66,
		Reconnect = 67,
		NotManaged = 68
	}

	/// <summary>
	/// No explicit values are given, so Failed is 0 and each member counts up by one; reordering
	/// members changes their numbers.
	/// </summary>
	public enum NetworkMessageResult
	{
		Failed,
		Success,
		Timeout,
		NoServer,
		EncryptionError,
		CommunicationError,
		Reconnect
	}

	[Flags]
	public enum LocationDispositions
	{
		NotSet = 0,
		/// <summary>
		/// Each disposition is one bit made by a shift, giving 1, 2 and 4.
		/// </summary>
		FileSystem = (1 << 0),
		Embedded = (1 << 1),
		Shared = (1 << 2)
	}

	public enum LocationState
	{
		Unknown,
		Altered,
		Unaltered
	}

	/// <summary>
	/// TypeMask covers the low 28 bits and PartialFlag is bit 30, outside it, so masking drops the
	/// flag: (ServerID | PartialFlag) &amp; TypeMask gives 11.
	/// </summary>
	public enum MachineProfileEntryType
	{
		FarmID = 10,
		ServerID = 11,
		TypeMask = 0x0fffffff,
		PartialFlag = 0x40000000,
	}

	[Flags]public enum SerialNumberFlags
	{
		None = 0,
		Flag1 = 1,
		Flag2 = 2,
		Flag3 = 4,
		Flag4 = 8,
		Flag5 = 16,
		Flag6 = 32,
		Flag7 = 64,
		Flag8 = 128
	}

	public enum CodeAlgorithm
	{
		NotSet = 0,
		Custom1 = 1,
		Custom2 = 2,
		Custom3 = 3,
		Custom4 = 4,
		SerialNumber = 5,
		ActivationCode = 6,
		Simple = 7,
		Basic = 8,
		Advanced = 9
	}

	/// <summary>
	/// Basic editions use the low bits, bitness uses 65536 and 131072, and the XP editions use 1
	/// MiB and 2 MiB, so the groups never share bits and can be combined.
	/// </summary>
	[Flags]
	public enum OSEditions
	{
		NotSet = 0,
		Workstation = 1,
		Server = 2,
		TabletPC = 4,
		MediaCenter = 8,
		DomainController = 16,

		ThirtyTwoBit = 131072,
		SixtyFourBit = 65536,

		// XP Editions
		Home = 1 * 1024 * 1024,
		Professional = 2 * 1024 * 1024
	}

	public enum OSProduct
	{
		NotSet = 0,
		/// <summary>
		/// These members are char literals, so each value is that character's code; WindowsCE and
		/// Unknown use plain numbers, 16 and 4096.
		/// </summary>
		Windows32s    = '0',
		Windows9x     = '@',
		WindowsNT     = 'A',

		Windows2000   = 'P',
		WindowsXP     = 'Q',
		Windows2003   = 'R',
		WindowsVista  = '`',
		WindowsCE     = 16,
		Unknown       = 16 * 16 * 16,
	}



	[Serializable]
	public enum ErrorSeverity
	{
		NotSet = 0,
		Low = 1,
		Normal = 2,
		High = 3,
		/// <summary>
		/// Derived is -1, outside the ascending 0 to 3 scale.
		/// </summary>
		Derived = -1
	}









	public interface IMachineProfileEntryMaker
	{
		string[] GetHardwareHash(MachineProfileEntryType type);
	}

	public delegate void NetworkMessageEventHandler(object sender, NetworkMessageEventArgs e);
	/// <summary>
	/// COM import of a dispatch event interface; each method is bound by its DispId rather than by
	/// name or position, and PreserveSig keeps the signatures unchanged.
	/// </summary>
	[Guid("34A715A0-6587-11D0-924A-0020AFC7AC4D"), ComImport, InterfaceType(ComInterfaceType.InterfaceIsIDispatch), TypeLibType(TypeLibTypeFlags.FHidden | TypeLibTypeFlags.FDispatchable)]
	interface DWebBrowserEvents2
	{
		[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall), DispId(102)]void StatusTextChange([In, MarshalAs(UnmanagedType.BStr)] string Text);
		[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall), DispId(108)]void ProgressChange([In] int Progress, [In] int ProgressMax);
		[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall), DispId(105)]void CommandStateChange([In] int Command, [In] bool Enable);
		[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall), DispId(106)]void DownloadBegin();
		[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall), DispId(104)]void DownloadComplete();
		[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall), DispId(113)]void TitleChange([In, MarshalAs(UnmanagedType.BStr)] string Text);
		[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall), DispId(112)]void PropertyChange([In, MarshalAs(UnmanagedType.BStr)] string szProperty);
		/// <summary>
		/// Cancel is passed by reference both in and out, so a value set by the handler flows back
		/// to the caller.
		/// </summary>
		[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall), DispId(250)]void BeforeNavigate2([In, MarshalAs(UnmanagedType.IDispatch)] object pDisp, [In, MarshalAs(UnmanagedType.Struct)] ref object URL, [In, MarshalAs(UnmanagedType.Struct)] ref object Flags, [In, MarshalAs(UnmanagedType.Struct)] ref object TargetFrameName, [In, MarshalAs(UnmanagedType.Struct)] ref object PostData, [In, MarshalAs(UnmanagedType.Struct)] ref object Headers, [In, Out] ref bool Cancel);
		[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall), DispId(269)]void SetSecureLockIcon([In] int SecureLockIcon);
	}
	/// <summary>
	/// Any extra arguments for the validation travel in the params array after the context and
	/// reportError flag.
	/// </summary>
	public delegate ValidationResult AsyncValidationMethod(SecureLicenseContext context, bool reportError, params object[] args);
	public delegate void LicenseEventHandler(object sender, LicenseEventArgs e);
	public interface IServerLimit
	{
		UriCollection Servers { get; } 
		int ServerRetries { set; get; } 
	}
}
