/*
 * Runs an online activation for an ActivationLimit and shows its progress. When it ends, the panel
 * shows either a success message with an OK button or an error area offering retry, details, go
 * back and cancel. Activation starts from OnBusyChanged through StartActivation, which keeps the
 * OnlineActivation in _activation. Its completion callback picks the outcome, and the success and
 * error screens are posted with BeginInvoke. The same _activation is read by the stop button, the
 * fallback timer and DestroyHandle to abort or stop work that is still running.
 */
using System;
using System.Text;
using System.Drawing;
using System.Windows.Forms;

namespace ZaltaVex.Licensing.Ui
{
	internal class ActivateOnlinePanel : SuperFormPanel
	{
		public ActivateOnlinePanel(ActivationLimit limit) : base(limit)
		{
			this.InitializeComponent();
			// If the progress bar rejects the Marquee style, a one-second timer steps it by hand
			// instead; _timer stays null otherwise, and later code checks that to pick between the
			// two modes.
			try {
				this._progressing.Style = ProgressBarStyle.Marquee;
			} catch {
				this._timer = new Timer();
				this._timer.Interval = 1000;
				this._timer.Tick += this.OnTimerTick;
			}
			this._errorImage.Image = EmbeddedImages.EmbeddedImage01;
		}

		protected override void Dispose(bool disposing)
		{
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			this._progressing = new ProgressBar();
			this._activatingNotice = new ShadowLabel();
			this._errorPanel = new Panel();
			this._errorImage = new PictureBox();
			this._details = new SkinnedButton();
			this._errorNotice = new ShadowLabel();
			this._successLabel = new ShadowLabel();
			this._errorPanel.SuspendLayout();
			this.SuspendLayout();
			this._progressing.Location = new Point(146, 160);
			this._progressing.Maximum = 10;
			this._progressing.Name = "_progressing";
			this._progressing.Size = new Size(392, 23);
			this._progressing.TabIndex = 0;
			this._activatingNotice.AutoSize = true;
			this._activatingNotice.BackColor = Color.Transparent;
			this._activatingNotice.Cursor = Cursors.Default;
			this._activatingNotice.Location = new Point(147, 131);
			this._activatingNotice.Name = "_activatingNotice";
			this._activatingNotice.Size = new Size(0, 13);
			this._activatingNotice.TabIndex = 1;
			this._activatingNotice.ThemeKey = null;
			this._activatingNotice.WordWrap = true;
			this._errorPanel.BackColor = Color.Transparent;
			this._errorPanel.Controls.Add(this._errorImage);
			this._errorPanel.Controls.Add(this._details);
			this._errorPanel.Controls.Add(this._errorNotice);
			this._errorPanel.Location = new Point(146, 212);
			this._errorPanel.Name = "_errorPanel";
			this._errorPanel.Size = new Size(395, 116);
			this._errorPanel.TabIndex = 3;
			this._errorPanel.Visible = false;
			this._errorImage.Location = new Point(0, 0);
			this._errorImage.Name = "_errorImage";
			this._errorImage.Size = new Size(48, 48);
			this._errorImage.TabIndex = 6;
			this._errorImage.TabStop = false;
			this._details.Location = new Point(297, 88);
			this._details.Name = "_details";
			this._details.Size = new Size(95, 25);
			this._details.TabIndex = 5;
			this._details.Text = "#UI_Details";
			this._details.Click += this.OnDetailsClick;
			this._errorNotice.Cursor = Cursors.Default;
			this._errorNotice.Location = new Point(54, 0);
			this._errorNotice.Name = "_errorNotice";
			this._errorNotice.Size = new Size(341, 72);
			this._errorNotice.TabIndex = 2;
			this._errorNotice.Text = "#UI_ActivationOnlineErrors";
			this._errorNotice.ThemeKey = null;
			this._errorNotice.WordWrap = true;
			this._successLabel.AutoSize = true;
			this._successLabel.BackColor = Color.Transparent;
			this._successLabel.Cursor = Cursors.Default;
			this._successLabel.Location = new Point(147, 131);
			this._successLabel.Name = "_successLabel";
			this._successLabel.Size = new Size(115, 15);
			this._successLabel.TabIndex = 4;
			this._successLabel.Text = "#UI_ActivationSuccess";
			this._successLabel.ThemeKey = null;
			this._successLabel.WordWrap = true;
			this._successLabel.Visible = false;
			this.Controls.Add(this._successLabel);
			this.Controls.Add(this._errorPanel);
			this.Controls.Add(this._activatingNotice);
			this.Controls.Add(this._progressing);
			this.Name = "ActivateOnlinePanel";
			this._errorPanel.ResumeLayout(false);
			this.ResumeLayout(false);
			this.PerformLayout();
		}

		protected override void DestroyHandle()
		{
			base.DestroyHandle();
			// An activation that has not finished is aborted when the window handle goes away.
			if (this._activation != null && !this._activation.IsCompleted) {
				this._activation.Abort();
			}
		}

		protected void StartActivation()
		{
			ActivationLimit limit = this.Limit as ActivationLimit;
			this._activatingNotice.Text = Localizer.GetString("UI_ActivatingOnlineNotice");
			this._activation = limit.BeginActivation(this.Host.Context, true, null, this.OnActivationCompleted);
			if (this._timer != null) {
				this._timer.Enabled = true;
			}
		}

