using System;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.ComponentModel;

namespace ZaltaVex.Licensing.v3
{
	/// <summary>
	/// A panel with support for gradients backgrounds and images.
	/// If <see cref="Control.BackgroundImage"/> is set, it is rendered
	/// as normal.  Gradient properties have no effect on the panel
	/// when the BackgroundImage property is set.
	/// <para>Gradient settings require that the <see cref="BackColor2"/> property has a non-empty
	/// color set. By default, the <see cref="BackColor2"/> property is empty (not set).</para></summary>
	/// <class summary="True"/>
	/// <design>2</design>
	/// <include file='..\docs\WindowsFormsExtras.xml' path='doc/class[@name="GradientPanel"]/*' />
	[Serializable]
	internal class GradientPanel : BufferedPanel
	{
		private System.Drawing.Color _backColor2;
		private float _gradientAngle;
		private GradientStyle _gradientStyle;
		private System.Drawing.Point _gradientOffset;
		/// <summary>
		/// 100 means 100 percent on each axis. ShouldSerializeGradientScale and ResetGradientScale
		/// treat (100, 100) as the default.
		/// </summary>
		private System.Drawing.Point _scale = new System.Drawing.Point(100, 100);
		private System.Drawing.Image _image;
		private System.Drawing.Point _imageOffset;

