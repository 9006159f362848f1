/*
 * Hosts a browser ActiveX control in a Windows Forms AxHost, drives it by late binding, and serves
 * custom URL schemes from in-process content providers. AttachInterfaces caches the control's
 * dispatch object. Navigate, LoadHtml and the other commands then call it by name through
 * reflection, and a navigation requested before attach is held and replayed in CreateSink once
 * events are connected. Events from the control arrive on the explicit IWebBrowserEvents members
 * and are raised again as .NET events. RegisterProtocol registers a scheme with the urlmon session
 * through one shared ProtocolClassFactory and records the provider in the static protocols table.
 * The factory creates a new ProtocolHandler per CreateInstance call, which finds the provider for
 * the URI and streams its content back through the sink in chunks of up to 8192 bytes.
 */
namespace ZaltaVex.Licensing.v3
{
    using System;
    using System.ComponentModel;
    using System.Windows.Forms;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.Collections;
    using System.IO;

    [AxHost.ClsidAttribute("{8856f961-340a-11d0-a96b-00c04fd705a2}")]
    internal sealed partial class WebBrowserHost : AxHost, IWebBrowserEvents {
        /// <summary>
        /// The control's late-bound dispatch object, set in AttachInterfaces. The browser's methods
        /// and properties are called on it by name through ocxType.InvokeMember.
        /// </summary>
        private object ocx;
        /// <summary>
        /// Runtime type of ocx, used as the InvokeMember target. It stays null until
        /// AttachInterfaces runs, and Navigate and Location test it to tell whether the control is
        /// attached.
        /// </summary>
        private Type ocxType;
        /// <summary>
        /// Holds the URL from a Navigate made before attach. A second early call overwrites it, so
        /// only the last URL is replayed by CreateSink.
        /// </summary>
        private string pendingUrl;
        /// <summary>
        /// Connection to the control's event source, made in CreateSink and disconnected through in
        /// DetachSink.
        /// </summary>
        private AxHost.ConnectionPointCookie cookie;
        /// <summary>
        /// Read by CanGoBack and CanGoForward; both stay false until the command-state event sets
        /// them.
        /// </summary>
        private bool canGoBack;
        private bool canGoForward;
        /// <summary>
        /// Created on the first RegisterProtocol and passed for every later registration, so all
        /// schemes share one factory and its QueryInfo logic.
        /// </summary>
        private static ProtocolClassFactory classFactory;
        /// <summary>
        /// Maps the name given to RegisterProtocol to its IContentProtocol. The factory and
        /// handlers scan the values and match by dnz, not by key, and a Hashtable does not
        /// enumerate in insertion order, so when two providers share a dnz the one found first is
        /// unpredictable.
        /// </summary>
        internal static Hashtable protocols;
        public delegate void StatusTextHandler(object sender, string text);
        public event StatusTextHandler StatusTextChanged;
        public delegate void ProgressHandler(object sender, int progress, int max);
        public event ProgressHandler ProgressChanged;
        public delegate void CommandStateHandler(object sender, CommandStateKind command, bool enabled);
        public event CommandStateHandler CommandStateChanged;
        public event EventHandler DownloadComplete;
        public event EventHandler DownloadBegin;
        public event StatusTextHandler TitleChanged;
        public event StatusTextHandler PropertyChanged;
        public delegate void SecureIconHandler(object sender, SecureIconState newState);
        public event SecureIconHandler SecureIconChanged;
        public delegate bool BeforeNavigateHandler(object sender, string url, string targetFrame, byte[] postData, string headers);
        public event BeforeNavigateHandler BeforeNavigate;
        /// <summary>
        /// Forward and Back are separate bits and UpdateAll sets every bit as -1, so a combined
        /// value such as 3 matches neither case in the command-state handler.
        /// </summary>
        [Flags]
        public enum CommandStateKind {
            Forward = 1,
            Back = 2,
            UpdateAll = -1,
        }
        /// <summary>
        /// The secure-icon event's integer is cast straight to this enum, so 0 to 6 map to these
        /// names by position and any larger number passes through unnamed.
        /// </summary>
        public enum SecureIconState {
            Unknown,
            Unsecured,
            Mixed,
            Secure40Bit,
            Secure56Bit,
            Secure128Bit,
            Fortezza,
        }
        /// <summary>
        /// HRESULT codes held as unsigned values, so they can be returned directly from the
        /// PreserveSig methods below; the class bodies use the literal numbers equal to these
        /// names.
        /// </summary>
        private struct HResults {
            public const uint Ok = 0;
            public const uint False = 1;
            public const uint ErrorFalse = 2147483658U;
            public const uint ErrorNotImplemented = 2147500034U;
            public const uint ErrorNoInterface = 2147746064U;
            public const uint ErrorFail = 2148270097U;
            public const uint ErrorNotFound = 2148270086U;
            public const uint ErrorUnexpected = 2148270099U;
        }
        /// <summary>
        /// Its methods are PreserveSig, so the uint that ProtocolClassFactory returns reaches the
        /// caller as the HRESULT itself, with no exception translation.
        /// </summary>
        [ComImport, Guid("00000001-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IClassFactoryBase {
            [PreserveSig] uint CreateInstance([In] IntPtr p0, [In] ref Guid p1, out IntPtr p2);
            [PreserveSig] uint LockServer([In] bool p0);
        }
        /// <summary>
        /// Passed as the second ExecWB argument; PrintDocument picks DontPromptUser or PromptUser.
        /// </summary>
        public enum ExecOption {
            Default = 0,
            DontPromptUser = 2,
            PromptUser = 1,
            ShowHelp = 3,
        }
        /// <summary>
        /// Numbers passed as the first ExecWB argument. The members are not in numeric order, so
        /// check values rather than positions when adding one.
        /// </summary>
        public enum CommandId {
            ShowMessage = 46,
            ClearSelection = 18,
            ShowPageSetup = 45,
            Copy = 12,
            Cut = 11,
            OnUnload = 33,
            ShowPrint = 47,
            SetDownloadState = 36,
            SetProgressText = 32,
            Language = 57,
            ShowFind = 58,
            ZoomLevel = 52,
            GetZoomRange = 20,
            HideToolbars = 24,
            ShowStatusBar = 34,
            SetTitle = 35,
            New = 2,
            ShowFindDialog = 31,
            ShowDocumentInfo = 37,
            Open = 1,
            ShowSecurityInfo = 55,
            ShowPreferences = 56,
            PageSetup = 8,
            Paste = 13,
            PasteSpecial = 14,
            ShowScriptError = 39,
            Print = 6,
            ShowPrintPreviewZoom = 49,
            PrintPreview = 7,
            ShowSaveAs = 50,
            Properties = 10,
            ShowHistory = 38,
            Redo = 16,
            Refresh = 22,
            Save = 3,
            SaveAs = 4,
            SaveCopyAs = 5,
            SelectAll = 17,
            ShowBrowserBar = 29,
            ShowHelpIndex = 51,
            SetProgressBar = 25,
            SetProgressPosition = 26,
            SetStatusText = 27,
            SetStatusIcon = 28,
            ShowStopSearch = 42,
            SetOffline = 41,
            ShowCustomize = 59,
            ShowAbout = 43,
            ShowOptions = 44,
            ShowReadMode = 40,
            Spell = 9,
            Stop = 23,
            ShowTextFind = 30,
            Undo = 15,
            UpdateCommands = 21,
            ShowWebFind = 48,
            Zoom = 19,
        }
        /// <summary>
        /// Only RegisterNameSpace is PreserveSig and returns its HRESULT; the others are void, so
        /// interop turns a failing HRESULT from them into an exception. Member order must match the
        /// native vtable, so none can be reordered or removed.
        /// </summary>
        [ComImport, Guid("79eac9e7-baf9-11ce-8c82-00aa004ba90b"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface ISessionRegistry {
            [PreserveSig] uint RegisterNameSpace([In, MarshalAs(UnmanagedType.Interface)] IClassFactoryBase p0, [In] ref Guid p1, [In, MarshalAs(UnmanagedType.LPWStr)] string p2, [In] uint p3, [In] IntPtr p4, [In] uint p5);
            void UnregisterNameSpace([In, MarshalAs(UnmanagedType.Interface)] IClassFactoryBase p0, [In, MarshalAs(UnmanagedType.LPWStr)] string p1);
            void RegisterMimeFilter([In, MarshalAs(UnmanagedType.Interface)] IClassFactoryBase p0, [In] ref Guid p1, [In, MarshalAs(UnmanagedType.LPWStr)] string p2);
            void UnregisterMimeFilter([In, MarshalAs(UnmanagedType.Interface)] IClassFactoryBase p0, [In, MarshalAs(UnmanagedType.LPWStr)] string p1);
            void CreateBinding([In] IntPtr p0, [In, MarshalAs(UnmanagedType.LPWStr)] string p1, [In] IntPtr p2, [Out] IntPtr p3, [Out] IntPtr p4, [In] uint p5);
            void ReportData([In] uint p0, [In, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] byte[] p1, [In] uint p2, [In] uint p3);
            void QueryDataAvailable([In] uint p0, [In, Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] byte[] p1, [In, Out] ref uint p2, [In] uint p3);
        }
        [ComImport, Guid("79eac9e4-baf9-11ce-8c82-00aa004ba90b"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IProtocolResponse {
            [PreserveSig] uint Start([In, MarshalAs(UnmanagedType.LPWStr)] string p0, [In, MarshalAs(UnmanagedType.Interface)] IProtocolSink p1, [In, MarshalAs(UnmanagedType.Interface)] IProtocolBindInfo p2, [In] uint p3, [In] IntPtr p4);
            [PreserveSig] uint Continue([In] IntPtr p0);
            [PreserveSig] uint Abort([In] uint p0, [In] uint p1);
            [PreserveSig] uint Terminate([In] uint p0);
            [PreserveSig] uint Suspend();
            [PreserveSig] uint Resume();
            [PreserveSig] uint Read([In] IntPtr pv, [In] uint cb, out uint pcbRead);
            [PreserveSig] uint Seek([In] long dlibMove, [In] uint dwOrigin, out ulong plibNewPosition);
            [PreserveSig] uint LockRequest([In] uint p0);
            [PreserveSig] uint UnlockRequest();
        }
        [ComImport, Guid("79eac9e5-baf9-11ce-8c82-00aa004ba90b"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IProtocolSink {
            [PreserveSig] uint SwitchTo([In] IntPtr p0);
            [PreserveSig] uint ReportStatus([In] uint p0, [In, MarshalAs(UnmanagedType.LPWStr)] string p1);
            [PreserveSig] uint ReportProgress([In] uint p0, [In] uint p1, [In] uint p2);
            [PreserveSig] uint ReportResult([In] uint p0, [In] uint p1, [In, MarshalAs(UnmanagedType.LPWStr)] string p2);
        }
        [ComImport, Guid("79eac9e1-baf9-11ce-8c82-00aa004ba90b"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IProtocolBindInfo {
            [PreserveSig] uint GetBindInfo(out uint p0, [In, Out] IntPtr p1);
            [PreserveSig] uint GetBindString([In] uint p0, [In, Out, MarshalAs(UnmanagedType.LPWStr)] ref string p1, [In] uint p2, [In, Out] ref uint p3);
        }
        [ComImport, Guid("79eac9ec-baf9-11ce-8c82-00aa004ba90b"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IProtocolInfo {
            [PreserveSig] uint ParseUrl([MarshalAs(UnmanagedType.LPWStr)] string p0, uint p1, uint p2, IntPtr p3, uint p4, out uint p5, uint p6);
            [PreserveSig] uint CombineUrl([MarshalAs(UnmanagedType.LPWStr)] string p0, [MarshalAs(UnmanagedType.LPWStr)] string p1, uint p2, IntPtr p3, uint p4, out uint p5, uint p6);
            [PreserveSig] uint CompareUrl([MarshalAs(UnmanagedType.LPWStr)] string p0, [MarshalAs(UnmanagedType.LPWStr)] string p1, uint p2);
            [PreserveSig] uint QueryInfo([MarshalAs(UnmanagedType.LPWStr)] string p0, uint p1, uint p2, IntPtr p3, uint p4, ref uint p5, uint p6);
        }
        [Guid("12A06489-7498-4492-BB48-12D35A470AE9")]
        private sealed class ProtocolClassFactory : IClassFactoryBase, IProtocolInfo {
            public uint CreateInstance(IntPtr p0, ref Guid p1, out IntPtr p2) {
                p2 = IntPtr.Zero;
                // A non-null outer object is refused with the value HResults names
                // ErrorNoInterface before the interface id is examined.
                if (p0 != IntPtr.Zero) {
                    return 2147746064U;
                }
                p2 = IntPtr.Zero;
                // GenerateGuidForType returns IProtocolResponse's Guid attribute, so only a
                // request for that exact interface gets a handler; any other id returns
                // ErrorNotImplemented with p2 left zero.
                if (p1 == Marshal.GenerateGuidForType(typeof(IProtocolResponse))) {
                    // A fresh handler per call gives each request its own stream and sink.
                    ProtocolHandler handler = new ProtocolHandler();
                    p2 = Marshal.GetComInterfaceForObject(handler, typeof(IProtocolResponse));
                    return 0;
                }
                return 2147500034U;
            }
            /// <summary>
            /// No lock count is kept; the factory is held in a static field for the life of the
            /// process.
            /// </summary>
            public uint LockServer(bool p0) {
                return 0;
            }
            public uint ParseUrl(string p0, uint p1, uint p2, IntPtr p3, uint p4, out uint p5, uint p6) {
                p5 = 0;
                return 2148270097U;
            }
            public uint CombineUrl(string p0, string p1, uint p2, IntPtr p3, uint p4, out uint p5, uint p6) {
                p5 = 0;
                return 2148270097U;
            }
            public uint CompareUrl(string p0, string p1, uint p2) {
                return 2148270097U;
            }
            public uint QueryInfo(string p0, uint p1, uint p2, IntPtr p3, uint p4, ref uint p5, uint p6) {
                // Only info kind 7 is answered; every other kind, and a URL matching no provider,
                // returns ErrorFail.
                if (p1 == 7) {
                    foreach (DictionaryEntry e in WebBrowserHost.protocols) {
                        IContentProtocol x = e.Value as IContentProtocol;
                        // A prefix match: the first dnz.Length characters of the URL are compared
                        // with dnz ignoring case, so a dnz of "abc" matches "ABC:item".
                        if (string.Compare(p0, 0, x.dnz, 0, x.dnz.Length, true) == 0) {
                            // Writes a 4-byte int into p3, 1 when the provider's Navigate is true
                            // and 0 otherwise, and reports 4 bytes through p5.
                            Marshal.Copy(x.Navigate ? trueBytes : falseBytes, 0, p3, 4);
                            p5 = 4;
                            return 0;
                        }
                    }
                }
                return 2148270097U;
            }
            /// <summary>
            /// BitConverter yields the four bytes of int 1 in machine byte order; falseBytes is
            /// four zero bytes.
            /// </summary>
            private static readonly byte[] trueBytes = BitConverter.GetBytes(1);
            private static readonly byte[] falseBytes = new byte[4];
        }
        [Guid("22F8F04F-556F-4DE5-90D6-C3817ED609E8")]
        private sealed class ProtocolHandler : IProtocolResponse, IDisposable {
            private IProtocolSink sink;
            private Stream stream;
            /// <summary>
            /// Each Read is staged here before copying to unmanaged memory, which caps a single
            /// Read at 8192 bytes.
            /// </summary>
            private byte[] buffer = new byte[0x2000];
            public void Dispose() {
                if (this.stream != null) {
                    this.stream.Close();
                }
                GC.SuppressFinalize(this);
            }
            public uint Start(string p0, IProtocolSink p1, IProtocolBindInfo p2, uint p3, IntPtr p4) {
                // When p3 is 1 the call returns Ok without keeping the sink or opening a stream;
                // any other nonzero p3 returns ErrorFail.
                if (p3 == 1) {
                    return 0;
                }
                if (p3 != 0) {
                    return 2148270097U;
                }
                this.sink = p1;
                this.sink.ReportStatus(1, "Locating " + p0);
                // new Uri throws UriFormatException on a URL it cannot parse before any provider
                // is checked, and nothing here catches it.
                Uri uri = new Uri(p0);
                IContentProtocol match = null;
                // The scheme must equal dnz exactly, ignoring case, unlike the prefix test in
                // QueryInfo, and ↁ must return true for the uri. The first such entry wins, and ↂ
                // supplies the stream.
                foreach (DictionaryEntry entry in WebBrowserHost.protocols) {
                    IContentProtocol candidate = entry.Value as IContentProtocol;
                    if ((string.Compare(uri.Scheme, candidate.dnz, true) == 0) && candidate.ↁ(uri)) {
                        match = candidate;
                        this.stream = match.ↂ(uri);
                        break;
                    }
                }
                // A matched provider whose Navigate is false ends the request at once with result
                // 0 and 0xcc, without serving its stream.
                if ((match != null) && !match.Navigate) {
                    this.sink.ReportProgress(4, 0, 0);
                    this.sink.ReportResult(0, 0xcc, "");
                    return 0;
                }
                // Reached when no provider matched or ↂ returned null; the sink gets ErrorNotFound
                // with 0x194, and the same code is returned.
                if (this.stream == null) {
                    this.sink.ReportResult(2148270086U, 0x194, "Not found.");
                    return 2148270086U;
                }
                // Length is read here, so the provider's stream must support Length, which
                // non-seekable streams do not.
                this.sink.ReportProgress(4, 0, (uint) this.stream.Length);
                this.sink.ReportStatus(13, "");
                return 0;
            }
            public uint Continue(IntPtr p0) {
                return 0;
            }
            public uint Abort(uint p0, uint p1) {
                return 0;
            }
            /// <summary>
            /// Nulling the stream after closing makes a later Read return 1 and a later Dispose
            /// skip the close.
            /// </summary>
            public uint Terminate(uint p0) {
                if (this.stream != null) {
                    this.stream.Close();
                    this.stream = null;
                }
                return 0;
            }
            public uint Suspend() {
                return 0;
            }
            public uint Resume() {
                return 0;
            }
            /// <summary>
            /// With no stream, whether never opened, terminated or already finished, Read reports
            /// zero bytes and returns 1, the value HResults names False.
            /// </summary>
            public uint Read(IntPtr pv, uint cb, out uint pcbRead) {
                if (this.stream == null) {
                    pcbRead = 0;
                    return 1;
                }
                // Clamps the request to the buffer. With cb 16384 and 3000 bytes left, cb becomes
                // 8192 and 3000 bytes are read, so the download ends. With 10000 left, the first
                // call returns 8192 bytes and 0, and the next returns 1808 bytes and 1.
                cb = (uint) Math.Min((long) cb, (long) this.buffer.Length);
                pcbRead = (uint) this.stream.Read(this.buffer, 0, (int) cb);
                Marshal.Copy(this.buffer, 0, pv, (int) pcbRead);
                this.sink.ReportStatus(5, "Downloading...");
                // A short read marks the end: progress goes to 100/100, success is reported,
                // and the stream is released so later reads return 1 at once.
                if (pcbRead < cb) {
                    this.sink.ReportProgress(4, 100, 100);
                    this.sink.ReportResult(0, 200, "200 SUCCESS");
                    if (this.stream != null) {
                        this.stream.Close();
                    }
                    this.stream = null;
                }
                // A stream whose length is an exact multiple of 8192 ends on the following
                // zero-byte read.
                return (pcbRead < cb) ? ((uint) 1) : ((uint) 0);
            }
            public uint Seek(long dlibMove, uint dwOrigin, out ulong plibNewPosition) {
                // Nothing moves: position 0 is reported and Ok returned.
                plibNewPosition = 0;
                return 0;
            }
            public uint LockRequest(uint p0) {
                return 0;
            }
            public uint UnlockRequest() {
                return 0;
            }
        }
        /// <summary>
        /// Gets the process's urlmon internet session, on which RegisterProtocol registers schemes.
        /// </summary>
        [DllImport("urlmon", CharSet=CharSet.None, ExactSpelling=false, EntryPoint="CoInternetGetSession")]
        private static extern int CoInternetGetSession(uint p0, out ISessionRegistry p1, uint p2);
        /// <summary>
        /// Gives AxHost the same CLSID as the class attribute, and AxHost creates that control.
        /// </summary>
        public WebBrowserHost() : base("8856f961-340a-11d0-a96b-00c04fd705a2") {
            this.BackgroundImageLayout = ImageLayout.None;
        }

        /// <summary>
        /// Runs before the type is first used, so the two built-in providers are registered for the
        /// process before any instance exists. An exception from RegisterProtocol here surfaces as
        /// a TypeInitializationException.
        /// </summary>
        static WebBrowserHost() {
            protocols = new Hashtable();
            RegisterProtocol("asmres", new bc());
            RegisterProtocol("licres", new bk());
        }

        [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public new string Location {
            // Null until attached; afterwards the control's LocationURL, or null if that is not a
            // string.
            get {
                if (this.ocxType == null) {
                    return null;
                }
                return (this.ocxType.InvokeMember("LocationURL", BindingFlags.GetProperty | BindingFlags.Instance | BindingFlags.Public, null, this.ocx, new object[0]) as string);
            }
            set {
                string url = value;
                // Null or empty input navigates to about:blank.
                if ((value == null) || (value.ToString().Length == 0)) {
                    url = "about:blank";
                }
                this.Navigate(url);
            }
        }
        public bool CanGoBack {
            get {
                return this.canGoBack;
            }
        }
        public bool CanGoForward {
            get {
                return this.canGoForward;
            }
        }
        /// <summary>
        /// AxHost calls this when the control is attached. Setting ocxType here is what lets the
        /// queued URL and later Navigate calls reach the control.
        /// </summary>
        protected override void AttachInterfaces() {
            this.ocx = this.GetOcx();
            if (this.ocx == null) {
                throw new NotSupportedException();
            }
            this.ocxType = this.ocx.GetType();
        }

        /// <summary>
        /// A URL requested before the control attached is replayed once the event sink is
        /// connected, so the events for that navigation are not lost. pendingUrl is cleared
        /// afterwards.
        /// </summary>
        protected override void CreateSink() {
            // Registers this object as the receiver of IWebBrowserEvents, so the control calls the
            // explicit interface members below.
            this.cookie = new AxHost.ConnectionPointCookie(this.ocx, this, typeof(IWebBrowserEvents));
            if (this.pendingUrl != null) {
                this.Navigate(this.pendingUrl);
                this.pendingUrl = null;
            }
        }

        /// <summary>
        /// Errors while disconnecting are swallowed, so detaching never throws from here.
        /// </summary>
        protected override void DetachSink() {
            try {
                if (this.cookie != null) {
                    this.cookie.Disconnect();
                }
            }
            catch {
            }
        }

        public void Navigate(string url) {
            // Before attach the URL is only stored, and CreateSink replays it.
            if (this.ocxType == null) {
                this.pendingUrl = url;
                return;
            }
            if (string.Compare(url, 0, "html://", 0, 7, true) == 0) {
                this.LoadHtml(url.Substring(7));
                return;
            }
            // If this control holds focus, focus moves to the next control during the navigation
            // and comes back afterwards.
            bool restoreFocus = this.ContainsFocus;
            if (restoreFocus) {
                this.SelectNextControl(this, true, true, true, true);
            }
            // The four Missing.Value entries leave Navigate's optional parameters unspecified.
            object[] args = new object[] { url, Missing.Value, Missing.Value, Missing.Value, Missing.Value };
            // Navigating to the current Location refreshes the page instead of calling Navigate.
            if (url == this.Location) {
                this.RefreshDocument();
            }
            else {
                this.ocxType.InvokeMember("Navigate", BindingFlags.InvokeMethod | BindingFlags.Instance | BindingFlags.Public, null, this.ocx, args);
            }
            if (restoreFocus) {
                this.Focus();
            }
        }

        /// <summary>
        /// Works only after attach, which it checks through ocx. It navigates to about:blank so a
        /// fresh document exists, then writes the markup through the document's write and close
        /// methods.
        /// </summary>
        public void LoadHtml(string html) {
            if (this.ocx == null) {
                return;
            }
            bool restoreFocus = this.ContainsFocus;
            if (restoreFocus) {
                this.SelectNextControl(this, true, true, true, true);
            }
            // Goes through Navigate, so if the control is already on about:blank this becomes a
            // refresh.
            this.Navigate("about:blank");
            this.RefreshDocument();
            object document = this.ocxType.InvokeMember("Document", BindingFlags.GetProperty | BindingFlags.Instance | BindingFlags.Public, null, this.ocx, new object[0]);
            Type type = document.GetType();
            type.InvokeMember("write", BindingFlags.InvokeMethod | BindingFlags.Instance | BindingFlags.Public, null, document, new object[] { html });
            type.InvokeMember("close", BindingFlags.InvokeMethod | BindingFlags.Instance | BindingFlags.Public, null, document, new object[0]);
            this.RefreshDocument();
            if (restoreFocus) {
                this.Focus();
            }
        }

        /// <summary>
        /// Every exception is swallowed, including the NullReferenceException thrown before attach
        /// when ocxType is null, so this and GoBack, GoForward and Stop become silent no-ops when
        /// they fail.
        /// </summary>
        public void RefreshDocument() {
            try {
                this.ocxType.InvokeMember("Refresh", BindingFlags.InvokeMethod | BindingFlags.Instance | BindingFlags.Public, null, this.ocx, new object[0]);
            }
            catch (Exception) {
            }
        }

        /// <summary>
        /// Any failure is ignored; CanGoBack gives the last state the control reported.
        /// </summary>
        public void GoBack() {
            try {
                this.ocxType.InvokeMember("GoBack", BindingFlags.InvokeMethod | BindingFlags.Instance | BindingFlags.Public, null, this.ocx, new object[0]);
            }
            catch {
            }
        }

        /// <summary>
        /// Any failure is ignored; CanGoForward gives the last state the control reported.
        /// </summary>
        public void GoForward() {
            try {
                this.ocxType.InvokeMember("GoForward", BindingFlags.InvokeMethod | BindingFlags.Instance | BindingFlags.Public, null, this.ocx, new object[0]);
            }
            catch {
            }
        }

        public void Stop() {
            try {
                this.ocxType.InvokeMember("Stop", BindingFlags.InvokeMethod | BindingFlags.Instance | BindingFlags.Public, null, this.ocx, new object[0]);
            }
            catch {
            }
        }

        /// <summary>
        /// silent true prints without prompting the user.
        /// </summary>
        public void PrintDocument(bool silent) {
            this.ExecWB(CommandId.Print, silent ? ExecOption.DontPromptUser : ExecOption.PromptUser);
        }

        public void Print() {
            this.PrintDocument(false);
        }

        /// <summary>
        /// Unlike the navigation helpers it has no try/catch, so a failure, or a call before
        /// attach, propagates to the caller.
        /// </summary>
        public void ExecWB(CommandId commandId, ExecOption option) {
            object[] args = new object[] { commandId, option, Missing.Value, Missing.Value };
            this.ocxType.InvokeMember("ExecWB", BindingFlags.InvokeMethod | BindingFlags.Instance | BindingFlags.Public, null, this.ocx, args);
        }

        /// <summary>
        /// Each event member raises its .NET event only when a handler is subscribed; otherwise the
        /// control's event is dropped.
        /// </summary>
        void IWebBrowserEvents.__nad647434a84542284167fe1a(string text) {
            if (this.StatusTextChanged != null) {
                this.StatusTextChanged(this, text);
            }
        }

        /// <summary>
        /// Both values pass to handlers unchanged.
        /// </summary>
        void IWebBrowserEvents.__n0c9186ce172f1cfec2dd811f(int progress, int progressMax) {
            if (this.ProgressChanged != null) {
                this.ProgressChanged(this, progress, progressMax);
            }
        }

        /// <summary>
        /// Back and Forward are tracked even though the enum is marked Flags. Back is 2 and
        /// UpdateAll is -1, so any other value reaches handlers without changing state. State is
        /// only cached while a handler is subscribed.
        /// </summary>
        void IWebBrowserEvents.__n9cf2aed53e2d5dd1efb8dd09(int subState, bool enabled) {
            if (this.CommandStateChanged != null) {
                // The int is cast unchecked, so handlers can receive values outside the named
                // members.
                CommandStateKind cs = (CommandStateKind) subState;
                switch (cs) {
                    case CommandStateKind.Forward:
                        this.canGoForward = enabled;
                        break;

                    case CommandStateKind.Back:
                        this.canGoBack = enabled;
                        break;
                }
                this.CommandStateChanged(this, cs, enabled);
            }
        }

        void IWebBrowserEvents.__n6a6e2c46e3f8803457a62fa1() {
            if (this.DownloadBegin != null) {
                this.DownloadBegin(this, EventArgs.Empty);
            }
        }

        void IWebBrowserEvents.__nd165f253f0acd0f52e2649ca() {
            if (this.DownloadComplete != null) {
                this.DownloadComplete(this, EventArgs.Empty);
            }
        }

        void IWebBrowserEvents.__n387bf010cdc1204b953114cc(string text) {
            if (this.TitleChanged != null) {
                this.TitleChanged(this, text);
            }
        }

        void IWebBrowserEvents.__n4341d4066a514a59d4ccafef(string text) {
            if (this.PropertyChanged != null) {
                this.PropertyChanged(this, text);
            }
        }

        /// <summary>
        /// Arguments go to handlers through as-casts, so one of another type arrives as null, and
        /// subject and p2 are not passed on. Returning true stops the control and sets Cancel.
        /// </summary>
        void IWebBrowserEvents.__ndf7e65f50f88979ec003c4d4(object subject, ref object URL, ref object p2, ref object TargetFrameName, ref object PostData, ref object Headers, ref bool Cancel) {
            if ((this.BeforeNavigate != null) && this.BeforeNavigate(this, URL as string, TargetFrameName as string, PostData as byte[], Headers as string)) {
                this.Stop();
                Cancel = true;
            }
        }

        /// <summary>
        /// Cast without a range check, so values above 6 reach handlers unnamed.
        /// </summary>
        void IWebBrowserEvents.__n95e7062230ed4f7bef1b5abc(int newState) {
            if (this.SecureIconChanged != null) {
                this.SecureIconChanged(this, (SecureIconState) newState);
            }
        }

        /// <summary>
        /// Registers protocol.dnz as a scheme with the urlmon session, using the shared factory and
        /// ProtocolHandler's Guid as the class id, then stores the provider under name. Null
        /// arguments throw ArgumentNullException before anything is registered.
        /// </summary>
        public static void RegisterProtocol(string name, IContentProtocol protocol) {
            int hr;
            if (name == null) {
                throw new ArgumentNullException("name");
            }
            if (protocol == null) {
                throw new ArgumentNullException("protocol");
            }
            if (classFactory == null) {
                classFactory = new ProtocolClassFactory();
            }
            ISessionRegistry x = null;
            // If the session cannot be obtained, nothing is registered, no error is raised, and
            // the provider is not added to protocols.
            if (0 == ((long) WebBrowserHost.CoInternetGetSession(0, out x, 0))) {
                Guid riid = Marshal.GenerateGuidForType(typeof(ProtocolHandler));
                // A failing RegisterNameSpace throws through ThrowExceptionForHR, leaving
                // protocols unchanged.
                if ((hr = (int) x.RegisterNameSpace(classFactory, ref riid, protocol.dnz, 0, IntPtr.Zero, 0)) != 0) {
                    Marshal.ThrowExceptionForHR(hr);
                }
                // Hashtable.Add throws ArgumentException for a name already present, after the
                // scheme has already been registered with the session.
                protocols.Add(name, protocol);
            }
        }

        protected override void OnVisibleChanged(EventArgs e) {
            base.OnVisibleChanged(e);
            // Each time the control becomes visible with a window handle that already exists, the
            // handle is destroyed and recreated.
            if (this.Visible && this.IsHandleCreated) {
                this.RecreateHandle();
            }
        }
    }
}
