/*
 * Shows a splash screen for a SplashLimit. Loading fills the panel with the limit's image, or with
 * a centred error label naming the resource when the image can't be loaded. Initialisation adds a
 * Continue button that returns success. When the limit sets a positive ContinueDelay, the button
 * and panel closing stay disabled while a one-second timer counts down in the button text.
 */
using System;
using System.Text;
using System.Windows.Forms;
using System.Drawing;
using System.ComponentModel;

namespace ZaltaVex.Licensing.v3
{
	internal class SplashPanel : SuperFormPanel
	{	
		private IContainer components = null;

		public SplashPanel(SplashLimit limit): base(limit)
		{
			InitializeComponent();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing == true && this.components != null)
			{
				this.components.Dispose();
			}
			
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			this.SuspendLayout();
			// 
			// SplashPanel
			// 
			this.Name = "SplashPanel";
			this.DockPadding.All = 0;
			this.ResumeLayout(false);
		}

		protected override internal void LoadPanel(SecureLicenseContext context)
		{
			base.LoadPanel(context);
			SplashLimit splashLimit = this.Limit as SplashLimit; 
			Image splashImage = Toolbox.LoadImage(splashLimit.SplashResource);
			
			if (splashImage != null)
			{
				BufferedPictureBox pb = new BufferedPictureBox();
				// The picture box covers the panel at its current size, and CenterImage shows the
				// image unscaled in the middle.
				pb.SetBounds(0, 0, this.Width, this.Height);
				pb.Image = splashImage;
				pb.BackColor = Color.Transparent;
				pb.SizeMode = PictureBoxSizeMode.CenterImage;
				this.Controls.Add(pb);
			}
			else
			{
				ShadowLabel label = new ShadowLabel();
				label.TextAlign = ContentAlignment.MiddleCenter;
				label.Text = SR.GetString("E_CouldNotGetResource", splashLimit.SplashResource);
				label.Dock = DockStyle.Fill;
				label.BackColor = Color.Transparent;
				this.Controls.Add(label);
			}		
		}

		private Timer _continueTimer;
		private Button _continue;
		private int _continueDelay;

		protected override internal void InitializePanel()
		{
			_continue = AddBottomButton("#UI_Continue");
			_continue.Click += new EventHandler(_continue_Click);
			// Making Continue both the accept and the cancel button means Enter and Escape both
			// act as Continue.
			_superForm.AcceptButton = _continue;
			_superForm.CancelButton = _continue;
			SplashLimit splashLimit = this.Limit as SplashLimit;

			if (splashLimit.ContinueDelay > 0)
			{
				// The timer is created once and reused, so a repeated call doesn't attach a second
				// Tick handler.
				if (_continueTimer == null)
				{
					_continueTimer = new Timer();
					_continueTimer.Tick += new EventHandler(_continueTimer_Tick);
				}
				
				_continueTimer.Interval = 1000;
				_continueDelay = splashLimit.ContinueDelay;
				_continueTimer.Start();
				_continue.Enabled = false;
				this.CanClose = false;
			}		
		}

		private void _continue_Click(object sender, EventArgs e)
		{
			this.Return(FormResult.Success);
		}

		private void _continueTimer_Tick(object sender, EventArgs e)
		{
			// With a delay of 3, the ticks show "(2)" and then "(1)", and the third tick
			// re-enables the button, about three seconds in all.
			_continueDelay -= 1;

			if (_continueDelay > 0)
			{
				_continue.Text = string.Format("{0} ({1})", SR.GetString("UI_Continue"), _continueDelay);
			}
			else
			{
				_continueTimer.Stop();
				_continue.Enabled = true;
				_continue.Text = SR.GetString("UI_Continue");
				this.CanClose = true;
			}
		}
	}
}
