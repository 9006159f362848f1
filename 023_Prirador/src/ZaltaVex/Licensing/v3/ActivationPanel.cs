/*
 * Two activation screens built on SplitPanel, both reading the ActivationLimit passed to the base
 * constructor through this.Limit. ActivationPanel offers online activation, manual activation,
 * activate later and extension. LoadPanel hides and shifts its buttons, and InitializePanel adds
 * the bottom controls, an optional countdown and a status list for the extendable limits. Each
 * click goes through a virtual Handle method that opens a child panel with ShowPanel and turns the
 * child's result into Return. ActivationInfoPanel explains activation, stacking bullet labels
 * below its summary through a running offset.
 */
using System;
using System.Drawing;
using Microsoft.Win32;
using System.Windows.Forms;

namespace ZaltaVex.Licensing.v3 {
	/// <summary>
	/// Panel asking the user to activate the license.
	/// </summary>
	internal class ActivationPanel : SplitPanel {
		private BufferedPanel _statusPanel;
		private SkinnedButton _extend;
		private ShadowLabel _activateTitle;
		private SkinnedButton _activateLater;
		private SkinnedButton _activateManually;
		private SkinnedButton _activateOnline;
		private ShadowLabel _notice;
		private BufferedPictureBox _requiredIcon;
		private ShadowLabel _requiredSummary;
		private ShadowLabel _warning;

