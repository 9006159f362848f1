/*
 * Hosts a browser ActiveX control and drives it only through late-bound reflection calls, while
 * also serving custom URL schemes from in-process streams. The static constructor registers two
 * content handlers. RegisterProtocol installs one shared ClassFactory for each scheme in the URL
 * session and records the handler in protocolHandlers. When the browser loads such a URL, the
 * factory creates a ProtocolSession, which picks the matching handler by scheme, opens its stream
 * and feeds it back in chunks through Read. Navigation requested before the control is attached
 * waits in pendingUrl until the event sink connects, and browser callbacks arriving through
 * IBrowserEvents are forwarded to the public events.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ZaltaVex.Licensing.v3
{
	[AxHost.ClsidAttribute("{8856f961-340a-11d0-a96b-00c04fd705a2}")]
	sealed partial class WebBrowserHost : AxHost, IBrowserEvents
	{
		/// <summary>
		/// Carries the browser's status text; the same shape is reused for TitleChanged and
		/// LocationChanged.
		/// </summary>
		public delegate void StatusTextChangedHandler(object sender, string text);
		/// <summary>
		/// Both values are passed on exactly as the browser reports them, with no scaling or
		/// clamping.
		/// </summary>
		public delegate void ProgressChangedHandler(object sender, int progress, int progressMax);
		public delegate void CommandStateChangedHandler(object sender, HistoryDirection command, bool enable);
		public delegate void SecureLockIconChangedHandler(object sender, SecureLockIcon secureLockIcon);
		/// <summary>
		/// A handler returning true cancels the navigation; with several handlers attached, only
		/// the last one's return value is seen, as with any multicast delegate.
		/// </summary>
		public delegate bool BeforeNavigateHandler(object sender, string url, string targetFrameName, byte[] postData, string headers);

		/// <summary>
		/// Created on the first RegisterProtocol call and shared by every registered scheme.
		/// </summary>
		private static ClassFactory webProtocol;
		/// <summary>
		/// Maps each registration name to its IContentProtocol; sessions and QueryInfo scan the
		/// values and match by Scheme, not by key.
		/// </summary>
		internal static Hashtable protocolHandlers = new Hashtable();

		/// <summary>
		/// CommandStateChange casts the raw command integer to this type, so values other than
		/// Forward and Back pass through unnamed and leave the navigation flags untouched.
		/// </summary>
		[Flags]
		public enum HistoryDirection
		{
			Forward = 1,
			Back = 2,
			Unknown = -1,
		}

		/// <summary>
		/// The integer from SetSecureLockIcon is cast straight to this type without a range check.
		/// </summary>
		public enum SecureLockIcon
		{
			Unsecure = 0,
			Mixed = 1,
			SecureUnknownBits = 2,
			SecureFortyBit = 3,
			SecureEightyBit = 4,
			Secure128Bit = 5,
			Secure256Bit = 6,
		}

		public enum OleExecOption
		{
			Default = 0,
			PromptUser = 2,
			DoDefault = 1,
			DoNotPrompt = 3,
		}

		/// <summary>
		/// Members are sent unchanged as the command id argument of ExecWB; they are declared out
		/// of numeric order.
		/// </summary>
		public enum OleCommandId
		{
			ShowPageActionMenu = 46,
			ClearSelection = 18,
			FocusViewControls = 45,
			Copy = 12,
			Cut = 11,
			DontDownloadCss = 33,
			ShowFrameUi = 47,
			ShowMessage = 36,
			Find = 32,
			OnBeforeUnload = 57,
			NotifyRender = 58,
			SetAccelerators = 52,
			GetZoomRange = 20,
			HideToolbars = 24,
			OnReadyStateChange = 34,
			ShowScriptError = 35,
			New = 2,
			OnToolbarActivated = 31,
			ShowHelp = 37,
			Open = 1,
			SetPrintFormat = 55,
			SetUiHost = 56,
			PageSetup = 8,
			Paste = 13,
			PasteSpecial = 14,
			Print2 = 39,
			PrintCommand = 6,
			SetFullScreen = 49,
			PrintPreview = 7,
			OnUnload = 50,
			Properties = 10,
			UpdatePageStatus = 38,
			Redo = 16,
			Refresh = 22,
			Save = 3,
			SaveAs = 4,
			SaveCopyAs = 5,
			SelectAll = 17,
			SetDownloadState = 29,
			ShowTrustedState = 51,
			SetProgressMax = 25,
			SetProgressPos = 26,
			SetProgressText = 27,
			SetTitle = 28,
			GetPrintTemplate = 42,
			SetPrintTemplate = 41,
			OnPageShow = 59,
			PageActionBlocked = 43,
			PageActionUiQuery = 44,
			PrintPreview2 = 40,
			Spell = 9,
			Stop = 23,
			StopDownload = 30,
			Undo = 15,
			UpdateCommands = 21,
			ShowHostTooltip = 48,
			Close = 19,
		}

		/// <summary>
		/// Runs once, before the type is first used, so both schemes are registered before any
		/// control can navigate; an exception here surfaces as TypeInitializationException on every
		/// later use of the type.
		/// </summary>
		static WebBrowserHost()
		{
			RegisterProtocol("asmres", new AssemblyResourceProtocol());
			RegisterProtocol("licres", new LicenseResourceHandler());
		}

		/// <summary>
		/// Passes the same class id that the ClsidAttribute names.
		/// </summary>
		public WebBrowserHost() : 
			base("8856f961-340a-11d0-a96b-00c04fd705a2") 
		{
			BackgroundImageLayout = ImageLayout.None;
		}

		#region Fields

		/// <summary>
		/// The ActiveX object from GetOcx; every browser call goes through browserType.InvokeMember
		/// on it.
		/// </summary>
		private object browser;

		/// <summary>
		/// Null until AttachInterfaces runs; Navigate and LocationURL test it to tell whether the
		/// control is live.
		/// </summary>
		private Type browserType;

		/// <summary>
		/// URL requested before attachment; CreateSink navigates to it and clears it.
		/// </summary>
		private string pendingUrl;

		/// <summary>
		/// Link to the browser's event source, made in CreateSink and disconnected in DetachSink.
		/// </summary>
		private AxHost.ConnectionPointCookie cookie;

		private StatusTextChangedHandler statusTextChanged;

		private ProgressChangedHandler progressChanged;

		private CommandStateChangedHandler commandStateChanged;

		private EventHandler downloadBegin;

		private EventHandler downloadComplete;

		private StatusTextChangedHandler titleChanged;

		private StatusTextChangedHandler locationChanged;

		private SecureLockIconChangedHandler secureLockIconChanged;

		private BeforeNavigateHandler beforeNavigate;

		/// <summary>
		/// Written only from CommandStateChange.
		/// </summary>
		private bool canNavigateBack;

		private bool canNavigateForward;

		#endregion

		#region Properties

		[Browsable(false)]
		[DesignerSerializationVisibilityAttribute(DesignerSerializationVisibility.Hidden)]
		public string LocationURL
		{
			// Returns null while detached, or when the browser's value is not a string.
			get
			{
				if (browserType == null)
					return null;
				return browserType.InvokeMember("LocationURL",
					BindingFlags.GetProperty | BindingFlags.Instance | BindingFlags.Public,
					null,
					browser,
					new Object [0]) as string;
			}
			set
			{
				string s = value;
				if (value == null || value.ToString().Length == 0)
					s = "about:blank";
				Navigate(s);
			}
		}

		public bool CanNavigateBack
		{
			get { return canNavigateBack; }
		}

		public bool CanNavigateForward
		{
			get { return canNavigateForward; }
		}

		#endregion

		#region Events

		/// <summary>
		/// Each event uses explicit add/remove over its own delegate field, and the IBrowserEvents
		/// methods invoke that field directly.
		/// </summary>
		public event StatusTextChangedHandler StatusTextChanged
		{
			add		{ statusTextChanged = (StatusTextChangedHandler)Delegate.Combine(statusTextChanged, value); }
			remove	{ statusTextChanged = (StatusTextChangedHandler)Delegate.Remove(statusTextChanged, value); }
		}

		public event ProgressChangedHandler ProgressChanged
		{
			add		{ progressChanged = (ProgressChangedHandler)Delegate.Combine(progressChanged, value); }
			remove	{ progressChanged = (ProgressChangedHandler)Delegate.Remove(progressChanged, value); }
		}

		public event CommandStateChangedHandler CommandStateChanged
		{
			add		{ commandStateChanged = (CommandStateChangedHandler)Delegate.Combine(commandStateChanged, value); }
			remove	{ commandStateChanged = (CommandStateChangedHandler)Delegate.Remove(commandStateChanged, value); }
		}

		public event EventHandler DownloadBegin
		{
			add		{ downloadBegin = (EventHandler)Delegate.Combine(downloadBegin, value); }
			remove	{ downloadBegin = (EventHandler)Delegate.Remove(downloadBegin, value); }
		}

		public event EventHandler DownloadComplete
		{
			add		{ downloadComplete = (EventHandler)Delegate.Combine(downloadComplete, value); }
			remove	{ downloadComplete = (EventHandler)Delegate.Remove(downloadComplete, value); }
		}

		public event StatusTextChangedHandler TitleChanged
		{
			add		{ titleChanged = (StatusTextChangedHandler)Delegate.Combine(titleChanged, value); }
			remove	{ titleChanged = (StatusTextChangedHandler)Delegate.Remove(titleChanged, value); }
		}

		public event StatusTextChangedHandler LocationChanged
		{
			add		{ locationChanged = (StatusTextChangedHandler)Delegate.Combine(locationChanged, value); }
			remove	{ locationChanged = (StatusTextChangedHandler)Delegate.Remove(locationChanged, value); }
		}

		public event SecureLockIconChangedHandler SecureLockIconChanged
		{
			add		{ secureLockIconChanged = (SecureLockIconChangedHandler)Delegate.Combine(secureLockIconChanged, value); }
			remove	{ secureLockIconChanged = (SecureLockIconChangedHandler)Delegate.Remove(secureLockIconChanged, value); }
		}

		public event BeforeNavigateHandler BeforeNavigate
		{
			add		{ beforeNavigate = (BeforeNavigateHandler)Delegate.Combine(beforeNavigate, value); }
			remove	{ beforeNavigate = (BeforeNavigateHandler)Delegate.Remove(beforeNavigate, value); }
		}


		#endregion


		#region Methods

		/// <summary>
		/// Throws NotSupportedException if GetOcx gives no object; storing the runtime type here is
		/// what switches Navigate from queuing to navigating.
		/// </summary>
		protected override void AttachInterfaces()
		{
			browser = GetOcx();
			if (browser == null)
				throw new NotSupportedException();
			browserType = browser.GetType();
		}

		/// <summary>
		/// The sink is connected before the queued URL is replayed, so callbacks from that first
		/// navigation already have a receiver.
		/// </summary>
		protected override void CreateSink()
		{
			cookie = new ConnectionPointCookie(browser, this, typeof(IBrowserEvents));
			if (pendingUrl != null)
			{
				Navigate(pendingUrl);
				pendingUrl = null;
			}
		}

		/// <summary>
		/// Disconnect errors are swallowed, so teardown never throws from here.
		/// </summary>
		protected override void DetachSink()
		{
			try
			{
				if (cookie != null)
					cookie.Disconnect();
			}
			catch { }
		}

		public void Navigate(string url)
		{
			if (browserType == null)
			{
				pendingUrl = url;
				return;
			}

			// Compares at most the first seven characters, ignoring case; a shorter url cannot
			// match.
			if (String.Compare(url, 0, "html://", 0, 7, true) == 0)
			{
				this.NavigateToString(url.Substring(7));
				return;
			}

			// If focus is inside the control, it is moved to the next control for the duration of
			// the call and given back with Focus afterwards.
			bool focus = ContainsFocus;
			if (focus)
				SelectNextControl(this, true, true, true, true);

			// Only the URL is supplied; the browser's four optional Navigate arguments are passed
			// as Missing.Value.
			object [] @params = new object []
			{
				url,
				Missing.Value,
				Missing.Value,
				Missing.Value,
				Missing.Value
			};

			// Navigating to the page already shown becomes a refresh instead.
			if (url == LocationURL)
				Refresh2();
			else
				browserType.InvokeMember("Navigate",
					BindingFlags.InvokeMethod | BindingFlags.Instance | BindingFlags.Public,
					null,
					browser,
					@params);

			if (focus)
				Focus();
		}


		/// <summary>
		/// Unlike Navigate, this does nothing while detached instead of queuing.
		/// </summary>
		public void NavigateToString(string str)
		{
			if (browser == null)
				return;

			bool focus = ContainsFocus;
			if (focus)
				SelectNextControl(this, true, true, true, true);

			// The blank page is loaded and refreshed first; the markup is then written into
			// whatever Document returns after that.
			Navigate("about:blank");
			Refresh2();

			object document = browserType.InvokeMember("Document",
				BindingFlags.GetProperty | BindingFlags.Instance | BindingFlags.Public,
				null,
				browser,
				new Object [0]);
			Type documentType = document.GetType();
			// The whole string goes in one write, and close ends the document before the final
			// refresh.
			documentType.InvokeMember("write", 
				BindingFlags.InvokeMethod | BindingFlags.Instance | BindingFlags.Public,
				null,
				document,
				new object [] {str});
			documentType.InvokeMember("close", 
				BindingFlags.InvokeMethod | BindingFlags.Instance | BindingFlags.Public,
				null,
				document,
				new Object [0]);

			Refresh2();
			if (focus)
				Focus();
		}

		/// <summary>
		/// Exceptions from the browser are swallowed, so this is a no-op while detached; GoBack,
		/// GoForward and Stop follow the same pattern.
		/// </summary>
		public void Refresh2()
		{
			try
			{
				browserType.InvokeMember("Refresh",
					BindingFlags.InvokeMethod | BindingFlags.Instance | BindingFlags.Public,
					null,
					browser,
					new object [0]);
			}
			catch(Exception){}
		}

		public void GoBack()
		{
			try
			{
				browserType.InvokeMember("GoBack",
					BindingFlags.InvokeMethod | BindingFlags.Instance | BindingFlags.Public,
					null,
					browser,
					new object [0]);
			}
			catch{}
		}

		public void GoForward()
		{
			try
			{
				browserType.InvokeMember("GoForward",
					BindingFlags.InvokeMethod | BindingFlags.Instance | BindingFlags.Public,
					null,
					browser,
					new object [0]);
			}
			catch{}
		}

		public void Stop()
		{
			try
			{
				browserType.InvokeMember("Stop",
					BindingFlags.InvokeMethod | BindingFlags.Instance | BindingFlags.Public,
					null,
					browser,
					new object [0]);
			}
			catch{}
		}

		/// <summary>
		/// Sends the print command through ExecWB; showPrompt true selects DoDefault and false
		/// selects PromptUser.
		/// </summary>
		public void CanGoForward(bool showPrompt)
		{
			ExecWB(OleCommandId.PrintCommand, showPrompt ? OleExecOption.DoDefault : OleExecOption.PromptUser);
		}

		/// <summary>
		/// Calls CanGoForward with false, which is the PromptUser option.
		/// </summary>
		public void PrintQuietly()
		{
			this.CanGoForward(false);
		}

		/// <summary>
		/// Unlike the navigation wrappers, exceptions here are not caught, so it must only be
		/// called after AttachInterfaces; the input and output arguments are left as Missing.Value.
		/// </summary>
		public void ExecWB(OleCommandId commandId, OleExecOption option)
		{
			object [] @params = new object []
			{
				commandId,
				option,
				Missing.Value,
				Missing.Value
			};
	
			browserType.InvokeMember("ExecWB", 
				BindingFlags.InvokeMethod | BindingFlags.Instance | BindingFlags.Public, 
				null, 
				browser, 
				@params);
		}

		/// <summary>
		/// When the control becomes visible while a handle already exists, the handle is recreated.
		/// </summary>
		protected override void OnVisibleChanged(EventArgs e)
		{
			base.OnVisibleChanged(e);
			if (Visible && IsHandleCreated)
				RecreateHandle();
		}

		#endregion

		#region IBrowserEvents Members

		void IBrowserEvents.StatusTextChange(string text)
		{
			if (statusTextChanged != null)
				statusTextChanged(this, text);
		}

		void IBrowserEvents.ProgressChange(int progress, int progressMax)
		{
			if (progressChanged != null)
				progressChanged(this, progress, progressMax);
		}

		/// <summary>
		/// The Back and Forward flags change only while a CommandStateChanged handler is attached;
		/// with none, CanNavigateBack and CanNavigateForward keep their old values. Example:
		/// command 2 with enable true sets canNavigateBack before the handlers run, so they already
		/// see the new state.
		/// </summary>
		void IBrowserEvents.CommandStateChange(int command, bool enable)
		{
			if (commandStateChanged != null)
			{
				HistoryDirection cmd = (HistoryDirection)command;
				switch (cmd)
				{
					case HistoryDirection.Back:
						canNavigateBack = enable;
						break;
					case HistoryDirection.Forward:
						canNavigateForward = enable;
						break;
					default:
						break;
				}
				commandStateChanged(this, cmd, enable);
			}
		}

		void IBrowserEvents.DownloadComplete()
		{
			if (downloadComplete != null)
				downloadComplete(this, EventArgs.Empty);
		}

		void IBrowserEvents.DownloadBegin()
		{
			if (downloadBegin != null)
				downloadBegin(this, EventArgs.Empty);
		}

		void IBrowserEvents.TitleChange(string text)
		{
			if (titleChanged != null)
				titleChanged(this, text);
		}

		/// <summary>
		/// A completed navigation is surfaced as LocationChanged with its URL.
		/// </summary>
		void IBrowserEvents.NavigateComplete(string url)
		{
			if (locationChanged != null)
				locationChanged(this, url);
		}

		/// <summary>
		/// COM passes the arguments as variants, and any that are not of the expected type reach
		/// the handler as null. When the handler returns true, the current load is stopped and
		/// cancel tells the browser to drop the navigation.
		/// </summary>
		void IBrowserEvents.BeforeNavigate2(object disp, ref object url, ref object flags, ref object targetFrameName, ref object postData, ref object headers, ref bool cancel)
		{
			if (beforeNavigate != null && beforeNavigate(this, url as string, targetFrameName as string, postData as byte[], headers as string))
			{
				Stop();
				cancel = true;
			}
		}

		void IBrowserEvents.SetSecureLockIcon(int secureLockIcon)
		{
			if (secureLockIconChanged != null)
				secureLockIconChanged(this, (SecureLockIcon)secureLockIcon);
		}

		#endregion

		#region Static members

		/// <summary>
		/// Both arguments must be non-null. If no URL session is obtained, nothing is registered
		/// and the handler is not recorded. A nonzero registration HRESULT throws before the
		/// handler is added, while a repeated name throws from Hashtable.Add after the scheme is
		/// already registered.
		/// </summary>
		public static void RegisterProtocol(string name, IContentProtocol protocol)
		{
			if (name == null)
				throw new ArgumentNullException("name");
			if (protocol == null)
				throw new ArgumentNullException("protocol");

			if (webProtocol == null)
				webProtocol = new ClassFactory();

			IUrlSession session = null;
			if (CoInternetGetSession(0, out session, 0) == 0)
			{	
				// GenerateGuidForType returns the GuidAttribute of ProtocolSession, so this CLSID
				// is the same on every run.
				Guid guid = Marshal.GenerateGuidForType(typeof(ProtocolSession));

				// No MIME patterns: the pattern count is 0 and the pattern pointer is null.
				int hresult = (int)session.RegisterNameSpace(webProtocol, 
					ref guid,
					protocol.Scheme,
					0,
					IntPtr.Zero,
					0);
						
				if (hresult != 0)
					Marshal.ThrowExceptionForHR(hresult);

				protocolHandlers.Add(name, protocol);
			}
		}

		#endregion

		#region Native definitions

		/// <summary>
		/// Kept as uint because the PreserveSig methods below return raw HRESULTs, several of which
		/// have the high bit set.
		/// </summary>
		private struct HResult
		{
			public const uint Ok = 0x00000000;
			public const uint False = 0x00000001;
			public const uint Pending = 0x8000000A;
			public const uint NoInterface = 0x80004002;
			public const uint ProtocolInvalid = 0x80040110;
			public const uint ProtocolUnavailable = 0x800C0011;
			public const uint NotFound = 0x800C0006;
			public const uint ProtocolBusy = 0x800C0013;
		}

		/// <summary>
		/// With PreserveSig, methods return their HRESULT instead of throwing; the declaration
		/// order must match the native vtable.
		/// </summary>
		[ComImport]
		[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
		[Guid("00000001-0000-0000-C000-000000000046")]
		private interface IClassFactoryNative
		{
			[PreserveSig]
			uint CreateInstance([In] IntPtr outer, [In] ref Guid iid, out IntPtr instance);
			[PreserveSig]
			uint LockServer([In] bool lockServer);
		}

		/// <summary>
		/// Only RegisterNameSpace is called; it keeps PreserveSig so RegisterProtocol can inspect
		/// the code itself.
		/// </summary>
		[ComImport]
		[Guid("79eac9e7-baf9-11ce-8c82-00aa004ba90b")]
		[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
		private interface IUrlSession
		{
			[PreserveSig]
			uint RegisterNameSpace([In, MarshalAs(UnmanagedType.Interface)] IClassFactoryNative factory, [In] ref Guid clsid, [In, MarshalAs(UnmanagedType.LPWStr)] string protocol, [In] uint patternCount, [In] IntPtr patterns, [In] uint reserved);
			void UnregisterNameSpace([In, MarshalAs(UnmanagedType.Interface)] IClassFactoryNative factory, [In, MarshalAs(UnmanagedType.LPWStr)] string protocol);
			void RegisterMimeFilter([In, MarshalAs(UnmanagedType.Interface)] IClassFactoryNative factory, [In] ref Guid clsid, [In, MarshalAs(UnmanagedType.LPWStr)] string mimeType);
			void UnregisterMimeFilter([In, MarshalAs(UnmanagedType.Interface)] IClassFactoryNative factory, [In, MarshalAs(UnmanagedType.LPWStr)] string mimeType);
			void CreateBinding([In] IntPtr bindContext, [In, MarshalAs(UnmanagedType.LPWStr)] string url, [In] IntPtr outer, [Out] IntPtr unknown, [Out] IntPtr protocol, [In] uint options);
			void SetSessionOption([In] uint option, [In, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] byte[] buffer, [In] uint length, [In] uint reserved);
			void GetSessionOption([In] uint option, [In, Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] byte[] buffer, [In, Out] ref uint length, [In] uint reserved);
		}

		/// <summary>
		/// Implemented by ProtocolSession; the browser drives it through Start, Read and Terminate.
		/// </summary>
		[ComImport]
		[Guid("79eac9e4-baf9-11ce-8c82-00aa004ba90b")]
		[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
		private interface IInternetProtocolNative
		{
			[PreserveSig]
			uint Start([In, MarshalAs(UnmanagedType.LPWStr)] string url, [In, MarshalAs(UnmanagedType.Interface)] IProtocolSink sink, [In, MarshalAs(UnmanagedType.Interface)] IBindInfo bindInfo, [In] uint flags, [In] IntPtr reserved);
			[PreserveSig]
			uint Continue([In] IntPtr protocolData);
			[PreserveSig]
			uint Abort([In] uint reason, [In] uint options);
			[PreserveSig]
			uint Terminate([In] uint options);
			[PreserveSig]
			uint Suspend();
			[PreserveSig]
			uint Resume();
			[PreserveSig]
			uint Read([In] IntPtr buffer, [In] uint count, out uint read);
			[PreserveSig]
			uint Seek([In] long move, [In] uint origin, out ulong newPosition);
			[PreserveSig]
			uint LockRequest([In] uint options);
			[PreserveSig]
			uint UnlockRequest();
		}

		/// <summary>
		/// Callback handed to Start; ProtocolSession reports progress, available data and the final
		/// result through it.
		/// </summary>
		[ComImport]
		[Guid("79eac9e5-baf9-11ce-8c82-00aa004ba90b")]
		[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
		private interface IProtocolSink
		{
			[PreserveSig]
			uint Switch([In] IntPtr protocolData);
			[PreserveSig]
			uint ReportProgress([In] uint statusCode, [In, MarshalAs(UnmanagedType.LPWStr)] string statusText);
			[PreserveSig]
			uint ReportData([In] uint flags, [In] uint progress, [In] uint progressMax);
			[PreserveSig]
			uint ReportResult([In] uint result, [In] uint error, [In, MarshalAs(UnmanagedType.LPWStr)] string resultText);
		}

		[ComImport]
		[Guid("79eac9e1-baf9-11ce-8c82-00aa004ba90b")]
		[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
		private interface IBindInfo
		{
			[PreserveSig]
			uint GetBindInfo(out uint bindFlags, [In, Out] IntPtr bindInfo);
			[PreserveSig]
			uint GetBindString([In] uint stringType, [In, Out, MarshalAs(UnmanagedType.LPWStr)] ref string strings, [In] uint elementCount, [In, Out] ref uint fetched);
		}

		/// <summary>
		/// Implemented by ClassFactory; only QueryInfo ever gives an answer.
		/// </summary>
		[ComImport]
		[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
		[Guid("79eac9ec-baf9-11ce-8c82-00aa004ba90b")]
		private interface IProtocolInfo
		{
			[PreserveSig]
			uint ParseUrl([MarshalAs(UnmanagedType.LPWStr)] string url, uint parseAction, uint flags, IntPtr result, uint resultSize, out uint resultLength, uint reserved);
			[PreserveSig]
			uint CombineUrl([MarshalAs(UnmanagedType.LPWStr)] string baseUrl, [MarshalAs(UnmanagedType.LPWStr)] string relativeUrl, uint combineFlags, IntPtr result, uint resultSize, out uint resultLength, uint reserved);
			[PreserveSig]
			uint CompareUrl([MarshalAs(UnmanagedType.LPWStr)] string url1, [MarshalAs(UnmanagedType.LPWStr)] string url2, uint compareFlags);
			[PreserveSig]
			uint QueryInfo([MarshalAs(UnmanagedType.LPWStr)] string url, uint queryOption, uint queryFlags, IntPtr buffer, uint bufferSize, ref uint bufferSizeRequired, uint reserved);
		}

		#endregion

		#region HTML Protocol
		/// <summary>
		/// <para>This class handles the instantiation of the ProtocolSession class.</para>
		/// </summary>
		[GuidAttribute("12A06489-7498-4492-BB48-12D35A470AE9")]
		private sealed class ClassFactory : IClassFactoryNative, IProtocolInfo 
		{
			/// <summary>
			/// Aggregation is refused with ProtocolInvalid. Only the IInternetProtocolNative
			/// interface id is served: each call creates a new ProtocolSession and returns a COM
			/// pointer to it. Any other id yields NoInterface with a zero pointer.
			/// </summary>
			public uint CreateInstance(IntPtr pUnkOuter, ref Guid guid, out IntPtr ppUnk)
			{
				ppUnk = IntPtr.Zero;
				if (pUnkOuter != IntPtr.Zero)
					return HResult.ProtocolInvalid;

				ppUnk = IntPtr.Zero;
				if (guid == Marshal.GenerateGuidForType(typeof(IInternetProtocolNative)))
				{
					ProtocolSession prot = new ProtocolSession();
					ppUnk = Marshal.GetComInterfaceForObject(prot, typeof(IInternetProtocolNative));
					return HResult.Ok;
				}
				return HResult.NoInterface;
			}

			/// <summary>
			/// No lock counting; the call always succeeds.
			/// </summary>
			public uint LockServer(bool x)
			{
				return HResult.Ok;
			}

			#region IProtocolInfo members

			/// <summary>
			/// ParseUrl, CombineUrl and CompareUrl decline every request with ProtocolUnavailable
			/// and a zero result length.
			/// </summary>
			public uint ParseUrl(string pwzUrl,
				uint parseAction,
				uint dwParseFlags,
				IntPtr pwzResult,
				uint cchResult,
				out uint pcchResult,
				uint dwReserved)
			{
				pcchResult = 0;
				return HResult.ProtocolUnavailable;
			}

			public uint CombineUrl(string pwzBaseUrl,
				string pwzRelativeUrl,
				uint dwCombineFlags,
				IntPtr pwzResult,
				uint cchResult,
				out uint pcchResult,
				uint dwReserved)
			{
				pcchResult = 0;
				return HResult.ProtocolUnavailable;
			}

			public uint CompareUrl(string pwzUrl1, 
				string pwzUrl2,
				uint dwCompareFlags)
			{
				return HResult.ProtocolUnavailable;
			}			


			public uint QueryInfo(
				string pwzUrl,
				uint queryOption,
				uint dwQueryFlags, IntPtr pBuffer, uint cbBuffer, ref uint pcbBuf, uint dwReserved)
			{
				// Only option 7 is answered. The first handler whose Scheme is a case-insensitive
				// prefix of the URL decides the reply: 1 when its Navigate is true and 0
				// otherwise. Hashtable order is not defined, so overlapping scheme prefixes have
				// no fixed winner.
				if (queryOption == 7)
				{
					foreach (DictionaryEntry proto in protocolHandlers)
					{
						IContentProtocol protocol = proto.Value as IContentProtocol;
						if (String.Compare(pwzUrl, 0, protocol.Scheme, 0, protocol.Scheme.Length, true) == 0)
						{
							// Always writes four bytes into pBuffer and reports that size in
							// pcbBuf.
							Marshal.Copy((protocol.Navigate) ? True : False, 0, pBuffer, 4);
							pcbBuf = 4;
							return HResult.Ok;
						}
					}
				}
				return HResult.ProtocolUnavailable;
			}
			#endregion

			/// <summary>
			/// Four-byte encodings of the integers 1 and 0, copied into the QueryInfo buffer.
			/// </summary>
			private static readonly byte [] True = BitConverter.GetBytes((int)1);
			private static readonly byte [] False = new byte [4];
		}
		#endregion

		#region HTTP Protocol

		/// <summary>
		/// One instance per request, made by ClassFactory.CreateInstance; it holds the sink and the
		/// handler's stream between Start, Read and Terminate.
		/// </summary>
		[GuidAttribute("22F8F04F-556F-4DE5-90D6-C3817ED609E8")]
		private sealed class ProtocolSession : IDisposable, IInternetProtocolNative
		{
			private IProtocolSink sink;
			private Stream stream;
			/// <summary>
			/// Read never copies more than these 8192 bytes per call, whatever size the caller asks
			/// for.
			/// </summary>
			private byte [] buff = new byte [8192];


			public void Dispose()
			{
				if (stream != null)
					stream.Close();
				System.GC.SuppressFinalize(this);
			}

			/// <summary>
			/// A grfPI of 1 returns Ok at once, any other nonzero value is refused, and only 0 does
			/// the work. The first handler whose Scheme equals the URI scheme, ignoring case, and
			/// whose ValidateUri accepts the URI supplies the stream. A match with Navigate false
			/// reports 204 with no data; a missing stream reports 404 and NotFound; otherwise the
			/// full length is announced and the data is pulled later through Read.
			/// </summary>
			public uint Start(string szUrl, IProtocolSink sink, IBindInfo pOIBindInfo, uint grfPI, IntPtr dwReserved)
			{
				if (grfPI == 1)
				{
					return HResult.Ok;
				}
				else if (grfPI != 0)
				{
					return HResult.ProtocolUnavailable;
				}

				this.sink = sink;

				this.sink.ReportProgress(1, "Locating " + szUrl);

				// System.Uri throws on a URL it cannot parse.
				Uri uri = new System.Uri(szUrl);
				IContentProtocol htmlProtocol = null;
				foreach (DictionaryEntry proto in protocolHandlers)
				{
					IContentProtocol prot = proto.Value as IContentProtocol;
					if (String.Compare(uri.Scheme, prot.Scheme, true) == 0 && prot.ValidateUri(uri))
					{
						htmlProtocol = prot;
						this.stream = htmlProtocol.OpenStream(uri);
						break;
					}
				}
				if (htmlProtocol != null && !htmlProtocol.Navigate)
				{
					// The stream opened above stays open on this path until Terminate or Dispose
					// closes it.
					this.sink.ReportData(4,
						0,
						0);
					this.sink.ReportResult(HResult.Ok, 204, "");
					return HResult.Ok;
				}
				if (stream == null)
				{
					this.sink.ReportResult(HResult.NotFound, 404, "Not found.");
					return HResult.NotFound;
				}

				// Stream.Length is cast to uint, so the handler's stream must support Length.
				this.sink.ReportData(4,
					0,
					(uint)stream.Length);

				this.sink.ReportProgress(13, "");
				return HResult.Ok;
			}

			/// <summary>
			/// Continue, Abort, Suspend, Resume, LockRequest and UnlockRequest accept the call and
			/// do nothing.
			/// </summary>
			public uint Continue(IntPtr pProtocolData)
			{
				return HResult.Ok;
			}

			public uint Abort(uint hrReason, uint dwOptions)
			{
				return HResult.Ok;
			}

			/// <summary>
			/// Closes and drops the stream; any later Read returns False with zero bytes.
			/// </summary>
			public uint Terminate(uint dwOptions)
			{
				if (stream != null)
				{
					stream.Close();
					stream = null;
				}
				return HResult.Ok;
			}
	
			public uint Suspend()
			{
				return HResult.Ok;
			}

			public uint Resume()
			{
				return HResult.Ok;
			}

			/// <summary>
			/// Copies at most min(cb, 8192) bytes. Example: a 10000-byte stream with cb 16384
			/// clamps cb to 8192, so the first call returns 8192 bytes and Ok. The second returns
			/// 1808 bytes, reports completion and returns False. A stream of exactly 8192 bytes
			/// ends on the second call, which reads 0.
			/// </summary>
			public uint Read(IntPtr pv, uint cb, out uint pcbRead)
			{
				if (stream == null)
				{
					pcbRead = 0;
					return HResult.False;
				}
				cb = (uint)Math.Min(cb, buff.Length);
				pcbRead = (uint)stream.Read(buff, 0, (int)cb);

				Marshal.Copy(buff, 0, pv, (int)pcbRead);
		
				// Reported on every call, including the last one.
				this.sink.ReportProgress(5, "Downloading...");
				// A short read marks the end: completion is reported with a 200 result and the
				// stream is released.
				if (pcbRead < cb)
				{
					this.sink.ReportData(4, 100, 100);
					this.sink.ReportResult(HResult.Ok,
						200,
						"200 SUCCESS");
					if (stream != null)
						stream.Close();
					stream = null;
				}
				// False tells the caller that no more data follows; Ok asks for another Read.
				if (pcbRead < cb)
				{
					return HResult.False;
				}
				return HResult.Ok;
			}

			/// <summary>
			/// Seeking is not supported: the position is reported as 0 and the stream does not
			/// move.
			/// </summary>
			public uint Seek(long dlibMove, uint dwOrigin, out ulong plibNewPosition)
			{
				plibNewPosition = 0;
				return HResult.Ok;
			}			

			public uint LockRequest(uint dwOptions)
			{
				return HResult.Ok;
			}
	
			public uint UnlockRequest()
			{
				return HResult.Ok;
			}
		}

		#endregion
	}
}
