/*
 * Draws a label's text with a drop shadow and optional link behavior, painting the whole surface
 * itself through RenderUtil. The DropShadow property always holds an instance whose Changed event
 * triggers a repaint. A non-empty Url turns the label into a link with a hand cursor and
 * underlined text that raises LinkClicked on click. CalculateNoOuterShadow shrinks the area to
 * leave room for the shadow; painting uses it, and GetPreferredSize adds the removed margins back
 * around the measured text.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using System.ComponentModel;
using System.Security.Permissions;

namespace ZaltaVex.Licensing.v3 {
    [Serializable]
    internal sealed class ShadowLabel : Label {
        private string[] _themeColor;
        private bool _useMediumFont;
        private DropShadow _dropShadow;
        private string _url;

        [Category("Action")]
        public event EventHandler LinkClicked;

        private void OnLinkClicked(EventArgs e) {
            if (LinkClicked != null) {
                LinkClicked(this, e);
            }
        }

        protected override void OnClick(EventArgs e) {
            base.OnClick(e);

            // LinkClicked is raised only while Url is non-null, so a plain label never notifies
            // subscribers even when clicked.
            if (_url != null) {
                OnLinkClicked(e);
            }
        }

        public ShadowLabel() {
            // UserPaint with AllPaintingInWmPaint makes OnPaint draw the whole surface,
            // OptimizedDoubleBuffer avoids flicker, and ResizeRedraw repaints on resize because
            // the shadow layout depends on size.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.CacheText | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Empty;
            // Passing null makes the setter create a default DropShadow and subscribe to it, so
            // _dropShadow is not null afterwards; CalculateNoOuterShadow and
            // ShouldSerializeDropShadow rely on that.
            DropShadow = null;
        }

        private void _dropShadow_Changed(object sender, EventArgs e) {
            Invalidate();
        }
        [DefaultValue(null)]
        public string[] ThemeColor {
            get { return _themeColor; }
            set { _themeColor = value; }
        }

        public bool UseMediumFont {
            get { return _useMediumFont; }
            set { _useMediumFont = value; }
        }
        [Category("Appearance")]
        public DropShadow DropShadow {
            get { return _dropShadow; }
            set {
                // Detaching from the previous instance stops its later changes from repainting
                // this label.
                if (_dropShadow != null) {
                    _dropShadow.Changed -= _dropShadow_Changed;
                }
                if (value == null) {
                    value = new DropShadow();
                }
                _dropShadow = value;
                _dropShadow.Changed += _dropShadow_Changed;
                Invalidate();
            }
        }

        /// <summary>
        /// Follows the WinForms designer ShouldSerialize/Reset naming pattern, leaving the decision
        /// and the reset to the DropShadow instance.
        /// </summary>
        private bool ShouldSerializeDropShadow() {
            return _dropShadow.ShouldSerialize();
        }

        private void ResetDropShadow() {
            _dropShadow.Reset();
        }

        [Category("Behavior")]
        public string Url {
            get { return _url; }
            set {
                // An empty string is stored as null, so other members only need to test for null.
                if (value != null && value.Length == 0) {
                    value = null;
                }
                _url = value;
                Cursor = (value == null) ? Cursors.Default : Cursors.Hand;
            }
        }

        protected override CreateParams CreateParams {
            [SecurityPermission(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.UnmanagedCode)]
            get {
                CreateParams cp = base.CreateParams;
                // Clears the window class name taken from the base Label parameters.
                cp.ClassName = null;
                return cp;
            }
        }

        protected override void OnPaint(PaintEventArgs e) {
            OnPaintBackground(e);
            // The text is drawn inside the rectangle without the shadow margins; a Url adds
            // Underline to the current font style.
            Rectangle noOuterShadow = CalculateNoOuterShadow(Size);
            using (StringFormat format = BuildStringFormat()) {
                if (Url != null) {
                    using (Font urlFont = new Font(Font, Font.Style | FontStyle.Underline)) {
                        using (SolidBrush brush = new SolidBrush(ForeColor)) {
                            RenderUtil.DrawStringPlus(e.Graphics, Text, ForeColor, urlFont, TextAlign, 0, 0, Image, false, _dropShadow, noOuterShadow, AutoSize);
                        }
                    }
                } else {
                    using (SolidBrush brush = new SolidBrush(ForeColor)) {
                        RenderUtil.DrawStringPlus(e.Graphics, Text, ForeColor, Font, TextAlign, 0, 0, Image, false, _dropShadow, noOuterShadow, AutoSize);
                    }
                }
            }
        }

        private Rectangle CalculateNoOuterShadow(Size actual) {
            Rectangle noOuterShadow = new Rectangle(0, 0, actual.Width, actual.Height);
            // For bottom alignments the height loses cell ascent divided by em height, rounded up,
            // e.g. 1854/2048 ≈ 0.905 becomes 1 pixel.
            if (TextAlign == ContentAlignment.BottomCenter || TextAlign == ContentAlignment.BottomLeft || TextAlign == ContentAlignment.BottomRight) {
                float oneFontHeight = (float)Font.FontFamily.GetCellAscent(Font.Style) / (float)Font.FontFamily.GetEmHeight(Font.Style);
                noOuterShadow.Height -= (int)Math.Ceiling(oneFontHeight);
            }
            // 0x0070 matches the MiddleLeft, MiddleCenter and MiddleRight values and 0x0222 the
            // TopCenter, MiddleCenter and BottomCenter values, so horizontal margins are skipped
            // for center alignments and vertical margins for middle alignments.
            bool isTopOrBottom = ((int)TextAlign & 0x0070) != 0;
            bool isLeftOrRight = ((int)TextAlign & 0x0222) != 0;
            if (_dropShadow.ShouldBeRendered) {
                if (!isLeftOrRight) {
                    if (_dropShadow.ShadowXOffset < 0) {
                        noOuterShadow.X -= _dropShadow.ShadowXOffset;  //if it's negative, then we move over to accommodate for the left shadow
                    }
                    // The left margin is half the shadow size minus the offset and the right
                    // margin half plus the offset; e.g. size 6 and offset 2 give X 1 and width
                    // reduced by 1+5=6, while offset -2 gives X 2+5=7 and width reduced by 7+1=8.
                    noOuterShadow.X += Math.Max(0, _dropShadow.TotalShadowSize / 2 - _dropShadow.ShadowXOffset);
                    noOuterShadow.Width -= noOuterShadow.X;
                    noOuterShadow.Width -= Math.Max(0, _dropShadow.TotalShadowSize / 2 + _dropShadow.ShadowXOffset);
                }
                if (!isTopOrBottom) {
                    if (_dropShadow.ShadowYOffset < 0) {
                        noOuterShadow.Y -= _dropShadow.ShadowYOffset;  //if it's negative, then we move over to accommodate for the shadow above
                    }
                    // Same rule on the vertical axis, using ShadowYOffset.
                    noOuterShadow.Y += Math.Max(0, _dropShadow.TotalShadowSize / 2 - _dropShadow.ShadowYOffset);
                    noOuterShadow.Height -= noOuterShadow.Y;
                    noOuterShadow.Height -= Math.Max(0, _dropShadow.TotalShadowSize / 2 + _dropShadow.ShadowYOffset);
                }
            }
            return noOuterShadow;
        }

        public override Size GetPreferredSize(Size proposedSize) {
            if (Text == null || Text.Length == 0) {
                return base.GetPreferredSize(proposedSize);
            }
            base.GetPreferredSize(proposedSize);
            // Int32.MaxValue/2 as the width keeps the text area huge, so the horizontal margins
            // equal MaxValue/2 minus the resulting width and the vertical ones the proposed height
            // minus its height.
            Rectangle noOuterShadow = CalculateNoOuterShadow(new Size(Int32.MaxValue / 2, proposedSize.Height));

            using (StringFormat format = BuildStringFormat()) {
                // A 1x1 bitmap supplies a Graphics object for measuring without using the
                // control's own handle.
                using (Bitmap dummy = new Bitmap(1, 1, PixelFormat.Format32bppArgb)) {
                    using (Graphics g = Graphics.FromImage(dummy)) {
                        // An int.MaxValue width keeps wrapping from limiting the measured text.
                        SizeF size = g.MeasureString(Text, Font, int.MaxValue, format);
                        size.Width += Math.Max(0, Int32.MaxValue / 2 - noOuterShadow.Width);
                        size.Height += Math.Max(0, proposedSize.Height - noOuterShadow.Height);
                        // The left and top offsets are added on top of the margin totals above.
                        size.Width += noOuterShadow.X;
                        size.Height += noOuterShadow.Y;
                        // An image widens the result by its width and raises the height to at
                        // least its height.
                        if (Image != null) {
                            size.Width += Image.Width;
                            size.Height = Math.Max(size.Height, Image.Height);
                        }
                        return new Size((int)Math.Ceiling(size.Width), (int)Math.Ceiling(size.Height));
                    }
                }
            }
        }

        private StringFormat BuildStringFormat() {
            StringFormat format = RenderUtil.BuildPlainStringFormat(StringFormat.GenericTypographic, TextAlign);
            // With UseMnemonic an ampersand underlines the next character instead of being
            // printed.
            format.HotkeyPrefix = UseMnemonic ? System.Drawing.Text.HotkeyPrefix.Show : System.Drawing.Text.HotkeyPrefix.None;
            // Wrapping and line limits are cleared and trailing spaces are measured; AutoSize then
            // forces one top-aligned line, while AutoEllipsis restores clipping and trims with an
            // ellipsis.
            format.FormatFlags &= ~(StringFormatFlags.NoWrap | StringFormatFlags.LineLimit);
            format.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces | StringFormatFlags.NoClip;
            format.Trimming = StringTrimming.None;
            if (AutoSize) {
                format.LineAlignment = StringAlignment.Near;
                format.FormatFlags |= StringFormatFlags.NoWrap;
            } else if (AutoEllipsis) {
                format.FormatFlags &= ~StringFormatFlags.NoClip;
                format.Trimming = StringTrimming.EllipsisCharacter;
            }
            return format;
        }
    }
}
