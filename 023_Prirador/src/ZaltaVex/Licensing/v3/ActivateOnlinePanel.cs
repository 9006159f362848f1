/*
 * Runs online activation: on first showing it starts an asynchronous server request through
 * ActivateAtServerAsync and shows a progress bar until Completed is called back. Completed maps
 * the result: Valid shows a success label and an OK button, Retry and Canceled return the form at
 * once, and any other result shows an error panel with Retry, Go Back and Details. If the marquee
 * style cannot be set, a one-second timer steps the bar instead. The pending request in _request
 * is shared by the button handlers, the timer and DestroyHandle.
 */
using System;
using System.Text;
using System.Windows.Forms;
using ZaltaVex.Licensing.v3;

namespace ZaltaVex.Licensing.v3
{
    class ActivateOnlinePanel : SuperFormPanel
    {
        private AsyncValidationRequest _request;
        private System.Windows.Forms.Timer _timer;
        private System.Windows.Forms.Button _cancel;
        private System.Windows.Forms.Button _goBack;
        private System.Windows.Forms.Button _retry;
        private System.Windows.Forms.ProgressBar _progressing;
        private ShadowLabel _activatingNotice;
        private System.Windows.Forms.Panel _errorPanel;
        private ShadowLabel _errorNotice;
        private SkinnedButton _details;
        private System.Windows.Forms.PictureBox _errorImage;
        private ShadowLabel _successLabel;

        #region Initialization

