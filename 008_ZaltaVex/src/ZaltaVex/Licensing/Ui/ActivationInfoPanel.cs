/*
 * Explains product activation with a summary naming the product and a stack of notices added at
 * run time. When showRequired is set, it also shows the required-activation summary. The
 * constructor's flag shows or hides the required controls, and Configure fills them only when the
 * flag is set. AddNotice places each notice under the previous one using _noticeOffset.
 */
using ZaltaVex.Licensing.Ui;
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ZaltaVex.Licensing.Ui
{
	internal class ActivationInfoPanel : SplitPanel
	{
		public ActivationInfoPanel(ActivationLimit limit, bool showRequired) : base(limit)
		{
			this.InitializeComponent();
			this.IconImage = EmbeddedImages.EmbeddedImage02;
			this._requiredIcon.Visible = showRequired;
			this._requiredSummary.Visible = showRequired;
			this._showRequired = showRequired;
			this._requiredTitle.Visible = showRequired;
		}

		protected override void Dispose(bool disposing)
		{
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			this._activateTitle = new ShadowLabel();
			this._summaryNotice = new ShadowLabel();
			this._requiredSummary = new ShadowLabel();
			this._requiredTitle = new ShadowLabel();
			this._requiredIcon = new BufferedPictureBox();
			this.BodyPanel.SuspendLayout();
			this.SuspendLayout();
			this.SidePanel.Location = new Point(0, 0);
			this.SidePanel.Size = new Size(170, 421);
			this.BodyPanel.Controls.Add(this._requiredIcon);
			this.BodyPanel.Controls.Add(this._requiredSummary);
			this.BodyPanel.Controls.Add(this._summaryNotice);
			this.BodyPanel.Controls.Add(this._requiredTitle);
			this.BodyPanel.Controls.Add(this._activateTitle);
			this.BodyPanel.Location = new Point(170, 0);
			this.BodyPanel.Size = new Size(514, 421);
			this._activateTitle.AutoSize = true;
			this._activateTitle.BackColor = Color.Transparent;
			this._activateTitle.Cursor = Cursors.Default;
			this._activateTitle.Location = new Point(16, 16);
			this._activateTitle.Name = "_activateTitle";
			this._activateTitle.Size = new Size(123, 15);
			this._activateTitle.TabIndex = 1;
			this._activateTitle.Text = "#UI_AboutActivationTitle";
			this._activateTitle.ThemeKey = null;
			this._activateTitle.WordWrap = false;
			this._summaryNotice.BackColor = Color.Transparent;
			this._summaryNotice.Cursor = Cursors.Default;
			this._summaryNotice.Location = new Point(16, 44);
			this._summaryNotice.Name = "_summaryNotice";
			this._summaryNotice.Size = new Size(482, 116);
			this._summaryNotice.TabIndex = 2;
			this._summaryNotice.ThemeKey = null;
			this._summaryNotice.WordWrap = true;
			this._requiredSummary.BackColor = Color.Transparent;
			this._requiredSummary.Cursor = Cursors.Default;
			this._requiredSummary.Location = new Point(38, 356);
			this._requiredSummary.Name = "_requiredSummary";
			this._requiredSummary.Size = new Size(463, 52);
			this._requiredSummary.TabIndex = 2;
			this._requiredSummary.ThemeKey = null;
			this._requiredSummary.WordWrap = false;
			this._requiredTitle.BackColor = Color.Transparent;
			this._requiredTitle.Cursor = Cursors.Default;
			this._requiredTitle.Location = new Point(38, 337);
			this._requiredTitle.Name = "_requiredTitle";
			this._requiredTitle.Size = new Size(463, 19);
			this._requiredTitle.TabIndex = 1;
			this._requiredTitle.Text = "#UI_AboutActivationRequiredTitle";
			this._requiredTitle.ThemeKey = null;
			this._requiredTitle.WordWrap = false;
			this._requiredIcon.BackColor = Color.Transparent;
			this._requiredIcon.Location = new Point(16, 338);
			this._requiredIcon.Name = "_requiredIcon";
			this._requiredIcon.ScaleImage = false;
			this._requiredIcon.Size = new Size(16, 16);
			this._requiredIcon.TabIndex = 3;
			this._requiredIcon.TabStop = false;
			this.IconName = "DefaultInfoIcon,DefaultIcon";
			this.Name = "ActivationInfoPanel";
			this.BodyPanel.ResumeLayout(false);
			this.BodyPanel.PerformLayout();
			this.ResumeLayout(false);
		}

		protected internal override void InitializePanel()
		{
			Button okButton = this.CreateButton("UI_OK");
			okButton.Click += this.OnOkClick;
			// The license agreement link appears in the footer only when the license carries an
			// agreement.
			if (this.Limit.License.LicenseAgreement != null) {
				Label agreementLabel = this.CreateFooterLabel("UI_LicenseAgreement", "#", EmbeddedImages.EmbeddedImage09);
				agreementLabel.Click += this.OnLicenseAgreementClick;
			}
		}

		protected internal override void Configure(ActivationState state)
		{
			this._summaryNotice.Text = Localizer.GetString("UI_AboutActivationSummary", state.SupportInfo.ProductName);
			ActivationLimit limit = this.Limit as ActivationLimit;
			if (this._showRequired) {
				this._requiredIcon.Image = EmbeddedImages.EmbeddedImage10;
				this._requiredSummary.Text = ActivationLimit.GetRequiredSummary(limit, state);
			}
			this.AddNotice(Localizer.GetString("UI_AboutActivationPrivacy"));
			this.AddNotice(Localizer.GetString("UI_AboutActivationHardware"));
			this.AddNotice(Localizer.GetString("UI_AboutActivationHardwareMajor"));
			// The deactivation notice is added only for limits that allow deactivation, after the
			// three fixed notices.
			if (limit.CanDeactivate) {
				this.AddNotice(Localizer.GetString("UI_AboutActivationDeactivate"));
			}
		}

		private void AddNotice(string text)
		{
			ShadowLabel label = new ShadowLabel();
			// Each notice starts _noticeOffset pixels below the summary and may be at most 62
			// pixels narrower than the body, which is 452 at the designed width of 514.
			label.SetBounds(16, this._summaryNotice.Bottom + this._noticeOffset, this.BodyPanel.Width - 62, 0);
			label.Image = EmbeddedImages.EmbeddedImage05;
			label.BackColor = Color.Transparent;
			label.ForeColor = this.GetThemeColor(Color.White, "Text", new string[0]);
			label.AutoSize = true;
			label.Text = text;
			label.TextAlign = ContentAlignment.TopLeft;
			this.BodyPanel.Controls.Add(label);
			// A notice wider than that limit is fixed at that width and given double its one-line
			// height. For example, a height of 18 becomes 36, and the offset then grows by 40.
			if (label.Width > this.BodyPanel.Width - 62) {
				int height = label.Height;
				label.AutoSize = false;
				label.Height = height * 2;
				label.Width = this.BodyPanel.Width - 62;
			}
			this._noticeOffset += label.Height + 4;
		}

		private ShadowLabel _summaryNotice;
		private ShadowLabel _requiredSummary;
		private ShadowLabel _requiredTitle;
		private BufferedPictureBox _requiredIcon;
		private ShadowLabel _activateTitle;
		/// <summary>
		/// Running vertical position for the next notice, measured from the summary's bottom.
		/// </summary>
		private int _noticeOffset;
		private bool _showRequired;

		private void OnOkClick(object sender, EventArgs e)
		{
			this.RequestAction(PanelResult.Ok);
		}

		protected internal override void ApplyColors()
		{
			base.ApplyColors();
			this._activateTitle.Font = new Font(this.Font.FontFamily, this.Font.Size + 5f, FontStyle.Bold);
			this._requiredTitle.Font = PanelHost.BoldFont;
		}

		private void OnLicenseAgreementClick(object sender, EventArgs e)
		{
			this.ShowLicenseDetails();
		}
	}
}
