/*
 * Shows a waiting panel while a license's activation limits are deactivated in two asynchronous
 * rounds, then replaces it with a result panel. PanelShown starts a permission-check request for
 * each eligible ActivationLimit and stores it in the shared _requests array. HandleDeactivate runs
 * as each request finishes: it clears that request's slot under a lock and, once no slot is left,
 * either shows the failure view or starts the commit round, and after the commit round shows
 * confirmation codes. The result views are shown through Invoke. The OK button returns Failure if
 * any request in either round was not Valid.
 */
using System;
using System.Text;
using System.Windows.Forms;
using System.Reflection;
using System.Drawing;

namespace ZaltaVex.Licensing.v3
{
	internal class DoDeactivationPanel : SuperFormPanel
	{
		/// <summary>
		/// Created only when the progress bar rejects the marquee style; it then fakes motion by
		/// stepping the bar every 500 ms.
		/// </summary>
		private Timer _tickTimer;
        private ShadowLabel _deactivatingNotice;
        private ProgressBar _progressing;
		private SkinnedPanel _completePanel;
        private ShadowLabel _completeNotice;
		private BufferedPictureBox _completeIcon;
		private SkinnedButton _details;

		private SecureLicense _license;

		public DoDeactivationPanel(SecureLicense license)
			: base(null)
		{
			_license = license;

			InitializeComponent();

			// If setting the marquee style throws, the fallback timer is created but not started
			// here; InitializePanel enables it.
			try
			{
				_progressing.Style = ProgressBarStyle.Marquee;
			}
			catch
			{
				_tickTimer = new Timer();
				_tickTimer.Interval = 500;
				_tickTimer.Tick += new EventHandler(_tickTimer_Tick);
			}
		}

		protected override void Dispose(bool disposing)
		{
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
            this._deactivatingNotice = new ZaltaVex.Licensing.v3.ShadowLabel();
            this._progressing = new System.Windows.Forms.ProgressBar();
            this._completePanel = new SkinnedPanel();
			this._details = new SkinnedButton();
			this._completeNotice = new ZaltaVex.Licensing.v3.ShadowLabel();
			this._completeIcon = new ZaltaVex.Licensing.v3.BufferedPictureBox();
			this._completePanel.SuspendLayout();
			this.SuspendLayout();
			// 
			// _deactivatingNotice
			// 
			this._deactivatingNotice.AutoSize = true;
			this._deactivatingNotice.BackColor = System.Drawing.Color.Transparent;
			this._deactivatingNotice.Cursor = System.Windows.Forms.Cursors.Default;
			this._deactivatingNotice.Location = new System.Drawing.Point(115, 133);
			this._deactivatingNotice.Name = "_deactivatingNotice";
            this._deactivatingNotice.Size = new System.Drawing.Size(118, 15);
			this._deactivatingNotice.TabIndex = 6;
			this._deactivatingNotice.Text = "#UI_DeactivatingNotice";
			this._deactivatingNotice.Url = null;
			this._deactivatingNotice.UseMediumFont = true;
			// 
			// _progressing
			// 
			this._progressing.Location = new System.Drawing.Point(113, 159);
			this._progressing.Maximum = 10;
			this._progressing.Name = "_progressing";
            this._progressing.Size = new System.Drawing.Size(465, 23);
			this._progressing.TabIndex = 5;
			// 
			// _completePanel
			// 
			this._completePanel.Controls.Add(this._details);
			this._completePanel.Controls.Add(this._completeNotice);
			this._completePanel.Controls.Add(this._completeIcon);
			this._completePanel.Location = new System.Drawing.Point(113, 130);
			this._completePanel.Name = "_completePanel";
			this._completePanel.PaintFakeBackground = true;
            this._completePanel.Size = new System.Drawing.Size(465, 165);
			this._completePanel.TabIndex = 9;
			this._completePanel.Visible = false;
			// 
			// _details
			// 
			this._details.Location = new System.Drawing.Point(346, 117);
			this._details.Name = "_details";
			this._details.Size = new System.Drawing.Size(100, 25);
			this._details.TabIndex = 5;
			this._details.Text = "&Details...";
			this._details.Visible = false;
			this._details.Click += new System.EventHandler(this._details_Click);
			// 
			// _completeNotice
			// 
			this._completeNotice.BackColor = System.Drawing.Color.Transparent;
			this._completeNotice.Cursor = System.Windows.Forms.Cursors.Default;
			this._completeNotice.Location = new System.Drawing.Point(70, 16);
			this._completeNotice.Name = "_completeNotice";
            this._completeNotice.Size = new System.Drawing.Size(376, 78);
			this._completeNotice.TabIndex = 1;
			this._completeNotice.Text = "#UI_DeactivationCompleteNotice";
			this._completeNotice.ThemeColor = new string[] {
        "GlassPanelText"};
			this._completeNotice.Url = null;
			this._completeNotice.UseMediumFont = true;
			// 
			// _completeIcon
			// 
			this._completeIcon.BackColor = System.Drawing.Color.Transparent;
			this._completeIcon.Location = new System.Drawing.Point(16, 16);
			this._completeIcon.Name = "_completeIcon";
			this._completeIcon.OffsetBackgroundImage = false;
			this._completeIcon.Size = new System.Drawing.Size(48, 48);
			this._completeIcon.TabIndex = 0;
			this._completeIcon.TabStop = false;
			// 
			// DoDeactivationPanel
			// 
			this.Controls.Add(this._completePanel);
			this.Controls.Add(this._deactivatingNotice);
			this.Controls.Add(this._progressing);
			this.Name = "DoDeactivationPanel";
			this._completePanel.ResumeLayout(false);
			this.ResumeLayout(false);
			this.PerformLayout();

		}

