using System;
using System.Drawing;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Text;
using System.Windows.Forms;

namespace ZaltaVex.Licensing.v3
{
	/// <summary>
	/// Deactivates the license's activation limits in two rounds, a permission check and then a
	/// commit, while a progress bar runs, and then replaces the bar with a result panel whose OK
	/// button closes the dialog with a code that depends on whether any task failed.
	/// </summary>
	internal class DeactivationPanel : LicensePanel
	{
		/// <summary>
		/// Created only when the progress bar cannot be switched to marquee style; it then steps
		/// the bar by hand every 500 ms.
		/// </summary>
		private Timer _pintTimer;
		private ShadowLabel _deactivatingNotice;
		private ProgressBar _progressing;
		private SkinnedPanel _completePanel;
		private ShadowLabel _completeNotice;
		private BufferedPictureBox _completeIcon;
		private SkinnedButton _details;
		/// <summary>
		/// Round now running; when all tasks of a round have reported back, this decides whether
		/// the commit round starts or the completion panel is shown.
		/// </summary>
		private DeactivationPhase _phase;
		private SecureLicense _license;
		/// <summary>
		/// One slot per pending task, sized to the number of activation limits; a callback nulls
		/// its own slot, and the round is finished once every slot is null. Limits that get no task
		/// leave a null slot, which counts as finished.
		/// </summary>
		private DeactivationTask[] _results;
		/// <summary>
		/// Set when any task in either round is not valid, and never cleared.
		/// </summary>
		private bool _failed;

		public DeactivationPanel(SecureLicense license) : base(null)
		{
			_license = license;
			InitializeComponent();
			
			// If marquee style cannot be set, the timer set up in the catch animates the bar
			// instead.
			try
			{
				_progressing.Style = ProgressBarStyle.Marquee;
			}
			catch
			{
				_pintTimer = new Timer();
				_pintTimer.Interval = 500;
				_pintTimer.Tick += new EventHandler(PintProgress);
			}
		}

		protected override void Dispose(bool disposing)
		{
			base.Dispose(disposing);
		}

		#region Component Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this._deactivatingNotice = new ShadowLabel();
			this._progressing = new System.Windows.Forms.ProgressBar();
			this._completePanel = new SkinnedPanel();
			this._details = new SkinnedButton();
			this._completeNotice = new ShadowLabel();
			this._completeIcon = new BufferedPictureBox();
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
			this._deactivatingNotice.BackColorKeys = null;
			this._deactivatingNotice.UseSkin = true;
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
			this._completePanel.UseGradient = true;
			this._completePanel.Size = new System.Drawing.Size(465, 165);
			this._completePanel.TabIndex = 9;
			this._completePanel.Visible = false;
			this._completePanel.BackColor = System.Drawing.Color.Transparent;
			// 
			// _details
			// 
			this._details.Location = new System.Drawing.Point(346, 117);
			this._details.Name = "_details";
			this._details.Size = new System.Drawing.Size(100, 25);
			this._details.TabIndex = 5;
			this._details.Text = "&Details...";
			this._details.Visible = false;
			this._details.Click += new System.EventHandler(this.DetailsClick);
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
			this._completeNotice.ForeColorKeys = new string[] { "GlassPanelText" };
			this._completeNotice.BackColorKeys = null;
			this._completeNotice.UseSkin = true;
			// 
			// _completeIcon
			// 
			this._completeIcon.BackColor = System.Drawing.Color.Transparent;
			this._completeIcon.Location = new System.Drawing.Point(16, 16);
			this._completeIcon.Name = "_completeIcon";
			this._completeIcon.TransparentHitTests = false;
			this._completeIcon.Size = new System.Drawing.Size(48, 48);
			this._completeIcon.TabIndex = 0;
			this._completeIcon.TabStop = false;
			// 
			// DeactivationPanel
			// 
			this.Controls.Add(this._completePanel);
			this.Controls.Add(this._deactivatingNotice);
			this.Controls.Add(this._progressing);
			this.Name = "DoDeactivationPanel";
			this._completePanel.ResumeLayout(false);
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		#endregion

		public SecureLicense License
		{
			get { return _license; }
		}

