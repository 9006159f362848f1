/*
 * Runs a licensing dialog that shows one panel at a time in a central host area, framed by a
 * themed header, a footer strip of buttons and a support panel that slides out on hover. ShowPanel
 * swaps the hosted panel, optionally pushing the previous panel onto a panel stack and its theme
 * onto a theme stack. When form effects are on, it cross-fades between client bitmaps captured
 * before and after the change. Return pops that stack to reshow the earlier panel, or closes the
 * form when the stack is empty; GetResult waits on it by pumping messages until a per-panel
 * callback fires. Most entry points re-invoke themselves on the UI thread before touching
 * controls.
 */
using CrossFadeControl = ZaltaVex.Licensing.v3.ImageFadeControl;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using System.Reflection;
using System.Drawing;
using System.Windows.Forms;
using System.Drawing.Imaging;
using System.ComponentModel;
using System.Security.Permissions;

namespace ZaltaVex.Licensing.v3
{
	internal sealed class SuperForm : Form
	{
		#region Variables

		private readonly BlankPanel _blankPanel;
		/// <summary>
		/// Overlay covering the client area that plays fades between captured bitmaps; its Finished
		/// event completes the display of a faded-in panel.
		/// </summary>
		private readonly CrossFadeControl _fader;
		private SuperFormPanel _activePanel;
		
		private GradientPanel _supportPanel;
		private GradientPanel _supportLabelGradient;
		private ShadowLabel _supportLabel;

		private GradientPanel _headerPanel;
		private GradientPanel _headerPanelSplitter;
		private ShadowLabel _titleLabel;
		private ShadowLabel _subTitleLabel;

		private BufferedPanel _hostPanel;
		private BufferedPanel _clientPanel;
		private GradientPanel _bottomPanel;
		private GradientPanel _controlPanel;
		private PictureBox _logoImage;
		private SkinnedButton _helpIcon;
		private SizeF _scaleFactor;
		private System.Threading.Timer _themeTimer;

		private readonly SecureLicenseContext _context;
		private Font _mediumFont;
		private Font _headerFont;
		private SuperFormTheme _theme = new SuperFormTheme(SuperFormTheme.DefaultBaseColor);
		/// <summary>
		/// Holds the theme that was current when each panel was pushed, so going back to a panel
		/// restores the theme it was shown with.
		/// </summary>
		private readonly Stack _themeStack = new Stack();
		private FormResult _formResult;
		private bool _activated;
		
		/// <summary>
		/// Panels that have already had LoadPanel called; LoadPanel runs only the first time a
		/// panel is shown, and Dispose disposes every panel in this list.
		/// </summary>
		private ArrayList _hostedPanels = new ArrayList();
		/// <summary>
		/// Earlier panels saved by pushing ShowPanel calls; Return pops them to go back.
		/// </summary>
		private Stack _panelStack = new Stack();
	
		/// <summary>
		/// A ShowPanel request made while the form is hidden is parked here with its push flag and
		/// replayed by SetVisibleCore once the form is shown.
		/// </summary>
		private SuperFormPanel _firstPanel;
		private bool _firstPush;
		private bool _closedByReturn;
		
		/// <summary>
		/// One entry per active GetResult wait; HandleSubPanelResult pops an entry, which ends the
		/// innermost waiting loop.
		/// </summary>
		private Stack _waitStack = new Stack();
		private FormResult _waitResult;
		private bool _headerSet;
		/// <summary>
		/// Distance in pixels from the control panel's right edge at which the next bottom control
		/// is placed; ClearBottomControls resets it to 8.
		/// </summary>
		private int _nextControlEdge = 8;
		private bool _supportInitialized;
		private System.Windows.Forms.Timer _supportTimer;
		private bool _keepSupportVisible;
		/// <summary>
		/// Set when the active panel is cleared, so the next ShowPanel does not push anything onto
		/// the panel stack.
		/// </summary>
		private bool _noPushOnNext;
		/// <summary>
		/// Bitmaps created by GetScaledImage and owned by this form; each is disposed when it is
		/// replaced or when the form is disposed.
		/// </summary>
		private List<Image> _scaledImages = new List<Image>();
		
		[EditorBrowsable(EditorBrowsableState.Never)]
		public SuperForm(SecureLicenseContext context)
		{
			_context = context;
			
			InitializeComponent();
			
			BackColor = SuperFormTheme.DefaultBaseColor;
			Icon = Images.Shield_ico;
			
			_fader = new CrossFadeControl();
			// The fader is added to the form itself rather than to the client panel, sized to the
			// client area and anchored on all sides, and stays hidden until a fade starts.
			_fader.SetBounds(0, 0, _clientPanel.Width, _clientPanel.Height);
			_fader.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			_fader.Visible = false;
			_fader.Finished += _fader_Finished;
			Controls.Add(_fader);
			
			// The blank panel is a placeholder that keeps _activePanel non-null before any real
			// panel is shown; ShowPanel never pushes it onto the panel stack.
			_blankPanel = new BlankPanel();
			_blankPanel._superForm = this;
			_activePanel = _blankPanel;
			_hostPanel.Controls.Add(_blankPanel);
			
			if (context != null && context.SupportInfo != null)
				Text = context.SupportInfo.Product;
			else
				Text = null;
			
			_theme.Changed += _theme_Changed;
			
			_helpIcon.Image = Images.Help_png;
			_supportLabel.Font = HeaderFont;
			_titleLabel.Font = HeaderFont;

			TopMost = true;
			
			InitializeSupportPanel();
		}
		
		/// <summary>
		/// Debounces theme changes: each change restarts a one-shot 100 ms timer (a period of -1
		/// disables repeats). A burst of changes therefore ends in a single UpdateFromTheme call on
		/// a thread-pool thread, which marshals back through Invoke.
		/// </summary>
		void _theme_Changed(object sender, ChangeEventArgs e)
		{
			if (_themeTimer == null)
				_themeTimer = new System.Threading.Timer(InvokeUpdateFromTheme, null, -1, -1);

			_themeTimer.Change(100, -1);
		}
		
		private void InvokeUpdateFromTheme(object state)
		{
			UpdateFromTheme();
		}
		
		#endregion
		
		#region Methods
		
		protected override void Dispose(bool disposing)
		{
			// When called from a non-UI thread, the dispose is queued to the UI thread with
			// BeginInvoke and this call returns at once.
			if (InvokeRequired)
			{
				if (IsDisposed) return;
				
				BeginInvoke(new DisposeDelegate(Dispose), new object[] { disposing });
				return;
			}
			
			if (IsDisposed) return;
			
			if (!disposing)
				base.Dispose(disposing);
			
			// Hosted panels, lazily created fonts and scaled images are all owned by this form and
			// are released here.
			foreach (IDisposable panel in _hostedPanels)
				panel.Dispose();
			
			if (_mediumFont != null)
				_mediumFont.Dispose();
			if (_headerFont != null)
				_headerFont.Dispose();	
			
			foreach (Image i in _scaledImages)
				i.Dispose();
			
			base.DestroyHandle();
			
			base.Dispose(disposing);
		}
		