        public ActivateOnlinePanel(ActivationLimit limit)
            : base(limit)
        {
            InitializeComponent();
            // If setting the marquee style throws, a timer is created instead. Whether _timer is
            // null later decides whether the bar is animated by the timer or by the marquee.
            try
            {
                _progressing.Style = ProgressBarStyle.Marquee;
            }
            catch
            {
                _timer = new System.Windows.Forms.Timer();
                _timer.Interval = 1000;
                _timer.Tick += new EventHandler(_timer_Tick);
            }
            _errorImage.Image = Images.BigError_png;
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this._progressing = new System.Windows.Forms.ProgressBar();
            this._activatingNotice = new ShadowLabel();
            this._errorPanel = new System.Windows.Forms.Panel();
            this._errorImage = new System.Windows.Forms.PictureBox();
            this._details = new SkinnedButton();
            this._errorNotice = new ShadowLabel();
            this._successLabel = new ShadowLabel();
            this._errorPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // _progressing
            // 
            this._progressing.Location = new System.Drawing.Point(146, 160);
            this._progressing.Maximum = 10;
            this._progressing.Name = "_progressing";
            this._progressing.Size = new System.Drawing.Size(392, 23);
            this._progressing.TabIndex = 0;
            // 
            // _activatingNotice
            // 
            this._activatingNotice.AutoSize = true;
            this._activatingNotice.BackColor = System.Drawing.Color.Transparent;
            this._activatingNotice.Cursor = System.Windows.Forms.Cursors.Default;
            this._activatingNotice.Location = new System.Drawing.Point(147, 131);
            this._activatingNotice.Name = "_activatingNotice";
            this._activatingNotice.Size = new System.Drawing.Size(0, 13);
            this._activatingNotice.TabIndex = 1;
            this._activatingNotice.Url = null;
            this._activatingNotice.UseMediumFont = true;
            // 
            // _errorPanel
            // 
            this._errorPanel.BackColor = System.Drawing.Color.Transparent;
            this._errorPanel.Controls.Add(this._errorImage);
            this._errorPanel.Controls.Add(this._details);
            this._errorPanel.Controls.Add(this._errorNotice);
            this._errorPanel.Location = new System.Drawing.Point(146, 212);
            this._errorPanel.Name = "_errorPanel";
            this._errorPanel.Size = new System.Drawing.Size(395, 116);
            this._errorPanel.TabIndex = 3;
            this._errorPanel.Visible = false;
            // 
            // _errorImage
            // 
            this._errorImage.Location = new System.Drawing.Point(0, 0);
            this._errorImage.Name = "_errorImage";
            this._errorImage.Size = new System.Drawing.Size(48, 48);
            this._errorImage.TabIndex = 6;
            this._errorImage.TabStop = false;
            // 
            // _details
            // 
            this._details.Location = new System.Drawing.Point(297, 88);
            this._details.Name = "_details";
            this._details.Size = new System.Drawing.Size(95, 25);
            this._details.TabIndex = 5;
            this._details.Text = "#UI_Details";
            this._details.Click += new EventHandler(_details_Click);
            // 
            // _errorNotice
            // 
            this._errorNotice.Cursor = System.Windows.Forms.Cursors.Default;
            this._errorNotice.Location = new System.Drawing.Point(54, 0);
            this._errorNotice.Name = "_errorNotice";
            this._errorNotice.Size = new System.Drawing.Size(341, 72);
            this._errorNotice.TabIndex = 2;
            this._errorNotice.Text = "#UI_ActivationOnlineErrors";
            this._errorNotice.Url = null;
            this._errorNotice.UseMediumFont = true;
            // 
            // _successLabel
            // 
            this._successLabel.AutoSize = true;
            this._successLabel.BackColor = System.Drawing.Color.Transparent;
            this._successLabel.Cursor = System.Windows.Forms.Cursors.Default;
            this._successLabel.Location = new System.Drawing.Point(147, 131);
            this._successLabel.Name = "_successLabel";
            this._successLabel.Size = new System.Drawing.Size(115, 15);
            this._successLabel.TabIndex = 4;
            this._successLabel.Text = "#UI_ActivationSuccess";
            this._successLabel.Url = null;
            this._successLabel.UseMediumFont = true;
            this._successLabel.Visible = false;
            // 
            // ActivateOnlinePanel
            // 
            this.Controls.Add(this._successLabel);
            this.Controls.Add(this._errorPanel);
            this.Controls.Add(this._activatingNotice);
            this.Controls.Add(this._progressing);
            this.Name = "ActivateOnlinePanel";
            this._errorPanel.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        /// <summary>
        /// Cancels a request that is still running when the window handle is destroyed.
        /// </summary>
        protected override void DestroyHandle()
        {
            base.DestroyHandle();

            if (_request != null && !_request.IsComplete)
                _request.Cancel();
        }

        /// <summary>
        /// Completed is passed as the callback, and the timer is enabled only in the timer
        /// fallback.
        /// </summary>
        protected void StartRequest()
        {
            ActivationLimit limit = Limit as ActivationLimit;
            _activatingNotice.Text = SR.GetString("UI_ActivatingOnlineNotice");
            _request = limit.ActivateAtServerAsync(SuperForm.Context, true, null, Completed);

            if (_timer != null)
                _timer.Enabled = true;
        }

        protected internal override void InitializePanel()
        {
            // On the first initialization only a Stop button is visible; later the button reads
            // Cancel and Retry and Go Back are shown as well.
            if (FirstInitialization)
                _cancel = AddBottomButton("UI_Stop", 30);
            else
                _cancel = AddBottomButton("UI_Cancel", 30);
            _cancel.Click += new EventHandler(_cancel_Click);

            _retry = AddBottomButton("UI_Retry");
            _retry.Click += new EventHandler(_retry_Click);
            _retry.Visible = !FirstInitialization;

            _goBack = AddBottomButton("UI_GoBack");
            _goBack.Click += new EventHandler(_goBack_Click);
            _goBack.Visible = !FirstInitialization;

            SuperForm.CancelButton = _cancel;
            SuperForm.AcceptButton = _retry;
        }
        #endregion

        private void Completed(object sender, EventArgs e)
        {
            // A panel with no parent has been removed from the form, so the result is ignored.
            if (Parent == null) return;

            ValidationResult result = _request.GetResult();
            switch (result)
            {
                case ValidationResult.Valid:
                    // Control changes are posted with BeginInvoke so they run on the panel's UI
                    // thread. The Retry and Canceled cases return directly.
                    BeginInvoke(new MethodInvoker(ShowOK));
                    break;

                case ValidationResult.Retry:
                    Return(FormResult.Retry);
                    break;

                case ValidationResult.Canceled:
                    Return(FormResult.Incomplete);
                    break;

                default:
                    BeginInvoke(new MethodInvoker(ShowErrorPanel));
                    break;
            }
        }

        private void ShowOK()
        {
            // The success label, progress bar, Stop button and notice are passed to
            // ShowControlsWithEffects, then every bottom button is replaced by a single OK.
            ShowControlsWithEffects(TriBoolValue.Default, _successLabel, _progressing, _cancel, _activatingNotice);
            ClearBottomControls();
            Button ok = AddBottomButton("UI_OK");
            ok.Click += new EventHandler(ok_Click);
            SuperForm.AcceptButton = ok;

            ok.Select();
        }

        private void ShowErrorPanel()
        {
            // Stop is relabelled Cancel. Switching the bar to Blocks ends the marquee.
            _cancel.Text = SR.GetString("UI_Cancel");
            ShowControlsWithEffects(TriBoolValue.Yes, _errorPanel, _retry, _goBack);
            _retry.Select();
            _progressing.Style = ProgressBarStyle.Blocks;
        }

        private void _retry_Click(object sender, EventArgs e)
        {
            _cancel.Text = SR.GetString("UI_Stop");
            // This undoes ShowErrorPanel, restarts whichever animation is in use, and then starts
            // a new request that replaces _request.
            ShowControlsWithEffects(TriBoolValue.No, _errorPanel, _retry, _goBack);

            if (_timer != null)
                _timer.Enabled = true;
            else
                _progressing.Style = ProgressBarStyle.Marquee;

            StartRequest();
        }

        private void _details_Click(object sender, EventArgs e)
        {
            LicenseEventArgs args = new LicenseEventArgs(Limit.License, _superForm.Context, _superForm.Context.LatestValidationRecord); 
            // Subscribers of OnErrorOccurred get the latest validation record first; if one sets
            // Handled, no error report panel is opened.
            SecureLicenseManager.OnErrorOccurred(args);
            if (args.Handled) return;

            ValidationRecordCollection records = new ValidationRecordCollection(_superForm.Context.LatestValidationRecord);
            ShowPanel(new ErrorReportPanel(null, null, SR.GetString("UI_ErrorsConnectingToServer"), records, true), null);
        }

        private void ok_Click(object sender, EventArgs e)
        {
            Return(FormResult.Success | FormResult.Incomplete);
        }

        private void _cancel_Click(object sender, EventArgs e)
        {
            // A finished request closes the panel with Incomplete. A running one is only
            // cancelled, and the panel stays until Completed acts on the result.
            if (_request.IsComplete)
            {
                Return(FormResult.Incomplete);
                return;
            }
            else
            {
                _request.Cancel();
            }
        }

        private void _timer_Tick(object sender, EventArgs e)
        {
            _progressing.Increment(1);
            // With Maximum 10 and a one-second interval, the bar wraps back to its minimum every
            // ten seconds.
            if (_progressing.Value == _progressing.Maximum) _progressing.Value = _progressing.Minimum;

            // Once the request is complete, the timer stops and the bar is reset.
            if (_request.IsComplete)
            {
                _timer.Enabled = false;
                _progressing.Value = _progressing.Minimum;
            }
        }

        private void _goBack_Click(object sender, EventArgs e)
        {
            Return(FormResult.Incomplete);
        }

        protected internal override void PanelShown(bool safeToChange)
        {
            base.PanelShown(safeToChange);
            // The request starts only on the first showing and only when safeToChange is true;
            // later showings wait for Retry.
            if (_firstInitialization)
            {
                if (safeToChange)
                    StartRequest();
            }
        }
    }
}
