/*
 * Provides the themed content panels shown inside a SuperForm, plus a split variant with a side
 * column for an icon or logo. A panel reaches its host through _superForm, and most helpers
 * forward to it, so the field must be assigned before those helpers run. A theme change flows from
 * OnThemeChanged through UpdateFromTheme, which recolors nested controls, then raises ThemeChanged
 * and repaints. SplitPanel's body panel repaints its parent's background, shifted by its own
 * offset, so the backdrop runs unbroken behind the body.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace ZaltaVex.Licensing.v3
{
    internal class SuperFormPanel : UserControl
    {
        /// <summary>
        /// Raised only after UpdateFromTheme has recolored the panel, so handlers see the new theme
        /// already applied.
        /// </summary>
        public event EventHandler ThemeChanged;

        /// <summary>
        /// Set by ShowPanel on the panel that opens another panel, not on the panel being shown;
        /// nothing in this class reads these two fields.
        /// </summary>
        internal PanelResultHandler _callBack;
        internal bool _skipPopOnSuccess;

        /// <summary>
        /// Marshals to the UI thread with a synchronous Invoke, so the caller blocks until the
        /// theme is applied and the panel is invalidated.
        /// </summary>
        protected internal virtual void OnThemeChanged(EventArgs e)
        {
            if (this.InvokeRequired)
            {
                this.Invoke((EventHandler)FireOnThemeChanged, this, e);
            }
            else
            {
                FireOnThemeChanged(this, e);
            }
        }

        /// <summary>
        /// The order is fixed: colors are updated first, then listeners are told, then
        /// Invalidate(true) repaints the panel and all of its children.
        /// </summary>
        private void FireOnThemeChanged(object sender, EventArgs e)
        {
            this.UpdateFromTheme();
            if (this.ThemeChanged != null)
            {
                this.ThemeChanged(this, e);
            }
            this.Invalidate(true);
        }

        /// <summary>
        /// Null until assigned from outside. UpdateFromTheme and GetThemeColor tolerate null, but
        /// the bottom-bar, header, navigation and dialog helpers dereference it directly.
        /// </summary>
        internal SuperForm _superForm;
        /// <summary>
        /// Starts true; nothing in this class clears it.
        /// </summary>
        internal bool _firstInitialization = true;

        private Limit _limit;
        private bool _keepSupportVisible;

        private bool _canClose = true;

        #region Constructors
        /// <summary>
        /// UserPaint, AllPaintingInWmPaint and double buffering together mean OnPaint draws the
        /// whole surface, background included, in one buffered pass. The 684x421 size and padding
        /// of 8 are defaults; SplitPanel resets the padding to 0.
        /// </summary>
        protected SuperFormPanel(Limit limit)
        {
            _limit = limit;
            this.SetStyle(ControlStyles.ContainerControl | ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            this.Size = new Size(684, 421);
            this.BackColor = SuperFormTheme.DefaultBaseColor;
            this.DockPadding.All = 8;

            this.SetStyle(ControlStyles.SupportsTransparentBackColor, false);
            this.BackgroundImageLayout = ImageLayout.None;
        }

        /// <summary>
        /// Gives design-time tooling a parameterless constructor; the panel then has no Limit.
        /// </summary>
        private SuperFormPanel() : this(null)
        {
        }
        #endregion

        #region Properties
        public SuperForm SuperForm
        {
            get { return _superForm; }
        }

        public Limit Limit
        {
            get { return _limit; }
        }

        public virtual bool KeepSupportVisible
        {
            get { return _keepSupportVisible; }
            // The value is forwarded to the host only when one is attached; a value set earlier is
            // stored here but not pushed to a host attached later.
            set
            {
                _keepSupportVisible = value;
                if (_superForm != null) _superForm.KeepSupportVisible(value);
            }
        }

        public bool FirstInitialization
        {
            get { return _firstInitialization; }
        }

        public bool CanClose
        {
            get { return _canClose; }
            set { _canClose = value; }
        }
        #endregion

        #region Painting
        /// <summary>
        /// All drawing goes through PaintPanelBackground so that SplitBufferedPanel can reuse
        /// exactly the same routine.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            PaintPanelBackground(e);
        }

        /// <summary>
        /// base.OnPaintBackground fills BackColor and base.OnPaint raises the Paint event; the
        /// themed image or the fallback glow is drawn on top of both.
        /// </summary>
        internal void PaintPanelBackground(PaintEventArgs e)
        {
            base.OnPaintBackground(e);
            base.OnPaint(e);

            Image image = null;
            if (_superForm != null && _superForm.Theme != null)
                image = _superForm.GetScaledImage(_superForm.Theme.Images["Panel", "Base"], null);

            if (image != null)
            {
                // The source rectangle starts at the parent's location (or this panel's own
                // location when there is no parent), so the panel shows the slice of the themed
                // image lying under it.
                Point location = (this.Parent == null ? this.Location : this.Parent.Location);
                e.Graphics.DrawImage(image, 0, 0, new Rectangle(location.X, location.Y, this.Width, this.Height), GraphicsUnit.Pixel);
            }
            else
            {
                // The ellipse is anchored off the lower-right corner. For a 684x421 panel it spans
                // (284,121) to (984,721), so only its upper-left quarter is visible as a glow
                // fading to transparent at the edge.
                Rectangle r = new Rectangle(this.Width - 400, this.Height - 300, 700, 600);
                using (System.Drawing.Drawing2D.GraphicsPath gp = new System.Drawing.Drawing2D.GraphicsPath())
                {
                    gp.AddEllipse(r);
                    using (System.Drawing.Drawing2D.PathGradientBrush pgb = new System.Drawing.Drawing2D.PathGradientBrush(gp))
                    {
                        // Tries PanelFade, then BaseLight, then Base; the literal color applies
                        // when no host is attached or none of these is defined.
                        pgb.CenterColor = GetThemeColor(Color.FromArgb(119, 145, 191), "PanelFade", "BaseLight", "Base");
                        pgb.SurroundColors = new Color[] { Color.Transparent };
                        e.Graphics.FillPath(pgb, gp);
                    }
                }
            }

            // In the designer only, marks a 170x21 strip at the bottom-left corner.
            if (this.DesignMode)
            {
                e.Graphics.FillRectangle(Brushes.Black, new Rectangle(0, this.Height - 21, 170, 21));
            }
        }
        #endregion

        #region Methods for Sub-Classes
        protected internal virtual void LoadPanel(SecureLicenseContext context)
        {
        }

        /// <summary>
        /// Every concrete panel must override this without calling base, or the throw fires.
        /// </summary>
        protected internal virtual void InitializePanel()
        {
            throw new NotSupportedException("You must override InitializePanel. Do not call base.InitializePanel.");
        }

        protected internal virtual void PanelShown(bool safeToChange)
        {
        }

        /// <summary>
        /// The caption is a resource key. Its text is measured on a throwaway 1x1 bitmap with
        /// typographic spacing and HotkeyPrefix.Show, so an '&amp;' mnemonic adds no width. Text up
        /// to 70px wide gets a fixed 90px button; wider text gets its ceiling plus 20, e.g. 85.3
        /// becomes 106. This needs SuperForm set, because its width limits the measurement.
        /// </summary>
        protected Button AddBottomButton(string caption, int buffer)
        {
            SkinnedButton btn = new SkinnedButton();
            btn.Height = 25;
            btn.Top = 4;
            btn.Text = SR.GetString(caption);
            using (Bitmap bmp = new Bitmap(1, 1, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
            {
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    StringFormat sf = new StringFormat(StringFormat.GenericTypographic);
                    sf.HotkeyPrefix = System.Drawing.Text.HotkeyPrefix.Show;
                    SizeF sizeNeeded = g.MeasureString(btn.Text, this.Font, this.SuperForm.Width, sf);
                    if (sizeNeeded.Width > 70)
                    {
                        btn.Width = (int)Math.Ceiling(sizeNeeded.Width) + 20;
                    }
                    else
                    {
                        btn.Width = 90;
                    }
                }
            }
            AddBottomControl(btn, buffer);
            return btn;
        }
        protected Button AddBottomButton(string caption)
        {
            // A buffer of -1 is the value every default overload in this class passes on to the
            // host.
            return AddBottomButton(caption, -1);
        }
        /// <summary>
        /// When caption is null the link itself becomes the visible text; otherwise caption is
        /// looked up as a resource key.
        /// </summary>
        protected Label AddBottomLabel(string caption, string link, Image icon, int buffer)
        {
            ShadowLabel lbl = new ShadowLabel();
            lbl.Text = caption == null ? link : SR.GetString(caption);
            lbl.Url = link;
            lbl.Image = icon;
            lbl.AutoSize = true;
            lbl.TextAlign = ContentAlignment.MiddleLeft;
            lbl.BackColor = Color.Transparent;
            // The first entry is the preferred theme color and the array is the fallback chain;
            // UpdateChildControlTheme reads it in that form.
            lbl.ThemeColor = new string[] { "FooterLinkText", "FooterText" };
            lbl.Top = -1;

            AddBottomControl(lbl, buffer);

            // AutoSize stays on until the label has been added to the host, so the width read here
            // is the fitted text width. The label is then frozen at that width plus 8 and at a
            // 32px height.
            int width = lbl.Width;
            lbl.AutoSize = false;
            lbl.Height = 32;
            lbl.Width = width + 8;
            lbl.Top = 0;

            return lbl;
        }
        protected Label AddBottomLabel(string caption, string link, Image icon)
        {
            return AddBottomLabel(caption, link, icon, -1);
        }

        protected void AddBottomControl(Control ctrl, int buffer)
        {
            _superForm.AddBottomControl(ctrl, buffer);
        }
        protected void AddBottomControl(Control ctrl)
        {
            _superForm.AddBottomControl(ctrl, -1);
        }
        protected void ClearBottomControls()
        {
            _superForm.ClearBottomControls();
        }

        protected void SetHeader(string title, string subTitle)
        {
            _superForm.SetHeader(title, subTitle);
        }

        protected void Return(FormResult result)
        {
            _superForm.Return(result);
        }

        /// <summary>
        /// The callback is recorded on this panel, the one opening the new panel, before the host
        /// switches to it.
        /// </summary>
        protected void ShowPanel(SuperFormPanel panel, PanelResultHandler returnCallback, bool skipPopOnSuccess)
        {
            _callBack = returnCallback;
            _skipPopOnSuccess = skipPopOnSuccess;
            _superForm.ShowPanel(panel, true);
        }
        protected void ShowPanel(SuperFormPanel panel, PanelResultHandler returnCallback)
        {
            ShowPanel(panel, returnCallback, false);
        }

        protected internal virtual void FormActivated()
        {
        }

        protected DialogResult ShowDialogWithEffects(Form dialog)
        {
            return _superForm.ShowDialogWithEffects(dialog);
        }

        delegate DialogResult ShowExceptionDelegate(string message, Exception ex, string messageId, MessageBoxExOptions options, MessageBoxButtons buttons);
        /// <summary>
        /// The dialog is built and shown on the UI thread; a call from another thread re-enters
        /// this method through Invoke and returns its result.
        /// </summary>
        protected DialogResult ShowException(string message, Exception ex, string messageId, MessageBoxExOptions options, MessageBoxButtons buttons)
        {
            _superForm.BlurClient();

            if (this.InvokeRequired)
            {
                return (DialogResult)this.Invoke(new ShowExceptionDelegate(ShowException), message, ex, messageId, options, buttons);
            }

            MessageBoxEx box = MessageBoxEx.MakeExceptionMessageBox(this, message, ex, messageId, options, buttons);
            box.UsePanelStyle = true;
            return ShowDialogWithEffects(box);
        }

        delegate DialogResult ShowMessageBoxDelegate(string messageId, string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton defaultButton, MessageBoxExOptions options, object param);
        protected DialogResult ShowMessageBox(string messageId, string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton defaultButton, MessageBoxExOptions options, object param)
        {
            // A null caption falls back to a resource key for a validation notice title.
            if (caption == null)
                caption = "UI_ValidationNoticeTitle";

            if (this.InvokeRequired)
            {
                return (DialogResult)this.Invoke(new ShowMessageBoxDelegate(ShowMessageBox), messageId, text, caption, buttons, icon, defaultButton, options, param);
            }

            // The box is disposed once the modal dialog returns.
            using (MessageBoxEx box = new MessageBoxEx(messageId, text, caption, buttons, icon, defaultButton, options, param))
            {
                box.UsePanelStyle = true;
                return ShowDialogWithEffects(box);
            }
        }

        protected DialogResult ShowMessageBox(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            return ShowMessageBox(null, text, caption, buttons, icon, MessageBoxDefaultButton.Button1, MessageBoxExOptions.SupportButtons, null);
        }

        protected DialogResult ShowMessageBox(string text)
        {
            return ShowMessageBox(text, null, MessageBoxButtons.OK, MessageBoxIcon.None);
        }

        protected void ShowControlsWithEffects(TriBool show, params Control[] controls)
        {
            this.SuperForm.ShowControlsWithEffects(show, controls);
        }

        /// <summary>
        /// Does nothing until a host is attached. Otherwise it takes the panel base color and
        /// recolors every nested control.
        /// </summary>
        protected internal virtual void UpdateFromTheme()
        {
            if (_superForm == null)
                return;

            this.BackColor = _superForm.Theme.Colors["Panel", "Base"];

            UpdateChildControlTheme(this.Controls, this, false);
        }

        /// <summary>
        /// Labels, radio buttons and check boxes get the Text color (white by default), or
        /// GlassPanelText (black by default) anywhere inside a SkinnedPanel. The flag is passed
        /// down, so deeper panels keep the glass color. Only Panel-derived children are descended
        /// into; a GroupBox, for example, is not.
        /// </summary>
        private void UpdateChildControlTheme(Control.ControlCollection controls, Control parent, bool skinnedPanel)
        {
            Color color = GetThemeColor(Color.White, "Text");
            if (parent is SkinnedPanel || skinnedPanel)
            {
                color = GetThemeColor(Color.Black, "GlassPanelText");
                skinnedPanel = true;
            }

            foreach (Control ctrl in controls)
            {
                // The Label test comes first, so ShadowLabels take the label path and can refine
                // the shared color by their own theme names.
                if (ctrl is Label)
                {
                    ctrl.ForeColor = color;

                    ShadowLabel slbl = ctrl as ShadowLabel;
                    if (slbl != null)
                    {
                        if (slbl.UseMediumFont)
                        {
                            ctrl.Font = _superForm.MediumFont;
                        }
                        if (slbl.ThemeColor != null)
                        {
                            slbl.ForeColor = GetThemeColor(color, slbl.ThemeColor[0], slbl.ThemeColor);
                        }
                    }
                }
                else if (ctrl is RadioButton)
                {
                    ctrl.ForeColor = color;
                }
                else if (ctrl is CheckBox)
                {
                    ctrl.ForeColor = color;
                }
                else if (ctrl is SkinnedButton)
                {
                    ((SkinnedButton)ctrl).Skin = _superForm.Theme.ButtonSkin;
                }
                else if (ctrl is Panel)
                {
                    UpdateChildControlTheme(ctrl.Controls, ctrl, skinnedPanel);
                }
            }
        }

        /// <summary>
        /// A theme lookup that returns Color.Empty counts as undefined and yields defaultColor, as
        /// does having no host.
        /// </summary>
        protected Color GetThemeColor(Color defaultColor, string name, params string[] inherit)
        {
            if (_superForm == null)
                return defaultColor;

            Color color = _superForm.Theme.Colors[name, inherit];
            return color == Color.Empty ? defaultColor : color;
        }
        #endregion

        #region Events
        protected internal virtual void HandleKeyDown(object sender, KeyEventArgs e)
        {
            // KeyData must match exactly, so Ctrl+Alt+F10 with Shift also held does nothing.
            if (e.KeyData == (Keys.Control | Keys.Alt | Keys.F10))
            {
                HandleSelectExistingLicense();
            }
        }

        /// <summary>
        /// The chosen file is parsed as a LicenseFile and saved under the same name in the shared
        /// folder, and the host context is retried with it. A parse or save failure lands in the
        /// catch and is shown to the user.
        /// </summary>
        protected virtual void HandleSelectExistingLicense()
        {
            using (OpenFileDialog dlg = new OpenFileDialog())
            {
                dlg.Title = SR.GetString("UI_SelectLicenseFile");
                // Lists both .lic and .lic.xml files under one localized description.
                dlg.Filter = string.Format("{0} (*.lic)|*.lic;*.lic.xml", SR.GetString("UI_LicenseFiles"));
                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    try
                    {
                        LicenseFile file = new LicenseFile(dlg.FileName);
                        string filePath = System.IO.Path.Combine(Config.SharedFolder, System.IO.Path.GetFileName(dlg.FileName));
                        // When a same-named file already exists, only an explicit Yes overwrites
                        // it; No and Cancel abandon the import.
                        if (System.IO.File.Exists(filePath) && this.ShowMessageBox("UI_LicenseFileExists", null, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Exclamation) != DialogResult.Yes)
                        {
                            return;
                        }
                        file.Save(filePath, false, LicenseSaveType.Normal, false);
                        _superForm.Context.RetryWith(file, null);
                        // Ends this panel with Retry so the host can re-check the license just
                        // imported.
                        this.Return(FormResult.Retry);
                    }
                    catch (Exception ex)
                    {
                        this.ShowException(null, ex, null, MessageBoxExOptions.SupportButtons, MessageBoxButtons.OK);
                    }
                }
            }
        }

        protected virtual void HandleEula()
        {
            // Requires a Limit with a license; the EULA address is resolved against the host
            // context and opened without a return callback.
            this.ShowPanel(new InfoPanel(Toolbox.ResolveUrl(this.Limit.License.EulaAddress, _superForm.Context).ToString(), null), null);
        }

        protected virtual void HandleBuyNow()
        {
            // Limits that are not purchase limits make this a silent no-op.
            if (this.Limit is IPurchaseLimit)
            {
                SharedToolbox.OpenUrl(Toolbox.ResolveUrl(((IPurchaseLimit)this.Limit).PurchaseUrl, _superForm.Context).ToString(), true);
            }
        }
        #endregion

        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // SuperFormPanel
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.AutoSize = true;
            this.Name = "SuperFormPanel";
            this.ResumeLayout(false);
        }
    }

    #region SplitPanel
    /// <summary>
    /// The side column is docked left at 170px and the body fills the rest. The icon and logo share
    /// the column, and a logo hides the icon whenever it is shown.
    /// </summary>
    internal class SplitPanel : SuperFormPanel
    {
        protected GradientPanel SidePanel;
        protected BufferedPanel BodyPanel;

        private PictureBox _icon;
        private BufferedPictureBox _logo;
        private GradientPanel _sideSplitter;

        /// <summary>
        /// Hold values assigned before the handle exists; OnHandleCreated replays them.
        /// </summary>
        private Image _iconImage, _logoImage;

        /// <summary>
        /// True when the current icon or logo came from the default-icon lookup, so the next theme
        /// update may replace it; any explicit Icon or Logo assignment clears it.
        /// </summary>
        private bool _usedDefaultIcon;
        /// <summary>
        /// A comma-separated list of theme image names; the first is looked up directly and the
        /// whole list is passed as its fallbacks.
        /// </summary>
        private string _defaultIconName = "DefaultIcon";

        protected SplitPanel(Limit limit)
            : base(limit)
        {
            this.DockPadding.All = 0;
            InitializeComponent();
            this.SidePanel.BackgroundImageLayout = ImageLayout.None;
            this.BodyPanel.BackgroundImageLayout = ImageLayout.None;
            this.SidePanel.OffsetBackgroundImage = true;
            this.SidePanel.Paint += SidePanel_Paint;
        }

        void SidePanel_Paint(object sender, PaintEventArgs e)
        {
            if (this.DesignMode)
            {
                e.Graphics.FillRectangle(Brushes.Black, new Rectangle(0, this.Height - 21, 170, 21));
            }
        }

        /// <summary>
        /// Exists only for the designer; at run time it throws so subclasses must pass a Limit.
        /// </summary>
        private SplitPanel() : this(null)
        {
            if (LicenseManager.UsageMode != LicenseUsageMode.Designtime)
            {
                throw new NotSupportedException("You must implement a constructor that takes a single limit as an argument.");
            }
        }

        private void InitializeComponent()
        {
            this.SidePanel = new GradientPanel();
            this._logo = new BufferedPictureBox();
            this._icon = new System.Windows.Forms.PictureBox();
            this._sideSplitter = new GradientPanel();
            this.BodyPanel = new SplitBufferedPanel();
            this.SidePanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // SidePanel
            // 
            this.SidePanel.BackColor2 = System.Drawing.Color.FromArgb(((int)(((byte)(91)))), ((int)(((byte)(151)))), ((int)(((byte)(226)))));
            this.SidePanel.Controls.Add(this._logo);
            this.SidePanel.Controls.Add(this._icon);
            this.SidePanel.Controls.Add(this._sideSplitter);
            this.SidePanel.Dock = System.Windows.Forms.DockStyle.Left;
            this.SidePanel.GradientOffset = new System.Drawing.Point(0, 30);
            this.SidePanel.GradientScale = new System.Drawing.Point(200, 75);
            this.SidePanel.GradientStyle = GradientStyle.Radial;
            this.SidePanel.Image = null;
            this.SidePanel.ImageOffset = new System.Drawing.Point(15, 45);
            this.SidePanel.Location = new System.Drawing.Point(8, 8);
            this.SidePanel.Name = "SidePanel";
            this.SidePanel.Size = new System.Drawing.Size(170, 405);
            this.SidePanel.TabIndex = 1;
            // 
            // _logo
            // 
            this._logo.BackColor = System.Drawing.Color.Transparent;
            this._logo.Location = new System.Drawing.Point(20, 20);
            this._logo.Name = "_logo";
            this._logo.OffsetBackgroundImage = false;
            this._logo.Size = new System.Drawing.Size(130, 115);
            this._logo.SizeMode = System.Windows.Forms.PictureBoxSizeMode.CenterImage;
            this._logo.TabIndex = 3;
            this._logo.TabStop = false;
            this._logo.Visible = false;
            // 
            // _icon
            // 
            this._icon.BackColor = System.Drawing.Color.Transparent;
            this._icon.Location = new System.Drawing.Point(92, 30);
            this._icon.Name = "_icon";
            this._icon.Size = new System.Drawing.Size(48, 48);
            this._icon.SizeMode = System.Windows.Forms.PictureBoxSizeMode.CenterImage;
            this._icon.TabIndex = 1;
            this._icon.TabStop = false;
            this._icon.Visible = false;
            // 
            // _sideSplitter
            // 
            this._sideSplitter.BackColor2 = System.Drawing.Color.FromArgb(((int)(((byte)(233)))), ((int)(((byte)(253)))), ((int)(((byte)(255)))));
            this._sideSplitter.Dock = System.Windows.Forms.DockStyle.Right;
            this._sideSplitter.GradientAngle = 90F;
            this._sideSplitter.GradientOffset = new System.Drawing.Point(0, 25);
            this._sideSplitter.GradientScale = new System.Drawing.Point(100, 75);
            this._sideSplitter.GradientStyle = GradientStyle.Reflected;
            this._sideSplitter.Image = null;
            this._sideSplitter.ImageOffset = new System.Drawing.Point(0, 0);
            this._sideSplitter.Location = new System.Drawing.Point(169, 0);
            this._sideSplitter.Name = "_sideSplitter";
            this._sideSplitter.Size = new System.Drawing.Size(1, 405);
            this._sideSplitter.TabIndex = 0;
            // 
            // BodyPanel
            // 
            this.BodyPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.BodyPanel.Location = new System.Drawing.Point(178, 8);
            this.BodyPanel.Name = "BodyPanel";
            this.BodyPanel.Size = new System.Drawing.Size(498, 405);
            this.BodyPanel.TabIndex = 0;
            // 
            // SplitPanel
            // 
            this.Controls.Add(this.BodyPanel);
            this.Controls.Add(this.SidePanel);
            this.Name = "SplitPanel";
            this.Size = new System.Drawing.Size(684, 421);
            this.SidePanel.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        #region Properties
        [Category("Appearance")]
        public Image Icon
        {
            get { return this.IsHandleCreated ? _icon.Image : _iconImage; }
            set
            {
                // Only with a handle does SuperForm get used for scaling. A non-null icon hides
                // and clears the logo, and the icon shows only when the logo is hidden and an
                // image is present.
                if (this.IsHandleCreated)
                {
                    _icon.Image = this.SuperForm.GetScaledImage(value, _icon.Image);
                    if (value != null)
                    {
                        _logo.Visible = false;
                        _logo.Image = this.SuperForm.GetScaledImage(null, _logo.Image);
                    }
                    _icon.Visible = !_logo.Visible && _icon.Image != null;

                }
                else
                {
                    _iconImage = value;
                }
                _usedDefaultIcon = false;
            }
        }

        [Category("Appearance")]
        public Image Logo
        {
            get { return this.IsHandleCreated ? _logo.Image : _logoImage; }
            set
            {
                if (this.IsHandleCreated)
                {
                    _logo.Image = this.SuperForm.GetScaledImage(value, _logo.Image);
                    // The logo wins over the icon: a non-null logo hides the icon, and clearing
                    // the logo lets an existing icon show again.
                    _logo.Visible = value != null;
                    _icon.Visible = !_logo.Visible && _icon.Image != null;
                }
                else
                {
                    _logoImage = value;
                }
                _usedDefaultIcon = false;
            }
        }

        [Category("Appearance"), DefaultValue("DefaultIcon")]
        public string DefaultIconName
        {
            get { return _defaultIconName; }
            set { _defaultIconName = value; }
        }
        #endregion

        /// <summary>
        /// Replays values cached before the handle existed. Icon is applied before Logo, so when
        /// both were set the logo ends up visible and the icon hidden.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            if (_iconImage != _icon.Image) this.Icon = _iconImage;
            if (_logoImage != _logo.Image) this.Logo = _logoImage;
            _icon.Visible = !_logo.Visible && _iconImage != null;
        }

        /// <summary>
        /// Runs the base recoloring first, then the side column colors, each with its own fallback
        /// chain. A Side theme image replaces the 1px splitter line; without one the splitter
        /// shows.
        /// </summary>
        protected internal override void UpdateFromTheme()
        {
            base.UpdateFromTheme();
            this.SidePanel.BackColor = _superForm.Theme.Colors["SidePanel", "Panel", "Base"];
            this.SidePanel.BackColor2 = _superForm.Theme.Colors["SideFade", "BaseHighHigh"];
            this._sideSplitter.BackColor2 = _superForm.Theme.Colors["SideSplitter", "BaseHighlight"];
            this._sideSplitter.BackColor = _superForm.Theme.Colors["SideSplitterFade", "SidePanel", "Panel", "Base"];

            Bitmap sideImage = _superForm.Theme.Images["Side"];
            if (sideImage == null)
            {
                this._sideSplitter.Visible = true;
                this.SidePanel.BackgroundImage = null;
            }
            else
            {
                this._sideSplitter.Visible = false;
                this.SidePanel.BackgroundImage = this.SuperForm.GetScaledImage(sideImage, this.SidePanel.BackgroundImage);
            }

            this.SidePanel.Image = this.SuperForm.GetScaledImage(_superForm.Theme.Images["SideBrand"], this.SidePanel.Image);

            // Picks a default image when the previous one was a default, or when no icon or logo
            // has been assigned at all, whether live or cached.
            if (_usedDefaultIcon || (this._logo.Image == null && this._icon.Image == null && this._logoImage == null && this._iconImage == null))
            {
                if (_defaultIconName != null)
                {
                    // With "DefaultWarningIcon,DefaultIcon", for example, the theme is asked for
                    // DefaultWarningIcon with both names as fallbacks. A result larger than 48px
                    // in either dimension, the size of the icon box, is shown as the logo;
                    // otherwise it is shown as the icon.
                    string[] nameOptions = _defaultIconName.Split(',');
                    Image themeIcon = _superForm.Theme.Images[nameOptions[0], nameOptions];
                    if (themeIcon != null)
                    {
                        if (themeIcon.Width > 48 || themeIcon.Height > 48)
                        {
                            Logo = themeIcon;
                        }
                        else
                        {
                            Icon = themeIcon;
                        }
                    }
                    else
                    {
                        // When the theme has no match, names are mapped to built-in images, and
                        // any unrecognized name maps to the keys image. The loop stops at the
                        // first name whose image turns out non-null.
                        foreach (string name in nameOptions)
                        {
                            switch (name)
                            {
                                case "DefaultInfoIcon":
                                    Icon = Images.BigInfo_png;
                                    break;
                                case "DefaultWarningIcon":
                                    Icon = Images.BigWarning_png;
                                    break;
                                default:
                                    Icon = Images.BigKeys_png;
                                    break;
                            }
                            if (Icon != null) break;
                        }
                    }
                }
                else
                {
                    Icon = Images.BigKeys_png;
                }
                _usedDefaultIcon = true;
            }
        }

        /// <summary>
        /// Paints the parent panel's background shifted by this panel's offset, so the gradient or
        /// image continues behind the body instead of restarting at its corner. The parent's Paint
        /// handlers also run with the shifted graphics.
        /// </summary>
        private sealed class SplitBufferedPanel : BufferedPanel
        {
            protected override void OnPaint(PaintEventArgs e)
            {
                SuperFormPanel panel = this.Parent as SuperFormPanel;
                if (panel != null)
                {
                    System.Drawing.Drawing2D.GraphicsState gs = e.Graphics.Save();

                    // With the body at Left 170, drawing moves 170px left, so parent coordinate
                    // 170 lands on this panel's x = 0.
                    e.Graphics.TranslateTransform(-this.Left, -this.Top);

                    panel.PaintPanelBackground(e);

                    // Restoring the saved state undoes the shift before any child or later drawing
                    // uses this Graphics.
                    e.Graphics.Restore(gs);
                }
                else
                {
                    base.OnPaint(e);
                }
            }
        }
    }
    #endregion
}