		/// <summary>
		/// Initialize an instance of the class.
		/// </summary>
		public GradientPanel()
		{
			// ResizeRedraw repaints the whole panel on resize, because the gradient depends on the
			// client size.
			this.SetStyle(ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
		}

		/// <summary>
		/// Gets/sets the end color of gradient.
		/// </summary>
		/// <category>Appearance</category>
		/// <include file='..\docs\WindowsFormsExtras.xml' path='doc/member[@name="GradientPanel.BackColor2"]/*' />
		[Category("Appearance")]
		public System.Drawing.Color BackColor2
		{
			// An unset end colour reads as BackColor, so a gradient between these two would show
			// one flat colour.
			get {return (_backColor2 == System.Drawing.Color.Empty ? this.BackColor : _backColor2);}
			set {_backColor2 = value; this.Invalidate();}
		}
		/// <summary>
		/// Clearing to Empty makes the getter fall back to BackColor again.
		/// </summary>
		private void ResetBackColor2() {_backColor2 = System.Drawing.Color.Empty;}
		private bool ShouldSerializeBackColor2()
		{
			// Returns false when BackColor2 equals BackColor, so OnPaint skips the gradient in
			// that case as well as when it is unset.
			return (_backColor2 != System.Drawing.Color.Empty && _backColor2 != this.BackColor);
		}
		/// <summary>
		/// Gets/sets the angle of the gradient.
		/// </summary>
		/// <category>Appearance</category>
		/// <include file='..\docs\WindowsFormsExtras.xml' path='doc/member[@name="GradientPanel.GradientAngle"]/*' />
		[DefaultValue(0.0f), NotifyParentProperty(true), Description("The angle of the gradient."), Category("Appearance")]
		public float GradientAngle
		{
			get {return _gradientAngle;}
			set {_gradientAngle = value; this.Invalidate();}
		}

		/// <summary>
		/// Gets/sets the gradient style to use.
		/// </summary>
		/// <category>Appearance</category>
		/// <include file='..\docs\WindowsFormsExtras.xml' path='doc/member[@name="GradientPanel.GradientStyle"]/*' />
		[DefaultValue(GradientStyle.Linear), NotifyParentProperty(true), Category("Appearance"), Description("Style of gradient to use.")]
		public GradientStyle GradientStyle
		{
			get {return _gradientStyle;}
			set {_gradientStyle = value; this.Invalidate();}
		}

		/// <summary>
		/// Gets/sets the offset of the starting point of the gradient.
		/// Positive values move the left edge of start color towards the right side
		/// of the panel, and the top edge of the start color towards the bottom of the panel.
		/// Negative values do the opposite.
		/// </summary>
		/// <category>Appearance</category>
		/// <include file='..\docs\WindowsFormsExtras.xml' path='doc/member[@name="GradientPanel.GradientOffset"]/*' />
		[Category("Appearance"), NotifyParentProperty(true), Description("Offset of the starting point of the gradient.")]
		public System.Drawing.Point GradientOffset
		{
			get {return _gradientOffset;}
			set {_gradientOffset = value; this.Invalidate();}
		}
		private bool ShouldSerializeGradientOffset() {return _gradientOffset != System.Drawing.Point.Empty;}
		private void ResetGradientOffset() {_gradientOffset = System.Drawing.Point.Empty;}

		/// <summary>
		/// Gets/sets the amount to scale the starting point of the gradient.  Numbers less than
		/// 100 make the gradient smaller.  Numbers greater than 100 make the gradient
		/// larger.  The X value scales the starting point on the horizontal axis.
		/// The Y value scales the starting point on the vertical axis.
		/// </summary>
		/// <category>Appearance</category>
		/// <include file='..\docs\WindowsFormsExtras.xml' path='doc/member[@name="GradientPanel.GradientScale"]/*' />
		[Category("Appearance"), NotifyParentProperty(true), Description("Amount to scale the gradient.")]
		public System.Drawing.Point GradientScale
		{
			get {return _scale;}
			set {_scale = value; this.Invalidate();}
		}
		private bool ShouldSerializeGradientScale() {return !(_scale.X == 100 && _scale.Y == 100);}
		private void ResetGradientScale() {_scale = new System.Drawing.Point(100, 100);}

		/// <summary>
		/// Gets/sets an image to display on the GradientPanel.
		/// </summary>
		/// <category>Appearance</category>
		/// <include file='..\docs\WindowsFormsExtras.xml' path='doc/member[@name="GradientPanel.Image"]/*' />
		[Category("Appearance"), DefaultValue(null), NotifyParentProperty(true), Description("An image to display on the panel.")]
		public System.Drawing.Image Image
		{
			get {return _image;}
			set {_image = value; this.Invalidate();}
		}

		/// <summary>
		/// Gets/sets the offset of the image.  Positive numbers offset the image towards the
		/// right and the bottom of the panel.  Negative numbers offset the image away from the
		/// control.
		/// </summary>
		/// <category>Appearance</category>
		/// <include file='..\docs\WindowsFormsExtras.xml' path='doc/member[@name="GradientPanel.ImageOffset"]/*' />
		[Category("Appearance"), NotifyParentProperty(true), Description("Offset of the image.")]
		public System.Drawing.Point ImageOffset
		{
			get {return _imageOffset;}
			set {_imageOffset = value; this.Invalidate();}
		}
		private bool ShouldSerializeImageOffset() {return _imageOffset != System.Drawing.Point.Empty;}
		private void ResetImageOffset() {_imageOffset = System.Drawing.Point.Empty;}

		protected override void OnPaint(PaintEventArgs e)
		{
			// The gradient is painted only when no background image is set, BackColor2 is set and
			// differs from BackColor, and the panel has a non-zero size. Otherwise the base class
			// paints and only the image is drawn on top.
			if(this.BackgroundImage == null && this.ShouldSerializeBackColor2() && this.Width > 0 && this.Height > 0)
			{
				// Rectangle is a struct, so scaling and shifting this copy never changes the
				// control's client area.
				Rectangle clientRect = this.ClientRectangle;
				e.Graphics.SmoothingMode = SmoothingMode.HighSpeed;

				// We only need to draw the background if the gradient will actually
				// be larger than the client rectangle (due to scaling or offset)
				if(!_scale.IsEmpty || !_gradientOffset.IsEmpty || _gradientStyle == GradientStyle.Radial)
					base.OnPaint(e);
				// An empty scale means both components are 0. A single zero component leaves that
				// axis at full size. Integer arithmetic truncates, so a width of 200 at X = 150
				// gives 300, and 101 at X = 33 gives 33.
				if(!_scale.IsEmpty)
				{
					if(_scale.X != 0)
						clientRect.Width = clientRect.Width * _scale.X / 100;
					if(_scale.Y != 0)
						clientRect.Height = clientRect.Height * _scale.Y / 100;
				}
				// The offset is added after scaling, so it is in pixels and is not itself scaled.
				if(!_gradientOffset.IsEmpty)
				{
					clientRect.X += _gradientOffset.X;
					clientRect.Y += _gradientOffset.Y;
				}
				switch(_gradientStyle)
				{
					case GradientStyle.Linear: // A standard linear gradient operation
					{
						using (LinearGradientBrush brush = new LinearGradientBrush(clientRect, this.BackColor, BackColor2, _gradientAngle, false))
						{
							brush.WrapMode = WrapMode.TileFlipXY;

							// Fill the rectangle
							e.Graphics.FillRectangle(brush, clientRect);
						}
						break;
					}
					case GradientStyle.Reflected:
					{
						base.OnPaint(e);
						using (LinearGradientBrush brush = new LinearGradientBrush(clientRect, this.BackColor, BackColor2, this.GradientAngle, false))
						{
							brush.WrapMode = WrapMode.TileFlipXY;

							// The start colour sits at both ends and the end colour at the middle,
							// which mirrors the gradient about its centre.
							ColorBlend blend = new ColorBlend(3);
							blend.Colors = new Color[] {this.BackColor, BackColor2, this.BackColor};
							blend.Positions = new float[] {0.0f, 0.5f, 1.0f};

							// Use the defined blend for the brush
							brush.InterpolationColors = blend;

							// Fill the rectangle
							e.Graphics.FillRectangle(brush, clientRect);
						}
						break;
					}
					case GradientStyle.Radial:
					{
						using (GraphicsPath path = new GraphicsPath())
						{
							path.AddEllipse(clientRect);
							using (PathGradientBrush pathBrush = new PathGradientBrush(path))
							{
								pathBrush.CenterColor = BackColor2;
								// A single surround colour applies to every point on the ellipse,
								// so the ellipse edge uses BackColor and its centre uses
								// BackColor2.
								pathBrush.SurroundColors = new Color[] {this.BackColor};
								e.Graphics.FillPath(pathBrush, path);
							}
						}
						break;
					}
				}
			}
			else
			{
				// Just let the base class draw the background
				base.OnPaint(e);
			}
			// The image is drawn last, at its own size, so it sits above both the gradient and the
			// base background.
			if(_image != null)
				e.Graphics.DrawImage(_image, _imageOffset);
		}
	}
}
