/*
 * Paints an unscaled background image so the control shows only the slice under its own position
 * in the form, letting nested controls line up against one shared picture. Changing the flag
 * repaints at once.
 */
namespace ZaltaVex.Licensing.v3
{
    using System;
    using System.Windows.Forms;
    using System.ComponentModel;

    [Serializable]
    class BufferedPictureBox : PictureBox
    {
        private bool _offsetBackgroundImage;

        public BufferedPictureBox()
        {
            // Set styles for performance
            this.SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            this.BackgroundImageLayout = ImageLayout.None;
        }

        [Category("Appearence")]
        public bool OffsetBackgroundImage
        {
            get { return _offsetBackgroundImage; }
            set { _offsetBackgroundImage = value; Invalidate(); }
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            if (BackgroundImage != null && _offsetBackgroundImage)
            {
                int offsetX = Left;
                int offsetY = Top;
                // Adds each ancestor's Left and Top, stopping at the Form, to get the position
                // within the form's client area. For example, Left 10 inside a panel at Left 40
                // gives offsetX 50.
                for (Control parent = Parent; parent != null && !(parent is Form); parent = parent.Parent)
                {
                    offsetX += parent.Left;
                    offsetY += parent.Top;
                }
                // Copies just the Width×Height region at that offset into the control's top-left
                // corner.
                e.Graphics.DrawImage(BackgroundImage, 0, 0, new System.Drawing.Rectangle(offsetX, offsetY, Width, Height), System.Drawing.GraphicsUnit.Pixel);
            }
            else
            {
                base.OnPaintBackground(e);
            }
        }
    }
}
