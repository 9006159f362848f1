/*
 * Main activation choice screen, with buttons for activating online, manually or later, a side
 * panel showing the status of extendable limits, and an extension-code button. Configure hides
 * unavailable buttons and moves the rest up. InitializePanel builds the footer, the status bars
 * and an optional countdown that holds back Activate Later. Each choice opens its own panel
 * through NavigateTo, with a callback that maps that panel's result onto this one.
 */
using System;
using System.Text;
using System.Windows.Forms;
using System.Drawing;

namespace ZaltaVex.Licensing.Ui
{
	internal class ActivationPanel : SplitPanel
	{
		public ActivationPanel(ActivationLimit limit) : base(limit)
		{
			this.InitializeComponent();
		}

		protected override void Dispose(bool disposing)
		{
			// The countdown timer is created lazily in InitializePanel, so it is disposed here
			// only if it exists.
			if (this._laterTimer != null) {
				this._laterTimer.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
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
			this.SidePanel.Controls.Add(this._statusPanel);
			this.SidePanel.Controls.Add(this._extend);
			this.SidePanel.Location = new Point(0, 0);
			this.SidePanel.Size = new Size(170, 421);
			this.SidePanel.Controls.SetChildIndex(this._extend, 0);
			this.SidePanel.Controls.SetChildIndex(this._statusPanel, 0);
			this.BodyPanel.Controls.Add(this._requiredIcon);
			this.BodyPanel.Controls.Add(this._requiredSummary);
			this.BodyPanel.Controls.Add(this._warning);
			this.BodyPanel.Controls.Add(this._notice);
			this.BodyPanel.Controls.Add(this._activateLater);
			this.BodyPanel.Controls.Add(this._activateManually);
			this.BodyPanel.Controls.Add(this._activateOnline);
			this.BodyPanel.Controls.Add(this._activateTitle);
			this.BodyPanel.Location = new Point(170, 0);
			this.BodyPanel.Size = new Size(514, 421);
			this._statusPanel.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left;
			this._statusPanel.BackColor = Color.Transparent;
			this._statusPanel.Location = new Point(20, 141);
			this._statusPanel.Name = "_statusPanel";
			this._statusPanel.Size = new Size(130, 217);
			this._statusPanel.TabIndex = 4;
			this._extend.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
			this._extend.Location = new Point(20, 364);
			this._extend.Name = "_extend";
			this._extend.Size = new Size(130, 23);
			this._extend.TabIndex = 0;
			this._extend.Text = "#UI_EnterExtensionCode";
			this._extend.Click += this.OnExtendClick;
			this._activateTitle.AutoSize = true;
			this._activateTitle.BackColor = Color.Transparent;
			this._activateTitle.Cursor = Cursors.Default;
			this._activateTitle.Location = new Point(16, 16);
			this._activateTitle.Name = "_activateTitle";
			this._activateTitle.Size = new Size(86, 15);
			this._activateTitle.TabIndex = 0;
			this._activateTitle.Text = "#UI_ActivateTitle";
			this._activateTitle.ThemeKey = null;
			this._activateTitle.WordWrap = false;
			this._activateOnline.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
			this._activateOnline.Location = new Point(16, 125);
			this._activateOnline.Name = "_activateOnline";
			this._activateOnline.Size = new Size(482, 36);
			this._activateOnline.TabIndex = 0;
			this._activateOnline.Text = "#UI_ActivateOnline";
			this._activateOnline.TextAlign = ContentAlignment.MiddleLeft;
			this._activateOnline.Click += this.OnActivateOnlineClick;
			this._activateManually.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
			this._activateManually.Location = new Point(16, 177);
			this._activateManually.Name = "_activateManually";
			this._activateManually.Size = new Size(482, 36);
			this._activateManually.TabIndex = 1;
			this._activateManually.Text = "#UI_ActivateManually";
			this._activateManually.TextAlign = ContentAlignment.MiddleLeft;
			this._activateManually.Click += this.OnActivateManuallyClick;
			this._activateLater.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
			this._activateLater.Location = new Point(16, 229);
			this._activateLater.Name = "_activateLater";
			this._activateLater.Size = new Size(482, 36);
			this._activateLater.TabIndex = 2;
			this._activateLater.Text = "#UI_ActivateLater";
			this._activateLater.TextAlign = ContentAlignment.MiddleLeft;
			this._activateLater.Click += this.OnActivateLaterClick;
			this._notice.BackColor = Color.Transparent;
			this._notice.Cursor = Cursors.Default;
			this._notice.Location = new Point(16, 44);
			this._notice.Name = "_notice";
			this._notice.Size = new Size(482, 61);
			this._notice.TabIndex = 0;
			this._notice.ThemeKey = null;
			this._notice.WordWrap = true;
			this._warning.BackColor = Color.Transparent;
			this._warning.Cursor = Cursors.Default;
			this._warning.Location = new Point(16, 354);
			this._warning.Name = "_warning";
			this._warning.Size = new Size(482, 48);
			this._warning.TabIndex = 13;
			this._warning.Text = "#UI_ActivationMachineWarning";
			this._warning.TextAlign = ContentAlignment.BottomLeft;
			this._warning.ThemeKey = null;
			this._warning.WordWrap = false;
			this._requiredIcon.BackColor = Color.Transparent;
			this._requiredIcon.Location = new Point(16, 294);
			this._requiredIcon.Name = "_requiredIcon";
			this._requiredIcon.ScaleImage = false;
			this._requiredIcon.Size = new Size(16, 16);
			this._requiredIcon.TabIndex = 16;
			this._requiredIcon.TabStop = false;
			this._requiredSummary.BackColor = Color.Transparent;
			this._requiredSummary.Cursor = Cursors.Default;
			this._requiredSummary.Location = new Point(38, 293);
			this._requiredSummary.Name = "_requiredSummary";
			this._requiredSummary.Size = new Size(460, 52);
			this._requiredSummary.TabIndex = 15;
			this._requiredSummary.ThemeKey = null;
			this._requiredSummary.WordWrap = false;
			this.Name = "ActivationPanel";
			this.SidePanel.ResumeLayout(false);
			this.BodyPanel.ResumeLayout(false);
			this.BodyPanel.PerformLayout();
			this.ResumeLayout(false);
		}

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
		private Timer _laterTimer;
		/// <summary>
		/// Seconds left before Activate Later is enabled, decremented on each tick.
		/// </summary>
		private int _laterCountdown;

		protected internal override void Configure(ActivationState state)
		{
			base.Configure(state);
			ActivationLimit limit = this.Limit as ActivationLimit;
			if (limit.Logo != null) {
				this.LogoImage = LimitValueHelper.LoadImage(limit.Logo);
			}
			this._notice.Text = Localizer.GetString("UI_ActivationNotice", base.Host.Context.SupportInfo.ProductName);
			this._activateOnline.Image = EmbeddedImages.EmbeddedImage07;
			this._activateManually.Image = EmbeddedImages.EmbeddedImage07;
			this._activateLater.Image = EmbeddedImages.EmbeddedImage07;
			this._requiredIcon.Image = EmbeddedImages.EmbeddedImage10;
			// Tops are reset to their designed places before shifting, so repeated calls do not
			// keep moving the buttons. Each hidden button moves the ones below it up 52 pixels,
			// the gap between button tops. With no servers and no manual option, Activate Later
			// moves from 229 to 125, the online button's slot.
			this._activateManually.Top = 177;
			this._activateLater.Top = 229;
			if (limit.Servers.Count == 0) {
				this._activateOnline.Enabled = false;
				this._activateOnline.Visible = false;
				this._activateManually.Top -= 52;
				this._activateLater.Top -= 52;
			}
			if (!limit.CanActivateManually || limit.OnlineOnly) {
				this._activateManually.Enabled = false;
				this._activateManually.Visible = false;
				this._activateLater.Top -= 52;
			}
		}

		protected internal override void InitializePanel()
		{
			ActivationLimit limit = this.Limit as ActivationLimit;
			Button cancelButton = this.CreateButton("#UI_Cancel");
			cancelButton.Click += this.OnCancelClick;
			PanelHost.CancelButton = cancelButton;
			// Activate Later is hidden when it is not allowed. When it is allowed with a positive
			// delay, the button starts disabled, the footer is hidden, and a one-second timer
			// counts ActivateLaterDelay down. The timer is reused if it already exists.
			if (!limit.CanActivateLater(PanelHost.Context)) {
				this._activateLater.Visible = false;
				this._activateLater.Enabled = false;
			} else if (limit.ActivateLaterDelay > 0) {
				if (this._laterTimer == null) {
					this._laterTimer = new Timer();
					this._laterTimer.Tick += this.OnLaterTimerTick;
				}
				this._laterTimer.Interval = 1000;
				this._laterCountdown = limit.ActivateLaterDelay;
				this._laterTimer.Start();
				this._activateLater.Enabled = false;
				this.FooterVisible = false;
			}
			this._requiredSummary.Text = ActivationLimit.GetRequiredSummary(limit, PanelHost.Context);
			bool canExtend = false;
			int top = 0;
			// The side panel is cleared and rebuilt, stacking a status label and a progress bar
			// for each extendable limit with a 4 pixel gap. With fewer than four limits, labels
			// are 40 high and wrap and bars are 24 high; otherwise they are 30 and 16.
			this._statusPanel.Controls.Clear();
			Limit[] limits = this.Limit.Limits.GetExtendableLimits();
			if (limits != null) {
				foreach (Limit child in limits) {
					IExtendableLimit extendable = (IExtendableLimit)child;
					int minimum;
					int maximum;
					int remaining;
					extendable.GetUseRange(PanelHost.Context, out minimum, out maximum, out remaining);
					string status = extendable.GetStatusText(PanelHost.Context);
					if (status != null) {
						ShadowLabel label = new ShadowLabel();
						label.Width = this._statusPanel.Width;
						label.Top = top;
						if (limits.Length < 4) {
							label.Height = 40;
							label.WordWrap = true;
						} else {
							label.Height = 30;
							label.WordWrap = false;
						}
						label.TextAlign = ContentAlignment.BottomLeft;
						label.Text = status;
						label.BackColor = Color.Transparent;
						this._statusPanel.Controls.Add(label);
						top = label.Bottom + 4;
						label.BringToFront();
					}
					// A bar appears only when remaining is not negative and maximum is positive.
					// Its range is maximum minus minimum and its value is the amount used: minimum
					// 0, maximum 30 and remaining 12 give a bar from 0 to 30 at 18.
					if (remaining >= 0 && maximum > 0) {
						ProgressBar progress = new ProgressBar();
						progress.Width = this._statusPanel.Width;
						progress.Top = top;
						if (limits.Length < 4) {
							progress.Height = 24;
						} else {
							progress.Height = 16;
						}
						progress.Minimum = 0;
						progress.Maximum = maximum - minimum;
						progress.Value = System.Math.Max(maximum - remaining, minimum);
						progress.Step = 1;
						progress.Style = ProgressBarStyle.Continuous;
						this._statusPanel.Controls.Add(progress);
						top = progress.Bottom + 4;
						progress.BringToFront();
					}
					canExtend |= extendable.CanExtend;
				}
			}
			// The extension button shows when any listed limit can be extended and the limit does
			// not hide the extension code.
			this._extend.Visible = canExtend && !limit.HideExtensionCode;
			Label link = this.CreateFooterLabel(Localizer.GetString("UI_TellMeMoreActivation"), "#", EmbeddedImages.EmbeddedImage10);
			link.Click += this.OnTellMeMoreClick;
			if (this.Limit.License.LicenseAgreement != null) {
				link = this.CreateFooterLabel(Localizer.GetString("UI_LicenseAgreement"), "#", EmbeddedImages.EmbeddedImage09);
				link.Click += this.OnLicenseAgreementClick;
			}
		}

		private void OnActivateLaterClick(object sender, EventArgs e)
		{
			this.ActivateLater();
		}

		private void OnCancelClick(object sender, EventArgs e)
		{
			this.RequestAction(PanelResult.Cancel);
		}

		private void OnExtendClick(object sender, EventArgs e)
		{
			this.ShowExtensionPanel();
		}

		private void OnTellMeMoreClick(object sender, EventArgs e)
		{
			this.ShowInfoPanel();
		}

		private void OnActivateOnlineClick(object sender, EventArgs e)
		{
			this.ShowOnlinePanel();
		}

		private void OnActivateManuallyClick(object sender, EventArgs e)
		{
			this.ShowManualPanel();
		}

		private void OnLicenseAgreementClick(object sender, EventArgs e)
		{
			this.ShowLicenseDetails();
		}

		protected internal override void ApplyColors()
		{
			base.ApplyColors();
			this._activateOnline.Font = base.Host.LargeFont;
			this._activateManually.Font = base.Host.LargeFont;
			this._activateLater.Font = base.Host.LargeFont;
			this._activateTitle.Font = new Font(this.Font.FontFamily, this.Font.Size + 5f, FontStyle.Bold);
		}

		protected internal override void HandleKeyDown(object sender, KeyEventArgs e)
		{
			switch (e.KeyCode) {
				// F6 opens the extension panel even when its button is hidden; ShowExtensionPanel
				// then returns without navigating if it finds no extendable limits. F7 opens
				// manual activation only when it is allowed, and that key is not marked handled.
				case Keys.F6:
					e.Handled = true;
					this.OnExtendClick(this._extend, EventArgs.Empty);
					break;
				case Keys.F7:
					if (((ActivationLimit)this.Limit).CanActivateManually) {
						this.OnActivateManuallyClick(this._activateManually, EventArgs.Empty);
					}
					break;
			}
			base.HandleKeyDown(sender, e);
		}

		protected virtual void ActivateLater()
		{
			// The permission is checked again at click time, so the panel does not finish if
			// activating later is no longer allowed.
			if (((ActivationLimit)this.Limit).CanActivateLater(PanelHost.Context)) {
				this.RequestAction(PanelResult.Ok);
			}
		}

		protected virtual void ShowOnlinePanel()
		{
			this.NavigateTo(new ActivateOnlinePanel(this.Limit as ActivationLimit), this.OnOnlineCompleted);
		}

		private void OnOnlineCompleted(PanelResult result)
		{
			// Only Ok and Cancel from the online panel are passed on; any other result leaves this
			// panel in place.
			switch (result) {
				case PanelResult.Ok:
					this.RequestAction(PanelResult.Ok);
					return;
				case PanelResult.Cancel:
					this.RequestAction(PanelResult.Cancel);
					return;
				default:
					return;
			}
		}

		protected virtual void ShowManualPanel()
		{
			this.NavigateTo(new ActivateManuallyPanel(this.Limit as ActivationLimit), this.OnManualCompleted);
		}

		private void OnManualCompleted(PanelResult result)
		{
			switch (result) {
				case PanelResult.Ok:
					this.RequestAction(PanelResult.Ok);
					return;
				case PanelResult.Cancel:
					this.RequestAction(PanelResult.Cancel);
					return;
				default:
					return;
			}
		}

		protected virtual void ShowExtensionPanel()
		{
			Limit[] limits = this.Limit.Limits.FindExtendableLimits(true);
			if (limits == null || limits.Length == 0) {
				return;
			}
			// The first argument is true when activating later is not allowed.
			this.NavigateTo(new ExtensionCodePanel(!((ActivationLimit)this.Limit).CanActivateLater(PanelHost.Context), this.Limit.Limits.FindLimitsOfType(typeof(IExtendableLimit), true)), this.OnExtensionCompleted);
		}

		private void OnExtensionCompleted(PanelResult result)
		{
			switch (result) {
				case PanelResult.Ok:
					// After a successful extension, Activate Later is enabled or disabled from the
					// current permission.
					this._activateLater.Enabled = ((ActivationLimit)this.Limit).CanActivateLater(PanelHost.Context);
					return;
				case PanelResult.Cancel:
					this.RequestAction(PanelResult.Cancel);
					return;
				default:
					return;
			}
		}

		protected virtual void ShowInfoPanel()
		{
			this.NavigateTo(new ActivationInfoPanel(this.Limit as ActivationLimit, true), null);
		}

		protected internal override void OnBusyChanged(bool value)
		{
			base.OnBusyChanged(value);
			// Focus moves to the first tab stop after the notice. The reactivation message is
			// shown only for a reactivation, and only when busy turns true while AllowNext holds.
			this.SelectNextControl(this._notice, true, true, true, true);
			if (((ActivationLimit)this.Limit).IsReactivation) {
				if (value && this.AllowNext) {
					this.ShowMessage("UI_ReactivationNotice", null, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
				}
			}
		}

		private void OnLaterTimerTick(object sender, EventArgs e)
		{
			// With a delay of 5, the ticks show the counts 4, 3, 2 and 1. The fifth tick stops the
			// timer, restores the plain text, re-enables the button if still allowed, and shows
			// the footer again.
			this._laterCountdown--;
			if (this._laterCountdown > 0) {
				this._activateLater.Text = string.Format("{0} ({1})", Localizer.GetString("UI_ActivateLater"), this._laterCountdown);
				return;
			}
			this._laterTimer.Stop();
			this._activateLater.Enabled = ((ActivationLimit)this.Limit).CanActivateLater(PanelHost.Context);
			this._activateLater.Text = Localizer.GetString("UI_ActivateLater");
			this.FooterVisible = true;
		}
	}
}
