/*
 * A PictureBox that paints with double buffering and, when OffsetBackgroundImage is on, fills its
 * background with the part of its background image that lies at its own position inside the
 * containing form. Changing the flag triggers a repaint.
 */
using System;
using System.Windows.Forms;

namespace ZaltaVex.Licensing.v3
{
    [Serializable()]
    class BufferedPictureBox : PictureBox
    {
        public BufferedPictureBox()
        {
            // Routing all painting through WM_PAINT into an off-screen buffer reduces flicker.
            this.SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            this.BackgroundImageLayout = ImageLayout.None;
        }

        bool _offsetBackgroundImage;
        [System.ComponentModel.Category("Appearence")]
        public bool OffsetBackgroundImage
        {
            get { return _offsetBackgroundImage; }
            set
            {
                _offsetBackgroundImage = value;
                this.Invalidate();
            }
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            if (this.BackgroundImage != null)
            {
                if (_offsetBackgroundImage)
                {
                    var borderOffset = this.Left;
                    var borderY = this.Top;
                    var parent = this.Parent;
                    // Adds the Left and Top of each ancestor below the first Form. For example, a
                    // box at (10,5) in a panel at (20,30) gives (30,35).
                    while (parent != null)
                    {
                        if (parent is System.Windows.Forms.Form)
                        {
                            break;
                        }
                        borderOffset += parent.Left;
                        borderY += parent.Top;
                        parent = parent.Parent;
                    }
                    // Copies the Width by Height pixel region at that offset to the control's
                    // top-left corner.
                    e.Graphics.DrawImage(this.BackgroundImage, 0, 0, new System.Drawing.Rectangle(borderOffset, borderY, this.Width, this.Height), System.Drawing.GraphicsUnit.Pixel);
                }
                else
                    base.OnPaintBackground(e);
            }
            else
                base.OnPaintBackground(e);
        }
    }
}
