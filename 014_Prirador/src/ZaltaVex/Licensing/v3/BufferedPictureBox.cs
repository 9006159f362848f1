/*
 * A PictureBox that paints double-buffered and, when OffsetBackgroundImage is set, draws the part
 * of its background image matching its position within the form.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using Microsoft.Win32;

namespace ZaltaVex.Licensing.v3 {
	[System.Serializable]
	internal class BufferedPictureBox : PictureBox {
		bool _offsetBackgroundImage;

		public BufferedPictureBox() : base() {
			SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
			BackgroundImageLayout = ImageLayout.None;
		}

		[System.ComponentModel.Category("Appearence")]
		public bool OffsetBackgroundImage {
			get { return _offsetBackgroundImage; }
			set {
				_offsetBackgroundImage = value;
				// Repaints at once so the new mode shows.
				Invalidate();
			}
		}

		protected override void OnPaintBackground(PaintEventArgs e) {
			if (BackgroundImage != null && _offsetBackgroundImage) {
				int xx = Left, yy = Top;
				// Adds each ancestor's offset until the Form, e.g. Left 10 inside a panel at Left
				// 30 reads source x 40.
				for (Control parent = Parent; parent != null && !(parent is Form); parent = parent.Parent) {
					xx += parent.Left;
					yy += parent.Top;
				}
				// Copies a Width×Height source rectangle to the control's origin.
				e.Graphics.DrawImage(BackgroundImage, 0, 0, new Rectangle(xx, yy, Width, Height), GraphicsUnit.Pixel);
			} else {
				base.OnPaintBackground(e);
			}
		}
	}
}
