/*
 * A picture box that paints with double buffering. When OffsetBackgroundImage is on, it draws the
 * part of its background image that lies under it within the parent form, so one image can look
 * continuous across the form. The setter invalidates the control so the change repaints at once.
 * Otherwise painting falls back to the base background.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Security;
using System.Security.Permissions;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.Serialization.Formatters.Binary;

using System.Xml.Serialization;
using System.ComponentModel;
using System.Windows.Forms;

namespace ZaltaVex.Licensing.v3
{
	[Serializable]
	internal class BufferedPictureBox : PictureBox
	{
		bool _offsetBackgroundImage = false;

		public BufferedPictureBox()
		{
			this.SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
			this.BackgroundImageLayout = ImageLayout.None;
		}

		[Category("Appearence")]
		public bool OffsetBackgroundImage
		{
			get { return this._offsetBackgroundImage; }
			set 
			{ 
				this._offsetBackgroundImage = value; 
				this.Invalidate(); 
			}
		}

		protected override void OnPaintBackground (PaintEventArgs e)
		{
			if(this.BackgroundImage != null && this._offsetBackgroundImage)
			{
				// Account for the offset of the pic in the form that it is parented to
				int left = this.Left;
				int top = this.Top;

				// Adds each ancestor's offset up to, but not including, the Form. For example,
				// Left 10 inside a panel at Left 20 gives 30.
				for(Control ctrl = this.Parent; ctrl != null && !(ctrl is Form); ctrl = ctrl.Parent)
				{
					left += ctrl.Left;
					top += ctrl.Top;
				}
				
				// Copies the Width×Height source rectangle starting at (left, top) in the image to
				// the control's origin.
				e.Graphics.DrawImage(this.BackgroundImage, 0,0,new Rectangle(left, top, this.Width, this.Height),System.Drawing.GraphicsUnit.Pixel);
			}
			else
			{
				base.OnPaintBackground (e);
			}
		}			
	}
}