		protected internal override void InitializePanel()
		{
			// CanNavigateNext decides whether the first button reads Stop or Cancel; the retry and
			// go-back buttons start visible only when it is false.
			if (this.CanNavigateNext) {
				this._stopButton = this.CreateButton("UI_Stop", 30);
			} else {
				this._stopButton = this.CreateButton("UI_Cancel", 30);
			}
			this._stopButton.Click += this.OnStopClick;
			this._retryButton = this.CreateButton("UI_Retry");
			this._retryButton.Click += this.OnRetryClick;
			this._retryButton.Visible = !this.CanNavigateNext;
			this._goBackButton = this.CreateButton("UI_GoBack");
			this._goBackButton.Click += this.OnGoBackClick;
			this._goBackButton.Visible = !this.CanNavigateNext;
			this.Host.CancelButton = this._stopButton;
			this.Host.AcceptButton = this._retryButton;
		}

		private void OnActivationCompleted(object sender, EventArgs e)
		{
			// A panel no longer attached to a parent ignores the result. Valid and unlisted
			// results switch the UI through BeginInvoke onto the control's thread, while Retry and
			// Canceled go straight to RequestAction.
			if (this.Parent == null) {
				return;
			}
			ValidationResult result = this._activation.GetResult();
			switch (result) {
				case ValidationResult.Valid:
					this.BeginInvoke(new MethodInvoker(this.ShowSuccess));
					return;
				case ValidationResult.Retry:
					this.RequestAction(PanelResult.Retry);
					return;
				case ValidationResult.Canceled:
					this.RequestAction(PanelResult.Back);
					return;
				default:
					this.BeginInvoke(new MethodInvoker(this.ShowErrors));
					return;
			}
		}

		private void ShowSuccess()
		{
			this.ApplyTriState(TriBoolValue.Default, new Control[] { this._successLabel, this._progressing, this._stopButton, this._activatingNotice });
			this.RefreshLayout();
			Button okButton = this.CreateButton("UI_OK");
			okButton.Click += this.OnOkClick;
			this.Host.AcceptButton = okButton;
			okButton.Select();
		}

		private void ShowErrors()
		{
			this._stopButton.Text = Localizer.GetString("UI_Cancel");
			this.ApplyTriState(TriBoolValue.Yes, new Control[] { this._errorPanel, this._retryButton, this._goBackButton });
			this._retryButton.Select();
			this._progressing.Style = ProgressBarStyle.Blocks;
		}

		private void OnRetryClick(object sender, EventArgs e)
		{
			this._stopButton.Text = Localizer.GetString("UI_Stop");
			this.ApplyTriState(TriBoolValue.No, new Control[] { this._errorPanel, this._retryButton, this._goBackButton });
			// Restarts whichever progress mode the constructor chose: the tick timer when Marquee
			// failed, otherwise the Marquee style that ShowErrors replaced with Blocks.
			if (this._timer != null) {
				this._timer.Enabled = true;
			} else {
				this._progressing.Style = ProgressBarStyle.Marquee;
			}
			this.StartActivation();
		}

		private void OnDetailsClick(object sender, EventArgs e)
		{
			ValidationEventArgs args = new ValidationEventArgs(this.Limit.License, PanelHost.Context, PanelHost.Context.LastRecord);
			LicenseValidator.RaiseErrorOccurred(args);
			// An error-event handler that sets Handled replaces the built-in report; otherwise
			// only the last validation record is shown in an ErrorReportPanel.
			if (args.Handled) {
				return;
			}
			ValidationRecordCollection records = new ValidationRecordCollection(new ValidationRecord[] { PanelHost.Context.LastRecord });
			this.NavigateTo(new ErrorReportPanel(null, null, Localizer.GetString("UI_ErrorsConnectingToServer"), records, true), null);
		}

		private void OnOkClick(object sender, EventArgs e)
		{
			this.RequestAction(PanelResult.Success);
		}

		private void OnStopClick(object sender, EventArgs e)
		{
			// Once the activation has finished, the button just goes back; while it is running,
			// the button only asks the activation to abort.
			if (this._activation.IsCompleted) {
				this.RequestAction(PanelResult.Back);
				return;
			}
			this._activation.Abort();
		}

		private void OnTimerTick(object sender, EventArgs e)
		{
			this._progressing.Increment(1);
			// Maximum is 10, so the bar climbs from 1 to 10 over ten ticks, then resets to Minimum
			// and starts again. It is also reset, and the timer stopped, as soon as the activation
			// is complete.
			if (this._progressing.Value == this._progressing.Maximum) {
				this._progressing.Value = this._progressing.Minimum;
			}
			if (this._activation.IsCompleted) {
				this._timer.Enabled = false;
				this._progressing.Value = this._progressing.Minimum;
			}
		}

		private Timer _timer;
		private Button _stopButton;
		private Button _goBackButton;
		private Button _retryButton;
		private ProgressBar _progressing;
		private ShadowLabel _activatingNotice;
		private Panel _errorPanel;
		private ShadowLabel _errorNotice;
		private SkinnedButton _details;
		private PictureBox _errorImage;
		private ShadowLabel _successLabel;
		private OnlineActivation _activation;

		private void OnGoBackClick(object sender, EventArgs e)
		{
			this.RequestAction(PanelResult.Back);
		}

		protected internal override void OnBusyChanged(bool value)
		{
			base.OnBusyChanged(value);
			// Activation begins only when the busy state turns true while AllowNext holds.
			if (this.AllowNext) {
				if (value) {
					this.StartActivation();
				}
			}
		}
	}
}
