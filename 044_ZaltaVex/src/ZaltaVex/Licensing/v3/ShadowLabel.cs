/*
 * A label that draws its own text and image through ImageEffects, with a drop shadow, and that
 * raises LinkClicked when clicked while a Url is set. OnPaint and GetPreferredSize share two
 * helpers. GetOffsetRectangle shrinks the drawing area so the shadow fits inside the control.
 * MakeStringFormat builds text layout from alignment, AutoSize and AutoEllipsis. The DropShadow
 * setter replaces null with a new DropShadow and subscribes to its Changed event, so any shadow
 * change repaints the label.
 */
namespace ZaltaVex.Licensing.v3
{
    using System;
    using System.ComponentModel;
    using System.Drawing;
    using System.Drawing.Imaging;
    using System.Drawing.Text;
    using System.Runtime.CompilerServices;
    using System.Security.Permissions;
    using System.Windows.Forms;

    [Serializable]
    internal sealed class ShadowLabel : Label
    {
        private System.EventHandler _linkClicked;
        private string[] _themeColor;
        private bool _useMediumFont;
        private DropShadow _dropShadow;
        private string _url;

        [Category("Action")]
        public event System.EventHandler LinkClicked
        {
            // Synchronized makes add and remove lock on this instance, so concurrent subscribe and
            // unsubscribe calls cannot lose a handler.
            [MethodImpl(MethodImplOptions.Synchronized)]
			add
			{
				this._linkClicked += value;
			}
            [MethodImpl(MethodImplOptions.Synchronized)]
			remove
			{
				this._linkClicked -= value;
			}
        }

        private void OnLinkClicked(EventArgs e)
        {
            if (this._linkClicked != null)
            {
                this._linkClicked(this, e);
            }
        }

        protected override void OnClick(EventArgs e)
        {
            base.OnClick(e);
            // LinkClicked follows the ordinary Click. Because the Url setter turns an empty string
            // into null, an empty Url also suppresses it.
            if (this._url != null)
            {
                this.OnLinkClicked(e);
            }
        }

        public ShadowLabel()
        {
            // With UserPaint and AllPaintingInWmPaint, OnPaint does all drawing. Double buffering
            // avoids flicker, and SupportsTransparentBackColor allows the empty BackColor set
            // next.
            base.SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.CacheText | ControlStyles.OptimizedDoubleBuffer, true);
            base.BackColor = System.Drawing.Color.Empty;
            // Passing null makes the setter create and hook a default shadow, so later code reads
            // _dropShadow without a null check.
            this.DropShadow = null;
        }

        private void _dropShadow_Changed(object sender, EventArgs e)
        {
            base.Invalidate();
        }

        [DefaultValue((string) null)]
        public string[] ThemeColor
        {
            get
            {
                return this._themeColor;
            }
            set
            {
                this._themeColor = value;
            }
        }

        public bool UseMediumFont
        {
            get
            {
                return this._useMediumFont;
            }
            set
            {
                this._useMediumFont = value;
            }
        }

        [Category("Appearance")]
        public DropShadow DropShadow
        {
            get
            {
                return this._dropShadow;
            }
            set
            {
                // The old shadow is unhooked first so that, once replaced, it no longer
                // invalidates this label.
                if (this._dropShadow != null)
                {
                    this._dropShadow.Changed -= new EventHandler(this._dropShadow_Changed);
                }
                if (value == null)
                {
                    value = new DropShadow();
                }
                this._dropShadow = value;
                this._dropShadow.Changed += new EventHandler(this._dropShadow_Changed);
                base.Invalidate();
            }
        }

        /// <summary>
        /// This follows the designer convention: DropShadow is serialized only when it differs from
        /// its defaults.
        /// </summary>
        private bool ShouldSerializeDropShadow()
        {
            return !this._dropShadow.IsDefault();
        }

        /// <summary>
        /// The defaults are restored on the existing object, so its Changed subscription stays in
        /// place.
        /// </summary>
        private void ResetDropShadow()
        {
            this._dropShadow.SetDefaults();
        }

