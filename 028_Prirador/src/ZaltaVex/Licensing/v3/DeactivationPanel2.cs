/*
 * Builds a panel that asks the user to confirm deactivating a license, with a title, a formatted
 * notice, a bottom warning and a server notice that starts hidden. ConfigureButtons fills the
 * notice and wires the Cancel and Deactivate buttons and the help links. RefreshActivationState
 * reveals the server notice when an activation limit has entries. Confirming Deactivate hands the
 * same license to a DeactivationPanel and passes its result code on through ഊ, while Cancel passes
 * Cancel directly.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
namespace ZaltaVex.Licensing.v3
{
	internal class DeactivationPanel2 : LimitPanel
	{
		private ShadowLabel titleLabel;

		private ShadowLabel noticeLabel;

		private ShadowLabel warningLabel;

		private BufferedPictureBox serverNoticeIcon;

		private ShadowLabel serverNoticeLabel;

		private SecureLicense license;

		/// <summary>
		/// Passes a null Limit to the base; this panel's own methods read the stored license.
		/// </summary>
		public DeactivationPanel2(SecureLicense license)
			: base((Limit)null)
		{
			this.license
				= license;
			InitializeComponent();
		}
		protected override void Dispose(bool disposing)
		{
			base.Dispose(disposing);
		}
		private void InitializeComponent()
		{
			titleLabel
				= new ShadowLabel();
			noticeLabel = new ShadowLabel();
			warningLabel = new ShadowLabel();
			serverNoticeLabel = new ShadowLabel();
			serverNoticeIcon = new BufferedPictureBox();
			adg.SuspendLayout();
			this.SuspendLayout();
			adf.Location = new Point(0, 0);
			adf.Size = new Size(170, 421);
			adg.Controls.Add(serverNoticeIcon);
			adg.Controls.Add(serverNoticeLabel);
			adg.Controls.Add(warningLabel);
			adg.Controls.Add(noticeLabel);
			adg.Controls.Add(titleLabel);
			adg.Location = new Point(170, 0);
			adg.Size = new Size(514, 421);
			titleLabel.AutoSize = true;
			titleLabel.BackColor = Color.Transparent;
			titleLabel.Cursor = Cursors.Default;
			titleLabel.Location = new Point(16, 16);
			titleLabel.Name = "_activateTitle";
			titleLabel.Size = new Size(99, 15);
			titleLabel.TabIndex = 0;
			titleLabel.Text = "#UI_DeactivateTitle";
			titleLabel.bth = null;
			titleLabel.btf = false;
			noticeLabel.BackColor = Color.Transparent;
			noticeLabel.Cursor = Cursors.Default;
			noticeLabel.Location = new Point(16, 51);
			noticeLabel.Name = "_notice";
			noticeLabel.Size = new Size(482, 117);
			noticeLabel.TabIndex = 0;
			noticeLabel.bth = null;
			noticeLabel.btf = true;
			warningLabel.BackColor = Color.Transparent;
			warningLabel.Cursor = Cursors.Default;
			warningLabel.Location = new Point(16, 357);
			warningLabel.Name = "_warning";
			warningLabel.Size = new Size(482, 48);
			warningLabel.TabIndex = 13;
			warningLabel.Text = "#UI_DeactivationMachineWarning";
			warningLabel.TextAlign = ContentAlignment.BottomLeft;
			warningLabel.bth = null;
			warningLabel.btf = false;
			serverNoticeLabel.BackColor = Color.Transparent;
			serverNoticeLabel.Cursor = Cursors.Default;
			serverNoticeLabel.Location = new Point(38, 168);
			serverNoticeLabel.Name = "_serverNotice";
			serverNoticeLabel.Size = new Size(460, 40);
			serverNoticeLabel.TabIndex = 14;
			serverNoticeLabel.Text = "#UI_DeactivationServerNotice";
			serverNoticeLabel.bth = null;
			serverNoticeLabel.btf = false;
			serverNoticeLabel.Visible = false;
			serverNoticeIcon.BackColor = Color.Transparent;
			serverNoticeIcon.Location = new Point(16, 168);
			serverNoticeIcon.Name = "_serverNoticeIcon";
			serverNoticeIcon.bsw = false;
			serverNoticeIcon.Size = new Size(16, 16);
			serverNoticeIcon.TabIndex = 15;
			serverNoticeIcon.TabStop = false;
			serverNoticeIcon.Visible = false;
			this.Name = "DeactivationPanel";
			adg.ResumeLayout(false);
			adg.PerformLayout();
			this.ResumeLayout(false);
		}
		public SecureLicense License
		{
			get
			{
				return license;
			}
		}
		protected internal override void RefreshActivationState(PageArgs args)
		{
			base.RefreshActivationState(args);
			// Gets the license's ActivationLimit entries; only the first entry's dl_ feeds bue.
			Limit[] limits
				= license.x_.ഉ(typeof(ActivationLimit), true);
			if (limits != null && limits.Length > 0 && ((ActivationLimit)limits[0]).dl_ != null)
			{
				bue = LimitHelper.ഋ(((ActivationLimit)limits[0]).dl_);
			}
			ActivationLimit activationLimit;
			// Any limit with a non-empty ഓ shows the icon and label, and nothing here hides them
			// again afterwards.
			foreach (Limit limit in limits)
			{
				activationLimit = (ActivationLimit)limit;
				if (activationLimit.ഓ.Count > 0)
				{
					serverNoticeIcon.Visible = true;
					serverNoticeIcon.Image = ImageResources.LazyImage14;
					serverNoticeLabel.Visible = true;
				}
			}
		}
		protected virtual void ShowActivationHelp()
		{
			this.ഌ(new മ(license.x_.ഋ(typeof(ActivationLimit), true) as ActivationLimit, false), null);
		}
		protected internal override void ConfigureButtons()
		{
			ShadowLabel notice
				= noticeLabel;
			string noticeKey = "UI_DeactivationNotice";
			Button button;
			Label link;
			// The value is wrapped in an array so it is passed as the notice's single format
			// argument.
			object[] args = new object[1];
			args[0] = bua.Context.bl_.ഇ;
			notice.Text = StringResources.bcq(noticeKey, args);
			button = ada("#UI_Cancel", 30);
			button.Click += new EventHandler(OnCancelClicked);
			act.CancelButton = button;
			button = adb("#UI_Deactivate");
			button.Click += new EventHandler(OnDeactivateClicked);
			act.AcceptButton = button;
			link = this.അ("UI_TellMeMoreActivation", "#", ImageResources.LazyImage10);
			link.Click += new EventHandler(this.OnTellMeMoreClicked);
			// The agreement link appears only when ad_ is set, because its handler reads ad_.
			if (license.ad_ != null)
			{
				link = this.അ("UI_LicenseAgreement", "#", ImageResources.LazyImage09);
				link.Click += new EventHandler(this.OnLicenseAgreementClicked);
			}
		}
		private void OnDeactivateClicked(object sender, EventArgs e)
		{
			string confirmationKey
				= "UI_DeactivationConfirmation";
			string message = StringResources.bcq(confirmationKey, bua.Context.bl_.ഇ);
			// Only a Yes answer moves on; No leaves the panel as it is.
			if (this.ഐ(message, "UI_ValidationNoticeTitle", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation) == DialogResult.Yes)
			{
				this.ഋ(new DeactivationPanel(license), new ValidationHandler(OnDeactivationComplete), true);
			}
		}
		private void OnDeactivationComplete(DialogResultCode result)
		{
			this.ഊ(result);
		}
		private void OnCancelClicked(object sender, EventArgs e)
		{
			this.ഊ(DialogResultCode.Cancel);
		}
		private void OnTellMeMoreClicked(object sender, EventArgs e)
		{
			ShowActivationHelp();
		}
		protected internal override void OnFontChanged()
		{
			base.OnFontChanged();
			// The title is rebuilt bold at 5 points above the panel font, so a 9pt font gives a
			// 14pt title.
			titleLabel.Font = new Font(this.Font.FontFamily, this.Font.Size + 5f, FontStyle.Bold);
		}
		private void OnLicenseAgreementClicked(object sender, EventArgs e)
		{
			__n990e62481dfa8ffe7c7fcee1();
		}
		protected override void __n990e62481dfa8ffe7c7fcee1()
		{
			// Turns the license's ad_ into text with act.Context and shows it in a Notice.
			this.ഌ(new Notice(LimitHelper.ഐ(license.ad_, act.Context).ToString(), null), null);
		}
	}
}
