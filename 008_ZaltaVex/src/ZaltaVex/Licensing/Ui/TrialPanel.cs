/*
 * Shows the trial screen of a split licensing form: a picture or product text on the body side,
 * and on the side a list of extendable limits with labels and progress bars. The host calls
 * LoadPanel to fill images and text, then InitializePanel to add the bottom buttons, start the
 * optional continue-delay countdown and build the status list. The countdown value is kept in the
 * form context under "TrialDelay", so a rebuilt panel resumes the count. Each button ends up in
 * TryTrial, RegisterLicense, ShowExtensionDialog or ShowMoreInfo, which either return a FormResult
 * to the host or open another panel.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

namespace ZaltaVex.Licensing.v3
{
    using System.Windows.Forms.VisualStyles;

    /// <summary>
    /// Display a demonstration or trial version of the program, shows a countdown to the end of the trial period and
    /// shows an optional nag screen
    /// </summary>
    internal class TrialPanel : SplitPanel
    {
        /// <summary>
        /// Fills the body panel. LoadPanel hides it when no bitmap resource produced an image.
        /// </summary>
        private BufferedPictureBox _trialImage;
        private ShadowLabel _productLabel;
        private ShadowLabel _companyLabel;
        private ShadowLabel _versionLabel;
        /// <summary>
        /// Opens the extension dialog. Visible only when some extendable limit reports CanExtend
        /// and the limit does not hide the button.
        /// </summary>
        private SkinnedButton _extend;
        /// <summary>
        /// Holds the labels and progress bars that InitializePanel rebuilds for each extendable
        /// limit.
        /// </summary>
        private BufferedPanel _statusPanel;
        private ShadowLabel _warningLabel;
        private SkinnedButton _trial;
        /// <summary>
        /// Created on the first InitializePanel that needs a delay, then reused. It ticks once per
        /// second and is disposed with the panel.
        /// </summary>
        private System.Windows.Forms.Timer _trialTimer;
        /// <summary>
        /// Remaining ticks of the continue delay. The tick handler decrements it and mirrors it
        /// into the context so the count survives the panel being rebuilt.
        /// </summary>
        private int _daysLeft;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="limit">The limit for which the panel is being shown</param>
        public TrialPanel(TrialLimit limit) : base(limit)
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Dispose of all subordinate components
        /// </summary>
        /// <param name="disposing">Whether or not the components are getting disposed, as opposed to finalized</param>
        protected override void Dispose(bool disposing)
        {
            //Dispose of the trial timer if it exists
            if (_trialTimer != null)
            {
                // The timer is not a child control, so the base dispose would not release it.
                _trialTimer.Dispose();
            }
            //Perform the default
            base.Dispose(disposing);
        }

        /// <summary>
        /// Setup user interface
        /// </summary>
        private void InitializeComponent()
        {
            DropShadow d = new DropShadow();
            DropShadow w = new DropShadow();
            this._trialImage = new ZaltaVex.Licensing.v3.BufferedPictureBox();
            this._productLabel = new ZaltaVex.Licensing.v3.ShadowLabel();
            this._extend = new ZaltaVex.Licensing.v3.SkinnedButton();
            this._companyLabel = new ZaltaVex.Licensing.v3.ShadowLabel();
            this._versionLabel = new ZaltaVex.Licensing.v3.ShadowLabel();
            this._statusPanel = new ZaltaVex.Licensing.v3.BufferedPanel();
            this._warningLabel = new ZaltaVex.Licensing.v3.ShadowLabel();
            SidePanel.SuspendLayout();
            BodyPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // SidePanel
            //
            SidePanel.Controls.Add(_statusPanel);
            SidePanel.Controls.Add(_extend);
            SidePanel.Location = new System.Drawing.Point(0, 0);
            SidePanel.Size = new Size(170, 421);
            this.SidePanel.Controls.SetChildIndex(this._extend, 0);
            this.SidePanel.Controls.SetChildIndex(this._statusPanel, 0);
            // 
            // BodyPanel
            // 
            BodyPanel.Controls.Add(_warningLabel);
            BodyPanel.Controls.Add(_versionLabel);
            BodyPanel.Controls.Add(_companyLabel);
            BodyPanel.Controls.Add(_productLabel);
            BodyPanel.Controls.Add(_trialImage);
            BodyPanel.Location = new System.Drawing.Point(170, 0);
            BodyPanel.Size = new Size(514, 421);
            // 
            // _trialImage
            // 
            this._trialImage.BackColor = System.Drawing.Color.Transparent;
            this._trialImage.Dock = System.Windows.Forms.DockStyle.Fill;
            this._trialImage.Location = new System.Drawing.Point(0, 0);
            this._trialImage.Name = "_trialImage";
            this._trialImage.Size = new System.Drawing.Size(514, 421);
            this._trialImage.SizeMode = System.Windows.Forms.PictureBoxSizeMode.CenterImage;
            this._trialImage.TabIndex = 0;
            this._trialImage.TabStop = false;
            // 
            // _productLabel
            // 
            this._productLabel.BackColor = System.Drawing.Color.Transparent;
            this._productLabel.Cursor = System.Windows.Forms.Cursors.Default;
            d.Size = 8;
            this._productLabel.DropShadow = d;
            this._productLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 18F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this._productLabel.Location = new System.Drawing.Point(40, 48);
            this._productLabel.Name = "_productLabel";
            this._productLabel.Size = new System.Drawing.Size(452, 87);
            this._productLabel.TabIndex = 1;
            this._productLabel.Text = "Product Title";
            this._productLabel.TextAlign = System.Drawing.ContentAlignment.BottomLeft;
            // 
            // _extend
            // 
            this._extend.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;
            this._extend.Location = new System.Drawing.Point(20, 364);
            this._extend.Name = "_extend";
            this._extend.Size = new System.Drawing.Size(130, 23);
            this._extend.TabIndex = 3;
            this._extend.Text = "#UI_EnterExtensionCode";
            this._extend.Click += new System.EventHandler(this._extend_Click);
            // 
            // _companyLabel
            // 
            this._companyLabel.BackColor = System.Drawing.Color.Transparent;
            this._companyLabel.Cursor = System.Windows.Forms.Cursors.Default;
            this._companyLabel.Location = new System.Drawing.Point(195, 135);
            this._companyLabel.Name = "_companyLabel";
            this._companyLabel.Size = new System.Drawing.Size(184, 39);
            this._companyLabel.TabIndex = 3;
            this._companyLabel.Text = "Company";
            this._companyLabel.TextAlign = System.Drawing.ContentAlignment.BottomLeft;
            // 
            // _versionLabel
            // 
            this._versionLabel.BackColor = System.Drawing.Color.Transparent;
            this._versionLabel.Cursor = System.Windows.Forms.Cursors.Default;
            this._versionLabel.Location = new System.Drawing.Point(195, 174);
            this._versionLabel.Name = "_versionLabel";
            this._versionLabel.Size = new System.Drawing.Size(184, 23);
            this._versionLabel.TabIndex = 4;
            this._versionLabel.Text = "3.0 R24";
            // 
            // _statusPanel
            // 
            this._statusPanel.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom
            | System.Windows.Forms.AnchorStyles.Left;
            this._statusPanel.BackColor = System.Drawing.Color.Transparent;
            this._statusPanel.Location = new System.Drawing.Point(20, 141);
            this._statusPanel.Name = "_statusPanel";
            this._statusPanel.Size = new System.Drawing.Size(130, 217);
            this._statusPanel.TabIndex = 4;
            // 
            // _warningLabel
            // 
            this._warningLabel.BackColor = System.Drawing.Color.Transparent;
            this._warningLabel.Cursor = System.Windows.Forms.Cursors.Default;
            w.Visible = false;
            this._warningLabel.DropShadow = w;
            this._warningLabel.Location = new System.Drawing.Point(19, 321);
            this._warningLabel.Name = "_warningLabel";
            this._warningLabel.Size = new System.Drawing.Size(482, 84);
            this._warningLabel.TabIndex = 4;
            this._warningLabel.Text = "#UI_CopyrightWarning";
            this._warningLabel.TextAlign = System.Drawing.ContentAlignment.BottomLeft;
            // 
            // TrialPanel
            // 
            this.Name = "TrialPanel";
            SidePanel.ResumeLayout(false);
            BodyPanel.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        /// <summary>
        /// Setup images and labels
        /// </summary>
        /// <param name="context">The activation context.</param>
        protected internal override void LoadPanel(SecureLicenseContext context)
        {
            // The base load runs first so the shared logo and form state exist before the
            // trial-specific resources replace them.
            base.LoadPanel(context);
            TrialLimit limit = (TrialLimit)this.Limit;
            if(limit.LogoResource != null)
            {
                this.Logo = Toolbox.LoadImage(limit.LogoResource);
            }
            if(limit.BitmapResource != null)
            {
                // Only reached when a bitmap resource is set. The current image is passed along
                // with the newly loaded one to the form's scaling helper.
                this._trialImage.Image = this.SuperForm.GetScaledImage(Toolbox.LoadImage(limit.BitmapResource), this._trialImage.Image);
            }
            // With no image, the text labels take its place and show product, company and assembly
            // version from the context.
            if (this._trialImage.Image == null)
            {
                this._trialImage.Visible = false;
                this._productLabel.Text = context.SupportInfo.Product;
                if (context.SupportInfo.Company != null)
                {
                    this._companyLabel.Text = context.SupportInfo.Company;
                }
                else
                {
                    this._companyLabel.Visible = false;
                }
                this._versionLabel.Text = string.Format("{0}: {1}", SR.GetString("UI_Version"), context.LicensedType.Assembly.GetName().Version);
            }
            else
            {
                // The image takes the place of all four text labels, so they are hidden to keep
                // them from drawing over it.
                this._productLabel.Visible = false;
                this._companyLabel.Visible = false;
                this._versionLabel.Visible = false;
                this._warningLabel.Visible = false;
            }
        }

        /// <summary>
        /// Stops the countdown once the panel leaves its parent. The count already stored in the
        /// context lets a later InitializePanel continue from it.
        /// </summary>
        protected override void OnParentChanged(EventArgs e)
        {
            base.OnParentChanged(e);
            if (this.Parent == null && _trialTimer != null)
                _trialTimer.Stop();
        }

        /// <summary>
        /// Setup buttons and timer
        /// </summary>
        protected internal override void InitializePanel()
        {
            // Cancel doubles as the form's Escape button, and Try as its Enter button.
            var cancel = AddBottomButton("#UI_Cancel", 30);
            cancel.Click += new EventHandler(cancel_Click);
            SuperForm.CancelButton = cancel;
            _trial = this.AddBottomButton("#UI_Try") as SkinnedButton;
            _trial.Click += new EventHandler(_trial_Click);
            SuperForm.AcceptButton = _trial;
            TrialLimit limit = (TrialLimit)this.Limit;
            // Register appears only when the limit asks for it and the license has a
            // RegistrationLimit somewhere among its limits.
            if (limit.ShowRegisterIfAvailable && limit.License.Limits.FindLimitByType(typeof(RegistrationLimit), true) != null)
            {
                var register = AddBottomButton("UI_Register");
                register.Click += new EventHandler(Register_Click);
            }
            // An inactive trial disables Try for good. An active trial with a delay keeps Try
            // disabled and blocks closing until the countdown ends.
            if (!limit.IsTrialActive(SuperForm.Context))
                _trial.Enabled = false;
            else if (limit.ContinueDelay > 0)
            {
                // A value left by an earlier countdown wins over the configured ContinueDelay, so
                // reopening the panel does not restart the wait.
                object delay = SuperForm.Context.Items["TrialDelay"];
                if (delay == null)
                    delay = limit.ContinueDelay;
                if (_trialTimer == null)
                {
                    _trialTimer = new System.Windows.Forms.Timer();
                    _trialTimer.Tick += new EventHandler(_trialTimer_Tick);
                }
                _trialTimer.Interval = 1000;
                _daysLeft = (int)delay;
                _trialTimer.Start();
                _trial.Enabled = false;
                CanClose = false;
            }
            if (limit.PurchaseUrl != null)
            {
                var buy = AddBottomButton("UI_BuyNow");
                buy.Click += new EventHandler(buy_Click);
            }
            if (limit.InfoResource != null)
            {
                var info = AddBottomButton("UI_MoreInfo");
                info.Click += new EventHandler(moreInfo_Click);
            }
            //Iterate through the extendable limits and display UI for them
            bool extendable = false;
            int top = 0;
            // The list is cleared and rebuilt on each call, and top tracks the next free y
            // position inside the status panel.
            this._statusPanel.Controls.Clear();
            var limits = this.Limit.License.Limits.FindExtendableLimits(true);
            if (limits != null)
            {
                foreach (var l in limits)
                {
                    //Calculate the min, max and value of the limiter
                    var extendableLimit = l as IExtendableLimit;
                    int min, max, value;
                    // min, max and value define the progress bar, and display, when not null,
                    // becomes the label above it.
                    extendableLimit.GetUseRange(SuperForm.Context, out min, out max, out value);
                    string display = extendableLimit.GetUseDescription(SuperForm.Context);
                    if (display != null)
                    {
                        var label = new ShadowLabel();
                        label.Width = this._statusPanel.Width;
                        label.Top = top;
                        // Fewer than four limits get taller rows: 40 for labels and 24 for bars.
                        // With four or more, they get 30 and 16 so the list fits in the 217-high
                        // panel.
                        if (limits.Length < 4)
                        {
                            label.Height = 40;
                        }
                        else
                        {
                            label.Height = 30;
                        }
                        label.TextAlign = System.Drawing.ContentAlignment.BottomLeft;
                        label.Text = display;
                        label.BackColor = Color.Transparent;
                        this._statusPanel.Controls.Add(label);
                        // Each row starts 4 pixels below the previous control's bottom edge.
                        top = label.Bottom + 4;
                        label.BringToFront();
                    }
                    // A bar is drawn only for a non-negative value and a positive max.
                    if (value >= 0 && max > 0)
                    {
                        var prog = new System.Windows.Forms.ProgressBar();
                        prog.Width = this._statusPanel.Width;
                        prog.Top = top;
                        if (limits.Length < 4)
                        {
                            prog.Height = 24;
                        }
                        else
                        {
                            prog.Height = 16;
                        }
                        prog.Minimum = 0;
                        // The bar shows what remains. Example: min 0, max 30, value 10 gives
                        // Maximum 30 and Value 20. A value of 35 gives max-value of -5, which
                        // Math.Max raises to 0.
                        prog.Maximum = max - min;
                        prog.Value = Math.Max(max - value, min);
                        prog.Step = 1;
                        prog.Style = ProgressBarStyle.Continuous;
                        this._statusPanel.Controls.Add(prog);
                        top = prog.Bottom + 4;
                        prog.BringToFront();
                    }
                    // One limit that can be extended is enough to show the extend button.
                    extendable |= extendableLimit.CanExtend;
                }
            }
            //Toggle the extend button depending upon whether any of the
            //existing limits can be extended
            this._extend.Visible = extendable && !limit.HideExtendButton;
            // Focus goes to Try so that Enter acts on it once it is enabled.
            _trial.Focus();
        }

        /// <summary>
        /// Show a dialog for licence extension
        /// </summary>
        protected virtual void ShowExtensionDialog()
        {
            // Opening the dialog needs at least one extendable limit. Otherwise the call does
            // nothing.
            var limit = ((TrialLimit)this.Limit);
            var exts = this.Limit.License.Limits.FindExtendableLimits(true);
            if (exts != null && exts.Length > 0)
                this.ShowPanel(new ExtensionPanel(!limit.IsTrialActive(SuperForm.Context), exts), v =>
                {
                    // Only a successful extension re-checks the trial and may enable Try.
                    if (v == FormResult.Success)
                        this._trial.Enabled = ((TrialLimit)this.Limit).IsTrialActive(SuperForm.Context);
                    }
                );
        }

        /// <summary>
        /// Allow the user to see more info either by showing the MoreInfoPanel or by showing
        /// the associated website
        /// </summary>
        protected virtual void ShowMoreInfo()
        {
            // Both paths open an InfoPanel on the InfoResource URL as resolved against the form
            // context.
            var limit = ((TrialLimit)this.Limit);
            if(limit.InfoResource == null)
                return;
            if (limit.InfoResource == null)
            {
                this.ShowPanel(new InfoPanel(Toolbox.ResolveUrl(limit.InfoResource, SuperForm.Context).ToString(), null), null);
                return;
            }
            //Else, just display the website
            this.ShowPanel(new InfoPanel(Toolbox.ResolveUrl(limit.InfoResource, SuperForm.Context).ToString(), null), null);
        }

        /// <summary>
        /// Tell the activation manager to try the product as trial
        /// </summary>
        protected virtual void TryTrial()
        {
            // Clicking Try on an inactive trial does nothing and leaves the panel open.
            if (((TrialLimit)this.Limit).IsTrialActive(SuperForm.Context))
                this.Return(FormResult.Success);
        }

        /// <summary>
        /// Break into the registration panel
        /// </summary>
        protected virtual void RegisterLicense()
        {
            var limit = ((TrialLimit)this.Limit).License.Limits.FindLimitByType(typeof(RegistrationLimit), true) as RegistrationLimit;
            if (limit != null)
            {
                // The registration form runs synchronously. Closed and Success are passed back to
                // the host, and any other result leaves this panel showing.
                FormResult reg = limit.ShowRegistrationForm(SuperForm.Context);
                switch (reg)
                {
                    case FormResult.Closed:
                        this.Return(FormResult.Closed);
                        break;
                    case FormResult.Success:
                        this.Return(FormResult.Success);
                        break;
                }
            }
        }

        /// <summary>
        /// HandleBuyNow is inherited from the base panel.
        /// </summary>
        private void buy_Click(object sender, EventArgs e)
        {
            this.HandleBuyNow();
        }

        private void moreInfo_Click(object sender, EventArgs e)
        {
            this.ShowMoreInfo();
        }

        private void _trial_Click(object sender, EventArgs e)
        {
            this.TryTrial();
        }

        private void _trialTimer_Tick(object sender, EventArgs e)
        {
            // Example: a delay of 3 shows "Try (2)" and then "Try (1)". The third tick reaches 0,
            // stops the timer, restores the plain caption and allows closing again.
            _daysLeft--;
            this.SuperForm.Context.Items["TrialDelay"] = _daysLeft;
            if (_daysLeft > 0)
            {
                this._trial.Text = string.Format("{0} ({1})", SR.GetString("UI_Try"), _daysLeft);
            }
            else
            {
                _trialTimer.Stop();
                // Try is enabled only if the trial is still active when the wait ends.
                this._trial.Enabled = ((TrialLimit)this.Limit).IsTrialActive(SuperForm.Context);
                this._trial.Text = SR.GetString("UI_Try");
                CanClose = true;
            }
        }

        private void cancel_Click(object sender, EventArgs e)
        {
            // Cancel reports Failure to the host, which is not the same as Closed.
            this.Return(FormResult.Failure);
        }

        private void _extend_Click(object sender, EventArgs e)
        {
            this.ShowExtensionDialog();
        }

        private void Register_Click(object sender, EventArgs e)
        {
            this.RegisterLicense();
        }

        /// <summary>
        /// Dim the warning text
        /// </summary>
        protected internal override void UpdateFromTheme()
        {
            base.UpdateFromTheme();
            // Keeps the themed color and sets alpha to 128, so the warning draws at half opacity.
            this._warningLabel.ForeColor = Color.FromArgb(128, this._warningLabel.ForeColor);
        }

        protected internal override void HandleKeyDown(object sender, KeyEventArgs e)
        {
            // F6 runs the same handler as the extend button, whether or not the button is visible.
            // The base handler still sees the key afterward.
            if (e.KeyCode == Keys.F6)
            {
                e.Handled = true;
                _extend_Click(this._extend, EventArgs.Empty);
            }
            base.HandleKeyDown(sender, e);
        }
    }
}