		protected internal override void OnVisibilityChanged(PageArgs args)
		{
			base.OnVisibilityChanged(args);
			_completeIcon.Image = ImageResources.LazyImage02;
		}

		protected internal override void OnShown()
		{
			if (IsActive && _pintTimer != null)
				_pintTimer.Enabled = true;
			if (_failed)
			{
				Button btn = FindButton("UI_OK");
				btn.Click += new EventHandler(OKClick);
			}
		}

		protected internal override void OnActivationChanged(bool wasChanged)
		{
			base.OnActivationChanged(wasChanged);

			if (IsActive)
			{
				if (wasChanged)
				{
					// With no activation limits there is nothing to deactivate, so the panel
					// closes with OK at once.
					Limit[] limits = _license.Limits.GetRecursiveEntries(typeof(ActivationLimit), true);
					if (limits == null || limits.Length == 0)
					{
						PerformAction(DialogResultCode.OK);
						return;
					}

					_results = new DeactivationTask[limits.Length];
					int index = 0;
					// LicensePrepared takes the same lock, so callbacks from other threads wait
					// until all tasks are stored and none sees a half-filled array as a finished
					// round.
					lock (this)
					{
						_phase = DeactivationPhase.CheckPermission;
						foreach (ActivationLimit limit in limits)
						{
							// A limit that is verify-only and does not verify activations gets no
							// task, so its slot stays null.
							if (!limit.VerifyOnly || limit.VerifyActivations)
								_results[index++] = limit.TryDeactivate(act.Context, true, DeactivationPhase.CheckPermission, new EventHandler(LicensePrepared));
						}
					}
				}
			}
		}

		/// <summary>
		/// Adds one centered details label per limit, tagged with the limit so a second call for
		/// the same limit does nothing; the panel grows by 29, the 21 px label plus an 8 px gap.
		/// </summary>
		private void AddIncludeKey(ActivationLimit license)
		{
			foreach (Control ctrl in _completePanel.Controls)
			{
				if ((ctrl.Tag as Limit) == license)
					return;
			}
			int topPos = _completeNotice.Bottom + 8;
			string text = act.Context.GetDetailsString(license);
			ShadowLabel lb = new ShadowLabel();
			lb.Font = new Font("Lucida Console", 12, FontStyle.Regular);
			lb.ForeColor = GetForeColor(Color.Black, "GlassPanelHighlightText", new string[] { "GlassPanelText" });
			lb.SetBounds(16, topPos, 433, 21);
			lb.BackColor = Color.Transparent;
			lb.Text = text;
			lb.TextAlign = ContentAlignment.MiddleCenter;
			lb.Tag = license;
			topPos = lb.Bottom + 8;
			_completePanel.Controls.Add(lb);
			_completePanel.Height += 29;
		}

		private void LicensePrepared(object sender, EventArgs e)
		{
			DeactivationTask result = sender as DeactivationTask;
			if (result.GetValidity() != ValidationResult.Valid)
				_failed = true;
			bool complete = true;
			bool found = false;
			lock (this)
			{
				// Example with three tasks: the first callback nulls its slot but two slots are
				// still set, so complete stays false; the third callback finds the others already
				// null and completes the round.
				for (int i = 0; i < _results.Length; i++)
				{
					if (_results[i] == result)
					{
						_results[i] = null;
						found = true;
					}
					else if (_results[i] != null)
						complete = false;
				}
			}
			// A task that is no longer in the array has already been handled, so its callback is
			// ignored.
			if (!found)
				return;
			if (complete)
			{
				if (_phase == DeactivationPhase.CheckPermission)
				{
					// A failure in the check round stops before any commit; Invoke runs the UI
					// update on the control's thread, since callbacks may come from another
					// thread.
					if (_failed)
						this.Invoke(new MethodInvoker(this.ShowFailure));
					else
					{
						_phase = DeactivationPhase.Commit;
						
						// The commit round refills _results from index 0 with the same filter, so
						// it uses the same slots as the check round.
						Limit[] limits = _license.Limits.GetRecursiveEntries(typeof(ActivationLimit), true);
						int index = 0;
						foreach (ActivationLimit limit in limits)
						{
							if (!limit.VerifyOnly || limit.VerifyActivations)
								_results[index++] = limit.TryDeactivate(act.Context, true, _phase, new EventHandler(LicensePrepared));
						}
					}
				}
				else
					this.Invoke(new MethodInvoker(this.ShowComplete));
			}
		}

