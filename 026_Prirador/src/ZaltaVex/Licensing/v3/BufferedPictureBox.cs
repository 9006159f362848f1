/*
 * Double-buffered picture box that, when OffsetBackgroundImage is on, paints the part of its
 * background image matching its position on the form.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.ComponentModel;
namespace ZaltaVex.Licensing.v3
{
  [Serializable()]internal class BufferedPictureBox:PictureBox
  {
    private bool _offsetBackgroundImage;
    public BufferedPictureBox()
    { this.SetStyle((ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint) | ControlStyles.OptimizedDoubleBuffer, true );
      this.BackgroundImageLayout = ImageLayout.None;
    }
    [Category("Appearence")]public bool OffsetBackgroundImage
    { get
      { return _offsetBackgroundImage; }
      set
      { _offsetBackgroundImage = value;
        this.Invalidate();
      }
    }
    protected override void OnPaintBackground(PaintEventArgs e) {
      if(this.BackgroundImage != null && _offsetBackgroundImage)
      { int ileft = this.Left, itop = this.Top; Control c = this.Parent;
        // Ancestor offsets are summed up to, but not including, the Form; a box at Left 10 in a
        // panel at Left 20 gives source x 30.
        for(; c != null && !(c is Form); c = c.Parent)
        { ileft += c.Left; itop += c.Top;
        }
        // Copies a control-sized region of the image, in pixels, to the top-left corner.
        e.Graphics.DrawImage(this.BackgroundImage, 0, 0, new Rectangle(ileft, itop, this.Width, this.Height), GraphicsUnit.Pixel);
      }
	  else base.OnPaintBackground(e);
	}
  }
}