		public SecureLicense License
		{
			get { return _license; }
		}

		protected internal override void LoadPanel(SecureLicenseContext context)
		{
			base.LoadPanel(context);

			_completeIcon.Image = Images.BigInfo_png;
		}

		/// <summary>
		/// Holds one slot per ActivationLimit found. A finished request sets its slot to null, so
		/// the round is over when every slot is null.
		/// </summary>
		private AsyncValidationRequest[] _requests;
		/// <summary>
		/// Set by any non-Valid result in either round and never cleared.
		/// </summary>
		private bool _hasErrors;

		private DeactivationPhase _phase = DeactivationPhase.CheckPermission;

		protected internal override void InitializePanel()
		{
			if (_firstInitialization)
			{
				if (_tickTimer != null)
					_tickTimer.Enabled = true;
			}

			// Lets a panel that is initialized again after a failure keep its OK button.
			if (_hasErrors)
			{
				Button b = AddBottomButton("UI_OK");
				b.Click += new EventHandler(_ok_Click);
			}
		}

		protected internal override void PanelShown(bool safeToChange)
		{
			base.PanelShown (safeToChange);

			if (_firstInitialization && safeToChange)
			{
				Limit[] limits = _license.Limits.FindLimitsByType(typeof(ActivationLimit), true);
				// With no activation limits there is nothing to deactivate, so the panel returns
				// Success at once.
				if (limits == null || limits.Length == 0)
				{
					Return(FormResult.Success);
					return;
				}

				_requests = new AsyncValidationRequest[limits.Length];

                int reqIndex = 0;
                // HandleDeactivate takes the same lock, so a callback on another thread waits
                // until every request of this round is stored.
                lock (this)
                {
                    _phase = DeactivationPhase.CheckPermission;
                    // Limits that are activated but cannot be deactivated are skipped. Because
                    // reqIndex only advances on a stored request, their empty slots gather at the
                    // end: with 3 limits and the middle one skipped, the array is [r0, r2, null].
                    foreach (ActivationLimit l in limits)
                        if (l.HasActivated && !l.CanDeactivate)
                            continue;
                        else
                            _requests[reqIndex++] = l.DeactivateAsync(_superForm.Context, true, DeactivationPhase.CheckPermission, new EventHandler(HandleDeactivate));
                }
			}
		}


		/// <summary>
		/// Adds one label showing a limit's confirmation code, tagged with that limit. An existing
		/// label with the same tag makes the call return early, so no code is listed twice.
		/// </summary>
		private void AddConfirmationCode(ActivationLimit limit)
		{
			foreach (Control c in _completePanel.Controls)
				if (c.Tag as Limit == limit)
					return;

			int top = _completeNotice.Bottom + 8;

            string code = _superForm.Context.MakeDeactivationConfirmationCode(limit);
            
            ShadowLabel p = new ShadowLabel();
			p.Font = new Font("Lucida Console", 12, FontStyle.Regular);
			p.ForeColor = GetThemeColor(Color.Black, "GlassPanelHighlightText", "GlassPanelText");
			p.SetBounds(16, top, 433, 21);
			p.BackColor = Color.Transparent;
			p.Text = code;
			p.TextAlign = ContentAlignment.MiddleCenter;
			p.Tag = limit;

			top = p.Bottom + 8;

			_completePanel.Controls.Add(p);
			// 29 is the 21 px label height plus the 8 px gap above it.
			_completePanel.Height += 29;
		}

