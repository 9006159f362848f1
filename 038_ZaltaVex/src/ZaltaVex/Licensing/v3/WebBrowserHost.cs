namespace ZaltaVex.Licensing.v3
{
    using System;
    using System.Collections;
    using System.ComponentModel;
    using System.Reflection;
    using System.Drawing.Design;
    using System.Runtime.InteropServices;
    using System.Windows.Forms;

    [System.Windows.Forms.AxHost.ClsidAttribute("{8856f961-340a-11d0-a96b-00c04fd705a2}")]
    internal sealed partial class WebBrowserHost : System.Windows.Forms.AxHost, ZaltaVex.Licensing.v3.IComHost
    {
        
        /// <summary>
        /// Only the latest URL is kept: each Navigate call made before attachment overwrites the
        /// previous one, and CreateSink navigates to it and then clears it.
        /// </summary>
        private string pendingUrl;
        /// <summary>
        /// browserType is the runtime type of browser and is the target of every InvokeMember call;
        /// both fields stay null until AttachInterfaces runs.
        /// </summary>
        private System.Type browserType;
        private object browser;
        /// <summary>
        /// canGoBack and canGoForward are updated only by IComHost.SetVisible, and only while a
        /// CommandStateChanged handler is attached.
        /// </summary>
        private bool canGoBack;
        private bool canGoForward;
        /// <summary>
        /// Connects this object to the control's events; it is made in CreateSink and disconnected
        /// in DetachSink.
        /// </summary>
        private System.Windows.Forms.AxHost.ConnectionPointCookie cookie;
        /// <summary>
        /// Created by the first RegisterProtocol call and shared by every registered scheme.
        /// </summary>
        private static ZaltaVex.Licensing.v3.WebBrowserHost.ProtocolClassFactory classFactory;
        /// <summary>
        /// Maps registration names to IWebNavigator handlers and is read by
        /// ProtocolClassFactory.QueryInfo and ProtocolSession.Start. Hashtable enumeration order is
        /// not defined, so when several entries match, which one is used first is not fixed.
        /// </summary>
        internal static System.Collections.Hashtable protocolRegistry;
        
        /// <summary>
        /// Obtains the URL session from urlmon; RegisterProtocol treats a return of zero as
        /// success.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("urlmon", EntryPoint="CoInternetGetSession")]
        private static extern int CoInternetGetSession(uint sessionMode, out ZaltaVex.Licensing.v3.WebBrowserHost.IInternetSession session, uint reserved);
        
        public event ZaltaVex.Licensing.v3.WebBrowserHost.StatusTextHandler StatusTextChanged;

        public event ZaltaVex.Licensing.v3.WebBrowserHost.ProgressHandler ProgressChanged;

        public event ZaltaVex.Licensing.v3.WebBrowserHost.CommandStateHandler CommandStateChanged;

        public event System.EventHandler DownloadComplete;

        public event System.EventHandler DownloadBegin;

        public event ZaltaVex.Licensing.v3.WebBrowserHost.StatusTextHandler TitleChanged;

        public event ZaltaVex.Licensing.v3.WebBrowserHost.StatusTextHandler PropertyChanged;

        public event ZaltaVex.Licensing.v3.WebBrowserHost.SecureIconHandler SecureIconChanged;

        /// <summary>
        /// A handler returns true to cancel the navigation; see IComHost.Execute below.
        /// </summary>
        public event ZaltaVex.Licensing.v3.WebBrowserHost.BeforeNavigateHandler BeforeNavigate;

        /// <summary>
        /// The base constructor receives the same CLSID as ClsidAttribute, and AxHost uses it to
        /// create the browser control.
        /// </summary>
        public WebBrowserHost() : base("8856f961-340a-11d0-a96b-00c04fd705a2")
        {
            this.BackgroundImageLayout = System.Windows.Forms.ImageLayout.None;
        }

        /// <summary>
        /// Runs once before the type is first used. The registry must exist before the two built-in
        /// handlers are registered, because RegisterProtocol adds to it. An exception here surfaces
        /// as TypeInitializationException on every later use of the type.
        /// </summary>
        static WebBrowserHost()
        {
            protocolRegistry = new System.Collections.Hashtable();
            RegisterProtocol("asmres", new ZaltaVex.Licensing.v3.AssemblyResourceHandler());
            RegisterProtocol("licres", new ZaltaVex.Licensing.v3.LicenseResourceHandler());
        }

        [System.ComponentModel.Browsable(false)]
        [System.ComponentModel.DesignerSerializationVisibilityAttribute(System.ComponentModel.DesignerSerializationVisibility.Hidden)]
        public new string Location
        {
            // Reads the control's LocationURL property by reflection; returns null before the
            // control is attached, and also when the value is not a string.
            get
            {
                if ((this.browserType == null))
                {
                    return null;
                }
                string location = (this.browserType.InvokeMember("LocationURL", (System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.GetProperty), null, this.browser, new object[0]) as string);
                return location;
            }
            set
            {
                // A null or empty value becomes about:blank, so the setter always navigates
                // somewhere.
                string url = value;
                if (((value == null) 
                            || (value.ToString().Length == 0)))
                {
                    url = "about:blank";
                }
                this.Navigate(url);
            }
        }

        public bool CanGoBack
        {
            get
            {
                return this.canGoBack;
            }
        }

        public bool CanGoForward
        {
            get
            {
                return this.canGoForward;
            }
        }

        /// <summary>
        /// Caches the control object and its type for the reflection calls; a null OCX throws
        /// NotSupportedException.
        /// </summary>
        protected override void AttachInterfaces()
        {
            this.browser = this.GetOcx();
            if ((this.browser == null))
            {
                throw new System.NotSupportedException();
            }
            this.browserType = this.browser.GetType();
        }

        /// <summary>
        /// Connects this object as the IComHost event sink, then replays any navigation that was
        /// requested before the control was ready.
        /// </summary>
        protected override void CreateSink()
        {
            this.cookie = new System.Windows.Forms.AxHost.ConnectionPointCookie(this.browser, this, typeof(ZaltaVex.Licensing.v3.IComHost));
            if ((this.pendingUrl != null))
            {
                this.Navigate(this.pendingUrl);
                this.pendingUrl = null;
            }
        }

        /// <summary>
        /// Exceptions while disconnecting are swallowed, so a failed disconnect does not stop the
        /// rest of the teardown.
        /// </summary>
        protected override void DetachSink()
        {
            try
            {
                if ((this.cookie != null))
                {
                    this.cookie.Disconnect();
                }
            }
            catch (System.Exception)
            {
            }
        }
        
        public void Navigate(string url)
        {
            if ((this.browserType == null))
            {
                this.pendingUrl = url;
                return;
            }
            if ((string.Compare(url, 0, "html://", 0, 7, true) == 0))
            {
                this.LoadHtml(url.Substring(7));
                return;
            }
            // When focus is inside the control, it is moved to the next control during the call
            // and given back with Focus at the end.
            bool hadFocus = this.ContainsFocus;
            if (hadFocus)
            {
                this.SelectNextControl(this, true, true, true, true);
            }
            // The control's Navigate takes the URL plus four optional arguments; Missing.Value
            // leaves each of those at its default.
            object[] values = new object[5];
            values[0] = url;
            values[1] = System.Reflection.Missing.Value;
            values[2] = System.Reflection.Missing.Value;
            values[3] = System.Reflection.Missing.Value;
            values[4] = System.Reflection.Missing.Value;
            object[] args = values;
            // Navigating to the page that is already current becomes a Refresh.
            if ((url == this.Location))
            {
                this.RefreshPage();
            }
            else
            {
                this.browserType.InvokeMember(
                    "Navigate", 
                    (System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.InvokeMethod), 
                    null, 
                    this.browser, 
                    args);
            }
            if (hadFocus)
            {
                this.Focus();
            }
        }
        
        /// <summary>
        /// Replaces the page with htmlText. It navigates to about:blank, refreshes, writes the text
        /// into the document, closes the document, and refreshes again. It does nothing before the
        /// control is attached.
        /// </summary>
        public void LoadHtml(string htmlText)
        {
            if ((this.browser == null))
            {
                return;
            }
            bool hadFocus = this.ContainsFocus;
            if (hadFocus)
            {
                this.SelectNextControl(this, true, true, true, true);
            }
            this.Navigate("about:blank");
            this.RefreshPage();
            // Document is read by reflection, and its write and close members are invoked
            // late-bound, so the document's runtime type must expose both members.
            object document = this.browserType.InvokeMember(
                "Document", 
                (System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.GetProperty), 
                null, 
                this.browser, 
                new object[0]);
            System.Type documentType = document.GetType();
            documentType.InvokeMember(
                    "write", 
                    (System.Reflection.BindingFlags.Public | (System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.InvokeMethod)), 
                    null, 
                    document, 
                    new object[]
                    {
                        htmlText
                    });
            documentType.InvokeMember(
                "close", 
                (System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.InvokeMethod), 
                null, 
                document, 
                new object[0]);
            this.RefreshPage();
            if (hadFocus)
            {
                this.Focus();
            }
        }
        
        /// <summary>
        /// RefreshPage, GoBack, GoForward and Stop each invoke the control method of the same name
        /// and swallow any exception, so calling them before the control is attached does nothing.
        /// </summary>
        public void RefreshPage()
        {
            try
            {
                this.browserType.InvokeMember(
                    "Refresh", 
                    (System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.InvokeMethod), 
                    null, this.browser, new object[0]);
            }
            catch (System.Exception)
            {
            }
        }

        /// <summary>
        /// No result is reported, so CanGoBack is the way to find out beforehand whether there is
        /// history to go back to.
        /// </summary>
        public void GoBack()
        {
            try
            {
                this.browserType.InvokeMember(
                    "GoBack", 
                    (System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.InvokeMethod), 
                    null, this.browser, new object[0]);
            }
            catch (System.Exception)
            {
            }
        }
        
        public void GoForward()
        {
            try
            {
                this.browserType.InvokeMember(
                    "GoForward", 
                    (System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.InvokeMethod), 
                    null, this.browser, new object[0]);
            }
            catch (System.Exception)
            {
            }
        }

        public void Stop()
        {
            try
            {
                this.browserType.InvokeMember(
                    "Stop", 
                    (System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.InvokeMethod), 
                    null, this.browser, new object[0]);
            }
            catch (System.Exception)
            {
            }
        }
        
        /// <summary>
        /// silent true maps to OleExecOption.DoNotPrompt (2) and false to PromptUser (1); both are
        /// sent with OleCommandId.Print (6) through ExecWB.
        /// </summary>
        public void PrintPage(bool silent)
        {
            this.ExecWB(ZaltaVex.Licensing.v3.WebBrowserHost.OleCommandId.Print, (silent ? ZaltaVex.Licensing.v3.WebBrowserHost.OleExecOption.DoNotPrompt : ZaltaVex.Licensing.v3.WebBrowserHost.OleExecOption.PromptUser));
        }
        
        public void PrintPageWithDialog()
        {
            this.PrintPage(false);
        }
        
        /// <summary>
        /// Sends the command and option with two Missing arguments. Unlike the wrappers above,
        /// exceptions reach the caller, so the control must already be attached.
        /// </summary>
        public void ExecWB(ZaltaVex.Licensing.v3.WebBrowserHost.OleCommandId commandId, ZaltaVex.Licensing.v3.WebBrowserHost.OleExecOption option)
        {
            object[] values = new object[4];
            values[0] = commandId;
            values[1] = option;
            values[2] = System.Reflection.Missing.Value;
            values[3] = System.Reflection.Missing.Value;
            object[] args = values;
            this.browserType.InvokeMember(
                "ExecWB", 
                (System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.InvokeMethod), 
                null, 
                this.browser, 
                args);
        }

        /// <summary>
        /// The control calls these IComHost members through the sink connected in CreateSink. Each
        /// one copies its event to a local before the null check, so removing a handler in between
        /// cannot cause a call through null. SetCaption forwards text to StatusTextChanged.
        /// </summary>
        void ZaltaVex.Licensing.v3.IComHost.SetCaption(string text)
        {
            ZaltaVex.Licensing.v3.WebBrowserHost.StatusTextHandler 
            eventHandler = this.StatusTextChanged;
            if ((eventHandler != null))
            {
                eventHandler(this, text);
            }
        }

        /// <summary>
        /// Forwards progress and progressMax unchanged to ProgressChanged.
        /// </summary>
        void ZaltaVex.Licensing.v3.IComHost.SetBounds(int progress, int progressMax)
        {
            ZaltaVex.Licensing.v3.WebBrowserHost.ProgressHandler 
            eventHandler = this.ProgressChanged;
            if ((eventHandler != null))
            {
                eventHandler(this, progress, progressMax);
            }
        }

        /// <summary>
        /// command is cast to CommandState: 1 sets canGoForward, 2 sets canGoBack, and any other
        /// value, such as -1 (All), only reaches the handler.
        /// </summary>
        void ZaltaVex.Licensing.v3.IComHost.SetVisible(int command, bool enabled)
        {
            ZaltaVex.Licensing.v3.WebBrowserHost.CommandStateHandler 
            eventHandler = this.CommandStateChanged;
            if ((eventHandler != null))
            {
                ZaltaVex.Licensing.v3.WebBrowserHost.CommandState flags = ((ZaltaVex.Licensing.v3.WebBrowserHost.CommandState)(command));
                switch (flags)
                {
                    case ZaltaVex.Licensing.v3.WebBrowserHost.CommandState.Forward:

                        this.canGoForward = enabled;
                        break;
                    case ZaltaVex.Licensing.v3.WebBrowserHost.CommandState.Back:

                        this.canGoBack = enabled;
                        break;
                }
                eventHandler(this, flags, enabled);
            }
        }

        /// <summary>
        /// Raises DownloadBegin; Close below raises DownloadComplete.
        /// </summary>
        void ZaltaVex.Licensing.v3.IComHost.Refresh()
        {
            System.EventHandler 
            eventHandler = this.DownloadBegin;
            if ((eventHandler != null))
            {
                eventHandler(this, System.EventArgs.Empty);
            }
        }

        void ZaltaVex.Licensing.v3.IComHost.Close()
        {
            System.EventHandler 
            eventHandler = this.DownloadComplete;
            if ((eventHandler != null))
            {
                eventHandler(this, System.EventArgs.Empty);
            }
        }

        /// <summary>
        /// SetUrl raises TitleChanged, and SetTarget below raises PropertyChanged, each with the
        /// text unchanged.
        /// </summary>
        void ZaltaVex.Licensing.v3.IComHost.SetUrl(string text)
        {
            ZaltaVex.Licensing.v3.WebBrowserHost.StatusTextHandler 
            eventHandler = this.TitleChanged;
            if ((eventHandler != null))
            {
                eventHandler(this, text);
            }
        }

        void ZaltaVex.Licensing.v3.IComHost.SetTarget(string text)
        {
            ZaltaVex.Licensing.v3.WebBrowserHost.StatusTextHandler 
            eventHandler = this.PropertyChanged;
            if ((eventHandler != null))
            {
                eventHandler(this, text);
            }
        }

        /// <summary>
        /// Passes the navigation details to BeforeNavigate. The ref objects are cast with as, so a
        /// url that is not a string, or postData that is not a byte[], reaches the handler as null.
        /// A true result calls Stop and sets cancel.
        /// </summary>
        void ZaltaVex.Licensing.v3.IComHost.Execute(object dispatch, ref object url, ref object flags, ref object targetFrameName, ref object postData, ref object headers, ref bool cancel)
        {
            ZaltaVex.Licensing.v3.WebBrowserHost.BeforeNavigateHandler 
            beforeNavigate = this.BeforeNavigate;
            if (((beforeNavigate != null) 
                        && beforeNavigate(this, url as string, targetFrameName as string, postData as byte[], headers as string)))
            {
                this.Stop();
                cancel = true;
            }
        }

        /// <summary>
        /// level is cast directly to SecureIconLevel, so a value outside 0 to 6 arrives as an
        /// unnamed enum value.
        /// </summary>
        void ZaltaVex.Licensing.v3.IComHost.SetZoom(int level)
        {
            ZaltaVex.Licensing.v3.WebBrowserHost.SecureIconHandler 
            eventHandler = this.SecureIconChanged;
            if ((eventHandler != null))
            {
                eventHandler(this, ((ZaltaVex.Licensing.v3.WebBrowserHost.SecureIconLevel)(level)));
            }
        }

        /// <summary>
        /// Registers protocol.Location as a scheme with the URL session through the shared class
        /// factory, and only then stores the handler under name. If CoInternetGetSession fails, the
        /// call returns without registering or storing anything. A failing RegisterNameSpace throws
        /// through ThrowExceptionForHR before the handler is stored. A duplicate name makes
        /// Hashtable.Add throw ArgumentException after the scheme has already been registered.
        /// </summary>
        public static void RegisterProtocol(string name, ZaltaVex.Licensing.v3.IWebNavigator protocol)
        {
            if ((name == null))
            {
                throw new System.ArgumentNullException("name");
            }
            if ((protocol == null))
            {
                throw new System.ArgumentNullException("protocol");
            }
            if ((classFactory == null))
            {
                classFactory = new ZaltaVex.Licensing.v3.WebBrowserHost.ProtocolClassFactory();
            }
            ZaltaVex.Licensing.v3.WebBrowserHost.IInternetSession 
            internetSession = null;
            if ((0L 
                        == CoInternetGetSession(0, out internetSession, 0)))
            {
                // The runtime takes this Guid from ProtocolSession's Guid attribute.
                System.Guid 
                guid = System.Runtime.InteropServices.Marshal.GenerateGuidForType(typeof(ZaltaVex.Licensing.v3.WebBrowserHost.ProtocolSession));
                // No URL patterns are given: the count is 0 and the pattern pointer is null.
                int 
                result = ((int)(internetSession.RegisterNameSpace(classFactory, ref guid, protocol.Location, 0, System.IntPtr.Zero, 0)));
                if ((0L != result))
                {
                    System.Runtime.InteropServices.Marshal.ThrowExceptionForHR(result);
                }
                protocolRegistry.Add(name, protocol);
            }
        }

        /// <summary>
        /// Each time the control becomes visible while it already has a handle, that handle is
        /// recreated.
        /// </summary>
        protected override void OnVisibleChanged(System.EventArgs e) {
            base.OnVisibleChanged(e);
            if (Visible && IsHandleCreated)
            {
                RecreateHandle();
            }
        }

        /// <summary>
        /// Callback interface that the URL session passes to ProtocolSession.Start, which reports
        /// progress, data availability and the final result through it. ProtocolSession ignores the
        /// uint values these methods return.
        /// </summary>
        [System.Runtime.InteropServices.ComImport]
        [System.Runtime.InteropServices.InterfaceType(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown)]
        [System.Runtime.InteropServices.Guid("79eac9e5-baf9-11ce-8c82-00aa004ba90b")]
        private interface IProtocolSink
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
            uint Switch([System.Runtime.InteropServices.In] System.IntPtr protocolData);

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
            uint ReportProgress([System.Runtime.InteropServices.In] uint statusCode, [System.Runtime.InteropServices.In] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] string statusText);

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
            uint ReportData([System.Runtime.InteropServices.In] uint flags, [System.Runtime.InteropServices.In] uint progress, [System.Runtime.InteropServices.In] uint progressMax);

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
            uint ReportResult([System.Runtime.InteropServices.In] uint result, [System.Runtime.InteropServices.In] uint error, [System.Runtime.InteropServices.In] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] string resultText);
        }

        /// <summary>
        /// Event signatures. BeforeNavigateHandler is the only one that returns a value, and true
        /// means cancel.
        /// </summary>
        public delegate void StatusTextHandler(object sender, string text);

        public delegate void ProgressHandler(object sender, int progress, int progressMax);

        public delegate void CommandStateHandler(object sender, ZaltaVex.Licensing.v3.WebBrowserHost.CommandState command, bool enabled);

        public delegate void SecureIconHandler(object sender, ZaltaVex.Licensing.v3.WebBrowserHost.SecureIconLevel level);

        public delegate bool BeforeNavigateHandler(object sender, string url, string targetFrameName, byte[] postData, string headers);

        /// <summary>
        /// Flags enum: Forward and Back are the values SetVisible tracks, and All (-1) has every
        /// bit set.
        /// </summary>
        [System.Flags]
        public enum CommandState : int
        {
            Forward = 1,
            Back = 2,
            All = -1,
        }

        /// <summary>
        /// Values reach this enum from SetZoom's level through a plain cast.
        /// </summary>
        public enum SecureIconLevel : int
        {
            Unsecure = 0,
            Mixed = 1,
            Bit40 = 2,
            Bit56 = 3,
            Bit128 = 4,
            Fortezza = 5,
            Unknown = 6,
        }

        /// <summary>
        /// Passed as the second argument of ExecWB; PrintPage uses PromptUser and DoNotPrompt.
        /// </summary>
        public enum OleExecOption : int
        {
            DoDefault = 0,
            DoNotPrompt = 2,
            PromptUser = 1,
            ShowHelp = 3,
        }

        /// <summary>
        /// Passed as the first argument of ExecWB; within this class only PrintPage uses a member,
        /// Print.
        /// </summary>
        public enum OleCommandId : int
        {
            AllowUiLessSaveAs = 46,
            ClearSelection = 18,
            Close = 45,
            Copy = 12,
            Cut = 11,
            Delete = 33,
            DontDownloadCss = 47,
            EnableInteraction = 36,
            Find = 32,
            PageSetupTemplate = 57,
            PrintTemplate = 58,
            DocumentReady = 52,
            GetZoomRange = 20,
            HideToolbars = 24,
            HttpEquiv = 34,
            HttpEquivDone = 35,
            New = 2,
            OnToolbarActivated = 31,
            OnUnload = 37,
            Open = 1,
            ExitFullScreen = 55,
            ClearCache = 56,
            PageSetup = 8,
            Paste = 13,
            PasteSpecial = 14,
            PreRefresh = 39,
            Print = 6,
            GetPrintTemplate = 49,
            PrintPreview = 7,
            SetPageSetupTemplate = 50,
            Properties = 10,
            PropertyBag2 = 38,
            Redo = 16,
            Refresh = 22,
            Save = 3,
            SaveAs = 4,
            SaveCopy = 5,
            SelectAll = 17,
            SetDownloadState = 29,
            GetPageSetupTemplate = 51,
            SetProgressMax = 25,
            SetProgressPos = 26,
            SetProgressText = 27,
            SetTitle = 28,
            ShowFind = 42,
            ShowMessage = 41,
            PrintPreviewClose = 59,
            ShowPageSetup = 43,
            ShowPrint = 44,
            ShowScriptError = 40,
            Spell = 9,
            Stop = 23,
            StopDownload = 30,
            Undo = 15,
            UpdateCommands = 21,
            SetPrintTemplate = 48,
            Zoom = 19,
        }

        /// <summary>
        /// ProtocolClassFactory and ProtocolSession return numeric literals that have the same
        /// values as these constants, so editing a constant here does not change those literals.
        /// </summary>
        private struct HResult
        {
            public const uint Ok = 0u;
            public const uint False = 1u;
            public const uint Pending = 2147483658u;
            public const uint NoInterface = 2147500034u;
            public const uint NoAggregation = 2147746064u;
            public const uint NotSupported = 2148270097u;
            public const uint NotFound = 2148270086u;
            public const uint NotSupportedByHost = 2148270099u;
        }
    }
}
