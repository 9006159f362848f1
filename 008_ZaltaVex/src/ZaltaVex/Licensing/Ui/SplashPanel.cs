/*
 * Shows the SplashLimit's image centered over the whole panel, or an error label when the image
 * cannot be loaded. A Continue button ends the panel with Success. When DelaySecs is positive, a
 * one-second timer counts down on the disabled button and hides the footer until the count reaches
 * zero.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

namespace ZaltaVex.Licensing.Ui {
	class SplashPanel : SuperFormPanel {
		private System.Windows.Forms.Timer _delayTimer;
		int _delayTimeLeft;
		Button continueButton;

		private System.ComponentModel.IContainer components;

		public SplashPanel(SplashLimit l)
			: base(l) {
			this.InitializeComponent();
		}

		protected override void Dispose(bool disposing) {
			if (disposing && (components != null)) {
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		void InitializeComponent() {
			this.SuspendLayout();
			// 
			// SplashPanel
			// 
			this.Name = "SplashPanel";
			this.DockPadding.All = 0;
			this.ResumeLayout(false);

		}

		protected internal override void Configure(ActivationState state) {
			base.Configure(state);

			SplashLimit limit = this.Limit as SplashLimit;

			Image image = LimitValueHelper.GetImage(limit.File);
			if (image != null) {
				BufferedPictureBox pictureBox = new BufferedPictureBox();
				pictureBox.SetBounds(0, 0, this.Width, this.Height);
				pictureBox.Image = image;
				pictureBox.BackColor = Color.Transparent;
				pictureBox.SizeMode = PictureBoxSizeMode.CenterImage;
				this.Controls.Add(pictureBox);
			} else {
				var label = new ShadowLabel();
				label.TextAlign = ContentAlignment.MiddleCenter;
				label.Text = Localizer.CreateMessage("E_CouldNotGetResource", limit.File);
				label.Dock = DockStyle.Fill;
				label.BackColor = Color.Transparent;
				this.Controls.Add(label);
			}
		}

		protected internal override void InitializePanel() {
			continueButton = this.CreateButton("#UI_Continue");
			continueButton.Click += new EventHandler(OnContinue);
			PanelHost.AcceptButton = continueButton;
			// Continue takes both the accept and cancel roles, so either one finishes the splash.
			PanelHost.CancelButton = continueButton;

			SplashLimit limit = this.Limit as SplashLimit;

			if (limit.DelaySecs > 0) {
				// The timer is created once and reused if the panel is initialized again.
				if (_delayTimer == null) {
					_delayTimer = new System.Windows.Forms.Timer();
					_delayTimer.Tick += new EventHandler(OnDelayTimer);
				}
				
				_delayTimer.Interval = 1000;
				_delayTimeLeft = limit.DelaySecs;
				_delayTimer.Start();
				continueButton.Enabled = false;
				this.FooterVisible = false;
			}
		}

		void OnContinue(object sender, EventArgs e) {
			this.RequestAction(PanelResult.Success);
		}

		void OnDelayTimer(object sender, EventArgs e) {
			// Counts down once per tick. With DelaySecs 3, the ticks show "(2)" and then "(1)",
			// and the third tick stops the timer and restores the plain text and footer.
			_delayTimeLeft--;
			if (_delayTimeLeft > 0) {
				continueButton.Text = string.Format("{0} ({1})", Localizer.CreateMessage("UI_Continue"), _delayTimeLeft);
			} else {
				_delayTimer.Stop();
				continueButton.Enabled = true;
				continueButton.Text = Localizer.CreateMessage("UI_Continue");
				this.FooterVisible = true;
			}
		}
	}
}