		private void HandleDeactivate(object sender, EventArgs e)
		{
			AsyncValidationRequest request = sender as AsyncValidationRequest;

			if (request.GetResult() != ValidationResult.Valid)
				_hasErrors = true;

			bool complete = true;
			bool foundRequest = false;

			lock (this)
			{
				// Clears the slot of the finished request; any other slot that is still set means
				// the round is not done.
				for (int i = 0; i < _requests.Length; i++)
				{
					if (_requests[i] == request)
					{
						_requests[i] = null;
						foundRequest = true;
					}
					else if (_requests[i] != null)
						complete = false;
				}
			}

			// A request that is not in the array is ignored.
			if (!foundRequest)
				return;

			if (complete)
			{
				// A failed permission round never reaches the commit round; the failure view is
				// shown instead. After a successful commit round, the success view is shown.
				if (_phase == DeactivationPhase.CheckPermission)
				{
					if (_hasErrors)
					{
						Invoke((MethodInvoker)ShowFailed);
						return;
					}
					else
					{
						// The commit round reuses the same array, re-querying the limits with the
						// same skip rule.
						_phase = DeactivationPhase.Commit;

						Limit[] limits = _license.Limits.FindLimitsByType(typeof(ActivationLimit), true);
        
						int reqIndex = 0;

						foreach (ActivationLimit l in limits)
							if (l.HasActivated && !l.CanDeactivate)
								continue;
							else
							    _requests[reqIndex++] = l.DeactivateAsync(_superForm.Context, true, _phase, new EventHandler(HandleDeactivate));
					}
				}
				else
					Invoke((MethodInvoker)ShowOK);
			}
		}

		private void _tickTimer_Tick(object sender, EventArgs e)
		{
			_progressing.Increment(1);

			// Wraps to Minimum at Maximum (10), so one sweep takes about 5 seconds at 500 ms per
			// step.
			if (_progressing.Value >= _progressing.Maximum)
				_progressing.Value = _progressing.Minimum;
		}

		private void ShowFailed()
		{
			_completeNotice.Text = SR.GetString("UI_DeactivationFailedNotice");
			_completeIcon.Image = Images.BigError_png;
			// Centres the result panel vertically in the parent.
			_completePanel.Top = (Parent.Height - _completePanel.Height) / 2;
			// Places the Details button 24 px above the panel's bottom edge: 165 − 25 − 24 = 116.
			_details.Top = _completePanel.Height - _details.Height - 24;

			ShowControlsWithEffects((TriBool)TriBoolValue.Default, _completePanel, _progressing, _deactivatingNotice, _details);

			ClearBottomControls();
			Button b = AddBottomButton("UI_OK");
			b.Click += new EventHandler(_ok_Click);
		}

		private void ShowOK()
		{
			_completePanel.Top = (Parent.Height - _completePanel.Height) / 2;

			Limit[] limits = _license.Limits.FindLimitsByType(typeof(ActivationLimit), true);

			// Only limits that can be deactivated get a confirmation code label.
			foreach (ActivationLimit l in limits)
				if (!l.CanDeactivate) // Don't bother listing the licenses that will survive
					continue;

				else
				    AddConfirmationCode(l);

			ShowControlsWithEffects((TriBool)TriBoolValue.Default, _completePanel, _progressing, _deactivatingNotice);
	
			ClearBottomControls();
			Button ok = AddBottomButton("UI_OK");
			ok.Click += new EventHandler(_ok_Click);
			SuperForm.AcceptButton = ok;
			ok.Select();


			Button copy = AddBottomButton("UI_CopyToClipboard");
			copy.Click += new EventHandler(btn_Click);
		}


		/// <summary>
		/// Copies one confirmation code per line for every ActivationLimit, without the
		/// CanDeactivate filter used by ShowOK. Any exception is shown in a message box.
		/// </summary>
		private void btn_Click(object sender, EventArgs e)
		{
			try
			{
				StringBuilder sb = new StringBuilder();

				Limit[] limits = _license.Limits.FindLimitsByType(typeof(ActivationLimit), true);

				foreach (ActivationLimit l in limits)
				{
                    sb.Append(_superForm.Context.MakeDeactivationConfirmationCode(l));
					sb.Append(Environment.NewLine);
				}

				SharedToolbox.SetClipboard(DataFormats.Text, sb.ToString());

				ShowMessageBox("UI_DetailsCopied", "UI_DetailsCopiedTitle", MessageBoxButtons.OK, MessageBoxIcon.Information);
			}
			catch (Exception x)
			{
				MessageBoxEx.ShowException(x);
			}
		}

		private void _ok_Click(object sender, EventArgs e)
		{
			Return(_hasErrors ? FormResult.Failure : FormResult.Success);
		}

		private void _details_Click(object sender, EventArgs e)
		{
			// Error handlers get the first chance. If one marks the event Handled, no report panel
			// opens.
			LicenseEventArgs evt = new LicenseEventArgs(_superForm.Context.ValidatingLicense, _superForm.Context, _superForm.Context.LatestValidationRecord);

			SecureLicenseManager.OnErrorOccurred(evt);

			if (evt.Handled)
				return;

			ShowPanel(new ErrorReportPanel(null, null, _completeNotice.Text, new ValidationRecordCollection(_superForm.Context.LatestValidationRecord), true), new PanelResultHandler(HandleDetails));
		}

		/// <summary>
		/// Whatever the report panel returns, this panel returns Failure.
		/// </summary>
		private void HandleDetails(FormResult result)
		{
			Return(FormResult.Failure);
		}
	}
}