        [Category("Behavior")]
        public string Url
        {
            get
            {
                return this._url;
            }
            set
            {
                if ((value != null) && (value.Length == 0))
                {
                    value = null;
                }
                this._url = value;
                // The hand cursor signals a clickable link; clearing Url restores the default
                // cursor.
                base.Cursor = (value == null) ? Cursors.Default : Cursors.Hand;
            }
        }

        protected override CreateParams CreateParams
        {
            [SecurityPermission(SecurityAction.LinkDemand, Flags=SecurityPermissionFlag.UnmanagedCode)]
            get
            {
                CreateParams createParams = base.CreateParams;
                // Clearing the class name drops the native window class Label asks for, leaving
                // the drawing to OnPaint.
                createParams.ClassName = null;
                return createParams;
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // The background is painted first because user painting replaces the normal paint
            // sequence.
            base.OnPaintBackground(e);
            System.Drawing.Rectangle offsetRectangle = this.GetOffsetRectangle(base.Size);
            using (this.MakeStringFormat())
            {
                if (this._url != null)
                {
                    // A linked label is drawn with its own font plus underline; the temporary font
                    // is disposed after drawing.
                    using (Font font = new Font(this.Font, this.Font.Style | FontStyle.Underline))
                    {
                        Brush foreBrush = new SolidBrush(this.ForeColor);
                        try
                        {
                            ImageEffects.DrawAlignedImageText(e.Graphics, this.Text, this.ForeColor, font, base.TextAlign, 0, 0, base.Image, false, this._dropShadow, offsetRectangle, this.AutoSize);
                        }
                        finally
                        {
                            if (foreBrush != null)
                            {
                                foreBrush.Dispose();
                            }
                        }
                    }
                }
                else
                {
                    Brush brush = new SolidBrush(this.ForeColor);
                    try
                    {
                        ImageEffects.DrawAlignedImageText(e.Graphics, this.Text, this.ForeColor, this.Font, base.TextAlign, 0, 0, base.Image, false, this._dropShadow, offsetRectangle, this.AutoSize);
                    }
                    finally
                    {
                        if (brush != null)
                        {
                            brush.Dispose();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The result is the area left for text once the shadow's room is removed. Bottom-aligned
        /// text also loses the ceiling of the ascent-to-em ratio, e.g. 1825/2048 ≈ 0.89 gives 1
        /// pixel.
        /// </summary>
        private System.Drawing.Rectangle GetOffsetRectangle(System.Drawing.Size proposedSize)
        {
            System.Drawing.Rectangle rectangle = new System.Drawing.Rectangle(0, 0, proposedSize.Width, proposedSize.Height);
            if (((base.TextAlign == ContentAlignment.BottomCenter) || (base.TextAlign == ContentAlignment.BottomLeft)) || (base.TextAlign == ContentAlignment.BottomRight))
            {
                float num = this.Font.FontFamily.GetCellAscent(this.Font.Style) / ((float) this.Font.FontFamily.GetEmHeight(this.Font.Style));
                rectangle.Height -= (int) Math.Ceiling((double) num);
            }
            // flag means the middle row (vertically centred) and flag2 the centre column. Shadow
            // room is reserved only along an axis where the text is not centred.
            bool flag = (base.TextAlign & (ContentAlignment.MiddleRight | ContentAlignment.MiddleLeft | ContentAlignment.MiddleCenter)) != 0;
            bool flag2 = (base.TextAlign & (ContentAlignment.TopCenter | ContentAlignment.MiddleCenter | ContentAlignment.BottomCenter)) != 0;
            if (this._dropShadow.Visible)
            {
                if (!flag2)
                {
                    // Example, width 100 and shadow Size 4: with OffsetX 3, X stays 0 and Width
                    // becomes 100-0-(2+3)=95. With OffsetX -3, X becomes 3+(2+3)=8 and Width
                    // 100-8-0=92.
                    if (this._dropShadow.OffsetX < 0)
                    {
                        rectangle.X -= this._dropShadow.OffsetX;
                    }
                    rectangle.X += Math.Max(0, (int) (this._dropShadow.Size / 2) - this._dropShadow.OffsetX);
                    rectangle.Width -= rectangle.X;
                    rectangle.Width -= Math.Max(0, (int) (this._dropShadow.Size / 2) + this._dropShadow.OffsetX);
                }
                if (!flag)
                {
                    if (this._dropShadow.OffsetY < 0)
                    {
                        rectangle.Y -= this._dropShadow.OffsetY;
                    }
                    // This is the vertical counterpart of the X steps. Height loses the full new Y
                    // plus any room the shadow needs below.
                    rectangle.Y += Math.Max(0, (int) (this._dropShadow.Size / 2) - this._dropShadow.OffsetY);
                    rectangle.Height -= rectangle.Y;
                    rectangle.Height -= Math.Max(0, (int) (this._dropShadow.Size / 2) + this._dropShadow.OffsetY);
                }
            }
            return rectangle;
        }

        public override System.Drawing.Size GetPreferredSize(System.Drawing.Size proposedSize)
        {
            // Empty text falls back to the base label's preferred size.
            if ((this.Text == null) || (this.Text.Length == 0))
            {
                return base.GetPreferredSize(proposedSize);
            }
            System.Drawing.Size size = base.GetPreferredSize(proposedSize);
            // Using a very large width keeps horizontal shrinking small relative to it.
            // Subtracting the offset width from that large width recovers the horizontal shadow
            // room.
            System.Drawing.Rectangle offsetRectangle = this.GetOffsetRectangle(new System.Drawing.Size(0x3fffffff, proposedSize.Height));
            using (StringFormat format = this.MakeStringFormat())
            {
                using (Bitmap image = new Bitmap(1, 1, PixelFormat.Format32bppArgb))
                {
                    using (Graphics graphics = Graphics.FromImage(image))
                    {
                        // Measuring against a 1x1 bitmap's Graphics with the widest allowed layout
                        // width lets the text lay out without wrapping.
                        System.Drawing.SizeF ef = graphics.MeasureString(this.Text, this.Font, 0x7fffffff, format);
                        // Example: shadow Size 4 and OffsetX 3 remove 5 pixels of width, so text
                        // measured at 50 wide becomes 55. The vertical shadow room is added to the
                        // height the same way.
                        ef.Width += Math.Max(0, (int) (0x3fffffff - offsetRectangle.Width));
                        ef.Height += Math.Max(0, (int) (proposedSize.Height - offsetRectangle.Height));
                        ef.Width += offsetRectangle.X;
                        offsetRectangle.Height += offsetRectangle.Y;
                        // An image sits beside the text: its width adds to the total, and its
                        // height only raises the result if taller.
                        if (base.Image != null)
                        {
                            ef.Width += base.Image.Width;
                            ef.Height = Math.Max(ef.Height, (float) base.Image.Height);
                        }
                        // Both sizes are rounded up to whole pixels so the measured text is never
                        // clipped.
                        return new System.Drawing.Size((int) Math.Ceiling((double) ef.Width), (int) Math.Ceiling((double) ef.Height));
                    }
                }
            }
        }

        private StringFormat MakeStringFormat()
        {
            StringFormat format = ImageEffects.CreateStringFormat(StringFormat.GenericTypographic, base.TextAlign);
            // With UseMnemonic an ampersand underlines the following character; otherwise it is
            // shown literally.
            format.HotkeyPrefix = base.UseMnemonic ? System.Drawing.Text.HotkeyPrefix.Show : System.Drawing.Text.HotkeyPrefix.None;
            // The negative mask clears the NoWrap and LineLimit bits of the generic typographic
            // format. Trailing spaces are then measured and drawing is not clipped.
            format.FormatFlags &= (StringFormatFlags) (-12289);
            format.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces | StringFormatFlags.NoClip;
            format.Trimming = StringTrimming.None;
            // AutoSize returns early with single-line, top-aligned text, so AutoEllipsis has no
            // effect while AutoSize is on.
            if (this.AutoSize)
            {
                format.LineAlignment = StringAlignment.Near;
                format.FormatFlags |= StringFormatFlags.NoWrap;
                return format;
            }
            if (this.AutoEllipsis)
            {
                // Ellipsis trimming needs clipping, so this mask removes NoClip before trailing
                // characters are replaced by an ellipsis.
                format.FormatFlags &= (StringFormatFlags) (-16385);
                format.Trimming = StringTrimming.EllipsisCharacter;
            }
            return format;
        }
    }
}
