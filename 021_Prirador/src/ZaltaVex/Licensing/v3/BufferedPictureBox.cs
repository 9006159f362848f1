using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace ZaltaVex.Licensing.v3
{
    [Serializable]
    class BufferedPictureBox : PictureBox
    {
        bool _offsetBackgroundImage;
        
        public BufferedPictureBox()
        {
            // Painting in WM_PAINT into an off-screen buffer reduces flicker when the background
            // is redrawn.
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint, true);
            BackgroundImageLayout = ImageLayout.None;
        }

        [Category("Appearence")]
        public bool OffsetBackgroundImage
        {
            get { return _offsetBackgroundImage; }
            set
            {
                _offsetBackgroundImage = value;
                // Repaints at once so the new setting shows.
                Invalidate();
            }
        }
        
        protected override void OnPaintBackground(PaintEventArgs e)
        {
            if (BackgroundImage != null && _offsetBackgroundImage)
            {
                int left = Left;
                int top = Top;
                Control parent = Parent;
                // Adds the offset of each container up to the first Form. Example: a box at (10,5)
                // inside a panel at (100,50) gives (110,55).
                while (parent != null && !(parent is Form))
                {
                    left += parent.Left;
                    top += parent.Top;
                    parent = parent.Parent;
                }

                // Copies the part of the image at this offset to the control's origin, so it lines
                // up with the same image drawn under the form.
                e.Graphics.DrawImage(BackgroundImage, 0, 0, new Rectangle(left, top, Width, Height), GraphicsUnit.Pixel);
            }
            else
            {
                base.OnPaintBackground(e);
            }
        }
    }
}
