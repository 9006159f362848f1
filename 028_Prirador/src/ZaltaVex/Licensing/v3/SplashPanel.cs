/*
 * Shows a splash image from a SplashLimit with a Continue button that can stay disabled during a
 * countdown. ApplyLimit fills the panel with the image, or with an error label naming the resource
 * if the image cannot be loaded. CreateButtons starts a one-second timer when byc is positive.
 * OnTimerTick counts down, then enables the button and sets buc back to true. Continue passes
 * Valid to ഊ.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
namespace ZaltaVex.Licensing.v3
{
	internal class SplashPanel : LicensePanel
	{
		/// <summary>
		/// Created once and reused if CreateButtons runs again.
		/// </summary>
		Timer countdownTimer;
		int secondsRemaining;
		Button continueButton;
		#region - Constructors -
		/// <summary>
		/// 
		/// </summary>
		/// <param name="c"></param>
		public SplashPanel(SplashLimit c) : base(c)
		{
			this.InitializeComponent();
		}
		#endregion
		#region - Member Variables -
		System.ComponentModel.IContainer components;
		#endregion
		#region -  Code Generation  -
		/// <summary>
		/// Releases unmanaged and - optionally - managed resources
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (this.components != null)
				{
					this.components.Dispose();
				}
			}
			base.Dispose(disposing);
		}
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.SuspendLayout();
			this.Name="SplashPanel";
			this.DockPadding.All=0;
			this.ResumeLayout(false);
		}
		#endregion
		#region -  Overrides  -
		protected internal override void ApplyLimit(PageArgs c)
		{
			base.ApplyLimit(c);
			SplashLimit limit=this.Limit as SplashLimit;
			Image image=LimitHelper.ഋ(limit.byb);
			if (image!=null)
			{
				BufferedPictureBox pictureBox=new BufferedPictureBox();
				// Covers the whole panel and centers the image without scaling it.
				pictureBox.SetBounds(0,0,this.Width,this.Height);
				pictureBox.Image=image;
				pictureBox.BackColor=Color.Transparent;
				pictureBox.SizeMode=PictureBoxSizeMode.CenterImage;
				this.Controls.Add(pictureBox);
			}
			else
			{
				ShadowLabel errorLabel=new ShadowLabel();
				errorLabel.TextAlign=ContentAlignment.MiddleCenter;
				errorLabel.Text=StringResources.bcq("E_CouldNotGetResource",limit.byb);
				errorLabel.Dock=DockStyle.Fill;
				errorLabel.BackColor=Color.Transparent;
				this.Controls.Add(errorLabel);
			}
		}
		protected internal override void CreateButtons()
		{
			this.continueButton=this.adb("#UI_Continue");
			this.continueButton.Click+=new EventHandler(this.OnContinueClick);
			act.AcceptButton=this.continueButton;
			act.CancelButton=this.continueButton;
			SplashLimit limit=this.Limit as SplashLimit;
			if (limit.byc>0)
			{
				if (this.countdownTimer==null)
				{
					this.countdownTimer=new Timer();
					this.countdownTimer.Tick+=new EventHandler(this.OnTimerTick);
				}
				this.countdownTimer.Interval=1000; //Trigger every second-
				this.secondsRemaining=limit.byc; //The number of seconds to sit before enabling the button-
				this.countdownTimer.Start();
				this.continueButton.Enabled=false;
				// buc stays false while counting down and is set back to true by OnTimerTick.
				this.buc=false;
			}
		}
		#endregion
		#region -  Event Handlers  -
		private void OnContinueClick(object c,EventArgs e)
		{
			this.ഊ(DialogResultCode.Valid);
		}
		/// <summary>
		/// Example with byc 3: the ticks at 1 and 2 seconds show "(2)" and "(1)", and the third
		/// tick stops the timer and enables the button with the plain UI_Continue text. Before the
		/// first tick the button shows the caption set in CreateButtons.
		/// </summary>
		private void OnTimerTick(object c,EventArgs e)
		{
			this.secondsRemaining--;
			if (this.secondsRemaining>0)
			{
				this.continueButton.Text=string.Format("{0} ({1})",StringResources.bcq("UI_Continue"),this.secondsRemaining);
			}
			else
			{
				this.countdownTimer.Stop();
				this.continueButton.Enabled=true;
				this.continueButton.Text=StringResources.bcq("UI_Continue");
				this.buc=true;
			}
		}
		#endregion
	}
}