		public ActivationPanel(ActivationLimit limit) : base(limit) {
			// This call is required by the Windows.Forms Designer.
			InitializeComponent();
		}

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing) {
			// The timer is only created in InitializePanel when a continue delay applies, so it
			// can be null here.
			if (_continueTimer != null) _continueTimer.Dispose();
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent() {
			this._statusPanel = new BufferedPanel();
			this._extend = new SkinnedButton();
			this._activateTitle = new ShadowLabel();
			this._activateOnline = new SkinnedButton();
			this._activateManually = new SkinnedButton();
			this._activateLater = new SkinnedButton();
			this._notice = new ShadowLabel();
			this._warning = new ShadowLabel();
			this._requiredIcon = new BufferedPictureBox();
			this._requiredSummary = new ShadowLabel();
			this.SidePanel.SuspendLayout();
			this.BodyPanel.SuspendLayout();
			this.SuspendLayout();
			// 
			// SidePanel
			// 
			this.SidePanel.Controls.Add(this._statusPanel);
			this.SidePanel.Controls.Add(this._extend);
			this.SidePanel.Location = new System.Drawing.Point(0, 0);
			this.SidePanel.Size = new System.Drawing.Size(170, 421);
			this.SidePanel.Controls.SetChildIndex(this._extend, 0);
			this.SidePanel.Controls.SetChildIndex(this._statusPanel, 0);
			// 
			// BodyPanel
			// 
			this.BodyPanel.Controls.Add(this._requiredIcon);
			this.BodyPanel.Controls.Add(this._requiredSummary);
			this.BodyPanel.Controls.Add(this._warning);
			this.BodyPanel.Controls.Add(this._notice);
			this.BodyPanel.Controls.Add(this._activateLater);
			this.BodyPanel.Controls.Add(this._activateManually);
			this.BodyPanel.Controls.Add(this._activateOnline);
			this.BodyPanel.Controls.Add(this._activateTitle);
			this.BodyPanel.Location = new System.Drawing.Point(170, 0);
			this.BodyPanel.Size = new System.Drawing.Size(514, 421);
			// 
			// _statusPanel
			// 
			this._statusPanel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left)));
			this._statusPanel.BackColor = System.Drawing.Color.Transparent;
			this._statusPanel.Location = new System.Drawing.Point(20, 141);
			this._statusPanel.Name = "_statusPanel";
			this._statusPanel.Size = new System.Drawing.Size(130, 217);
			this._statusPanel.TabIndex = 4;
			// 
			// _extend
			// 
			this._extend.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this._extend.Location = new System.Drawing.Point(20, 364);
			this._extend.Name = "_extend";
			this._extend.Size = new System.Drawing.Size(130, 23);
			this._extend.TabIndex = 0;
			this._extend.Text = "#UI_EnterExtensionCode";
			this._extend.Click += new System.EventHandler(this._extend_Click);
			// 
			// _activateTitle
			// 
			this._activateTitle.AutoSize = true;
			this._activateTitle.BackColor = System.Drawing.Color.Transparent;
			this._activateTitle.Cursor = System.Windows.Forms.Cursors.Default;
			this._activateTitle.Location = new System.Drawing.Point(16, 16);
			this._activateTitle.Name = "_activateTitle";
			this._activateTitle.Size = new System.Drawing.Size(86, 15);
			this._activateTitle.TabIndex = 0;
			this._activateTitle.Text = "#UI_ActivateTitle";
			this._activateTitle.Url = null;
			this._activateTitle.UseMediumFont = false;
			// 
			// _activateOnline
			// 
			this._activateOnline.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this._activateOnline.Location = new System.Drawing.Point(16, 125);
			this._activateOnline.Name = "_activateOnline";
			this._activateOnline.Size = new System.Drawing.Size(482, 36);
			this._activateOnline.TabIndex = 0;
			this._activateOnline.Text = "#UI_ActivateOnline";
			this._activateOnline.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			this._activateOnline.Click += new System.EventHandler(this._activateOnline_Click);
			// 
			// _activateManually
			// 
			this._activateManually.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this._activateManually.Location = new System.Drawing.Point(16, 177);
			this._activateManually.Name = "_activateManually";
			this._activateManually.Size = new System.Drawing.Size(482, 36);
			this._activateManually.TabIndex = 1;
			this._activateManually.Text = "#UI_ActivateManually";
			this._activateManually.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			this._activateManually.Click += new System.EventHandler(this._activateManually_Click);
			// 
			// _activateLater
			// 
			this._activateLater.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this._activateLater.Location = new System.Drawing.Point(16, 229);
			this._activateLater.Name = "_activateLater";
			this._activateLater.Size = new System.Drawing.Size(482, 36);
			this._activateLater.TabIndex = 2;
			this._activateLater.Text = "#UI_ActivateLater";
			this._activateLater.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			this._activateLater.Click += new System.EventHandler(this._activateLater_Click);
			// 
			// _notice
			// 
			this._notice.BackColor = System.Drawing.Color.Transparent;
			this._notice.Cursor = System.Windows.Forms.Cursors.Default;
			this._notice.Location = new System.Drawing.Point(16, 44);
			this._notice.Name = "_notice";
			this._notice.Size = new System.Drawing.Size(482, 61);
			this._notice.TabIndex = 0;
			this._notice.Url = null;
			this._notice.UseMediumFont = true;
			// 
			// _warning
			// 
			this._warning.BackColor = System.Drawing.Color.Transparent;
			this._warning.Cursor = System.Windows.Forms.Cursors.Default;
			this._warning.Location = new System.Drawing.Point(16, 354);
			this._warning.Name = "_warning";
			this._warning.Size = new System.Drawing.Size(482, 48);
			this._warning.TabIndex = 13;
			this._warning.Text = "#UI_ActivationMachineWarning";
			this._warning.TextAlign = System.Drawing.ContentAlignment.BottomLeft;
			this._warning.Url = null;
			this._warning.UseMediumFont = false;
			// 
			// _requiredIcon
			// 
			this._requiredIcon.BackColor = System.Drawing.Color.Transparent;
			this._requiredIcon.Location = new System.Drawing.Point(16, 294);
			this._requiredIcon.Name = "_requiredIcon";
			this._requiredIcon.OffsetBackgroundImage = false;
			this._requiredIcon.Size = new System.Drawing.Size(16, 16);
			this._requiredIcon.TabIndex = 16;
			this._requiredIcon.TabStop = false;
			// 
			// _requiredSummary
			// 
			this._requiredSummary.BackColor = System.Drawing.Color.Transparent;
			this._requiredSummary.Cursor = System.Windows.Forms.Cursors.Default;
			this._requiredSummary.Location = new System.Drawing.Point(38, 293);
			this._requiredSummary.Name = "_requiredSummary";
			this._requiredSummary.Size = new System.Drawing.Size(460, 52);
			this._requiredSummary.TabIndex = 15;
			this._requiredSummary.Url = null;
			this._requiredSummary.UseMediumFont = false;
			// 
			// ActivationPanel
			// 
			this.Name = "ActivationPanel";
			this.SidePanel.ResumeLayout(false);
			this.BodyPanel.ResumeLayout(false);
			this.BodyPanel.PerformLayout();
			this.ResumeLayout(false);

		}
		#endregion

		#region Initialization
		/// <summary>
		/// Both button Tops are reset to their designer positions before any shifting, so calling
		/// this again does not move them further each time.
		/// </summary>
		protected override internal void LoadPanel(SecureLicenseContext context) {
			base.LoadPanel(context);
			ActivationLimit limit = this.Limit as ActivationLimit;
			if (limit.LogoResource != null) Logo = Toolbox.LoadImage(limit.LogoResource);
			_notice.Text = SR.GetString("UI_ActivationNotice", SuperForm.Context.SupportInfo.Product);
			_activateOnline.Image = Images.Go_png;
			_activateManually.Image = Images.Go_png;
			_activateLater.Image = Images.Go_png;
			_requiredIcon.Image = Images.Notice_png;
			_activateManually.Top = 177;
			_activateLater.Top = 229;
			// Each hidden button moves the buttons below it up by 52 pixels, the spacing between
			// the designer rows. With no servers and the manual button hidden, Later moves from
			// 229 to 177 to 125, taking the online slot.
			if (limit.Servers.Count == 0) {
				_activateOnline.Enabled = false;
				_activateOnline.Visible = false;
				_activateManually.Top -= 52;
				_activateLater.Top -= 52;
			}
			if (!limit.CanActivateByCode || limit.HideManualButton) {
				_activateManually.Enabled = false;
				_activateManually.Visible = false;
				_activateLater.Top -= 52;
			}
		}

		/// <summary>
		/// Adds the bottom controls, sets up the activate later state and rebuilds the side status
		/// list from the current extendable limits.
		/// </summary>
		protected override internal void InitializePanel() {
			
			ActivationLimit limit = this.Limit as ActivationLimit;

			// Cancel
			Button button = AddBottomButton("#UI_Cancel");
			button.Click += new EventHandler(_cancel_Click);

			// Registering the button as the form's CancelButton lets the Escape key take the same
			// Failure path.
			SuperForm.CancelButton = button;

			// ActivateLater
			if (!limit.CanDelayActivation(SuperForm.Context)) {
				_activateLater.Visible = false;
				_activateLater.Enabled = false;
			}
			else if (limit.ContinueDelay > 0) {
				// The timer is reused on later calls, so only one Tick handler is ever attached to
				// it.
				if (_continueTimer == null) {
					_continueTimer = new Timer();
					_continueTimer.Tick += new EventHandler(_continueTimer_Tick);
				}
				// With a 1000 ms interval, _continueDelay counts seconds. The Later button stays
				// disabled and the form cannot close until the countdown ends.
				_continueTimer.Interval = 1000;
				_continueDelay = limit.ContinueDelay;
				_continueTimer.Start();
				_activateLater.Enabled = false;
				this.CanClose = false;
			}
			
			// Requirements
			_requiredSummary.Text = ActivationLimit.MakeRequiredText(limit, _superForm.Context);
					
			bool canExtend = false;
			// top is the running y position inside _statusPanel. Each added control sets it to its
			// Bottom plus a 4 pixel gap.
			int top = 0;
			_statusPanel.Controls.Clear();
			Limit[] extendables = this.Limit.Limits.FindExtendableLimits();
			if (extendables != null) {
				foreach (Limit inner in extendables) {
					IExtendableLimit extend = inner as IExtendableLimit;
					int min, appLevel, limitLevel;
					extend.GetUseRange(SuperForm.Context, out min, out appLevel, out limitLevel);
					
					string description = extend.GetUseDescription(SuperForm.Context);
					if (description != null) {
						ShadowLabel _status = new ShadowLabel();
						_status.Width = _statusPanel.Width;
						_status.Top = top;
						// Fewer than four extendable limits get 40 pixel labels with the medium
						// font; four or more get 30 pixel labels.
						if (extendables.Length < 4) {
							_status.Height = 40;
							_status.UseMediumFont = true;
						}
						else {
							_status.Height = 30;
							_status.UseMediumFont = false;
						}
						_status.TextAlign = ContentAlignment.BottomLeft;
						_status.Text = description;
						_status.BackColor = Color.Transparent;
						_statusPanel.Controls.Add(_status);
						top = _status.Bottom + 4;
						_status.BringToFront();
					}

					// A bar is only added when limitLevel is non-negative and appLevel is
					// positive. Its Maximum is appLevel - min and its Value is max(appLevel -
					// limitLevel, min). For example, min 0, appLevel 30 and limitLevel 12 give
					// Maximum 30 and Value 18.
					if (limitLevel >= 0 && appLevel > 0) {
						ProgressBar _progress = new ProgressBar();
						_progress.Width = _statusPanel.Width;
						_progress.Top = top;
						if (extendables.Length < 4) {
							_progress.Height = 24;
						}
						else {
							_progress.Height = 16;
						}
						_progress.Minimum = 0;
						_progress.Maximum = appLevel - min;
						_progress.Value = Math.Max(appLevel - limitLevel, min);
						_progress.Step = 1;
						_progress.Style = ProgressBarStyle.Continuous;
						_statusPanel.Controls.Add(_progress);
						top = _progress.Bottom + 4;
						_progress.BringToFront();
					}
					// The extend button is shown if any one limit can extend, unless the limit
					// hides it.
					canExtend = canExtend | extend.CanExtend;
				}
			}
			_extend.Visible = canExtend && !limit.HideExtendButton;

			// The tell me more link is always added. The licence agreement link is only added when
			// an EULA address is set.
			Label infoLabel = AddBottomLabel(SR.GetString("UI_TellMeMoreActivation"), "#", Images.Notice_png);
			infoLabel.Click += new EventHandler(_tellMeMore_LinkClicked);
			if (this.Limit.License.EulaAddress != null) {
				infoLabel = AddBottomLabel(SR.GetString("UI_LicenseAgreement"), "#", Images.License_png);
				infoLabel.Click += new EventHandler(_eulaLink_LinkClicked);
			}

		}

		protected override internal void PanelShown(bool safeToChange) {
			base.PanelShown(safeToChange);
			// Moves focus to the next tab stop after _notice.
			SelectNextControl(_notice, true, true, true, true);
			// The reactivation notice appears only when the limit has already activated,
			// safeToChange is true and _firstInitialization is set.
			if (((ActivationLimit)this.Limit).HasActivated) {
				if (safeToChange && _firstInitialization) ShowMessageBox("UI_ReactivationNotice", null, MessageBoxButtons.OK, MessageBoxIcon.Information);
			}
		}
		#endregion

		#region Events
		#region Activate later
		private Timer _continueTimer;
		private int _continueDelay;

		/// <summary>
		/// Counts down once a second and shows the remaining count on the button. For a delay of 5,
		/// the first tick shows "(4)". At zero the timer stops, the button is re-enabled only if
		/// delay is still allowed, the plain text is restored and closing is allowed again.
		/// </summary>
		private void _continueTimer_Tick(object sender, EventArgs e) {
			_continueDelay--;
			if (_continueDelay > 0) {
				_activateLater.Text = String.Format("{0} ({1})", SR.GetString("UI_ActivateLater"), _continueDelay);
			}
			else {
				_continueTimer.Stop();
				_activateLater.Enabled = ((ActivationLimit)this.Limit).CanDelayActivation(_superForm.Context);
				_activateLater.Text = SR.GetString("UI_ActivateLater");
				this.CanClose = true;
			}
		}

		/// <summary>
		/// Delay is checked again at click time. If it is no longer allowed, nothing happens and
		/// the panel stays open.
		/// </summary>
		protected virtual void HandleActivateLater() {
			if (((ActivationLimit)this.Limit).CanDelayActivation(_superForm.Context)) {
				Return(FormResult.Success);
			}
		}

		private void _activateLater_Click(object sender, EventArgs e) {
			HandleActivateLater();
		}
		#endregion
		
		#region Cancel
		private void _cancel_Click(object sender, EventArgs e) {
			Return(FormResult.Failure);
		}
		#endregion

		#region ActivateOnline

		protected virtual void HandleActivateOnline() {
			ShowPanel(new ActivateOnlinePanel(this.Limit as ActivationLimit), new PanelResultHandler(HandleOnlinePanelResult));
		}

		/// <summary>
		/// Success and Failure from the online panel close this panel with the same result. Any
		/// other result leaves this panel open.
		/// </summary>
		private void HandleOnlinePanelResult(FormResult result) {
			switch(result) {
				case FormResult.Success:
					Return(FormResult.Success);
					break;
				case FormResult.Failure:
					Return(FormResult.Failure);
					break;
			}
		}

		private void _activateOnline_Click(object sender, EventArgs e) {
			HandleActivateOnline();
		}
		#endregion

		#region ActivateManually

		protected virtual void HandleActivateManually() {
			ShowPanel(new ActivateManuallyPanel(this.Limit as ActivationLimit), new PanelResultHandler(HandleManualPanelResult));
		}
		
		/// <summary>
		/// Same mapping as the online result: Success and Failure are passed on, and any other
		/// result keeps this panel.
		/// </summary>
		private void HandleManualPanelResult(FormResult result) {
			switch(result) {
				case FormResult.Success:
					Return(FormResult.Success);
					break;
				case FormResult.Failure:
					Return(FormResult.Failure);
					break;
			}
		}

		private void _activateManually_Click(object sender, EventArgs e) {
			HandleActivateManually();
		}
		#endregion

		#region Extend

		/// <summary>
		/// Returns quietly when nothing can be extended. The first argument to ExtensionPanel is
		/// true when delay is not currently allowed. The second holds every IExtendableLimit found
		/// by the recursive search.
		/// </summary>
		protected virtual void HandleExtend() {
			Limit[] extenders = this.Limit.Limits.FindExtendableLimits(true);
			if (extenders == null || extenders.Length == 0) return;
			ShowPanel(new ExtensionPanel(!((ActivationLimit) this.Limit).CanDelayActivation(_superForm.Context), this.Limit.Limits.FindLimitsByType(typeof(IExtendableLimit), true)), new PanelResultHandler(HandleExtendResult));
		}

		/// <summary>
		/// After a successful extension, the Later button is re-enabled only if delay is allowed
		/// under the current context. A failed extension closes this panel with Failure.
		/// </summary>
		private void HandleExtendResult(FormResult result) {
			switch(result) {
				case FormResult.Success:
					_activateLater.Enabled = ((ActivationLimit)this.Limit).CanDelayActivation(_superForm.Context);
					break;
				case FormResult.Failure:
					Return(FormResult.Failure);
					break;
			}
		}

		private void _extend_Click(object sender, EventArgs e) {
			HandleExtend();
		}
		#endregion

		#region EULA Info

		protected virtual void HandleTellMeMore() {
			// Opens the info panel with its requirement notice. The null handler means its result
			// is ignored.
			ShowPanel(new ActivationInfoPanel(this.Limit as ActivationLimit, true), null);
		}

		private void _tellMeMore_LinkClicked(object sender, EventArgs e) {
			HandleTellMeMore();
		}
		#endregion

		private void _eulaLink_LinkClicked(object sender, EventArgs e) {
			HandleEula();
		}
		#endregion

		#region Theming

		protected override internal void UpdateFromTheme() {
			base.UpdateFromTheme();
			_activateOnline.Font = this.SuperForm.MediumFont;
			_activateManually.Font = this.SuperForm.MediumFont;
			_activateLater.Font = this.SuperForm.MediumFont;
			// Titles use the panel font 5 points larger and bold.
			_activateTitle.Font = new Font(this.Font.FontFamily, this.Font.Size + 5, FontStyle.Bold);
		}
		#endregion
		#region Event handling

		/// <summary>
		/// F6 calls the extend handler directly, whether or not _extend is visible, and relies on
		/// HandleExtend returning when nothing is extendable. F7 needs CanActivateByCode and is not
		/// marked handled. Both keys still reach the base handler.
		/// </summary>
		protected override internal void HandleKeyDown(object sender, KeyEventArgs e) {
			switch(e.KeyCode) {
				case Keys.F6:
					e.Handled = true;
					_extend_Click(_extend, EventArgs.Empty);
					break;
				case Keys.F7:
					if (((ActivationLimit)this.Limit).CanActivateByCode) _activateManually_Click(_activateManually, EventArgs.Empty);
					break;
			}
			base.HandleKeyDown(sender, e);
		}
		#endregion
	}

	/// <summary>
	/// Panel explaining what activation involves.
	/// </summary>
	internal class ActivationInfoPanel : SplitPanel {
		/// <summary>
		/// Stored so LoadPanel, which runs after the constructor, knows whether to fill in the
		/// requirement icon and text.
		/// </summary>
		private bool _showRequirementNotice;
		private ShadowLabel _summaryNotice;
		private ShadowLabel _requiredSummary;
		private ShadowLabel _requiredTitle;
		private BufferedPictureBox _requiredIcon;
		private ShadowLabel _activateTitle;
		/// <summary>
		/// Offset of the next bullet below _summaryNotice.Bottom, grown by each AddBullet call.
		/// </summary>
		private int _bulletTop;

		public ActivationInfoPanel(ActivationLimit limit, bool showRequirementNotice) : base(limit) {
			// This call is required by the Windows.Forms Designer.
			InitializeComponent();
			
			this.Icon = Images.BigInfo_png;
			_requiredIcon.Visible = showRequirementNotice;
			_requiredSummary.Visible = showRequirementNotice;
			_showRequirementNotice = showRequirementNotice;
			_requiredTitle.Visible = showRequirementNotice;
		}

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing) {
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent() {
			this._activateTitle = new ShadowLabel();
			this._summaryNotice = new ShadowLabel();
			this._requiredSummary = new ShadowLabel();
			this._requiredTitle = new ShadowLabel();
			this._requiredIcon = new BufferedPictureBox();
			this.BodyPanel.SuspendLayout();
			this.SuspendLayout();
			// 
			// _SidePanel
			// 
			this.SidePanel.Location = new System.Drawing.Point(0, 0);
			this.SidePanel.Size = new System.Drawing.Size(170, 421);
			// 
			// BodyPanel
			// 
			this.BodyPanel.Controls.Add(this._requiredIcon);
			this.BodyPanel.Controls.Add(this._requiredSummary);
			this.BodyPanel.Controls.Add(this._summaryNotice);
			this.BodyPanel.Controls.Add(this._requiredTitle);
			this.BodyPanel.Controls.Add(this._activateTitle);
			this.BodyPanel.Location = new System.Drawing.Point(170, 0);
			this.BodyPanel.Size = new System.Drawing.Size(514, 421);
			// 
			// _activateTitle
			//
			this._activateTitle.AutoSize = true;
			this._activateTitle.BackColor = System.Drawing.Color.Transparent;
			this._activateTitle.Cursor = System.Windows.Forms.Cursors.Default;
			this._activateTitle.Location = new System.Drawing.Point(16, 16);
			this._activateTitle.Name = "_activateTitle";
			this._activateTitle.Size = new System.Drawing.Size(123, 15);
			this._activateTitle.TabIndex = 1;
			this._activateTitle.Text = "#UI_AboutActivationTitle";
			this._activateTitle.Url = null;
			this._activateTitle.UseMediumFont = false;
			// 
			// _summaryNotice
			// 
			this._summaryNotice.BackColor = System.Drawing.Color.Transparent;
			this._summaryNotice.Cursor = System.Windows.Forms.Cursors.Default;
			this._summaryNotice.Location = new System.Drawing.Point(16, 44);
			this._summaryNotice.Name = "_summaryNotice";
			this._summaryNotice.Size = new System.Drawing.Size(482, 116);
			this._summaryNotice.TabIndex = 2;
			this._summaryNotice.Url = null;
			this._summaryNotice.UseMediumFont = true;
			// 
			// _requiredSummary
			// 
			this._requiredSummary.BackColor = System.Drawing.Color.Transparent;
			this._requiredSummary.Cursor = System.Windows.Forms.Cursors.Default;
			this._requiredSummary.Location = new System.Drawing.Point(38, 356);
			this._requiredSummary.Name = "_requiredSummary";
			this._requiredSummary.Size = new System.Drawing.Size(463, 52);
			this._requiredSummary.TabIndex = 2;
			this._requiredSummary.Url = null;
			this._requiredSummary.UseMediumFont = false;
			// 
			// _requiredTitle
			// 
			this._requiredTitle.BackColor = System.Drawing.Color.Transparent;
			this._requiredTitle.Cursor = System.Windows.Forms.Cursors.Default;
			this._requiredTitle.Location = new System.Drawing.Point(38, 337);
			this._requiredTitle.Name = "_requiredTitle";
			this._requiredTitle.Size = new System.Drawing.Size(463, 19);
			this._requiredTitle.TabIndex = 1;
			this._requiredTitle.Text = "#UI_AboutActivationRequiredTitle";
			this._requiredTitle.Url = null;
			this._requiredTitle.UseMediumFont = false;
			// 
			// _requiredIcon
			// 
			this._requiredIcon.BackColor = System.Drawing.Color.Transparent;
			this._requiredIcon.Location = new System.Drawing.Point(16, 338);
			this._requiredIcon.Name = "_requiredIcon";
			this._requiredIcon.OffsetBackgroundImage = false;
			this._requiredIcon.Size = new System.Drawing.Size(16, 16);
			this._requiredIcon.TabIndex = 3;
			this._requiredIcon.TabStop = false;
			// 
			// ActivationInfoPanel
			// 
			this.DefaultIconName = "DefaultInfoIcon,DefaultIcon";
			this.Name = "ActivationInfoPanel";
			this.BodyPanel.ResumeLayout(false);
			this.BodyPanel.PerformLayout();
			this.ResumeLayout(false);
		}
		#endregion

		protected override internal void InitializePanel()
		{
			Button button = this.AddBottomButton("UI_OK");
			button.Click += new EventHandler(btn_Click);
			if (this.Limit.License.EulaAddress != null) {
				Label infoLabel = this.AddBottomLabel("UI_LicenseAgreement", "#", Images.License_png);
				infoLabel.Click += new EventHandler(_eulaLink_LinkClicked);
			}
		}

		/// <summary>
		/// Bullets are stacked in call order. The deactivation bullet is only added when the limit
		/// allows deactivation.
		/// </summary>
		protected override internal void LoadPanel(SecureLicenseContext context)
		{
			_summaryNotice.Text = SR.GetString("UI_AboutActivationSummary", new object[] {context.SupportInfo.Product});
			ActivationLimit limit = this.Limit as ActivationLimit;
			if (_showRequirementNotice) {
				_requiredIcon.Image = Images.Notice_png;
				_requiredSummary.Text = ActivationLimit.MakeRequiredText(limit, context);
			}
			AddBullet(SR.GetString("UI_AboutActivationPrivacy"));
			AddBullet(SR.GetString("UI_AboutActivationHardware"));
			AddBullet(SR.GetString("UI_AboutActivationHardwareMajor"));
			if (limit.CanDeactivate) AddBullet(SR.GetString("UI_AboutActivationDeactivate"));
		}
		
		/// <summary>
		/// The label auto-sizes to measure a single line. If it is wider than BodyPanel.Width - 62,
		/// its width is fixed to that value and its height doubled to hold two lines. With a 514
		/// pixel body, a 15 pixel high line measuring 600 becomes 452 by 30, and _bulletTop grows
		/// by 34.
		/// </summary>
		private void AddBullet(string text) {
			ShadowLabel _bullet = new ShadowLabel();
			_bullet.SetBounds(16, _summaryNotice.Bottom + _bulletTop, base.BodyPanel.Width - 62, 0);
			_bullet.Image = Images.Bullet_png;
			_bullet.BackColor = Color.Transparent;
			_bullet.ForeColor = this.GetThemeColor(Color.White, "Text");
			_bullet.AutoSize = true;
			_bullet.Text = text;
			_bullet.TextAlign = ContentAlignment.TopLeft;
			this.BodyPanel.Controls.Add(_bullet);
			if (_bullet.Width > base.BodyPanel.Width - 62) {
				int h = _bullet.Height;
				_bullet.AutoSize = false;
				_bullet.Height = h * 2;
				_bullet.Width = base.BodyPanel.Width - 62;
			}
			_bulletTop += _bullet.Height + 4;
		}
		
		/// <summary>
		/// OK closes the info panel with Success.
		/// </summary>
		private void btn_Click(object sender, EventArgs e) {
			Return(FormResult.Success);
		}
		
		#region Theming
		
		protected override internal void UpdateFromTheme() {
			base.UpdateFromTheme();
			_activateTitle.Font = new Font(this.Font.FontFamily, this.Font.Size + 5, FontStyle.Bold);
			// The requirement heading uses the form's header font.
			_requiredTitle.Font = _superForm.HeaderFont;
		}
		#endregion

		private void _eulaLink_LinkClicked(object sender, EventArgs e) {
			HandleEula();
		}
	}
}
