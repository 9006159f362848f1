/*
 * Wraps an ActiveX browser control in a Windows Forms AxHost, drives it through late-bound
 * Type.InvokeMember calls on the control object, and serves custom URL schemes to it from
 * in-process resource loaders. AttachInterfaces captures the control object and its type,
 * CreateSink connects this object as the event sink and replays any URL asked for before that
 * point, and the sink methods turn incoming calls into the public .NET events. Protocol state is
 * static and shared by every instance: RegisterProtocol registers each loader's scheme with one
 * shared ProtocolInfoProvider and files the loader in protocolHandlers. The ProtocolImplementation
 * objects that the provider creates look loaders up there and stream their data back through the
 * protocol sink.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Forms;

[AxHost.ClsidAttribute("{8856f961-340a-11d0-a96b-00c04fd705a2}")]
internal sealed partial class WebBrowserHost : AxHost, IScriptHostAutomation
{
    /// <summary>
    /// The control object returned by GetOcx, set in AttachInterfaces; every late-bound call below
    /// is invoked against it.
    /// </summary>
    private object ocx = null;
    /// <summary>
    /// Runtime type of ocx, used for all InvokeMember calls. It stays null until AttachInterfaces
    /// runs, and Navigate and LocationUrl treat null as "control not created yet".
    /// </summary>
    private Type ocxType;
    /// <summary>
    /// URL requested through Navigate while ocxType was still null. Only the most recent request is
    /// kept, and CreateSink navigates to it once and clears it.
    /// </summary>
    private string pendingUrl = null;
    /// <summary>
    /// Connection to the control's event source, made in CreateSink with this object as the
    /// IScriptHostAutomation sink and released in DetachSink.
    /// </summary>
    private AxHost.ConnectionPointCookie sinkCookie;

    public event StatusTextChangedHandler StatusTextChanged;
    public event ProgressChangedHandler ProgressChanged;
    public event PropertyChangedHandler PropertyChanged;
    public event EventHandler NavigationCompleted;
    public event EventHandler DocumentReady;
    public event StatusTextChangedHandler TitleChanged;
    public event StatusTextChangedHandler NewWindowRequested;
    public event CommandStateChangedHandler CommandStateChanged;
    /// <summary>
    /// Each event is raised from one IScriptHostAutomation sink method in the wrappers region
    /// below, and only when it has a subscriber.
    /// </summary>
    public event BeforeNavigateHandler BeforeNavigate;

    #region "Constructors"

    /// <summary>
    /// Passes the same CLSID as the class attribute to AxHost, which creates the control from it.
    /// </summary>
    public WebBrowserHost() : base("8856f961-340a-11d0-a96b-00c04fd705a2")
    {
        this.BackgroundImageLayout = ImageLayout.None;
    }

    /// <summary>
    /// Runs once at type initialization, so both loaders are registered before any instance exists.
    /// If either registration throws, the type fails to initialize.
    /// </summary>
    static WebBrowserHost()
    {
        // This is used for loading embedded resources
        RegisterProtocol("asmres", new AssemblyResourceHandler());
        RegisterProtocol("licres", new LicenseResourceHandler());
    }

    #endregion

    /// <summary>
    /// Created lazily by the first RegisterProtocol call and reused for every scheme registered
    /// afterwards.
    /// </summary>
    private static ProtocolInfoProvider protocolFactory;
    /// <summary>
    /// Loaders keyed by the name passed to RegisterProtocol. Lookups in ProtocolInfoProvider and
    /// ProtocolImplementation enumerate the values and match on BaseAddress, not on the key.
    /// </summary>
    internal static Hashtable protocolHandlers = new Hashtable();

    /// <summary>
    /// Backing values for IsBusy and IsOffline, written only by the SetVisible sink method.
    /// </summary>
    bool isBusy, isOffline;

    /// <summary>
    /// Read live from the control's LocationURL property on every get. It returns null before the
    /// control is attached, or when the property value is not a string.
    /// </summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    [Browsable(false)]
    public string LocationUrl
    {
        get
        {
            if (ocxType == null) return null;
            return ocxType.InvokeMember("LocationURL", BindingFlags.Instance | BindingFlags.Public |
                BindingFlags.GetProperty, null, ocx, new object[0]) as string;
        }
        set
        {
            string url = value;
            // A null or empty value becomes "about:blank", so assigning "" navigates to a blank
            // page instead of passing an empty URL to Navigate.
            if (value == null || value.ToString().Length == 0) url = "about:blank";
            Navigate(url);
        }
    }

    public bool IsBusy
    {
        get { return isBusy; }
    }

    public bool IsOffline
    {
        get { return isOffline; }
    }

    /// <summary>
    /// AxHost calls this to bind the control. A null control throws NotSupportedException, so
    /// ocxType is set only when a control object exists.
    /// </summary>
    protected override void AttachInterfaces()
    {
        ocx = GetOcx();
        if (ocx == null) throw new NotSupportedException();
        ocxType = ocx.GetType();
    }

    /// <summary>
    /// Connects the sink before replaying pendingUrl, so navigation events for the deferred URL
    /// already reach this object's handlers.
    /// </summary>
    protected override void CreateSink()
    {
        sinkCookie = new ConnectionPointCookie(this.ocx, this, typeof(IScriptHostAutomation));

        if (pendingUrl != null)
        {
            Navigate(pendingUrl);
            pendingUrl = null;
        }
    }

    /// <summary>
    /// Errors from disconnecting are swallowed, so teardown continues even when the connection is
    /// already gone.
    /// </summary>
    protected override void DetachSink()
    {
        try
        {
            if (sinkCookie != null)
                sinkCookie.Disconnect();
        }
        catch { }
    }

    #region "Methods"

    /// <summary>
    /// Before the control is attached, the URL is only stored and navigation happens later in
    /// CreateSink. A second early call replaces the first.
    /// </summary>
    public void Navigate(string url)
    {
        if (ocxType == null)
        {
            pendingUrl = url;
            return;
        }

        if (string.Compare(url, 0, "html://", 0, 7, true) == 0)
        {
            DocumentText(url.Substring(7));
            return;
        }

        // When the control holds keyboard focus, focus moves to the next control for the duration
        // of the call and is given back afterwards.
        var f = ContainsFocus;

        if (f)
            SelectNextControl(this, true, true, true, true);

        // The URL plus four Missing.Value placeholders, one for each optional Navigate parameter
        // left unset.
        var args = new object[] { (object)url, System.Reflection.Missing.Value,
            System.Reflection.Missing.Value, System.Reflection.Missing.Value,
            System.Reflection.Missing.Value
        };

        // A URL equal to the current LocationURL triggers a Refresh instead of a new navigation.
        // Because the comparison is exact, "about:blank" while already on about:blank only
        // refreshes.
        if (url == LocationUrl)
            RefreshPage();
        else
            ocxType.InvokeMember("Navigate", BindingFlags.Instance | BindingFlags.Public
                | BindingFlags.InvokeMethod, null, ocx, args);

        if (f)
            Focus();
    }

    /// <summary>
    /// Does nothing until ocx is set. Otherwise it loads about:blank, writes the markup into the
    /// control's Document through its write and close methods, and refreshes. The focus handling is
    /// the same as in Navigate.
    /// </summary>
    public void DocumentText(string value)
    {
        if (ocx == null) return;

        var f = ContainsFocus;

        if (f)
            SelectNextControl(this, true, true, true, true);

        // The blank page gives write a fresh document to fill. The Navigate call itself may
        // refresh instead if the control is already on about:blank.
        Navigate("about:blank");
        RefreshPage();

        // Document is fetched late-bound, and write and close are invoked on whatever object comes
        // back, resolved through its own runtime type.
        var doc = ocxType.InvokeMember("Document", BindingFlags.Instance | BindingFlags.Public
            | BindingFlags.GetProperty, null, ocx, new object[0]);
        var type = doc.GetType();
        type.InvokeMember("write", BindingFlags.Instance | BindingFlags.Public
            | BindingFlags.InvokeMethod, null, doc, new object[] { value });
        type.InvokeMember("close", BindingFlags.Instance | BindingFlags.Public
            | BindingFlags.InvokeMethod, null, doc, new object[0]);

        RefreshPage();

        if (f)
            Focus();
    }

    /// <summary>
    /// Exceptions, including the one raised while ocxType is still null, are swallowed here and in
    /// GoBack, GoForward and Stop, so these calls are no-ops before the control exists.
    /// </summary>
    public void RefreshPage()
    {
        try
        {
            ocxType.InvokeMember("Refresh", BindingFlags.Instance | BindingFlags.Public
                | BindingFlags.InvokeMethod, null, ocx, new object[0]);
        }
        catch (Exception) { }
    }

    public void GoBack()
    {
        try
        {
            ocxType.InvokeMember("GoBack", BindingFlags.Instance | BindingFlags.Public
                | BindingFlags.InvokeMethod, null, ocx, new object[0]);
        }
        catch { }
    }

    public void GoForward()
    {
        try
        {
            ocxType.InvokeMember("GoForward", BindingFlags.Instance | BindingFlags.Public
                | BindingFlags.InvokeMethod, null, ocx, new object[0]);
        }
        catch { }
    }

    public void Stop()
    {
        try
        {
            ocxType.InvokeMember("Stop", BindingFlags.Instance | BindingFlags.Public
                | BindingFlags.InvokeMethod, null, ocx, new object[0]);
        }
        catch { }
    }

    /// <summary>
    /// Maps true to DontPromptUser and false to PromptUser and sends the Print command through
    /// ExecWB.
    /// </summary>
    public void Print(bool dontPrompt)
    {
        ExecWB(ExecCommand.Print, dontPrompt ? ExecOption.DontPromptUser : ExecOption.PromptUser);
    }

    public void PrintSilently()
    {
        Print(true);
    }

    /// <summary>
    /// The command and option values go in as the first two arguments, and the two remaining
    /// optional arguments are Missing.Value. Unlike the navigation helpers, this call does not
    /// catch exceptions, so failures reach the caller.
    /// </summary>
    public void ExecWB(ExecCommand commandId, ExecOption option)
    {
        var args = new object[] { (object)commandId, (object)option,
            System.Reflection.Missing.Value, System.Reflection.Missing.Value };

        ocxType.InvokeMember("ExecWB", BindingFlags.Instance | BindingFlags.Public | BindingFlags.InvokeMethod, null,
            ocx, args);
    }

    /// <summary>
    /// Null arguments throw ArgumentNullException before any COM work. The scheme registered is
    /// protocol.BaseAddress, and name is only the protocolHandlers key.
    /// </summary>
    public static void RegisterProtocol(string name, IResourceLoader protocol)
    {
        if (name == null)
            throw new ArgumentNullException("name");
        if (protocol == null)
            throw new ArgumentNullException("protocol");

        // One provider instance serves every registered scheme, so later calls register the same
        // object again under a new BaseAddress.
        if (protocolFactory == null)
            protocolFactory = new ProtocolInfoProvider();

        IInternetSession session = null;

        // If the session cannot be obtained, the method returns without registering and without
        // adding the loader, and nothing reports the failure.
        if (CoInternetGetSession(0, out session, 0) == HResult.Ok)
        {
            // The class id passed is the GUID generated for ProtocolImplementation, the type the
            // provider's QueryInterface creates.
            var guid = Marshal.GenerateGuidForType(typeof(ProtocolImplementation));
            int hr = (int)session.RegisterNameSpace(protocolFactory, ref guid, protocol.BaseAddress, 0, IntPtr.Zero, 0);
            if (hr != 0)
                Marshal.ThrowExceptionForHR(hr);

            // This Hashtable.Add runs after a successful RegisterNameSpace and throws
            // ArgumentException for a name that is already present.
            protocolHandlers.Add(name, protocol);
        }
    }

    /// <summary>
    /// When the control becomes visible and already has a window handle, the handle is recreated
    /// after the base handling runs.
    /// </summary>
    protected override void OnVisibleChanged(EventArgs e)
    {
        base.OnVisibleChanged(e);
        if (this.Visible && this.IsHandleCreated) this.RecreateHandle();
    }

    #endregion

    #region "IXxx Wrappers"

    /// <summary>
    /// Forwards the text to StatusTextChanged. The sink methods below map in the same one-to-one
    /// way, each to the event whose null check it contains.
    /// </summary>
    void IScriptHostAutomation.SetScriptName(string text)
    {
        if (StatusTextChanged != null)
            StatusTextChanged(this, text);
    }

    void IScriptHostAutomation.SetWindowSize(int progress, int progressMax)
    {
        if (ProgressChanged != null)
            ProgressChanged(this, progress, progressMax);
    }

    /// <summary>
    /// The int is cast to PropertyKind: None (0) updates isBusy, Offline (1) updates isOffline, and
    /// any other value is only forwarded to PropertyChanged.
    /// </summary>
    void IScriptHostAutomation.SetVisible(int property, bool value)
    {
        if (PropertyChanged != null)
        {
            var kind = (PropertyKind)property;
            if (kind == PropertyKind.None) isBusy = value;
            else if (kind == PropertyKind.Offline) isOffline = value;
            PropertyChanged(this, kind, value);
        }
    }

    void IScriptHostAutomation.Refresh()
    {
        if (DocumentReady != null)
            DocumentReady(this, System.EventArgs.Empty);
    }

    void IScriptHostAutomation.Close()
    {
        if (NavigationCompleted != null)
            NavigationCompleted(this, System.EventArgs.Empty);
    }

    void IScriptHostAutomation.SetStatusText(string text)
    {
        if (TitleChanged != null)
            TitleChanged(this, text);
    }

    void IScriptHostAutomation.NavigateTo(string url)
    {
        if (NewWindowRequested != null)
            NewWindowRequested(this, url);
    }

    /// <summary>
    /// A BeforeNavigate handler returning true stops the control and sets cancel. url, targetFrame,
    /// postData and headers arrive as objects, and any value not of the expected type reaches the
    /// handler as null.
    /// </summary>
    void IScriptHostAutomation.InvokeScript(object dispatch, ref object url, ref object flags, ref object targetFrame, ref object postData, ref object headers, ref bool cancel)
    {
        if (BeforeNavigate != null && BeforeNavigate(this, url as string, targetFrame as string, postData as byte[], headers as string))
        {
            this.Stop(); cancel = true;
        }
    }

    /// <summary>
    /// The int is cast without range checks, so values outside the declared CommandStateId members
    /// pass through unchanged.
    /// </summary>
    void IScriptHostAutomation.SetTimeout(int command)
    {
        if (CommandStateChanged != null)
            CommandStateChanged(this, (CommandStateId)command);
    }

    #endregion

    #region "Events"

    public delegate void StatusTextChangedHandler(object sender, string text);
    public delegate void ProgressChangedHandler(object sender, int progress, int progressMax);
    public delegate void PropertyChangedHandler(object sender, PropertyKind kind, bool value);
    public delegate void CommandStateChangedHandler(object sender, CommandStateId command);
    /// <summary>
    /// The only handler type with a result. Returning true from it cancels the navigation in
    /// InvokeScript.
    /// </summary>
    public delegate bool BeforeNavigateHandler(object sender, string url, string targetFrame, byte[] postData, string headers);

    #endregion

    #region "Enums"

    /// <summary>
    /// Combinable flags. All is -1, which has every bit set.
    /// </summary>
    [System.Flags]
    public enum PropertyKind
    {
        Offline = 1,
        None = 0,
        All = -1
    }

    /// <summary>
    /// Values received through SetTimeout and cast directly from the int the control sends.
    /// </summary>
    public enum CommandStateId
    {
        None = 0,
        NavigateForward = 1,
        NavigateBack = 2,
        ReservedThree = 3,
        ReservedFour = 4,
        ReservedFive = 5,
        ReservedSix = 6
    }

    /// <summary>
    /// Second argument to ExecWB. Print passes only DontPromptUser or PromptUser.
    /// </summary>
    public enum ExecOption
    {
        DoDefault = 0,
        DontPromptUser = 2,
        PromptUser = 1,
        ShowHelp = 3
    }

    /// <summary>
    /// Command ids passed unchanged as the first ExecWB argument. Print is the only value used in
    /// this file.
    /// </summary>
    public enum ExecCommand
    {
        PasteFromClipboard = 46,
        ClearSelection = 18,
        SetDownloadState = 45,
        Copy = 12,
        Cut = 11,
        Exit = 33,
        ShowFind = 47,
        SetTitle = 36,
        SetPrintTemplate = 32,
        ShowPageSetup = 57,
        ShowPrintPreview = 58,
        SetZoom = 52,
        GetZoomRange = 20,
        PropertyBag = 24,
        SetProgressText = 34,
        SetStatusText = 35,
        Open = 2,
        Close = 31,
        ShowTextOptions = 37,
        Navigate2 = 1,
        ShowScriptErrors = 55,
        ShowMessage = 56,
        PageSetup = 8,
        Paste = 13,
        PasteSpecial = 14,
        ShowFavorites = 39,
        Print = 6,
        SetPrintOptions = 49,
        PrintPreview = 7,
        SetFocusPane = 50,
        Properties = 10,
        SetPrintFrames = 38,
        Redo = 16,
        Refresh = 22,
        Save = 3,
        SaveAs = 4,
        SaveCopyAs = 5,
        SelectAll = 17,
        SetAmbientDlg = 29,
        Spell = 51,
        PageActionBlocked = 25,
        PageActionUiQuery = 26,
        FocusViewControls = 27,
        FocusViewControlsQuery = 28,
        ShowPageActionMenu = 42,
        AddToFavorites = 41,
        ShowFontPicker = 59,
        ShowDocumentCode = 43,
        UpdatePageStatus = 44,
        ShowPrintDialog = 40,
        Undo = 9,
        Stop = 23,
        Zoom = 30,
        ZoomRange = 15,
        UpdateCommands = 21,
        SetPrintPreviewZoom = 48,
        SetRefresh = 19
    }

    #endregion

    #region *** HRESULT ***

    /// <summary>
    /// Result codes as unsigned ints, matching the uint returns of the PreserveSig interfaces
    /// below. Ok is the value RegisterProtocol compares the session lookup against.
    /// </summary>
    private struct HResult
    {
        public const uint Ok = 0x00000000;
        public const uint SFalse = 0x00000001;
        public const uint Pending = 0x8000000A;
        public const uint NoInterface = 0x80004002;
        public const uint NotFound = 0x80040110;
        public const uint ClassNotAvailable = 0x800C0011;
        public const uint InvalidRequest = 0x800C0006;
        public const uint Unavailable = 0x800C0013;
    }

    #endregion

    #region "COM Interfaces"

    [ComImport, Guid("79eac9e5-baf9-11ce-8c82-00aa004ba90b"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IInternetProtocolSink
    {
        /// <summary>
        /// PreserveSig makes each method return its COM result code as a uint instead of throwing,
        /// so callers and implementers here deal with raw codes.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig)]
        uint SwitchTo([In] nint protocolData);
        [MethodImpl(MethodImplOptions.PreserveSig)]
        uint ReportProgress([In] uint statusCode, [In, MarshalAs(UnmanagedType.LPWStr)] string statusText);
        [MethodImpl(MethodImplOptions.PreserveSig)]
        uint ReportData([In] uint flags, [In] uint progress, [In] uint progressMax);
        [MethodImpl(MethodImplOptions.PreserveSig)]
        uint ReportResult([In] uint result, [In] uint error, [In, MarshalAs(UnmanagedType.LPWStr)] string resultText);
    }

    [ComImport, Guid("79eac9e1-baf9-11ce-8c82-00aa004ba90b"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IInternetBindInfo
    {
        [MethodImpl(MethodImplOptions.PreserveSig)]
        uint GetBindInfo(out uint grfBINDF, [In, Out] nint pbindinfo);
        [MethodImpl(MethodImplOptions.PreserveSig)]
        uint GetBindString([In] uint ulStringType, [In, Out, MarshalAs(UnmanagedType.LPWStr)] ref string pwzStr, [In] uint cEl, [In, Out] ref uint pcElFetched);
    }

    /// <summary>
    /// Its two methods are implemented by ProtocolInfoProvider, whose QueryInterface creates
    /// protocol objects.
    /// </summary>
    [ComImport, Guid("00000001-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IComUnknown
    {
        [MethodImpl(MethodImplOptions.PreserveSig)]
        uint QueryInterface([In] nint pUnkOuter, [In] ref Guid riid, out nint ppvObject);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        uint LockServer([In] bool fLock);
    }

    [ComImport, Guid("79eac9e7-baf9-11ce-8c82-00aa004ba90b"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IInternetSession
    {
        /// <summary>
        /// Returns its result code raw, and RegisterProtocol turns a nonzero code into an exception
        /// through Marshal.ThrowExceptionForHR.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig)]
        uint RegisterNameSpace(
           [In, MarshalAs(UnmanagedType.Interface)] IComUnknown pCF,
           [In] ref Guid rclsid,
           [In, MarshalAs(UnmanagedType.LPWStr)] string pwzProtocol,
           [In] uint grfPI,
           [In] nint pReserved,
           [In] uint dwReserved);

        /// <summary>
        /// The methods from here on lack PreserveSig, so a failing call surfaces as a .NET
        /// exception instead of a return code.
        /// </summary>
        void UnregisterNameSpace(
           [In, MarshalAs(UnmanagedType.Interface)] IComUnknown pCF,
           [In, MarshalAs(UnmanagedType.LPWStr)] string pwzProtocol);

        void RegisterMimeFilter(
           [In, MarshalAs(UnmanagedType.Interface)] IComUnknown pCF,
           [In] ref Guid rclsid,
           [In, MarshalAs(UnmanagedType.LPWStr)] string pwzType);

        void UnregisterMimeFilter(
           [In, MarshalAs(UnmanagedType.Interface)] IComUnknown pCF,
           [In, MarshalAs(UnmanagedType.LPWStr)] string pwzType);

        void CreateBinding(
           [In] nint pBC,
           [In, MarshalAs(UnmanagedType.LPWStr)] string szUrl,
           [In] nint pUnkOuter,
           [Out] nint ppUnk,
           [Out] nint ppOInetProt,
           [In] uint dwOption);

        void SetSessionOption(
           [In] uint dwOption,
           [In, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] byte[] pBuffer,
           [In] uint dwBufferLength,
           [In] uint dwReserved);

        void GetSessionOption(
           [In] uint dwOption,
           [In, Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] byte[] pBuffer,
           [In, Out] ref uint pdwBufferLength,
           [In] uint dwReserved);
    }

    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("79eac9e4-baf9-11ce-8c82-00aa004ba90b")]
    private interface IInternetProtocol
    {
        [MethodImpl(MethodImplOptions.PreserveSig)]
        uint Start([In, MarshalAs(UnmanagedType.LPWStr)] string szUrl, [In, MarshalAs(UnmanagedType.Interface)] IInternetProtocolSink pOIProtSink, [In, MarshalAs(UnmanagedType.Interface)] IInternetBindInfo pOIBindInfo, [In] uint grfPI, [In] nint dwReserved);
        [MethodImpl(MethodImplOptions.PreserveSig)]
        uint Continue([In] nint pProtocolData);
        [MethodImpl(MethodImplOptions.PreserveSig)]
        uint Abort([In] uint hrReason, [In] uint dwOptions);
        [MethodImpl(MethodImplOptions.PreserveSig)]
        uint Terminate([In] uint dwOptions);
        [MethodImpl(MethodImplOptions.PreserveSig)]
        uint Suspend();
        [MethodImpl(MethodImplOptions.PreserveSig)]
        uint Resume();
        [MethodImpl(MethodImplOptions.PreserveSig)]
        uint Read([In] nint pv, [In] uint cb, out uint pcbRead);
        [MethodImpl(MethodImplOptions.PreserveSig)]
        uint Seek([In] long dlibMove, [In] uint dwOrigin, out ulong plibNewPosition);
        [MethodImpl(MethodImplOptions.PreserveSig)]
        uint LockRequest([In] uint dwOptions);
        [MethodImpl(MethodImplOptions.PreserveSig)]
        uint UnlockRequest();
    }

    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("79eac9ec-baf9-11ce-8c82-00aa004ba90b")]
    private interface IInternetProtocolInfo
    {
        [MethodImpl(MethodImplOptions.PreserveSig)]
        uint ParseUrl([MarshalAs(UnmanagedType.LPWStr)] string pwzUrl, uint parseAction, uint dwParseFlags, nint pwzResult, uint cchResult, out uint pcchResult, uint dwReserved);
        [MethodImpl(MethodImplOptions.PreserveSig)]
        uint CombineUrl([MarshalAs(UnmanagedType.LPWStr)] string pwzBaseUrl, [MarshalAs(UnmanagedType.LPWStr)] string pwzRelativeUrl, uint dwCombineFlags, nint pwzResult, uint cchResult, out uint pcchResult, uint dwReserved);
        [MethodImpl(MethodImplOptions.PreserveSig)]
        uint CompareUrl([MarshalAs(UnmanagedType.LPWStr)] string pwzUrl1, [MarshalAs(UnmanagedType.LPWStr)] string pwzUrl2, uint dwCompareFlags);
        [MethodImpl(MethodImplOptions.PreserveSig)]
        uint QueryInfo([MarshalAs(UnmanagedType.LPWStr)] string pwzUrl, uint queryOption, uint dwQueryFlags, nint pBuffer, uint cbBuffer, ref uint pcbBuf, uint dwReserved);
    }

    #endregion

    #region "COM Classes"

    /// <summary>
    /// The object registered for every scheme. QueryInterface creates a protocol object, and
    /// QueryInfo answers one query option from protocolHandlers. The other URL methods return a
    /// fixed code and write nothing.
    /// </summary>
    [Guid("12A06489-7498-4492-BB48-12D35A470AE9")]
    private sealed class ProtocolInfoProvider : IComUnknown, IInternetProtocolInfo
    {
        /// <summary>
        /// Takes the requested interface id, not the caller's interface. Each matching request
        /// builds a new ProtocolImplementation and returns its IInternetProtocol COM pointer.
        /// </summary>
        public uint QueryInterface(nint outer, ref Guid riid, out nint result)
        {
            result = System.IntPtr.Zero;
            // A non-zero outer pointer is refused with a fixed code, and result stays Zero.
            if (outer != System.IntPtr.Zero)
            {
                return 2147746064u;
            }
            result = IntPtr.Zero;
            // GenerateGuidForType on a ComImport interface yields its Guid attribute, so this
            // matches exactly the IInternetProtocol id declared above.
            if (riid == System.Runtime.InteropServices.Marshal.GenerateGuidForType(typeof(IInternetProtocol)))
            {
                var handler = new ProtocolImplementation();
                result = System.Runtime.InteropServices.Marshal.GetComInterfaceForObject(handler, typeof(IInternetProtocol));
                return 0u;
            }
            // Any other interface id gets this fixed code and a Zero result.
            return 2147500034u;
        }

        public uint LockServer(bool locked)
        {
            return 0u;
        }

        public ProtocolInfoProvider()
        {
        }

        /// <summary>
        /// ParseUrl, CombineUrl and CompareUrl return the same fixed code without touching the
        /// output buffer, beyond setting the reported length to 0 where the signature has one.
        /// </summary>
        public uint ParseUrl(string url, uint parseAction, uint flags, nint result, uint resultSize, out uint resultLength, uint reserved)
        {
            resultLength = 0u;
            return 2148270097u;
        }

        public uint CombineUrl(string baseUrl, string relativeUrl, uint flags, nint result, uint resultSize, out uint resultLength, uint reserved)
        {
            resultLength = 0u;
            return 2148270097u;
        }

        public uint CompareUrl(string url1, string url2, uint flags)
        {
            return 2148270097u;
        }

        /// <summary>
        /// Only query option 7 is answered. Every other option falls through to the fixed code at
        /// the end.
        /// </summary>
        public uint QueryInfo(string url, uint queryOption, uint flags, nint buffer, uint bufferSize, ref uint bufferLength, uint reserved)
        {
            if (queryOption == 7u)
            {
                foreach (System.Collections.DictionaryEntry entry in protocolHandlers)
                {
                    IResourceLoader loader = entry.Value as IResourceLoader;
                    // BaseAddress is matched case-insensitively as a prefix of the full URL.
                    // Hashtable order is not defined, so if several loaders match, which one
                    // answers is not fixed.
                    if (string.Compare(url, 0, loader.BaseAddress, 0, loader.BaseAddress.Length, true) == 0)
                    {
                        // Writes four bytes to the caller's buffer: the Int32 1 in machine byte
                        // order when the loader's Navigate is true, otherwise four zero bytes.
                        System.Runtime.InteropServices.Marshal.Copy((loader.Navigate ? enabledValue : disabledValue), 0, buffer, 4);
                        bufferLength = 4u;
                        return 0u;
                    }
                }
            }
            return 2148270097u;
        }

        /// <summary>
        /// Four-byte payloads for QueryInfo, shared by every call and never modified.
        /// </summary>
        static readonly byte[] enabledValue = System.BitConverter.GetBytes(1);
        static readonly byte[] disabledValue = new byte[4];
    }

    /// <summary>
    /// One instance per request, created by ProtocolInfoProvider.QueryInterface. The expected order
    /// is Start to pick a loader and open its stream, then Read until a short read, then Terminate
    /// or Dispose to close it.
    /// </summary>
    [Guid("22F8F04F-556F-4DE5-90D6-C3817ED609E8")]
    private sealed class ProtocolImplementation : IDisposable, IInternetProtocol
    {
        private IInternetProtocolSink sink;

        private System.IO.Stream stream;

        /// <summary>
        /// Copy buffer for Read, which caps every read at 8192 bytes.
        /// </summary>
        byte[] buffer = new byte[8192];

        public void Dispose()
        {
            if (stream != null)
            {
                stream.Close();
            }
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Returns 0 at once for flags 1 and a fixed code for any other nonzero flags. Only flags 0
        /// sets the sink and resolves the URL.
        /// </summary>
        public uint Start(string url, IInternetProtocolSink protocolSink, IInternetBindInfo bindInfo, uint flags, nint reserved)
        {
            if (flags == 1u)
            {
                return 0u;
            }
            if (flags != 0u)
            {
                return 2148270097u;
            }
            // The sink is kept for Read, which reports progress and the final result through it.
            this.sink = protocolSink;
            this.sink.ReportProgress(1u, "Locating " + url);
            // Parsing happens before any loader lookup, so a malformed URL throws
            // UriFormatException out of Start.
            var uri = new Uri(url);

            IResourceLoader protocol = null;
            // Unlike QueryInfo, this matches the parsed scheme exactly (case-insensitive) against
            // BaseAddress and also requires loader.Exists(uri). The first loader that matches
            // opens the stream.
            foreach (System.Collections.DictionaryEntry entry in protocolHandlers)
            {
                IResourceLoader loader = entry.Value as IResourceLoader;
                if (string.Compare(uri.Scheme, loader.BaseAddress, true) == 0 && loader.Exists(uri))
                {
                    protocol = loader;
                    this.stream = protocol.OpenStream(uri);
                    break;
                }
            }
            // A matching loader whose Navigate is false gets a completed result with code 204 and
            // no data, even though its stream was opened.
            if (protocol != null && !protocol.Navigate)
            {
                this.sink.ReportData(4u, 0u, 0u);
                this.sink.ReportResult(0u, 204u, "");
                return 0u;
            }
            // No matching loader means no stream: the sink receives the "Not found." result with
            // 404, and the same code is returned from Start.
            if (this.stream == null)
            {
                this.sink.ReportResult(2148270086u, 404u, "Not found.");
                return 2148270086u;
            }
            // Announces the whole stream length up front, so the loader's stream must support
            // Length.
            this.sink.ReportData(4u, 0u, (uint)this.stream.Length);
            this.sink.ReportProgress(13u, "");
            return 0u;
        }

        public uint Continue(nint protocolData)
        {
            return 0u;
        }

        public uint Abort(uint reason, uint options)
        {
            return 0u;
        }

        /// <summary>
        /// Closes and clears the stream if Read has not already done so. Dispose closes it too, but
        /// leaves the field set.
        /// </summary>
        public uint Terminate(uint options)
        {
            if (this.stream != null)
            {
                this.stream.Close();
                this.stream = null;
            }
            return 0u;
        }

        public uint Suspend()
        {
            return 0u;
        }

        public uint Resume()
        {
            return 0u;
        }

        /// <summary>
        /// Returns 1 with no bytes once the stream is gone. Otherwise it copies up to min(size,
        /// 8192) bytes into the caller's memory and returns 0 while full chunks keep coming.
        /// </summary>
        public uint Read(nint target, uint size, out uint bytesRead)
        {
            if (this.stream == null)
            {
                bytesRead = 0u;
                return 1u;
            }

            // For example, a request for 10000 bytes is cut to 8192. If 5000 bytes remain,
            // bytesRead is 5000, which is below 8192, so this call finishes the transfer and
            // returns 1.
            size = (uint)Math.Min((long)size, (long)buffer.Length);
            bytesRead = (uint)((long)this.stream.Read(this.buffer, 0, (int)size));
            System.Runtime.InteropServices.Marshal.Copy(this.buffer, 0, target, (int)bytesRead);
            this.sink.ReportProgress(5u, "Downloading...");
            // A short read (the end of the data) is the only place that reports the final result
            // and closes the stream. Later calls find stream null and return 1 with no bytes.
            if (bytesRead < size)
            {
                this.sink.ReportData(4u, 100u, 100u);
                this.sink.ReportResult(0u, 200u, "200 SUCCESS");
                if (this.stream != null)
                {
                    this.stream.Close();
                }
                this.stream = null;
            }
            // A stream with exactly 8192 bytes left returns 0 on that read. The next call reads 0
            // bytes, which is below size, and that call finishes the transfer.
            if (bytesRead < size)
            {
                return 1u;
            }
            return 0u;
        }

        /// <summary>
        /// Reports position 0 for any offset and leaves the stream where it is.
        /// </summary>
        public uint Seek(long offset, uint origin, out ulong newPosition)
        {
            newPosition = 0uL;
            return 0u;
        }

        public uint LockRequest(uint options)
        {
            return 0u;
        }

        public uint UnlockRequest()
        {
            return 0u;
        }
    }

    #endregion
}