		private void PintProgress(object sender, EventArgs e)
		{
			// Cycles the value from 0 up to Maximum (10), then wraps back to Minimum.
			_progressing.Increment(1);
			if (_progressing.Value >= _progressing.Maximum)
				_progressing.Value = _progressing.Minimum;
		}

		private void ShowFailure()
		{
			_completeNotice.Text = StringResources.GetString("UI_DeactivationFailedNotice", new object[0]);
			_completeIcon.Image = ImageResources.LazyImage01;
			// Centers the result panel vertically in the parent and puts Details 24 px above the
			// panel's bottom edge.
			_completePanel.Top = (Parent.Height - _completePanel.Height)/2;
			_details.Top = _completePanel.Height - _details.Height - 24;
			TriBool value = TriBoolValue.Default;
			SetVisible(value, new Control[] { _completePanel, _progressing, _deactivatingNotice, _details });
			UpdateButtons();
			Button btn = FindButton("UI_OK");
			btn.Click += new EventHandler(OKClick);
		}

		private void ShowComplete()
		{
			_completePanel.Top = (Parent.Height - _completePanel.Height)/2;
			// Details labels are added only for limits that verify activations.
			Limit[] limits = _license.Limits.GetRecursiveEntries(typeof(ActivationLimit), true);
			foreach (ActivationLimit limit in limits)
			{
				if (limit.VerifyActivations)
					AddIncludeKey(limit);
			}
			TriBool value = TriBoolValue.Default;
			SetVisible(value, new Control[] { _completePanel, _progressing, _deactivatingNotice });
			UpdateButtons();
			Button btn1 = FindButton("UI_OK");
			btn1.Click += new EventHandler(OKClick);
			// Makes OK the accept button and gives it focus, so Enter closes the panel.
			Operation.AcceptButton = btn1;
			btn1.Select();
			Button btn2 = FindButton("UI_CopyToClipboard");
			btn2.Click += new EventHandler(CopyClick);
		}

		/// <summary>
		/// Copies the details of each activation limit, one per line; any exception is reported
		/// instead of thrown.
		/// </summary>
		private void CopyClick(object sender, EventArgs e)
		{
			try
			{
				StringBuilder text = new StringBuilder();
				foreach (ActivationLimit limit in _license.Limits.GetRecursiveEntries(typeof(ActivationLimit), true))
				{
					text.Append(act.Context.GetDetailsString(limit));
					text.Append(Environment.NewLine);
				}
				
				ClipboardHelper.SetDataObject(DataFormats.Text, text.ToString());
				ShowMessage("UI_DetailsCopied", "UI_DetailsCopiedTitle", MessageBoxButtons.OK, MessageBoxIcon.Information);
			}
			catch (Exception ex)
			{
				ErrorReporter.Report(ex);
			}
		}

		void OKClick(object sender, EventArgs e)
		{
			// A failed run returns the Back and Cancel flags combined; otherwise OK.
			PerformAction(_failed ? DialogResultCode.Back | DialogResultCode.Cancel : DialogResultCode.OK);
		}

		private void DetailsClick(object sender, EventArgs e)
		{
			DetailsReport keyForm = new DetailsReport(act.Context.LicenseKey, act.Context, act.Context.MainRecord);
			LicenseRegistrar.ShowDialog(keyForm);
			// If the report is not accepted, the current notice and main record are shown in a
			// message panel, whose handler then goes back with Back and Cancel.
			if (!keyForm.Accepted)
			{
				string message = _completeNotice.Text;
				this.ShowMessagePanel(new ErrorDialogInfo(null, null, message, new ValidationRecordCollection(new ValidationRecord[] { act.Context.MainRecord }), true), new ValidationHandler(this.Back));
			}
		}

		private void Back(DialogResultCode newResults)
		{
			PerformAction(DialogResultCode.Back | DialogResultCode.Cancel);
		}
	}
}