		private void InitializeComponent()
		{
			this._logoImage = new System.Windows.Forms.PictureBox();
			this._clientPanel = new BufferedPanel();
			this._supportPanel = new GradientPanel();
			this._supportLabelGradient = new GradientPanel();
			this._supportLabel = new ShadowLabel();
			this._hostPanel = new BufferedPanel();
			this._headerPanel = new GradientPanel();
			this._subTitleLabel = new ShadowLabel();
			this._headerPanelSplitter = new GradientPanel();
			this._titleLabel = new ShadowLabel();
			this._bottomPanel = new GradientPanel();
			this._controlPanel = new GradientPanel();
			this._helpIcon = new ZaltaVex.Licensing.v3.SkinnedButton();
			((System.ComponentModel.ISupportInitialize)(this._logoImage)).BeginInit();
			this._clientPanel.SuspendLayout();
			this._supportPanel.SuspendLayout();
			this._supportLabelGradient.SuspendLayout();
			this._headerPanel.SuspendLayout();
			this._bottomPanel.SuspendLayout();
			this._controlPanel.SuspendLayout();
			this.SuspendLayout();
			// 
			// _logoImage
			// 
			this._logoImage.BackColor = System.Drawing.Color.Transparent;
			this._logoImage.Location = new System.Drawing.Point(3, 3);
			this._logoImage.Name = "_logoImage";
			this._logoImage.Size = new System.Drawing.Size(134, 27);
			this._logoImage.TabIndex = 1;
			this._logoImage.TabStop = false;
			this._logoImage.Click += new System.EventHandler(this._logoImage_Click);
			// 
			// _clientPanel
			// 
			this._clientPanel.BackgroundImageLayout = System.Windows.Forms.ImageLayout.None;
			this._clientPanel.Controls.Add(this._supportPanel);
			this._clientPanel.Controls.Add(this._hostPanel);
			this._clientPanel.Controls.Add(this._headerPanel);
			this._clientPanel.Controls.Add(this._bottomPanel);
			this._clientPanel.Dock = System.Windows.Forms.DockStyle.Fill;
			this._clientPanel.Location = new System.Drawing.Point(0, 0);
			this._clientPanel.Name = "_clientPanel";
			this._clientPanel.Size = new System.Drawing.Size(684, 463);
			this._clientPanel.TabIndex = 0;
			// 
			// _supportPanel
			// 
			this._supportPanel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this._supportPanel.BackColor2 = System.Drawing.Color.FromArgb(((int)(((byte)(183)))), ((int)(((byte)(213)))), ((int)(((byte)(251)))));
			this._supportPanel.BackgroundImageLayout = System.Windows.Forms.ImageLayout.None;
			this._supportPanel.Controls.Add(this._supportLabelGradient);
			this._supportPanel.GradientAngle = 135F;
			this._supportPanel.Location = new System.Drawing.Point(-1, 404);
			this._supportPanel.Name = "_supportPanel";
			this._supportPanel.Size = new System.Drawing.Size(170, 19);
			this._supportPanel.TabIndex = 5;
			// 
			// _supportLabelGradient
			// 
			this._supportLabelGradient.BackColor2 = System.Drawing.Color.FromArgb(((int)(((byte)(55)))), ((int)(((byte)(88)))), ((int)(((byte)(148)))));
			this._supportLabelGradient.BackgroundImageLayout = System.Windows.Forms.ImageLayout.None;
			this._supportLabelGradient.Controls.Add(this._supportLabel);
			this._supportLabelGradient.GradientOffset = new System.Drawing.Point(140, 0);
			this._supportLabelGradient.GradientScale = new System.Drawing.Point(25, 0);
			this._supportLabelGradient.Location = new System.Drawing.Point(0, 1);
			this._supportLabelGradient.Name = "_supportLabelGradient";
			this._supportLabelGradient.Size = new System.Drawing.Size(170, 20);
			this._supportLabelGradient.TabIndex = 1;
			// 
			// _supportLabel
			// 
			this._supportLabel.BackColor = System.Drawing.Color.Transparent;
			this._supportLabel.Cursor = System.Windows.Forms.Cursors.Default;
			this._supportLabel.ForeColor = System.Drawing.Color.White;
			this._supportLabel.Location = new System.Drawing.Point(7, 1);
			this._supportLabel.Name = "_supportLabel";
			this._supportLabel.Size = new System.Drawing.Size(90, 15);
			this._supportLabel.TabIndex = 1;
			this._supportLabel.Text = "#UI_SupportInfo";
			this._supportLabel.Url = null;
			this._supportLabel.UseMediumFont = false;
			// 
			// _hostPanel
			// 
			this._hostPanel.BackgroundImageLayout = System.Windows.Forms.ImageLayout.None;
			this._hostPanel.Dock = System.Windows.Forms.DockStyle.Fill;
			this._hostPanel.Location = new System.Drawing.Point(0, 59);
			this._hostPanel.Name = "_hostPanel";
			this._hostPanel.Size = new System.Drawing.Size(684, 362);
			this._hostPanel.TabIndex = 0;
			// 
			// _headerPanel
			// 
			this._headerPanel.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(1)))), ((int)(((byte)(53)))), ((int)(((byte)(103)))));
			this._headerPanel.BackColor2 = System.Drawing.Color.FromArgb(((int)(((byte)(1)))), ((int)(((byte)(36)))), ((int)(((byte)(71)))));
			this._headerPanel.BackgroundImageLayout = System.Windows.Forms.ImageLayout.None;
			this._headerPanel.Controls.Add(this._subTitleLabel);
			this._headerPanel.Controls.Add(this._headerPanelSplitter);
			this._headerPanel.Controls.Add(this._titleLabel);
			this._headerPanel.Dock = System.Windows.Forms.DockStyle.Top;
			this._headerPanel.GradientAngle = 90F;
			this._headerPanel.GradientOffset = new System.Drawing.Point(0, 10);
			this._headerPanel.GradientStyle = GradientStyle.Reflected;
			this._headerPanel.Location = new System.Drawing.Point(0, 0);
			this._headerPanel.Name = "_headerPanel";
			this._headerPanel.Size = new System.Drawing.Size(684, 59);
			this._headerPanel.TabIndex = 1;
			this._headerPanel.Visible = false;
			// 
			// _subTitleLabel
			// 
			this._subTitleLabel.BackColor = System.Drawing.Color.Transparent;
			this._subTitleLabel.Cursor = System.Windows.Forms.Cursors.Default;
			this._subTitleLabel.ForeColor = System.Drawing.Color.White;
			this._subTitleLabel.Location = new System.Drawing.Point(18, 29);
			this._subTitleLabel.Name = "_subTitleLabel";
			this._subTitleLabel.Size = new System.Drawing.Size(660, 23);
			this._subTitleLabel.TabIndex = 1;
			this._subTitleLabel.Url = null;
			this._subTitleLabel.UseMediumFont = false;
			// 
			// _headerPanelSplitter
			// 
			this._headerPanelSplitter.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(64)))), ((int)(((byte)(105)))), ((int)(((byte)(174)))));
			this._headerPanelSplitter.BackColor2 = System.Drawing.Color.FromArgb(((int)(((byte)(183)))), ((int)(((byte)(213)))), ((int)(((byte)(251)))));
			this._headerPanelSplitter.BackgroundImageLayout = System.Windows.Forms.ImageLayout.None;
			this._headerPanelSplitter.Dock = System.Windows.Forms.DockStyle.Bottom;
			this._headerPanelSplitter.GradientStyle = GradientStyle.Reflected;
			this._headerPanelSplitter.Location = new System.Drawing.Point(0, 57);
			this._headerPanelSplitter.Name = "_headerPanelSplitter";
			this._headerPanelSplitter.Size = new System.Drawing.Size(684, 2);
			this._headerPanelSplitter.TabIndex = 0;
			// 
			// _titleLabel
			// 
			this._titleLabel.BackColor = System.Drawing.Color.Transparent;
			this._titleLabel.Cursor = System.Windows.Forms.Cursors.Default;
			this._titleLabel.ForeColor = System.Drawing.Color.White;
			this._titleLabel.Location = new System.Drawing.Point(9, 12);
			this._titleLabel.Name = "_titleLabel";
			this._titleLabel.Size = new System.Drawing.Size(669, 30);
			this._titleLabel.TabIndex = 0;
			this._titleLabel.Url = null;
			this._titleLabel.UseMediumFont = false;
			// 
			// _bottomPanel
			// 
			this._bottomPanel.BackColor = System.Drawing.Color.White;
			this._bottomPanel.BackColor2 = System.Drawing.Color.FromArgb(((int)(((byte)(204)))), ((int)(((byte)(204)))), ((int)(((byte)(220)))));
			this._bottomPanel.BackgroundImageLayout = System.Windows.Forms.ImageLayout.None;
			this._bottomPanel.Controls.Add(this._controlPanel);
			this._bottomPanel.Dock = System.Windows.Forms.DockStyle.Bottom;
			this._bottomPanel.GradientAngle = 90F;
			this._bottomPanel.Location = new System.Drawing.Point(0, 421);
			this._bottomPanel.Name = "_bottomPanel";
			this._bottomPanel.Size = new System.Drawing.Size(684, 42);
			this._bottomPanel.TabIndex = 0;
			// 
			// _controlPanel
			// 
			this._controlPanel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
									| System.Windows.Forms.AnchorStyles.Right)));
			this._controlPanel.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(204)))), ((int)(((byte)(204)))), ((int)(((byte)(220)))));
			this._controlPanel.BackColor2 = System.Drawing.Color.White;
			this._controlPanel.BackgroundImageLayout = System.Windows.Forms.ImageLayout.None;
			this._controlPanel.Controls.Add(this._helpIcon);
			this._controlPanel.GradientAngle = -90F;
			this._controlPanel.Location = new System.Drawing.Point(0, 5);
			this._controlPanel.Name = "_controlPanel";
			this._controlPanel.Size = new System.Drawing.Size(684, 32);
			this._controlPanel.TabIndex = 0;
			// 
			// _helpIcon
			// 
			this._helpIcon.AcceptsFocus = false;
			this._helpIcon.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this._helpIcon.Location = new System.Drawing.Point(6, 4);
			this._helpIcon.Name = "_helpIcon";
			this._helpIcon.ShouldDrawFocus = false;
			this._helpIcon.Size = new System.Drawing.Size(24, 24);
			this._helpIcon.TabIndex = 0;
			this._helpIcon.UseVisualStyleBackColor = true;
			this._helpIcon.Visible = false;
			this._helpIcon.Click += new System.EventHandler(this._helpIcon_Click);
			// 
			// SuperForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
			this.AutoSize = true;
			this.ClientSize = new System.Drawing.Size(684, 463);
			this.Controls.Add(this._clientPanel);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.KeyPreview = true;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "SuperForm";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.KeyUp += new System.Windows.Forms.KeyEventHandler(this.SuperForm_KeyUp);
			this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.SuperForm_KeyDown);
			((System.ComponentModel.ISupportInitialize)(this._logoImage)).EndInit();
			this._clientPanel.ResumeLayout(false);
			this._supportPanel.ResumeLayout(false);
			this._supportLabelGradient.ResumeLayout(false);
			this._headerPanel.ResumeLayout(false);
			this._bottomPanel.ResumeLayout(false);
			this._controlPanel.ResumeLayout(false);
			if (this._scaleFactor == SizeF.Empty) this._scaleFactor = this.AutoScaleFactor;
			this.ResumeLayout(false);
		}

		#endregion
		
		#region Properties
		
		[Obfuscation(Exclude=true)]
		public SecureLicenseContext Context
		{
			get { return _context; }
		}
		
		[Obfuscation(Exclude=true)]
		public SuperFormTheme Theme
		{
			get { return _theme; }
			set
			{
				// A null theme is replaced with a default-colored one. The comparison is by
				// reference, so only a different instance moves the Changed handler and reapplies
				// colors. The update runs at once here instead of through the debounce timer.
				if (value == null) value = new SuperFormTheme(SuperFormTheme.DefaultBaseColor);
				
				if ((object)_theme != (object)value)
				{
					_theme.Changed -= _theme_Changed;
					_theme = value;
					_theme.Changed += _theme_Changed;
					UpdateFromTheme();
				}
			}
		}
		
		[Obfuscation(Exclude=true)]
		public Font MediumFont
		{
			get
			{
				// Lazily built from the form's font and three points larger; for example, an 8.25
				// pt font gives 11.25 pt. HeaderFont below is one point larger and bold.
				if (_mediumFont == null)
					_mediumFont = new Font(Font.FontFamily, Font.Size + 3, Font.Style);
				return _mediumFont;
			}
		}
		
		[Obfuscation(Exclude=true)]
		public Font HeaderFont
		{
			get
			{
				if (_headerFont == null)
					_headerFont = new Font(Font.FontFamily, Font.Size + 1, Font.Style | FontStyle.Bold);
				return _headerFont;
			}
		}
		
		[Obfuscation(Exclude=true)]
		protected override CreateParams CreateParams
		{
			[SecurityPermission(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.UnmanagedCode)]
			get
			{
				CreateParams cp = base.CreateParams;
				// On the two listed OS products a class-style bit is ORed into the window
				// parameters; everywhere else the base parameters are returned unchanged.
				if (OSRecord.ThisMachine.Product == OSProduct.WindowsXP || OSRecord.ThisMachine.Product == OSProduct.Windows2003)
					cp.ClassStyle |= 0x20000;
				return cp;
			}
		}
		
		[Obfuscation(Exclude=true)]
		internal FormResult FormResult
		{
			get { return _formResult; }
		}
		
		#endregion
		#region Hooks

		[Obfuscation(Exclude=true)]
		protected override void DestroyHandle()
		{
			// Resets the activation flag so that the next OnActivated call invokes Activate again.
			_activated = false;
		}

        [Obfuscation(Exclude=true)]
		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
		}
		
        [Obfuscation(Exclude=true)]
		protected override void OnLayout(LayoutEventArgs levent)
		{
			base.OnLayout(levent);
		}

        [Obfuscation(Exclude=true)]
		protected override void OnActivated(EventArgs e)
		{
			base.OnActivated(e);
			// The first activation after creation calls Activate once more. TopMost is then held
			// only while the form is active and is cleared in OnDeactivate, and the current panel
			// is told the form was activated.
			if (!_activated)
			{
				_activated = true;
				Activate();
			}
			TopMost = true;
			if (_activePanel != null)
				_activePanel.FormActivated();
		}

        [Obfuscation(Exclude=true)]
		protected override void OnDeactivate(EventArgs e)
		{
			base.OnDeactivate(e);
			TopMost = false;
		}

        [Obfuscation(Exclude=true)]
		protected override void OnClosing(CancelEventArgs e)
		{
			base.OnClosing(e);
			// The active panel can veto closing through CanClose. A close not started by Return
			// empties the panel stack first, so Return takes its empty-stack branch and ends the
			// form with a Closed result.
			if (_activePanel != null && !_activePanel.CanClose)
			{
				e.Cancel = true;
			}
			else if (!_closedByReturn)
			{
				_panelStack.Clear();
				Return(FormResult.Closed | FormResult.DontReshowPanel);
			}
		}
		
		[Obfuscation(Exclude=true)]
		protected override void SetVisibleCore(bool value)
		{
			if (!value)
			{
				// This trainwreck fixes a bug in the .NET Framework, that under certain conditions
				// can cause an exception in Form.SetVisibleCore when Visible is set to false. Unfortunately it
				// requires a bit of reflection magic, but that's better than getting the exception popping up
				// in the user's lap.
				try
				{		
					// The hide path calls the non-public Control.SetState through reflection
					// instead of the base hide logic; if the method cannot be found, or the call
					// throws, the base method is used.
					MethodInfo setState = typeof(Control).GetMethod("SetState", BindingFlags.Instance | BindingFlags.NonPublic);
					if (setState == null) base.SetVisibleCore(value); // Mono's Control has no SetState
					else setState.Invoke(this, new object[] { 2, false });
				}
				catch (Exception ex)
				{
					MessageBoxEx.ShowException(ex);
					// If this fails then we'll do it the conventional way...
					base.SetVisibleCore(value);
				}
			}
			else
			{
				// On show, any panel parked by an earlier ShowPanel is displayed now.
				// StartPosition is then switched to Manual so later shows keep the form where it
				// is.
				Activate();
				base.SetVisibleCore(value);
				if (_firstPanel != null)
				{
					ShowPanel(_firstPanel, _firstPush);
					StartPosition = FormStartPosition.Manual;
				}
			}
		}
		
        [Obfuscation(Exclude=true)]
		protected override void OnClosed(EventArgs e)
		{
			base.OnClosed(e);
			// A close that did not go through Return records a plain Closed result. Passing null
			// detaches the active panel, or, if the form is already hidden, clears any parked
			// first panel.
			if (!_closedByReturn)
			{
				_panelStack.Clear();
				_formResult = FormResult.Closed;
			}
			ShowPanel(null, false);
		}

		#endregion
		
		#region Event Handlers
		
		private void _logoImage_Click(object sender, EventArgs e)
		{
			var url = _logoImage.Tag as Uri;
			if (url != null)
				SharedToolbox.OpenUrl(url.ToString(), true);
		}

		#endregion
		
		#region Show/Hide Panels

		internal void ShowLimit(ISuperFormLimit limit, string pageId)
		{
			if (InvokeRequired)
			{
				Invoke(new ShowLimitDelegate(ShowLimit), new object[] { limit, pageId });
				return;
			}
			
			// The limit builds the panel for the given page id; a null panel means the id is
			// unknown to that limit and raises an exception. Panels shown this way are always
			// pushed.
			var panel = limit.CreatePanel(pageId, _context);
			if (panel == null)
				throw new SecureLicenseException("E_InvalidPageId", ((Limit)limit).Name, pageId);
			
			ShowPanel(panel, true);
		}
		
		[Obfuscation(Exclude=true)]
		public void ShowPreviewPanel(SuperFormPanel panel)
		{
			ShowPanel(panel, false);
		}

        [Obfuscation(Exclude=true)]
        internal void ShowPanel(SuperFormPanel panel, bool push)
        {
			// Before the form is visible the request is only remembered; a later request
			// overwrites an earlier one.
			if (!Visible)
			{
				_firstPanel = panel;
				_firstPush = push;
				return;
			}
			_firstPanel = null;

			using (Toolbox.BoostThreadPriority(ThreadPriority.Highest))
			{
    			Thread.CurrentThread.Priority = ThreadPriority.Highest;
    			
    			Bitmap clientOld = null, clientNew = null;
    
    			if (InvokeRequired)
    			{
    				Invoke(new ShowPanelDelegate(ShowPanel), new object[] { panel, push });
    				return;
    			}
    
    			if (_noPushOnNext)
    			{
    				push = false;
    				_noPushOnNext = false;
    			}
    
    			// Fades run only when the support info enables form effects and the process is not
    			// under Terminal Services.
    			bool doFades = _context.SupportInfo.UseFormEffects && !Toolbox.IsTerminalServices;
    			
    			if (doFades)
    				clientOld = GetClientBitmap();
    				
    			// Focus is moved out of the footer and out of the host panel because both are
    			// about to have their controls replaced.
    			if (_controlPanel.ContainsFocus)
    				SelectNextControl(_controlPanel, true, true, true, true);
    			
    			// Only the currently hosted real panel is pushed, so Return can go back to it.
    			if (push && _hostPanel.Controls.Count > 0 && !(_hostPanel.Controls[0] is BlankPanel))
    				_panelStack.Push(_hostPanel.Controls[0]);
    			
    			if (_hostPanel.ContainsFocus)
    				SelectNextControl(_hostPanel, true, true, true, true);
    
    			_headerSet = false;
    			// A zero-length fade to the old snapshot freezes the old image on screen while the
    			// controls underneath are rebuilt.
    			if (doFades && clientOld != null)
    				_fader.StartFade(clientOld, null, 0);
   
    			// The current theme is saved and made read-only. ToArray lists the stack top
    			// first, so index Count-1 is the oldest entry. For example, with a current theme B
    			// and stack [A], pushing gives [B, A] and Theme becomes A, so each pushed panel
    			// starts from the first theme. A non-pushing show pops and restores the saved
    			// theme instead.
    			if (push)
    			{
    				_themeStack.Push(_theme);
    				_theme.MakeReadOnly();
    				if (_themeStack.Count > 1)
    					Theme = _themeStack.ToArray()[_themeStack.Count - 1] as SuperFormTheme;
    			}
    			else if (_themeStack.Count > 0)
    			{
    				var t = _themeStack.Pop() as SuperFormTheme;
    				if ((object)t != (object)_theme)
    					Theme = t;
    			}
    
    			// Accept and cancel buttons are cleared so the new panel's initialization can set
    			// its own.
    			AcceptButton = null;
    			CancelButton = null;
    			
    			if (panel != null)
    			{
    				_activePanel = panel;
    
    				ClearBottomControls();
    				
    				panel._superForm = this;
    				if (!_hostedPanels.Contains(panel))
    				{
    					_hostedPanels.Add(panel);
    					panel.LoadPanel(Context);
    				}
    				
    				panel.Dock = DockStyle.Fill;
    
    				panel.InitializePanel();
    				
    				// DialogResult is reset on every footer button so that clicking one does not
    				// close the modal form.
    				foreach (Control ctrl in _controlPanel.Controls)
    					if (ctrl is Button) ((Button)ctrl).DialogResult = DialogResult.None;
    
    				UpdateFromTheme();
    				
    				SR.LocalizeControl(panel, true);
    
    				KeepSupportVisible(panel.KeepSupportVisible);
    				if (!panel.KeepSupportVisible) HideSupportPanel();
    			}
    
    			// The header shows only if a title or subtitle exists and SetHeader was called
    			// during this panel's setup, since _headerSet was reset above.
    			if (_titleLabel.Text.Length == 0 && _subTitleLabel.Text.Length == 0)
    				_headerPanel.Visible = false;
    			else
    				_headerPanel.Visible = _headerSet;
    			
    			if (panel != null)
    			{
    				// In the fade path the new panel is added and scaled before the second
    				// snapshot, so the fade ends on its final look. PanelShown(true) and clearing
    				// _firstInitialization are left to _fader_Finished; the non-fade path does
    				// both immediately.
    				if (doFades && clientOld != null)
    				{
    					_hostPanel.Controls.Clear();
    					_hostPanel.Controls.Add(panel);
    					panel.PanelShown(false);
    					if (panel._firstInitialization)
    						panel.Scale(_scaleFactor);
    					clientNew = GetClientBitmap();
    					_fader.StartFade(clientOld, clientNew, 65);
    				}
    				else
    				{
    					_hostPanel.Controls.Clear();
    					_hostPanel.Controls.Add(panel);
    					panel.PanelShown(false);
    					if (panel._firstInitialization)
    						panel.Scale(_scaleFactor);
    					panel.PanelShown(true);
    					panel._firstInitialization = false;
    				}
    				
    				_closedByReturn = false;
    			}
    			else
    			{
    				// Clearing the panel makes the next ShowPanel a non-pushing show.
    				_noPushOnNext = true;
    				_activePanel = null;
    			}
			}
		}
		
		void _fader_Finished(object sender, EventArgs e)
		{
			if (_activePanel != null)
			{
				_activePanel.PanelShown(true);
				_activePanel._firstInitialization = false;
			}
		}
		
		/// <summary>
		/// Captures the client panel; when the support panel is visible, it is captured separately
		/// and drawn at its own location on top. Returns null if the client capture fails.
		/// </summary>
		private Bitmap GetClientBitmap()
		{
			using (Toolbox.BoostThreadPriority(ThreadPriority.Highest))
			{
    			Bitmap clientBitmap = Toolbox.GetControlAsBitmap(_clientPanel);
    			if (clientBitmap == null) return null;
    			if (_supportPanel.Visible)
    			{
    				using (Bitmap supportBitmap = Toolbox.GetControlAsBitmap(_supportPanel))
    				using (Graphics g = Graphics.FromImage(clientBitmap))
    					g.DrawImage(supportBitmap, _supportPanel.Location);
    			}
    			return clientBitmap;
			}
		}

		#endregion
		
		#region Return/GetResult

		internal FormResult GetResult()
		{
			// With no stacked panel there is nothing to wait for, and the last result set by
			// Return is returned.
			if (_panelStack.Count == 0) return _formResult;
			
			// There's a panel on the stack, so we need to make the result
			// synchronous
			var panel = _panelStack.Peek() as SuperFormPanel;
			// Installs a callback on the top stacked panel, then pumps messages with 10 ms sleeps
			// until that callback pops the wait stack, the form is disposed, or Return closes the
			// form. Each nested call remembers its own wait depth, so the innermost wait ends
			// first.
			panel._callBack = HandleSubPanelResult;
			
			_waitStack.Push(panel);
			int myWait = _waitStack.Count;
			while (_waitStack.Count == myWait && !IsDisposed && !_closedByReturn)
			{
				Application.DoEvents();
				Thread.Sleep(10);
			}
			
			return _waitResult;
		}
		
		private void HandleSubPanelResult(FormResult result)
		{
			_waitStack.Pop();
			_waitResult = result;
		}
	
		internal void Return(FormResult result)
		{
			if (InvokeRequired)
			{
				Invoke(new ReturnDelegate(Return), new object[] { result });
				return;
			}
			
			// The DontReshowPanel flag is read and then stripped from the stored result; for
			// example, Closed | DontReshowPanel leaves reshowPanel false and _formResult equal to
			// Closed.
			bool reshowPanel = (result & FormResult.DontReshowPanel) == 0;
			result &= ~FormResult.DontReshowPanel;
			
			_formResult = result;
			
			if (_panelStack.Count > 0)
			{
				var panel = _panelStack.Pop() as SuperFormPanel;

				// The callback is cleared before it is invoked, so it runs only once. If the
				// callback left a different panel on top of the stack, that entry is swapped for
				// the popped panel and the method returns without reshowing anything.
				if (panel._callBack != null)
				{
					var callBack = panel._callBack;
					panel._callBack = null;
					object newNext = null;
					if (_panelStack.Count > 0)
						newNext = _panelStack.Peek();
					
					callBack(result);
					
					if (_panelStack.Count > 0 && _panelStack.Peek() != newNext && (newNext != null || _panelStack.Count > 0))
					{
						_panelStack.Pop();
						_panelStack.Push(panel);
						return;
					}
				}
				
				// A Retry result closes the form with an OK dialog result, the same way an empty
				// stack does.
				if (result == FormResult.Retry)
				{
					ShowPanel(null, false);
					_closedByReturn = true;
					DialogResult = DialogResult.OK;
				}
				else
				{
					// A panel marked to skip on success is not reshown after a Success result.
					if (panel._skipPopOnSuccess)
						reshowPanel &= result != FormResult.Success;
					if (reshowPanel)
						ShowPanel(panel, false);
				}
			}
			else
			{
				ShowPanel(null, false);
				_closedByReturn = true;
				DialogResult = DialogResult.OK;
			}
		}
		
        #endregion
		
		#region Helper Methods
		
		/// <summary>
		/// Places controls right to left. For example, at scale 1 with a footer right edge of 684,
		/// a 75-wide control and buffer -1 (meaning 8): left = 684-8-75 = 601 and the edge grows to
		/// 8+8+75 = 91, so the next 75-wide control goes at 518. At scale 1.5 the buffer becomes
		/// 12.
		/// </summary>
		internal void AddBottomControl(Control ctrl, int buffer)
		{
			_controlPanel.Controls.Add(ctrl);
			ctrl.Scale(_scaleFactor);
			ctrl.Left = _controlPanel.Right - _nextControlEdge - ctrl.Width;
			
			if (buffer == -1) buffer = 8;
			buffer = (int)Math.Round(buffer * _scaleFactor.Width, 0);
			_nextControlEdge += buffer + ctrl.Width;
			// Only controls with no preset top are centered vertically in the footer.
			if (ctrl.Top == 0) ctrl.Top = (_controlPanel.Height - ctrl.Height) / 2;
			
			if (ctrl.TabStop)
			{
				ctrl.BringToFront();
				ctrl.TabIndex = 0;
			}
			
			ctrl.Anchor = AnchorStyles.Top | AnchorStyles.Right;
		}
		
		/// <summary>
		/// Rebuilds the footer from the logo and, when enabled, the help icon. The logo's left
		/// margin equals its top offset; for example, with top 3 the logo sits at 3, or at
		/// helpIcon.Right (30) + 8 + 3 = 41 when the help icon is shown.
		/// </summary>
		internal void ClearBottomControls()
		{
			_controlPanel.Controls.Clear();
			_controlPanel.Controls.Add(_logoImage);
			
			_helpIcon.Visible = _context.ShowHelpButton;
			if (_context.ShowHelpButton)
			{
				_controlPanel.Controls.Add(_helpIcon);
				_logoImage.Left = _helpIcon.Right + 8 + _logoImage.Top;
			}
			else
			{
				_logoImage.Left = _logoImage.Top;
			}
			
			_nextControlEdge = 8;
		}
		
		internal void SetHeader(string title, string subTitle)
		{
			_headerSet = true;
			
			// The header is animated only when the form is visible, no fade is running and the
			// active panel is past its first initialization; otherwise its visibility is set
			// directly.
			if (Visible && _headerPanel.Visible != (title != null) && !_fader.IsFading &&
				_activePanel != null && !_activePanel.FirstInitialization)
			{
				ShowControlsWithEffects((TriBool)(title != null),
					_headerPanel, _titleLabel, _subTitleLabel);
			}
			else
			{
				_headerPanel.Visible = title != null;
			}
			
			_titleLabel.Text = SR.GetString(title);
			_subTitleLabel.Text = SR.GetString(subTitle);
			// With a subtitle the title shrinks to 18 px to make room for it; without one the
			// title takes the full 30 px.
			if (subTitle != null)
			{
				_titleLabel.Height = 18;
				_subTitleLabel.Visible = true;
			}
			else
			{
				_subTitleLabel.Visible = false;
				_titleLabel.Height = 30;
			}
		}

		internal DialogResult ShowDialogWithEffects(Form form)
		{
			Check.NotNull(form, "form");
			
			// Without effects the dialog is shown on the thread that owns it, or marshalled to
			// this form's thread if its handle does not exist yet.
			if (!_context.SupportInfo.UseFormEffects || Toolbox.IsTerminalServices)
				if (form.InvokeRequired)
				{
					return (DialogResult)form.Invoke(new MethodInvokerForm(form.ShowDialog));
				}
				else if (InvokeRequired && !form.IsHandleCreated)
				{
					return (DialogResult)Invoke(new ShowDialogWithEffectsDelegate(ShowDialogWithEffects), form);
				}
				else
				{
					return form.ShowDialog(InvokeRequired ? null : this);
				}
			
			if (InvokeRequired && !form.IsHandleCreated)
				return (DialogResult)Invoke(new ShowDialogWithEffectsDelegate(ShowDialogWithEffects), form);
			
			var oldClient = GetClientBitmap();
			try
			{
				// BeginInvoke queues the blur, so it runs while the modal dialog pumps messages.
				// After the dialog closes, a zero-length fade back to the unblurred snapshot is
				// shown and the fader is hidden.
				BeginInvoke(new MethodInvoker(BlurClient));
				DialogResult result;
				if (form.InvokeRequired)
				{
					// The form was already created in a different thread, so show
					// it from there
					result = (DialogResult)form.Invoke(new MethodInvokerForm(form.ShowDialog));
				}
				else
				{
					// Make this the owner to prevent the form getting its own
					// taskbar entry
					result = form.ShowDialog(InvokeRequired ? null : this);
				}
				_fader.StartFade(oldClient, null, 0);
				if (_fader.InvokeRequired)
				{
					_fader.Invoke(new MethodInvoker(_fader.Update));
					_fader.Invoke(new MethodInvoker(_fader.Hide));
				}
				else
				{
					_fader.Update();
					_fader.Hide();
				}
				return result;
			}
			finally
			{
				if (oldClient != null)
					oldClient.Dispose();
			}
		}
		
		internal void ShowControlsWithEffects(TriBool show, params Control[] controls)
		{
			if (InvokeRequired)
			{
				Invoke(new ShowControlsWithEffectsDelegate(ShowControlsWithEffects), show, controls);
				return;
			}
			
			bool doFades = _context.SupportInfo.UseFormEffects && !Toolbox.IsTerminalServices;
			Bitmap oldBitmap = null, newBitmap = null;
			
			if (doFades)
			{
				oldBitmap = GetClientBitmap();
				if (oldBitmap != null)
					_fader.StartFade(oldBitmap, null, 0);
			}
			
			// A Default TriBool toggles each control's visibility; otherwise every control is
			// shown for Yes and hidden for any other value.
			if (show == (TriBool)TriBoolValue.Default)
			{
				foreach (Control c in controls)
					c.Visible = !c.Visible;
			}
			else
			{
				var show2 = show.Value == TriBoolValue.Yes;
				foreach (Control c in controls)
					c.Visible = show2;
			}
			
			if (doFades)
			{
				newBitmap = GetClientBitmap();
				_fader.StartFade(oldBitmap, newBitmap, 100);
			}
		}
		
		internal void BlurClient()
		{
			// The short sleep and DoEvents let pending paint messages run before the client is
			// captured. The blurred copy is darkened with a 64-alpha fill of the BaseDarkDark
			// theme color and faded in over 50 units.
			if (!_context.SupportInfo.UseFormEffects) return;
			Thread.Sleep(10);
			Application.DoEvents();
			using (Toolbox.BoostThreadPriority(ThreadPriority.Highest))
			{
    			var orig = GetClientBitmap();
    			var blurred = ImageEffects.BlurBitmap(orig, ImageEffects.GetBlurKernel(6));
    			using (var g = Graphics.FromImage(blurred))
    			using (var brush = new SolidBrush(Color.FromArgb(64, Theme.Colors["BaseDarkDark"])))
    				g.FillRectangle(brush, 0, 0, blurred.Width, blurred.Height);
    			_fader.StartFade(orig, blurred, 50, true);
			}
		}
		
		private void InitializeSupportPanel()
		{
			if (_supportInitialized) return;
			_supportInitialized = true;
			
			if (InvokeRequired)
			{
				Invoke(new MethodInvoker(InitializeSupportPanel));
				return;
			}
			
			bool supportPanelUsed = false;
			
			// The panel starts 8 px taller than its header strip, and each support entry is
			// stacked below the previous one, growing the panel.
			_supportPanel.Height += 8;
			
			if (_context.SupportInfo.Phone != null)
			{
				var supportPhoneControl = new ShadowLabel();
				supportPhoneControl.Text = _context.SupportInfo.Phone;
				// Phone numbers shorter than 20 characters use the medium font with 8 px extra
				// padding; longer ones keep the default font and no padding.
				if (supportPhoneControl.Text.Length < 20)
				{
					// single line phone number
					supportPhoneControl.Font = MediumFont;
					AddSupportControl(supportPhoneControl, null, 8);
				}
				else
				{
					// multi line phone number
					AddSupportControl(supportPhoneControl, null, 0);
				}
				supportPanelUsed = true;
			}
			
			if (_context.SupportInfo.Email != null)
			{
				var supportEmailControl = new ShadowLabel();
				supportEmailControl.Text = SR.GetString("UI_EmailSupport");
				supportEmailControl.Url = string.Format("mailto:{0}", _context.SupportInfo.Email);
				AddSupportControl(supportEmailControl, _context.SupportInfo.Email, 0);
				supportPanelUsed = true;
			}
			
			if (_context.SupportInfo.Website != null)
			{
				var supportWebsiteControl = new ShadowLabel();
				var supportWebsite = _context.SupportInfo.Website;
				supportWebsiteControl.Text = SR.GetString("UI_VisitSupportWebsite");
				supportWebsiteControl.Url = supportWebsite;
				if (supportWebsite.StartsWith("http://"))
					supportWebsite = supportWebsite.Substring(7);
				AddSupportControl(supportWebsiteControl, supportWebsite, 0);
				supportPanelUsed = true;
			}
			
			// With no phone, email or website entry, the support panel stays hidden and no hover
			// handlers or timer are set up.
			if (!supportPanelUsed)
			{
				_supportPanel.Visible = false;
				return;
			}
			
			SR.LocalizeControl(_supportPanel, true);
			
			_supportPanel.Top = _bottomPanel.Top - _supportPanel.Height;
			// The fully expanded bounds are saved in Tag for ShowSupportPanel, then the panel is
			// collapsed to its header strip.
			_supportPanel.Tag = _supportPanel.Bounds;
			HideSupportPanel();
			_supportPanel.MouseEnter += _supportPanel_MouseEnter;
			_supportLabel.MouseEnter += _supportPanel_MouseEnter;
			_supportLabelGradient.MouseEnter += _supportPanel_MouseEnter;
			_supportPanel.MouseLeave += _supportPanel_MouseLeave;
			_supportLabel.MouseLeave += _supportPanel_MouseLeave;
			_supportLabelGradient.MouseLeave += _supportPanel_MouseLeave;
			_supportTimer = new System.Windows.Forms.Timer();
			_supportTimer.Interval = 100;
			_supportTimer.Tick += _supportTimer_Tick;
		}

		internal void KeepSupportVisible(bool keepVisible)
		{
			_keepSupportVisible = keepVisible;
			if (keepVisible)
				ShowSupportPanel();
		}
		
		private void AddSupportControl(Control ctl, string subText, int addPadding)
		{
			ctl.BackColor = Color.Transparent;
			ctl.Left = 8;
			ctl.Top = _supportPanel.Height;
			ctl.Width = _supportPanel.Width - 16;
			// The control is placed at the panel's current bottom edge, and the panel grows by the
			// control's height plus the padding.
			_supportPanel.Height += ctl.Height + addPadding;
			_supportPanel.Controls.Add(ctl);
			
			ctl.MouseEnter += _supportPanel_MouseEnter;
			ctl.MouseLeave += _supportPanel_MouseLeave;
			
			if (ctl is Label)
			{
				if (ctl is ShadowLabel)
				{
					((ShadowLabel)ctl).LinkClicked += shadowLabel_LinkClicked;
					var dropShadow = ((ShadowLabel)ctl).DropShadow;
					dropShadow.Opacity = 32;
				}
			}
	
			if (subText != null)
			{
				var subLabel = new Label();
				subLabel.Text = subText;
				subLabel.Font = new Font(Font.FontFamily, 7.5f, FontStyle.Regular);
				subLabel.Left = 16;
				// Example: with a panel height of 50 and a form font of 8.25, the sub-label top is
				// (int)(50 - 8.25 + 3) = 44; the panel then ends at the sub-label's bottom.
				subLabel.Top = (int)(_supportPanel.Height - Font.Size + 3);
				subLabel.Width = _supportPanel.Width - 24;
				subLabel.BackColor = Color.Transparent;
				subLabel.ForeColor = Color.White;
				_supportPanel.Height = subLabel.Bottom;
	
				_supportPanel.Controls.Add(subLabel);
				subLabel.BringToFront();
				
				subLabel.MouseEnter += _supportPanel_MouseEnter;
				subLabel.MouseLeave += _supportPanel_MouseLeave;
			}
		}
		
		private void HideSupportPanel()
		{
			// Collapses the panel to the header strip plus 1 px, resting on top of the footer; for
			// example, a 20 px strip with the footer at 421 gives y = 400 and a height of 21.
			_supportPanel.SetBounds(0, _bottomPanel.Top - _supportLabelGradient.Height - 1,
				_supportPanel.Width, _supportLabelGradient.Height + 1);
		}
		
		private void ShowSupportPanel()
		{
			// Does nothing until InitializeSupportPanel has stored the expanded bounds. Otherwise
			// the saved size is restored, aligned to the footer top, and any pending hide is
			// cancelled.
			if (_supportPanel.Tag != null)
			{
				var currBounds = (Rectangle)_supportPanel.Tag;
				_supportPanel.SetBounds(currBounds.X, _bottomPanel.Top - currBounds.Height,
					currBounds.Width, currBounds.Height);
				_supportTimer.Stop();
				_supportTimer.Interval = 100;
			}
		}
		
		private void _supportPanel_MouseEnter(object sender, EventArgs e)
		{
			ShowSupportPanel();
			_supportTimer.Stop();
		}

		private void _supportPanel_MouseLeave(object sender, EventArgs e)
		{
			// Leaving starts the 100 ms hide timer; moving onto another support child fires
			// MouseEnter, which stops the timer, so the panel stays open while the pointer is
			// anywhere over it.
			if (!_keepSupportVisible)
				_supportTimer.Start();
		}
		
		private void _supportTimer_Tick(object sender, EventArgs e)
		{
			HideSupportPanel();
		}
		
		private void shadowLabel_LinkClicked(object sender, EventArgs e)
		{
			var label = sender as ShadowLabel;
			SharedToolbox.OpenUrl(label.Url, true);
		}
		
		private void UpdateFromTheme()
		{
			if (InvokeRequired)
			{
				Invoke(new MethodInvoker(UpdateFromTheme));
				return;
			}
			
			// Each color is requested from the theme with one or more names; these assignments
			// restyle the header, splitter, support panel and labels.
			_headerPanel.BackColor = _theme.Colors["Header", "BaseDark"];
			_headerPanel.BackColor2 = _theme.Colors["HeaderFade", "BaseDarkDark"];
			_supportLabelGradient.BackColor = _theme.Colors["SupportLabel", "Base"];
			_supportLabelGradient.BackColor2 = _theme.Colors["SupportLabelFade", "BaseDark"];
			_supportPanel.BackColor = _theme.Colors["SupportPanel", "Base"];
			_supportPanel.BackColor2 = _theme.Colors["SupportPanelFade", "BaseLightLight"];
			_headerPanelSplitter.BackColor2 = _theme.Colors["HeaderSplitter", "BaseHighHighHigh"];
			_headerPanelSplitter.BackColor = _theme.Colors["HeaderSplitterFade", "Header", "BaseDark"];
			_titleLabel.ForeColor = _theme.Colors["TitleText", "HeaderText", "Text"];
			_subTitleLabel.ForeColor = _theme.Colors["SubTitleText", "TitleText", "HeaderText", "Text"];
			_supportLabel.ForeColor = _theme.Colors["SupportTitleText", "HeaderText", "Text"];
			var supportTextColor = _theme.Colors["SupportLabelText", "Text"];
			foreach (Control c in _supportPanel.Controls)
				if (c is Label && c != _supportLabel)
					c.ForeColor = supportTextColor;
			BackColor = _theme.Colors["Panel", "Base"];
			foreach (Control ctrl in _controlPanel.Controls)
			{
				if (ctrl is SkinnedButton) ((SkinnedButton)ctrl).Skin = _theme.ButtonSkin;
				if (ctrl is Label)
				{
					// Footer labels that carry their own theme color keep it; link labels get the
					// link color and the others get the plain footer text color.
					if (!(ctrl is ShadowLabel) || ((ShadowLabel)ctrl).ThemeColor == null)
					{
						if (!(ctrl is ShadowLabel) || ((ShadowLabel)ctrl).Url == null)
							ctrl.ForeColor = _theme.Colors["FooterText", "Text"];
						else
							ctrl.ForeColor = _theme.Colors["FooterLinkText", "FooterText", "Text"];
					}
				}
			}
			
			_supportPanel.BackgroundImage =
				GetScaledImage(_theme.Images["Support"], _supportPanel.BackgroundImage);
			_supportLabelGradient.BackgroundImage = 
				GetScaledImage(_theme.Images["SupportHeader"], _supportLabelGradient.BackgroundImage);
			var headerImage = _theme.Images["Header"];
			// A header image replaces the gradient splitter line.
			if (headerImage != null)
			{
				_headerPanelSplitter.Visible = false;
				_headerPanel.BackgroundImage = GetScaledImage(headerImage, _headerPanel.BackgroundImage);
			}
			else
			{
				_headerPanelSplitter.Visible = true;
			}
			var footerImage = _theme.Images["Footer"];
			if (footerImage != null)
			{
				// With a footer image, the control panel becomes transparent so the stretched
				// image shows through.
				_controlPanel.BackColor = Color.Transparent;
				_controlPanel.BackColor2 = Color.Empty;
				_bottomPanel.BackgroundImageLayout = ImageLayout.Stretch;
			}
			else
			{
				_bottomPanel.BackColor = _theme.Colors["Footer"];
				_bottomPanel.BackColor2 = _theme.Colors["FooterFade"];
				_controlPanel.BackColor = _bottomPanel.BackColor;
				_controlPanel.BackColor2 = _bottomPanel.BackColor2;
			}
			_bottomPanel.BackgroundImage = GetScaledImage(footerImage, _bottomPanel.BackgroundImage);
			_logoImage.Image = GetScaledImage(_theme.Images["FooterLogo"], _logoImage.Image);
			
			if (_logoImage.Image != null)
			{
				if (_theme.Properties["companyurl"] != null)
					_logoImage.Tag = Toolbox.ResolveUrl(_theme.Properties["companyurl"], _context);
				else
					_logoImage.Tag = null;
				
				// The logo is capped at 134 x 27 and centered vertically; for example, a 32 px
				// footer and a 40 px tall image give a height of 27 and a top of (32-27)/2 = 2.
				var imageHeight = Math.Min(27, _logoImage.Image.Height);
				var imageTop = (_controlPanel.Height - imageHeight) / 2;
				_logoImage.SetBounds(
					(_helpIcon.Visible ? _helpIcon.Right + 8 : 0) + imageTop,
					imageTop,
					Math.Min(134, _logoImage.Image.Width), imageHeight
					);
			}
			
			_logoImage.Cursor = _logoImage.Tag == null ? Cursors.Default : Cursors.Hand;
			
			// The active panel is notified last, after all form chrome has been restyled.
			if (_activePanel != null)
				_activePanel.OnThemeChanged(EventArgs.Empty);
		}
		
		internal Image GetScaledImage(Image src, Image current)
		{
			// Returns the source unchanged if it is already shown, or when the scale factor is
			// empty or exactly 1. A previously scaled image owned by this form is disposed before
			// it is replaced.
			if (current == src) return src;
			if (_scaleFactor == SizeF.Empty || (_scaleFactor.Width == 1.0f && _scaleFactor.Height == 1.0f))
				return src;
			
			if (current != null && _scaledImages.Contains(current))
			{
				_scaledImages.Remove(current);
				current.Dispose();
			}
			
			if (src == null) return null;
			
			// Sizes round up; for example, a factor of 1.25 turns 134 x 27 into 168 x 34.
			var scaled = new Bitmap((int)Math.Ceiling(src.Width * _scaleFactor.Width),
				(int)Math.Ceiling(src.Height * _scaleFactor.Height),
				PixelFormat.Format64bppPArgb);
			
			using (Graphics g = Graphics.FromImage(scaled))
				g.DrawImage(src,
					new RectangleF(0, 0, scaled.Width, scaled.Height),
					new RectangleF(0, 0, src.Width, src.Height),
					GraphicsUnit.Pixel
				);
			
			_scaledImages.Add(scaled);

			return scaled;
		}
		
		#endregion

		#region Event Handlers

		private void SuperForm_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
		{
			// The active panel sees each key first; the form's own shortcuts run only if the panel
			// left the key unhandled. F8 copies a diagnostic report to the clipboard, and Ctrl+F7
			// opens the proxy settings dialog.
			if (_activePanel != null)
				_activePanel.HandleKeyDown(sender, e);
			if (!e.Handled)
				switch (e.KeyData)
				{
					case Keys.F8:
						e.Handled = true;
						try
						{
							SharedToolbox.SetClipboard(DataFormats.Text, Toolbox.MakeDiagnosticReportString("",
								_context.ValidationRecords, _context));
						}
						catch (Exception ex)
						{
							MessageBoxEx.ShowException(ex);
						}
						break;

					case Keys.F7 | Keys.Control:
						e.Handled = true;
						try
						{
							using (var proxyForm = new ProxyForm(null, "#UI_ProxyNotice"))
								ShowDialogWithEffects(proxyForm);
						}
						catch (Exception ex)
						{
							MessageBoxEx.ShowException(ex);
						}
						break;
				}
		}
		
		private void SuperForm_KeyUp(object sender, System.Windows.Forms.KeyEventArgs e)
		{
		}

		#endregion
		
		private void _helpIcon_Click(object sender, EventArgs e)
		{
			// Help is raised only while a panel is active, and that panel is passed along with the
			// request.
			if (_activePanel != null)
				SecureLicenseManager.OnHelpRequested(new ValidationHelpEventArgs(_activePanel));
		}
		
		#region Inner Classes
		
		[Obfuscation(Exclude = true, ApplyToMembers = true)]
		private delegate DialogResult MethodInvokerForm();
		
		/// <summary>
		/// These delegates give the marshalling Invoke and BeginInvoke calls the signatures of the
		/// methods they re-enter on the UI thread.
		/// </summary>
		private delegate void ShowControlsWithEffectsDelegate(TriBool show, params Control[] controls);
		
		private delegate void ReturnDelegate(FormResult result);

		private delegate void ShowPanelDelegate(SuperFormPanel panel, bool push);

		private delegate void ShowLimitDelegate(ISuperFormLimit limit, string pageId);

		private delegate DialogResult ShowDialogWithEffectsDelegate(Form form);
		
		private delegate void DisposeDelegate(bool disposing);

		#endregion
	}
}
