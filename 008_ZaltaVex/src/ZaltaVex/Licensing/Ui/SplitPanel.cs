/*
 * Lays out a two-column panel. A 170-pixel side strip on the left holds a logo or a 48-pixel icon,
 * with a one-pixel splitter at its right edge, and a body fills the rest. Derived panels place
 * their content into SidePanel and BodyPanel. Icon and logo images assigned before the window
 * handle exists are kept as pending values and applied in OnHandleCreated, and only one of logo
 * and icon is shown at a time. ApplyColors takes colors and images from the host theme and, when
 * no image was set, picks one from IconName.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.ComponentModel;

namespace ZaltaVex.Licensing.Ui
{
	internal class SplitPanel: SuperFormPanel
	{
		protected GradientPanel SidePanel;
		protected BufferedPanel BodyPanel;
		private PictureBox _icon;
		private BufferedPictureBox _logo;
		private GradientPanel _sideSplitter;
		private Image _pendingIcon;
		private Image _pendingLogo;
		/// <summary>
		/// True while the shown image is the IconName default from ApplyColors; explicit
		/// assignments through IconImage or LogoImage clear it.
		/// </summary>
		private bool _defaultIconApplied;
		/// <summary>
		/// A comma-separated list of image names, the first of which is looked up in the theme.
		/// </summary>
		private string _iconName = "DefaultIcon";

		protected SplitPanel(Limit c) 
			: base(c)
		{
			this.DockPadding.All = 0;
			InitializeComponent();

			SidePanel.BackgroundImageLayout = ImageLayout.None;
			BodyPanel.BackgroundImageLayout = ImageLayout.None;

			SidePanel.PaintParentBackground = true;

			SidePanel.Paint += new PaintEventHandler(SidePanel_Paint);
		}

		private void SidePanel_Paint(object c, PaintEventArgs e)
		{
			// Only in the designer, draws a black 21-pixel strip along the bottom of the 170-pixel
			// side panel.
			if(this.DesignMode)
				e.Graphics.FillRectangle(Brushes.Black, new Rectangle(0, this.Height - 21, 170, 21));
		}

		/// <summary>
		/// A designer-only constructor: it still runs the limit constructor with null, then throws
		/// outside design time.
		/// </summary>
		private SplitPanel(): this(null) 
		{
			if(LicenseManager.UsageMode != LicenseUsageMode.Designtime)
				throw new NotSupportedException("You must implement a constructor that takes a single limit as an argument.");
		}

		/// <summary>
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			SidePanel = new GradientPanel();
			this._logo = new BufferedPictureBox();
			_icon = new PictureBox();
			this._sideSplitter = new GradientPanel();
			BodyPanel = new ParentPaintPanel();
			SidePanel.SuspendLayout();
			this.SuspendLayout();
			// 
			// SidePanel
			// 
			SidePanel.GradientColor = Color.FromArgb(91, 151, 226);
			SidePanel.Controls.Add(this._logo);
			SidePanel.Controls.Add(_icon);
			SidePanel.Controls.Add(this._sideSplitter);
			SidePanel.Dock = DockStyle.Left;
			SidePanel.GradientStart = new Point(0, 30);
			SidePanel.GradientEnd = new Point(200, 75);
			SidePanel.GradientStyle = GradientMode.Stretch;
			SidePanel.BrandImage = null;
			SidePanel.BrandImageOffset = new Point(15, 45);
			SidePanel.Location = new Point(8, 8);
			SidePanel.Name = "SidePanel";
			SidePanel.Size = new Size(170, 405);
			SidePanel.TabIndex = 1;
			// 
			// _logo
			// 
			this._logo.BackColor = Color.Transparent;
			this._logo.Location = new Point(20, 20);
			this._logo.Name = "_logo";
			this._logo.UseAero = false;
			this._logo.Size = new Size(130, 115);
			this._logo.SizeMode = PictureBoxSizeMode.CenterImage;
			this._logo.TabIndex = 3;
			this._logo.TabStop = false;
			this._logo.Visible = false;
			// 
			// _icon
			// 
			_icon.BackColor = Color.Transparent;
			_icon.Location = new Point(92, 30);
			_icon.Name = "_icon";
			_icon.Size = new Size(48, 48);
			_icon.SizeMode = PictureBoxSizeMode.CenterImage;
			_icon.TabIndex = 1;
			_icon.TabStop = false;
			_icon.Visible = false;
			// 
			// _sideSplitter
			// 
			this._sideSplitter.GradientColor = Color.FromArgb(233, 253, 255);
			this._sideSplitter.Dock = DockStyle.Right;
			this._sideSplitter.GradientAngle = 90F;
			this._sideSplitter.GradientStart = new Point(0, 25);
			this._sideSplitter.GradientEnd = new Point(100, 75);
			this._sideSplitter.GradientStyle = GradientMode.Fill;
			this._sideSplitter.BrandImage = null;
			this._sideSplitter.BrandImageOffset = new Point(0, 0);
			this._sideSplitter.Location = new Point(169, 0);
			this._sideSplitter.Name = "_sideSplitter";
			this._sideSplitter.Size = new Size(1, 405);
			this._sideSplitter.TabIndex = 0;
			// 
			// BodyPanel
			//
			BodyPanel.Dock = DockStyle.Fill;
			BodyPanel.Location = new Point(178, 8);
			BodyPanel.Name = "BodyPanel";
			BodyPanel.Size = new Size(498, 405);
			BodyPanel.TabIndex = 0;
			// 
			// SplitPanel
			// 
			this.Controls.Add(BodyPanel);
			this.Controls.Add(SidePanel);
			this.Name = "SplitPanel";
			this.Size = new Size(684, 421);
			SidePanel.ResumeLayout(false);
			this.ResumeLayout(false);

		}

		[System.ComponentModel.Category("Appearance")]
		public Image IconImage
		{
			get { return this.IsHandleCreated? _icon.Image: _pendingIcon; }
			set {
				if(this.IsHandleCreated) {
					_icon.Image = Host.ReplaceImage(value, _icon.Image);
					// A non-null icon hides the logo and passes the logo's image to
					// Host.ReplaceImage with null. The icon is visible only while the logo is
					// hidden and an icon image exists.
					if(value != null) {
						this._logo.Visible = false;
						this._logo.Image = Host.ReplaceImage(null, this._logo.Image);
					}
					_icon.Visible = !this._logo.Visible && _icon.Image != null;
				}
				else
					_pendingIcon = value;
				_defaultIconApplied = false;
			}
		}
		[System.ComponentModel.Category("Appearance")]
		public Image LogoImage 
		{
			get { return this.IsHandleCreated? this._logo.Image: _pendingLogo; }
			set {
				if(this.IsHandleCreated) {
					this._logo.Image = Host.ReplaceImage(value, this._logo.Image);
					// The logo is visible exactly when a non-null image is set, and while it is
					// visible the icon stays hidden.
					this._logo.Visible = value != null;
					_icon.Visible = !this._logo.Visible && _icon.Image != null;
				}
				else
					_pendingLogo = value;
				_defaultIconApplied = false;
			}
		}
		[DefaultValue("DefaultIcon")]
		[Category("Appearance")]
		public string IconName
		{
			get { return this._iconName; }
			set { this._iconName = value; }
		}

		protected override void OnHandleCreated(EventArgs e)
		{
			base.OnHandleCreated(e);
			// Now that IsHandleCreated is true, pending values go through the setters, but only
			// when they differ from what the boxes hold.
			if(_pendingIcon != _icon.Image)
				IconImage = _pendingIcon;
			if(_pendingLogo != this._logo.Image)
				LogoImage = _pendingLogo;
			_icon.Visible = !this._logo.Visible && _pendingIcon != null;
		}

		protected internal override void ApplyColors()
		{
			base.ApplyColors();
			SidePanel.BackColor = PanelHost.Theme.Colors["SidePanel", "Panel", "Base"];
			SidePanel.GradientColor = PanelHost.Theme.Colors["SideFade", "BaseHighHigh"];
			this._sideSplitter.GradientColor = PanelHost.Theme.Colors["SideSplitter", "BaseHighlight"];
			this._sideSplitter.BackColor = PanelHost.Theme.Colors["SideSplitterFade", "SidePanel", "Panel", "Base"];
            Image c = PanelHost.Theme.Images["Side"];
            // With a theme "Side" image, that image becomes the side background and the splitter
            // is hidden; without one, the splitter shows and the background is cleared.
            if (c == null)
            {
                this._sideSplitter.Visible = true;
                this.SidePanel.BackgroundImage = null;
            }
            else
            {
                this._sideSplitter.Visible = false;
                this.SidePanel.BackgroundImage = this.Host.ReplaceImage(c, SidePanel.BackgroundImage);
            }
			SidePanel.BrandImage = this.Host.ReplaceImage(PanelHost.Theme.Images["SideBrand"], SidePanel.BrandImage);
			// Runs when the current image is the previous default, or when no logo or icon is set
			// or pending.
			if(_defaultIconApplied || this._logo.Image == null && _icon.Image == null && _pendingLogo == null && _pendingIcon == null) {
				if(_iconName != null) {
					string[] e = _iconName.Split(',');
					Image m;
					if((m = PanelHost.Theme.Images[e[0], e]) != null) {
						// Theme images larger than the 48×48 icon box in either dimension go to
						// the logo box instead.
						if(m.Width > 48 || m.Height > 48)
							LogoImage = m;
						else
							IconImage = m;
					}
					else foreach(string x in e) {
						switch(x) {
							case "DefaultInfoIcon":
								IconImage = EmbeddedImages.EmbeddedImage02;
								break;
							case "DefaultWarningIcon":
								IconImage = EmbeddedImages.EmbeddedImage04;
								break;
							default:
								IconImage = EmbeddedImages.EmbeddedImage03;
								break;
						}
						if(IconImage != null)
							break;
					}
				}
				else
					IconImage = EmbeddedImages.EmbeddedImage03;
				// Set after the setters, which clear the flag, so a later ApplyColors can replace
				// this default.
				_defaultIconApplied = true;
			}
		}

		/// <summary>
		/// Serves as BodyPanel. Shifting the graphics by the panel's own position lets the parent
		/// SuperFormPanel paint its backdrop in its own coordinates, so the body continues that
		/// backdrop. Restoring the saved state keeps later painting unshifted. Without a
		/// SuperFormPanel parent, it paints normally.
		/// </summary>
		private sealed class ParentPaintPanel: BufferedPanel
		{
			protected override void OnPaint(PaintEventArgs e)
			{
				SuperFormPanel m;
				if((m = this.Parent as SuperFormPanel) != null) {
					System.Drawing.Drawing2D.GraphicsState x = e.Graphics.Save();
					e.Graphics.TranslateTransform(-this.Left, -this.Top);
					m.PaintBackdrop(e);
					e.Graphics.Restore(x);
				}
				else
					base.OnPaint(e);
			}
		}
	}
}
