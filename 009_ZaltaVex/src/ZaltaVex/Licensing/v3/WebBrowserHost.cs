/*
 * Hosts an ActiveX browser control through AxHost and drives it with late-bound reflection calls,
 * while serving custom URL schemes from registered IWebResourceLoader objects. A navigation
 * requested before the control exists is parked in nextNavigationUrl and replayed once CreateSink
 * connects the event sink. Callbacks from the control arrive through the ILicenseServerCom methods
 * and are forwarded to this class's public events. The static constructor registers two loaders,
 * each with a urlmon session namespace backed by the shared ProtocolFactory and each stored in
 * protocolRegistry. When the browser loads such a URL, the factory creates a ProtocolHandler: its
 * Start picks the loader by scheme and opens a stream, and its Read copies that stream to the
 * browser in chunks of up to 8192 bytes until a short read ends it.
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
#pragma warning disable 1591
	/// <summary>
	/// This class id matches the one passed to the base constructor, which AxHost uses to create
	/// the ActiveX control.
	/// </summary>
	[AxHost.Clsid("{8856f961-340a-11d0-a96b-00c04fd705a2}")]
	internal sealed class WebBrowserHost : AxHost, ILicenseServerCom
	{
		#region Event-related Declarations
		/// <summary>
		/// Each event below is raised only from one of the ILicenseServerCom callbacks further
		/// down, and only when it has subscribers; for example StatusTextChanged comes from SetName
		/// and TitleChanged comes from SetUrl.
		/// </summary>
		public event TextChangedHandler StatusTextChanged;
		public event ProgressChangedHandler ProgressChanged;
		public event CommandStateChangedHandler CommandStateChanged;
		public event EventHandler DownloadComplete;
		public event EventHandler DownloadBegin;
		public event TextChangedHandler TitleChanged;
		public event TextChangedHandler PropertyChanged;
		public event SecureIconChangedHandler SecureIconChanged;
		/// <summary>
		/// Handlers return true to cancel a navigation; with several subscribers, only the last
		/// handler's return value counts, as for any multicast delegate.
		/// </summary>
		public event BeforeNavigateHandler BeforeNavigate;
		#endregion

		/// <summary>
		/// The control object from GetOcx, and its runtime type, which every late-bound
		/// InvokeMember call uses; both stay null until AttachInterfaces runs, and the rest of the
		/// class uses that to tell whether the control exists.
		/// </summary>
		private object axhost;
		private Type axhostType;
		/// <summary>
		/// Holds only the most recent URL requested before the control was created; CreateSink
		/// navigates to it and then clears it.
		/// </summary>
		private string nextNavigationUrl;
		/// <summary>
		/// Connection to the control's event source, made in CreateSink and released in DetachSink.
		/// </summary>
		private AxHost.ConnectionPointCookie ax;
		/// <summary>
		/// Updated from SetVisible callbacks, and only while CommandStateChanged has at least one
		/// subscriber.
		/// </summary>
		private bool canGoBack = false;
		private bool canGoForward = false;

		/// <summary>
		/// Created on the first RegisterProtocol call and shared by every later one.
		/// </summary>
		private static ProtocolFactory factory;
		/// <summary>
		/// Keyed by the name given to RegisterProtocol, but ProtocolFactory and ProtocolHandler
		/// scan the values and match on each loader's Address, not on the key.
		/// </summary>
		internal static Hashtable protocolRegistry;

		/// <summary>
		/// Returns an HRESULT; RegisterProtocol treats any nonzero result as no session and returns
		/// without registering.
		/// </summary>
		[DllImport("urlmon", EntryPoint="CoInternetGetSession")]
		private static extern int CoInternetGetSession(uint dwSessionMode, out ISessionNative session, uint dwReserved);

		#region Constructor
		public WebBrowserHost() : base("8856F961-340A-11D0-A96B-00C04FD705A2")
		{
			this.BackgroundImageLayout = ImageLayout.None;
		}

		/// <summary>
		/// Runs before the class is first used, so both loaders are registered with the urlmon
		/// session and added to protocolRegistry before any control is created; an exception from
		/// RegisterProtocol here would surface as a TypeInitializationException.
		/// </summary>
		static WebBrowserHost()
		{
			protocolRegistry = new Hashtable();
			WebBrowserHost.RegisterProtocol("asmres", new AssemblyResourceResolver());
			WebBrowserHost.RegisterProtocol("licres", new LicenseResourceHandler());
		}
		#endregion

		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public string LocationURL 
		{
			get 
			{
				// Returns null until AttachInterfaces has run, rather than throwing.
				return axhostType != null ? axhostType.InvokeMember(
					"LocationURL", 
					BindingFlags.Public | BindingFlags.Instance | BindingFlags.GetProperty, 
					null, axhost, new object[0]) as string : null;
			}
			set
			{
				// A null or empty value becomes about:blank, so the setter never hands an empty
				// URL to Navigate.
				string url = value;
				if (value == null || value.Length == 0)
					url = "about:blank";
				Navigate(url);
			}
		}

		public bool CanGoBack { get { return this.canGoBack; } }
		public bool CanGoForward { get { return this.canGoForward; } }

		#region Interface initialization
		/// <summary>
		/// Called by AxHost once the control is created; a null control is reported as
		/// NotSupportedException, so later reflection calls never target a missing object.
		/// </summary>
		protected override void AttachInterfaces() 
		{
			axhost = GetOcx();
			if (axhost == null)
				throw new NotSupportedException();

			axhostType = axhost.GetType();
		}

        protected override void CreateSink()
        {
            // Registers this object as the receiver of the control's events through
            // ILicenseServerCom, then replays any navigation requested earlier, which could not
            // run while axhostType was null.
            this.ax = new System.Windows.Forms.AxHost.ConnectionPointCookie(this.axhost, this, typeof(ILicenseServerCom));
            if (this.nextNavigationUrl != null)
            {
                this.Navigate(this.nextNavigationUrl);
                this.nextNavigationUrl = null;
            }
        }

        /// <summary>
        /// Errors while disconnecting are swallowed, so teardown never throws from here.
        /// </summary>
        protected override void DetachSink()
        {
            try
            {
                if (this.ax != null)
                {
                    this.ax.Disconnect();
                }
            }
            catch
            {
            }
        }
		#endregion

		#region Navigation
		public void Navigate(string url)
		{
            if (this.axhostType == null)
            { //Need to wait for the ActiveX control to be created
                this.nextNavigationUrl = url;
                return;
            }

            if (string.Compare(url, 0, "html://", 0, "html://".Length, true) == 0)
            {
                this.WriteHtml(url.Substring("html://".Length));
            }
            else
            {
                bool containsFocus =  this.ContainsFocus;
                if (containsFocus)
                {
                    // Focus moves to the next control during the navigation and is restored by the
                    // Focus call below.
                    SelectNextControl(this, true, true, true, true);
                }
                // Navigate takes the URL plus four optional arguments, and Missing.Value leaves
                // each of them unset for the COM call.
                object[] args = new object[] { url, Missing.Value, Missing.Value, Missing.Value, Missing.Value };
                // Comparing with the current location turns a repeated request into a refresh.
                if (url == this.LocationURL)
                {
                    RefreshDocument();
                }
                else
                {
                    this.axhostType.InvokeMember("Navigate", BindingFlags.Public | BindingFlags.Instance | BindingFlags.InvokeMethod, null, this.axhost, args);
                }
                if (containsFocus)
                {
                    Focus();
                }
            }
		}

		/// <summary>
		/// Navigates to a blank page and writes the provided HTML into the document.
		/// </summary>
		/// <param name="html">The html string to be written into the document.</param>
		public void WriteHtml(string html)
		{ 
			// Checks axhost rather than axhostType; AttachInterfaces sets both together, so with
			// no control nothing is written.
			if (this.axhost == null) return;

            bool containsFocus = this.ContainsFocus;
            if (containsFocus)
            {
                bool f = SelectNextControl(this, true, true, true, true);
            }

			//open a new document and write the content to the provided html string.
			this.Navigate("about:blank");
			// The Document object is fetched only after about:blank has been loaded and refreshed,
			// so write and close act on that blank page.
			this.RefreshDocument();

			// The document is reached by reflection, like the control itself, through its Document
			// property.
			object document = axhostType.InvokeMember(
				"Document", 
				BindingFlags.Public | BindingFlags.Instance | BindingFlags.GetProperty, 
				null, axhost, new Object[]{});

			Type documentType = document.GetType();

			// The whole html string is written in one call, and close then ends the output that
			// write opened.
			documentType.InvokeMember("write", BindingFlags.Public | BindingFlags.Instance | BindingFlags.InvokeMethod, null, document, new Object[]{html});
			documentType.InvokeMember("close", BindingFlags.Public | BindingFlags.Instance | BindingFlags.InvokeMethod, null, document, new Object[]{});
			this.RefreshDocument();

			if (containsFocus)
            {
                Focus();
            }
		}

		/// <summary>
		/// Errors are swallowed, including the one from calling before the control exists, so a
		/// failed refresh is silent; GoBack, GoForward and Stop below follow the same pattern.
		/// </summary>
		public void RefreshDocument()
		{
			try {
				axhostType.InvokeMember("Refresh", BindingFlags.Public | BindingFlags.Instance | BindingFlags.InvokeMethod, null, axhost, new Object[]{});
			} catch (Exception) {
			}
		}

		public void GoBack()
		{
			try 
			{
				axhostType.InvokeMember("GoBack", BindingFlags.Public | BindingFlags.Instance | BindingFlags.InvokeMethod, null, axhost, new Object[]{});
			} 
			catch {}
		}

		public void GoForward()
		{
			try 
			{
				axhostType.InvokeMember("GoForward", BindingFlags.Public | BindingFlags.Instance | BindingFlags.InvokeMethod, null, axhost, new Object[]{});
			} 
			catch {}
		}

		public void Stop()
		{
			try 
			{
				// Also called from ExecuteCommand when a BeforeNavigate handler cancels a
				// navigation.
				axhostType.InvokeMember("Stop", BindingFlags.Public | BindingFlags.Instance | BindingFlags.InvokeMethod, null, axhost, new Object[]{});
			} 
			catch {}
		}
		#endregion

		#region Printing
		/// <summary>
		/// When silent is true the option is ExecOption.DontPrompt, otherwise ExecOption.Prompt;
		/// both issue CommandId.Print.
		/// </summary>
		public void PrintDocument(bool silent)
		{
			this.ExecWB(CommandId.Print, silent ? ExecOption.DontPrompt : ExecOption.Prompt);
		}

		public void PrintWithPrompt()
		{
			this.PrintDocument(false);
		}

		/// <summary>
		/// Unlike the navigation helpers, this method catches no exceptions, so calling it before
		/// the control exists throws; the last two optional arguments are left unset with
		/// Missing.Value.
		/// </summary>
		public void ExecWB(CommandId commandId, ExecOption option)
		{
			object[] args = new object[] { commandId, option, Missing.Value, Missing.Value };
			axhostType.InvokeMember("ExecWB", BindingFlags.Public | BindingFlags.Instance | BindingFlags.InvokeMethod, null, axhost, args);
		}
		#endregion

		#region Browser events
		void ILicenseServerCom.SetName(string Text)
		{
			if (StatusTextChanged != null)
				StatusTextChanged(this, Text);
		}

		void ILicenseServerCom.SetSize(int Progress, int ProgressMax)
		{
			if (ProgressChanged != null)
				ProgressChanged(this, Progress, ProgressMax);
		}
		
		/// <summary>
		/// The whole body sits inside the subscriber check, so CanGoBack and CanGoForward stay
		/// unchanged while nobody listens to CommandStateChanged.
		/// </summary>
		void ILicenseServerCom.SetVisible(int Command, bool Enable)
		{		
			if (CommandStateChanged != null) 
			{ 
				// The int from the control is cast straight to the enum, so unknown values are
				// kept unchanged and passed to handlers.
				CommandStateFlags c = (CommandStateFlags)Command;
				// Back is 2 and Forward is 1, so the values are matched exactly; other commands
				// only raise the event.
				switch (c) 
				{
					case CommandStateFlags.Forward:
                        this.canGoForward = Enable;
						break;
					case CommandStateFlags.Back:
						this.canGoBack = Enable;
						break;
				}
				CommandStateChanged(this, c, Enable);
			}
		}

		/// <summary>
		/// Show raises DownloadBegin and Hide raises DownloadComplete; both pass EventArgs.Empty.
		/// </summary>
		void ILicenseServerCom.Show()
		{
			if (DownloadBegin != null) DownloadBegin(this, EventArgs.Empty);
		}	

		void ILicenseServerCom.Hide()
		{
			if (DownloadComplete != null) DownloadComplete(this, EventArgs.Empty);
		}
		
		void ILicenseServerCom.SetUrl(string Text)
		{
			if (TitleChanged != null) TitleChanged(this, Text);
		}

		void ILicenseServerCom.SetStatusText(string szProperty)
		{	
			if (PropertyChanged != null)
				PropertyChanged(this, szProperty);
		}

		/// <summary>
		/// URL, target frame, post data and headers arrive as objects and are converted with 'as',
		/// so a value of another type reaches the handler as null.
		/// </summary>
		void ILicenseServerCom.ExecuteCommand(object pDisp, ref object URL, ref object Flags, ref object TargetFrameName, ref object PostData, ref object Headers, ref bool Cancel)
		{
			if (BeforeNavigate != null)	{
				if (BeforeNavigate(this, URL as string, TargetFrameName as string, PostData as byte[], Headers as string)) {
					//Handler does not allow navigation.
					this.Stop();
					Cancel = true;
				}
			}
		}

		/// <summary>
		/// The raw int is cast to OnStatusTextChange with no range check, so values outside 0 to 6
		/// reach handlers unchanged.
		/// </summary>
		void ILicenseServerCom.SetSecureIcon(int newSecureLockIcon)
		{
			if (SecureIconChanged != null)
				SecureIconChanged(this, (OnStatusTextChange)newSecureLockIcon);
		}
		#endregion

		#region Protocol registration
		/// <summary>
		/// Registers a URL namespace handled by the given loader for use within the browser.
		/// </summary>
		/// <param name="name">The name of the protocol.</param>
		/// <param name="protocol">The loader that supplies content for the protocol.</param>
		/// <exception cref="ArgumentNullException">The 'name' or 'protocol' arguments are null.</exception>
		/// <exception cref="COMException">The registration of the namespace failed.</exception>
		public static void RegisterProtocol(string name, IWebResourceLoader protocol)
		{
			if (name == null)
				throw new ArgumentNullException("name");

			if (protocol == null)
				throw new ArgumentNullException("protocol");

			// Created lazily, so one factory instance serves all registered schemes.
			if (WebBrowserHost.factory == null)
				WebBrowserHost.factory = new ProtocolFactory();

			ISessionNative session = null;
			// Session mode and reserved arguments are zero; if no session is returned the method
			// returns quietly, and the loader is then neither registered nor added to
			// protocolRegistry.
			if (CoInternetGetSession(0, out session, 0) != 0)
				return;

			// GenerateGuidForType returns the Guid attribute of ProtocolHandler, so every call
			// registers the same class id; the namespace string is protocol.Address, not name.
			Guid clsid = Marshal.GenerateGuidForType(typeof(WebBrowserHost.ProtocolHandler));
			int res = (int)session.RegisterNameSpace(factory, ref clsid, protocol.Address, 0, IntPtr.Zero, 0);
			// A failing HRESULT becomes an exception, so the registry entry is added only after a
			// successful registration; Hashtable.Add throws on a name already present, after the
			// namespace has been registered.
			if (res != 0) Marshal.ThrowExceptionForHR(res);

			WebBrowserHost.protocolRegistry.Add(name, protocol);
		}
		#endregion

		#region Protected Methods
		protected override void OnVisibleChanged(EventArgs e)
        {
			// The base handler runs first so Visible is current; nothing happens while the control
			// is hidden or before its handle exists.
			base.OnVisibleChanged(e);
            if (this.Visible && this.IsHandleCreated)
            { //Forces AxHost to recreate the ActiveX object.
                this.RecreateHandle();
            }
		}
		#endregion

		#region Protocol factory and handler
		/// <summary>
		/// Class factory and protocol-info object handed to the session in RegisterProtocol; one
		/// instance is shared by all registered schemes.
		/// </summary>
		[Guid("12A06489-7498-4492-BB48-12D35A470AE9")]
		private sealed class ProtocolFactory : IComClassFactory, IProtocolInfo
		{
			private const uint QueryCanNavigate = 7;

			/// <summary>
			/// Four-byte answers for QueryInfo: TrueBytes holds the int 1 in machine byte order,
			/// and FalseBytes holds four zero bytes.
			/// </summary>
			private static readonly byte[] TrueBytes = BitConverter.GetBytes(1);
			private static readonly byte[] FalseBytes = new byte[4];

			/// <summary>
			/// Refuses aggregation and creates objects only when the requested interface id equals
			/// the Guid attribute of IProtocolHandler. Each successful call builds a new
			/// ProtocolHandler and returns its COM interface pointer. ppvObject is cleared first,
			/// so every failure returns a null pointer.
			/// </summary>
			public uint CreateInstance(IntPtr pUnkOuter, ref Guid riid, out IntPtr ppvObject)
			{
				ppvObject = IntPtr.Zero;
				if (pUnkOuter != IntPtr.Zero)
					return HResult.ErrorNoAggregation;

				if (riid == Marshal.GenerateGuidForType(typeof(IProtocolHandler)))
				{
					ProtocolHandler handler = new ProtocolHandler();
					ppvObject = Marshal.GetComInterfaceForObject(handler, typeof(IProtocolHandler));
					return HResult.Ok;
				}
				return HResult.ErrorNoInterface;
			}

			public uint LockServer(bool fLock)
			{
				return HResult.Ok;
			}

			/// <summary>
			/// ParseUrl, CombineUrl and CompareUrls all return ErrorNotImplemented and report no
			/// output length.
			/// </summary>
			public uint ParseUrl(string pwzUrl, uint ParseAction, uint dwParseFlags, IntPtr pwzResult, uint cchResult, out uint pcchResult, uint dwReserved)
			{
				pcchResult = 0;
				return HResult.ErrorNotImplemented;
			}

			public uint CombineUrl(string pwzBaseUrl, string pwzRelativeUrl, uint dwCombineFlags, IntPtr pwzResult, uint cchResult, out uint pcchResult, uint dwReserved)
			{
				pcchResult = 0;
				return HResult.ErrorNotImplemented;
			}

			public uint CompareUrls(string pwzUrl1, string pwzUrl2, uint dwCompareFlags)
			{
				return HResult.ErrorNotImplemented;
			}

			/// <summary>
			/// Answers only QueryCanNavigate. The first loader whose Address is a case-insensitive
			/// prefix of the URL decides: its Navigate flag selects which 4 bytes go into pBuffer,
			/// and pcbBuf is set to 4. With Address "abc", the URL "ABC:page" matches. Any other
			/// option, or no match, gives ErrorNotImplemented.
			/// </summary>
			public uint QueryInfo(string pwzUrl, uint QueryOption, uint dwQueryFlags, IntPtr pBuffer, uint cbBuffer, ref uint pcbBuf, uint dwReserved)
			{
				if (QueryOption == QueryCanNavigate)
				{
					foreach (DictionaryEntry dictionaryEntry in WebBrowserHost.protocolRegistry)
					{
						IWebResourceLoader p = dictionaryEntry.Value as IWebResourceLoader;
						if (String.Compare(pwzUrl, 0, p.Address, 0, p.Address.Length, true) == 0)
						{
							Marshal.Copy(p.Navigate ? TrueBytes : FalseBytes, 0, pBuffer, 4);
							pcbBuf = 4;
							return HResult.Ok;
						}
					}
				}
				return HResult.ErrorNotImplemented;
			}
		}

		/// <summary>
		/// One instance per request, created by ProtocolFactory.CreateInstance; it keeps the sink
		/// and the open stream from Start through Read to Terminate.
		/// </summary>
		[Guid("22F8F04F-556F-4DE5-90D6-C3817ED609E8")]
		private sealed class ProtocolHandler : IDisposable, IProtocolHandler
		{
			private IProtocolSink sink;
			private Stream resource;
			/// <summary>
			/// Staging buffer between the managed stream and the caller's memory; its 8192 bytes
			/// cap how much one Read returns.
			/// </summary>
			private byte[] data = new byte[8192];

			/// <summary>
			/// Closes any stream still open; Terminate and the end-of-data branch of Read also
			/// close it, and set it to null as well.
			/// </summary>
			public void Dispose() 
			{
				if (resource != null) 
				{
					resource.Close();
				}
				GC.SuppressFinalize(this);
			}

			/// <summary>
			/// A grfPI of 1 returns Ok at once without loading, any other nonzero value returns
			/// ErrorNotImplemented, and only 0 goes on to load the URL.
			/// </summary>
			public uint Start(string szUrl, IProtocolSink Sink, IBindInfo BindInfo, uint grfPI, IntPtr dwReserved) 
			{
				if (grfPI == 1)
					return HResult.Ok;

				if (grfPI != 0)
					return HResult.ErrorNotImplemented;

				this.sink = Sink;

				sink.ReportProgress(1, "Locating " + szUrl); 
				
				// new Uri throws UriFormatException for a URL it cannot parse, and nothing here
				// catches it.
				Uri uri = new Uri(szUrl);

				IWebResourceLoader protocol = null;
				// The first loader whose Address equals the URL scheme, ignoring case, and whose
				// TryNavigate accepts the URI opens the stream; unlike QueryInfo, this is an exact
				// scheme match, not a prefix test.
				foreach (DictionaryEntry dictionaryEntry in WebBrowserHost.protocolRegistry)
				{
					IWebResourceLoader p = dictionaryEntry.Value as IWebResourceLoader;
					if (String.Compare(uri.Scheme, p.Address, true) == 0 && p.TryNavigate(uri)) 
					{
						protocol = p;
						resource = protocol.OpenStream(uri);
						break;
					}
				}

				// A matched loader with Navigate false gets an empty response, status 204 with Ok;
				// any stream it opened stays in resource until Terminate or Dispose closes it.
				if ((protocol != null) && !protocol.Navigate) 
				{
					sink.ReportData(4, 0, 0);
					sink.ReportResult(HResult.Ok, 204, "");
					return HResult.Ok;
				}

				// Reached when no loader matched or the matched loader's OpenStream returned null;
				// the request then ends with ErrorNotFound and status 404.
				if (resource == null)
				{
					sink.ReportResult(HResult.ErrorNotFound, 404, "Not found.");
					return HResult.ErrorNotFound;
				}
				// The total size comes from resource.Length, so the stream must support Length,
				// and a size above the uint range would wrap in the cast.
				sink.ReportData(4, 0, (uint)resource.Length);

				sink.ReportProgress(13, "");
				return HResult.Ok;
			}

			/// <summary>
			/// Continue, Abort, Suspend, Resume, LockRequest and UnlockRequest do nothing and
			/// report Ok.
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
			/// Closes and clears the stream, so a later Read returns through the no-resource
			/// branch.
			/// </summary>
			public uint Terminate(uint dwOptions)
			{
				if (resource != null) 
				{
					resource.Close();
					resource = null;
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
			/// Copies at most min(cb, 8192) bytes per call. With cb 10000 and 3000 bytes left, cb
			/// becomes 8192, 3000 bytes are read and copied, and because 3000 &lt; 8192 the end is
			/// reported and One is returned. A stream whose size is an exact multiple of the chunk
			/// size ends on the following call, which reads 0 bytes.
			/// </summary>
			public uint Read(IntPtr pv, uint cb, out uint cbRead)
			{
				if (resource == null) 
				{ //no resource supplied
					cbRead = 0;
					return HResult.One;
				}

				uint min = (uint)Math.Min(cb, data.Length);
				// The loop body runs at most once and only lowers cb to min, so the short-read
				// test below compares against the clamped size.
				while (cb > min)
					cb = min;

				cbRead = (uint)resource.Read(data, 0, (int)cb);
				Marshal.Copy(data, 0, pv, (int)cbRead);

				// Progress is reported for every chunk, including the last.
				sink.ReportProgress(5, "Downloading...");

				// A short read marks the end: success (200) is reported and the stream is
				// closed, so later calls go through the null-resource branch above.
				if (cbRead < cb) 
				{
					sink.ReportData(4, 100, 100);
					sink.ReportResult(HResult.Ok, 200, "200 SUCCESS");
				    if (resource != null) resource.Close();
					resource = null;
				}

				// One tells the caller there is no more data; Ok means a full chunk was read and
				// more may follow.
				if (cbRead < cb) 
					return HResult.One;

				return HResult.Ok;
			}

			/// <summary>
			/// Seeking is not performed: the position is reported as 0, nothing moves, and Ok is
			/// returned.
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

		#region Delegates and Enums
		/// <summary>
		/// Returning true makes ExecuteCommand stop the control and set Cancel.
		/// </summary>
		public delegate bool BeforeNavigateHandler(object sender, string url, string targetFrameName, byte[] postData, string headers);

		public delegate void TextChangedHandler(object sender, string text);

		public delegate void ProgressChangedHandler(object sender, int progress, int progressMax);

		public delegate void CommandStateChangedHandler(object sender, CommandStateFlags command, bool enable);

		public delegate void SecureIconChangedHandler(object sender, OnStatusTextChange icon);

		/// <summary>
		/// The values are matched exactly rather than tested as bits.
		/// </summary>
		[Flags]
		public enum CommandStateFlags : int
		{
			Forward = 1,
			Back = 2,
			All = -1,
		}

		/// <summary>
		/// SetSecureIcon casts its int to this type and passes it to SecureIconChanged.
		/// </summary>
		public enum OnStatusTextChange : int
		{
			Unsecure = 0,
			Mixed = 1,
			UnknownBits = 2,
			Cipher = 3,
			Bits40 = 4,
			Bits56 = 5,
			Bits128 = 6,
		}

		/// <summary>
		/// Second argument of ExecWB; PrintDocument uses only Prompt and DontPrompt.
		/// </summary>
		public enum ExecOption : int
		{
			Default = 0,
			DontPrompt = 2,
			Prompt = 1,
			ShowHelp = 3,
		}

		/// <summary>
		/// First argument of ExecWB; within this class only Print is issued, through PrintDocument.
		/// </summary>
		public enum CommandId : int
		{
			ShowMessage = 46,
			ClearSelection = 18,
			SetTitle = 45,
			Copy = 12,
			Cut = 11,
			Unload = 33,
			ShowPageSetup = 47,
			ShowScriptError = 36,
			Close = 32,
			DontShowDialog = 57,
			ShowFind = 58,
			SetPrintTemplate = 52,
			GetZoomRange = 20,
			HideToolbars = 24,
			BeforeUnload = 34,
			SetDownloadState = 35,
			New = 2,
			CloseDocument = 31,
			ClosePage = 37,
			Open = 1,
			ShowProperties = 55,
			Encoding = 56,
			PageSetup = 8,
			Paste = 13,
			PasteSpecial = 14,
			Zoom = 39,
			Print = 6,
			ClearDocument = 49,
			PrintPreview = 7,
			SetPrintSettings = 50,
			Properties = 10,
			ShowHelpDialog = 38,
			Redo = 16,
			Refresh = 22,
			Save = 3,
			SaveAs = 4,
			SaveCopyAs = 5,
			SelectAll = 17,
			SetHostName = 29,
			SetPrintHeaders = 51,
			ShowDocumentPrint = 25,
			SetZoom = 26,
			ShowPrefs = 27,
			ShowLink = 28,
			ShowHost = 42,
			ShowSearch = 41,
			ShowPrinter = 59,
			ShowTabs = 43,
			ShowStatus = 44,
			ShowFavorites = 40,
			ShowHistory = 9,
			Stop = 23,
			ShowHelpIndex = 30,
			Undo = 15,
			UpdateCommands = 21,
			ShowFontSize = 48,
			ShowDownloads = 19,
		}

		/// <summary>
		/// Raw HRESULT values returned by the PreserveSig COM methods below; Ok and One have the
		/// high bit clear and count as success, while the Error values report failures.
		/// </summary>
		private struct HResult
		{
			public const uint Ok = 0x0;
			public const uint One = 0x1;
			public const uint ErrorAborted = 0x8000000A;
			public const uint ErrorNoInterface = 0x80004002;
			public const uint ErrorNoAggregation = 0x80040110;
			public const uint ErrorNotImplemented = 0x800C0011;
			public const uint ErrorNotFound = 0x800C0006;
			public const uint ErrorUnsupported = 0x800C0013;
		}
		#endregion

		#region COM interfaces
		/// <summary>
		/// With PreserveSig, each method here and in the interfaces below returns its HRESULT as a
		/// uint instead of the runtime throwing on failure, and that is how Start, Read and the
		/// factory pass their codes back.
		/// </summary>
		[ComImport]
		[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
		[Guid("79eac9e5-baf9-11ce-8c82-00aa004ba90b")]
		private interface IProtocolSink
		{
			[PreserveSig]
			uint SetPriority([In] IntPtr pProtocolData);

			[PreserveSig]
			uint ReportProgress([In] uint ulStatusCode, [In, MarshalAs(UnmanagedType.LPWStr)] string szStatusText);

			[PreserveSig]
			uint ReportData([In] uint grfBSCF, [In] uint ulProgress, [In] uint ulProgressMax);

			[PreserveSig]
			uint ReportResult([In] uint hrResult, [In] uint dwError, [In, MarshalAs(UnmanagedType.LPWStr)] string szResult);
		}

		[ComImport]
		[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
		[Guid("79eac9e1-baf9-11ce-8c82-00aa004ba90b")]
		private interface IBindInfo
		{
			[PreserveSig]
			uint GetBindInfo(out uint grfBINDF, [In, Out] IntPtr pbindinfo);

			[PreserveSig]
			uint GetBindString([In] uint ulStringType, [In, Out, MarshalAs(UnmanagedType.LPWStr)] ref string ppwzStr, [In] uint cEl, [In, Out] ref uint pcElFetched);
		}

		[ComImport]
		[Guid("00000001-0000-0000-C000-000000000046")]
		[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
		private interface IComClassFactory
		{
			[PreserveSig]
			uint CreateInstance([In] IntPtr pUnkOuter, [In] ref Guid riid, out IntPtr ppvObject);

			[PreserveSig]
			uint LockServer([In] bool fLock);
		}

		/// <summary>
		/// Only RegisterNameSpace is used, and it keeps its HRESULT; the other methods lack
		/// PreserveSig, so a failure in any of them would surface as a COMException.
		/// </summary>
		[ComImport]
		[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
		[Guid("79eac9e7-baf9-11ce-8c82-00aa004ba90b")]
		private interface ISessionNative
		{
			[PreserveSig]
			uint RegisterNameSpace([In, MarshalAs(UnmanagedType.Interface)] IComClassFactory classFactory, [In] ref Guid rclsid, [In, MarshalAs(UnmanagedType.LPWStr)] string pwzProtocol, [In] uint cPatterns, [In] IntPtr ppwzPatterns, [In] uint dwReserved);

			void UnregisterNameSpace([In, MarshalAs(UnmanagedType.Interface)] IComClassFactory classFactory, [In, MarshalAs(UnmanagedType.LPWStr)] string pszProtocol);

			void RegisterMimeFilter([In, MarshalAs(UnmanagedType.Interface)] IComClassFactory classFactory, [In] ref Guid rclsid, [In, MarshalAs(UnmanagedType.LPWStr)] string pwzType);

			void UnregisterMimeFilter([In, MarshalAs(UnmanagedType.Interface)] IComClassFactory classFactory, [In, MarshalAs(UnmanagedType.LPWStr)] string pwzType);

			void CreateBinding([In] IntPtr pBC, [In, MarshalAs(UnmanagedType.LPWStr)] string szUrl, [In] IntPtr pUnkOuter, [Out] IntPtr ppUnk, [Out] IntPtr ppOInetProt, [In] uint dwOption);

			void SetSessionOption([In] uint dwOption, [In, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] byte[] pBuffer, [In] uint dwBufferLength, [In] uint dwReserved);

			void GetSessionOption([In] uint dwOption, [In, Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] byte[] pBuffer, [In, Out] ref uint pdwBufferLength, [In] uint dwReserved);
		}

		[ComImport]
		[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
		[Guid("79eac9e4-baf9-11ce-8c82-00aa004ba90b")]
		private interface IProtocolHandler
		{
			[PreserveSig]
			uint Start([In, MarshalAs(UnmanagedType.LPWStr)] string szUrl, [In, MarshalAs(UnmanagedType.Interface)] IProtocolSink Sink, [In, MarshalAs(UnmanagedType.Interface)] IBindInfo BindInfo, [In] uint grfPI, [In] IntPtr dwReserved);

			[PreserveSig]
			uint Continue([In] IntPtr pProtocolData);

			[PreserveSig]
			uint Abort([In] uint hrReason, [In] uint dwOptions);

			[PreserveSig]
			uint Terminate([In] uint dwOptions);

			[PreserveSig]
			uint Suspend();

			[PreserveSig]
			uint Resume();

			[PreserveSig]
			uint Read([In] IntPtr pv, [In] uint cb, out uint cbRead);

			[PreserveSig]
			uint Seek([In] long dlibMove, [In] uint dwOrigin, out ulong plibNewPosition);

			[PreserveSig]
			uint LockRequest([In] uint dwOptions);

			[PreserveSig]
			uint UnlockRequest();
		}

		[ComImport]
		[Guid("79eac9ec-baf9-11ce-8c82-00aa004ba90b")]
		[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
		private interface IProtocolInfo
		{
			[PreserveSig]
			uint ParseUrl([MarshalAs(UnmanagedType.LPWStr)] string pwzUrl, uint ParseAction, uint dwParseFlags, IntPtr pwzResult, uint cchResult, out uint pcchResult, uint dwReserved);

			[PreserveSig]
			uint CombineUrl([MarshalAs(UnmanagedType.LPWStr)] string pwzBaseUrl, [MarshalAs(UnmanagedType.LPWStr)] string pwzRelativeUrl, uint dwCombineFlags, IntPtr pwzResult, uint cchResult, out uint pcchResult, uint dwReserved);

			[PreserveSig]
			uint CompareUrls([MarshalAs(UnmanagedType.LPWStr)] string pwzUrl1, [MarshalAs(UnmanagedType.LPWStr)] string pwzUrl2, uint dwCompareFlags);

			[PreserveSig]
			uint QueryInfo([MarshalAs(UnmanagedType.LPWStr)] string pwzUrl, uint QueryOption, uint dwQueryFlags, IntPtr pBuffer, uint cbBuffer, ref uint pcbBuf, uint dwReserved);
		}
		#endregion
	}
}
