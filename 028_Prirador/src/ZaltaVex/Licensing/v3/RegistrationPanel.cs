/*
 * Shows a registration form for a RegistrationLimit that collects a name, an organization, a
 * serial number and any custom fields the limit defines, then submits them. The constructor builds
 * the fixed labels and links. ApplyLimit picks the notice texts and adds the input controls
 * through AddField, which stacks them in a scrolling panel. CreateButtons chooses which buttons to
 * offer, based on the limit and on the other licenses. Register runs ValidateFields,
 * ReadFormValues and CheckUpgradeSerialNumber in that order, then either starts a task or opens a
 * RegistrationRequest, depending on whether the limit's ഓ collection is empty. Results come back
 * through OnRegistrationFinished, OnRegistrationCompleted or OnUpgradeCompleted.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
namespace ZaltaVex.Licensing.v3
{
	internal class RegistrationPanel : LimitPanel
	{
		private TextBox nameTextBox;
		private TextBox organizationTextBox;
		private LicenseCodeTextBox serialNumberTextBox;
		private Button registerButton;
		private ShadowLabel titleLabel;
		/// <summary>
		/// Frames the field area; controlsPanel inside it starts to scroll once AddField has grown
		/// this panel to its 247-pixel cap.
		/// </summary>
		private SkinnedPanel registrationPanel;
		private ShadowLabel noticeLabel;
		private BufferedPanel controlsPanel;
		private ShadowLabel fieldRequiredLabel;
		private ShadowLabel privacyPolicyLink;
		private ShadowLabel licenseAgreementLink;
		private CheckBox activateOption;
		private ShadowLabel serverNoticeLabel;
		/// <summary>
		/// Set only when SubmitRegistration starts a registration without a request dialog;
		/// OnRegistrationFinished reads the outcome from it.
		/// </summary>
		private DeactivationTask registrationTask;
		/// <summary>
		/// Y position in controlsPanel where AddField puts the next caption or control. It only
		/// grows, so fields appear in the order they are added.
		/// </summary>
		private int nextTop;
		public RegistrationPanel(RegistrationLimit c) : base(c)
		{
			Guard.ayp(c,"limit");
			this.InitializeComponent();
			// Scrolling repaints the panel; see OnControlsPanelScroll.
			this.controlsPanel.Scroll+=new ScrollEventHandler(this.OnControlsPanelScroll);
		}
		protected override void Dispose(bool disposing)
		{
			base.Dispose(disposing);
		}
		/// <summary>
		/// Builds only the fixed parts of the panel. adf holds the license agreement link, the
		/// privacy link and the server notice in a 170-pixel strip. adg holds the title, the
		/// notice, the field area and the auto-activate option in the 514-pixel area to its right.
		/// Input fields are not created here; ApplyLimit adds them, so registrationPanel starts 30
		/// pixels high and controlsPanel starts empty.
		/// </summary>
		private void InitializeComponent()
		{
			this.titleLabel=new ShadowLabel();
			this.registrationPanel=new SkinnedPanel();
			this.controlsPanel=new BufferedPanel();
			this.noticeLabel=new ShadowLabel();
			this.fieldRequiredLabel=new ShadowLabel();
			this.privacyPolicyLink=new ShadowLabel();
			this.licenseAgreementLink=new ShadowLabel();
			this.serverNoticeLabel=new ShadowLabel();
			this.activateOption=new CheckBox();
			this.adf.SuspendLayout();
			this.adg.SuspendLayout();
			this.registrationPanel.SuspendLayout();
			this.SuspendLayout();
			this.adf.Controls.Add(this.licenseAgreementLink);
			this.adf.Controls.Add(this.serverNoticeLabel);
			this.adf.Controls.Add(this.privacyPolicyLink);
			this.adf.Location=new Point(0,0);
			this.adf.Size=new Size(170,421);
			this.adf.TabIndex=0;
			this.adf.Controls.SetChildIndex(this.privacyPolicyLink,0);
			this.adf.Controls.SetChildIndex(this.serverNoticeLabel,0);
			this.adf.Controls.SetChildIndex(this.licenseAgreementLink,0);
			this.adg.Controls.Add(this.activateOption);
			this.adg.Controls.Add(this.fieldRequiredLabel);
			this.adg.Controls.Add(this.noticeLabel);
			this.adg.Controls.Add(this.registrationPanel);
			this.adg.Controls.Add(this.titleLabel);
			this.adg.Location=new Point(170,0);
			this.adg.Size=new Size(514,421);
			this.titleLabel.AutoSize=true;
			this.titleLabel.BackColor=Color.Transparent;
			this.titleLabel.Cursor=Cursors.Default;
			this.titleLabel.Location=new Point(16,16);
			this.titleLabel.Name="_registerTitle";
			this.titleLabel.Size=new Size(105,15);
			this.titleLabel.TabIndex=0;
			this.titleLabel.Text="#UI_RegistrationTitle";
			this.titleLabel.bth=null;
			this.titleLabel.btf=false;
			this.registrationPanel.Anchor=(AnchorStyles.Bottom|AnchorStyles.Left);
			this.registrationPanel.BackColor=Color.Transparent;
			this.registrationPanel.Controls.Add(this.controlsPanel);
			this.registrationPanel.Location=new Point(13,105);
			this.registrationPanel.Name="_registrationPanel";
			this.registrationPanel.bsr=true;
			this.registrationPanel.Size=new Size(491,30);
			this.registrationPanel.TabIndex=0;
			this.controlsPanel.Anchor=(((AnchorStyles.Top|AnchorStyles.Bottom)|AnchorStyles.Left)|AnchorStyles.Right);
			this.controlsPanel.AutoScroll=true;
			this.controlsPanel.AutoScrollMargin=new Size(0,4);
			this.controlsPanel.Location=new Point(13,13);
			this.controlsPanel.Name="_regControlsPanel";
			this.controlsPanel.Size=new Size(462,0);
			this.controlsPanel.TabIndex=2;
			this.noticeLabel.BackColor=Color.Transparent;
			this.noticeLabel.Cursor=Cursors.Default;
			this.noticeLabel.Location=new Point(16,44);
			this.noticeLabel.Name="_registrationNotice";
			this.noticeLabel.Size=new Size(482,52);
			this.noticeLabel.TabIndex=13;
			this.noticeLabel.Text="UI_RegistrationNotice";
			this.noticeLabel.bth=null;
			this.noticeLabel.btf=true;
			this.fieldRequiredLabel.BackColor=Color.Transparent;
			this.fieldRequiredLabel.Cursor=Cursors.Default;
			this.fieldRequiredLabel.Location=new Point(16,386);
			this.fieldRequiredLabel.Name="_fieldRequiredLabel";
			this.fieldRequiredLabel.Size=new Size(482,26);
			this.fieldRequiredLabel.TabIndex=4;
			this.fieldRequiredLabel.Text="#UI_FieldRequired";
			this.fieldRequiredLabel.bth=null;
			this.fieldRequiredLabel.btf=true;
			this.privacyPolicyLink.BackColor=Color.Transparent;
			this.privacyPolicyLink.Cursor=Cursors.Default;
			this.privacyPolicyLink.Location=new Point(20,174);
			this.privacyPolicyLink.Name="_privacyPolicyLink";
			this.privacyPolicyLink.Size=new Size(130,18);
			this.privacyPolicyLink.TabIndex=5;
			this.privacyPolicyLink.Text="#UI_PrivacyPolicy";
			this.privacyPolicyLink.bth=null;
			this.privacyPolicyLink.btf=false;
			this.privacyPolicyLink.LinkClicked+=new EventHandler(this.OnPrivacyPolicyClick);
			this.licenseAgreementLink.BackColor=Color.Transparent;
			this.licenseAgreementLink.Cursor=Cursors.Default;
			this.licenseAgreementLink.Location=new Point(20,151);
			this.licenseAgreementLink.Name="_licenseAgreementLink";
			this.licenseAgreementLink.Size=new Size(130,18);
			this.licenseAgreementLink.TabIndex=5;
			this.licenseAgreementLink.Text="#UI_LicenseAgreement";
			this.licenseAgreementLink.bth=null;
			this.licenseAgreementLink.btf=false;
			this.serverNoticeLabel.BackColor=Color.Transparent;
			this.serverNoticeLabel.Cursor=Cursors.Default;
			this.serverNoticeLabel.Location=new Point(20,304);
			this.serverNoticeLabel.Name="_serverNotice";
			this.serverNoticeLabel.Size=new Size(130,82);
			this.serverNoticeLabel.TabIndex=16;
			this.serverNoticeLabel.Text="#UI_DeactivationServerNotice";
			this.serverNoticeLabel.TextAlign=ContentAlignment.BottomLeft;
			this.serverNoticeLabel.bth=null;
			this.serverNoticeLabel.btf=false;
			this.activateOption.Anchor=(AnchorStyles.Bottom|AnchorStyles.Left);
			this.activateOption.BackColor=Color.Transparent;
			this.activateOption.Location=new Point(24,141);
			this.activateOption.Name="_activateOption";
			this.activateOption.Size=new Size(430,17);
			this.activateOption.TabIndex=14;
			this.activateOption.Text="#UI_ActivateAutoOnline";
			this.Name="RegistrationPanel";
			this.adf.ResumeLayout(false);
			this.adg.ResumeLayout(false);
			this.adg.PerformLayout();
			this.registrationPanel.ResumeLayout(false);
			this.ResumeLayout(false);
		}
		#region -  Overrides -
		/// <summary>
		/// Overridden
		/// </summary>
		protected internal override void ApplyLimit(PageArgs c)
		{
			base.ApplyLimit(c);
			RegistrationLimit imageLimit=this.Limit as RegistrationLimit;
			if (imageLimit.ek_!=null)
			{
				this.bue=LimitHelper.ഋ(imageLimit.ek_);
			}
			// Choosing the notice: when bxj is set, the mandatory notice is shown. Otherwise, if
			// the license has a TrialLimit, the "registration or trial" notice is shown while its
			// axw check passes for the current context, and the mandatory notice once it fails.
			// With no TrialLimit the plain notice is used.
			if (imageLimit.bxj)
			{
				this.noticeLabel.Text=StringResources.bcq("UI_RegistrationMandatoryNotice",act.Context.bl_.ഇ);
			}
			else
			{
				TrialLimit trialLimit=imageLimit.License.x_.ഋ(typeof(TrialLimit),true) as TrialLimit;
				if (trialLimit!=null)
				{
					if (trialLimit.axw(this.act.Context))
					{
						this.noticeLabel.Text=StringResources.bcq("UI_RegistrationOrTrialNotice",act.Context.bl_.ഇ);
					}
					else
					{
						this.noticeLabel.Text=StringResources.bcq("UI_RegistrationMandatoryNotice",act.Context.bl_.ഇ);
					}
				}
				else
				{
					this.noticeLabel.Text=StringResources.bcq("UI_RegistrationNotice",act.Context.bl_.ഇ);
				}
			}
			this.controlsPanel.AutoScroll=true;
			this.fieldRequiredLabel.Image=ImageResources.LazyImage13;
			// The link keeps the resolved URL text in bth, and OpenPrivacyPolicy resolves it again
			// through LimitHelper.ഐ when clicked. Without ei_ the link is hidden.
			if (imageLimit.ei_!=null)
			{
				this.privacyPolicyLink.bth=LimitHelper.ഐ(imageLimit.ei_,act.Context).ToString();
				this.privacyPolicyLink.Image=ImageResources.LazyImage15;
			}
			else
			{
				this.privacyPolicyLink.Visible=false;
			}
			if (imageLimit.License.ad_!=null)
			{
				// The agreement link gets a "#" placeholder in bth; the click itself is handled by
				// OnLicenseAgreementClick.
				this.licenseAgreementLink.bth="#";
				this.licenseAgreementLink.Image=ImageResources.LazyImage09;
				this.licenseAgreementLink.Click+=new EventHandler(this.OnLicenseAgreementClick);
			}
			else
			{
				this.licenseAgreementLink.Visible=false;
			}
			// The same ഓ count decides in SubmitRegistration whether to start a task directly
			// (when empty) or to open a RegistrationRequest. ej_ only picks which of the two
			// server notices is shown.
			if (imageLimit.ഓ.Count==0)
			{
				this.serverNoticeLabel.Visible=false;
			}
			else if (imageLimit.ej_)
			{
				this.serverNoticeLabel.Text=StringResources.bcq("UI_RegistrationServerNotice");
			}
			else
			{
				this.serverNoticeLabel.Text=StringResources.bcq("UI_RegistrationServerRequiredNotice");
			}
			// Uses the same imageLimit.ഋ flag that ReadFormValues checks before writing
			// "_autoactivate".
			this.activateOption.Visible=imageLimit.ഋ;
			// Name and organization start from the values in the dictionary returned by
			// act.Context.bqv.ഊ, the same property that ReadFormValues writes into.
			LicenseValuesDictionary licenseData=act.Context.bqv.ഊ;
			this.nameTextBox=new TextBox();
			this.nameTextBox.Font=act.buq;
			this.nameTextBox.Text=licenseData["name"];
			this.AddField(this.nameTextBox,"name","UI_Name",imageLimit.el_.ഇ("Name"));
			this.organizationTextBox=new TextBox();
			this.organizationTextBox.Font=act.buq;
			this.organizationTextBox.Text=licenseData["organization"];
			this.AddField(this.organizationTextBox,"organization","UI_Organization",imageLimit.el_.ഇ("Organization"));
			this.serialNumberTextBox=new LicenseCodeTextBox();
			this.serialNumberTextBox.cg_=imageLimit.em_;
			this.serialNumberTextBox.btd=imageLimit.License.ai_.ഊ;
			// Shorter code masks get the larger font. An em_ of 29 characters gives 14 points, one
			// of 41 or more gives 12, and a null em_ also gives 14.
			this.serialNumberTextBox.Font=new Font("Lucida Console",imageLimit.em_==null||imageLimit.em_.Length<41?14f:12f,FontStyle.Regular);
			// A serial number already on the license wins; the stored value is used only when the
			// license has none. FillSerialNumberFromTrial may still fill an empty box later.
			this.serialNumberTextBox.Text=imageLimit.License.aj_;
			if (imageLimit.License.aj_==null)
			{
				this.serialNumberTextBox.Text=licenseData["serialnumber"];
			}
			this.serialNumberTextBox.ck_=true;
			this.AddField(this.serialNumberTextBox,"serialNumber","UI_SerialNumber",imageLimit.el_.ഇ("SerialNumber"));
			// Custom fields go below the three built-in ones, in the limit's order. Each gets its
			// definition as Tag, which is how ReadFormValues and ValidateFields find them later.
			foreach(CustomRegistrationField controlInfo in imageLimit.bxl)
			{
				this.AddCustomField(controlInfo);
			}
		}
		/// <summary>
		/// Overridden
		/// </summary>
		protected internal override void CreateButtons()
		{
			// There are three layouts. When bxj is set: Cancel and Register. When License.as_ is
			// set and the context has no "ManualRegistration" entry: Try (which defers like
			// Register Later) and Register. Otherwise: Register, plus Cancel if other authorized
			// licenses exist, or Register Later and Don't Register if none do. Buy Now is added in
			// every layout when ഊ is set.
			RegistrationLimit regLimit=this.Limit as RegistrationLimit;
			Button button;
			if (regLimit.bxj)
			{
				button=this.ada("UI_Cancel",30);
				button.Click+=new EventHandler(this.OnCancelClick);
				act.CancelButton=button;
				this.registerButton=this.adb("UI_Register");
				this.registerButton.Click+=new EventHandler(this.OnRegisterClick);
				act.AcceptButton=this.registerButton;
			}
			else if (regLimit.License.as_&&act.Context.bd_["ManualRegistration"]==null)
			{
				button=this.ada("UI_Try",30);
				button.Click+=new EventHandler(this.OnRegisterLaterClick);
				act.CancelButton=button;
				this.registerButton=this.adb("UI_Register");
				this.registerButton.Click+=new EventHandler(this.OnRegisterClick);
				act.AcceptButton=this.registerButton;
			}
			else
			{
				// Another license counts when it is not this license, its am_ is false and its ak_
				// is true; one such license is enough.
				bool otherAuthorizations=false;
				foreach(SecureLicense license in regLimit.License.t_.f_)
				{
					if (!license.am_&&license.ak_&&(license!=regLimit.License))
					{
						otherAuthorizations=true;
					}
				}
				if (otherAuthorizations)
				{
					button=this.ada("UI_Cancel",30);
					button.Click+=new EventHandler(this.OnCancelClick);
					act.CancelButton=button;
				}
				// The 30 passed to ada goes to whichever button is created first: Cancel when it
				// exists, otherwise Register.
				this.registerButton=this.ada("UI_Register",otherAuthorizations?0:30);
				this.registerButton.Click+=new EventHandler(this.OnRegisterClick);
				act.AcceptButton=this.registerButton;
				if (!otherAuthorizations)
				{
					button=this.adb("UI_RegisterLater");
					button.Click+=new EventHandler(this.OnRegisterLaterClick);
					act.CancelButton=button;
					button=this.adb("UI_DontRegister");
					button.Click+=new EventHandler(this.OnDontRegisterClick);
				}
			}
			if (regLimit.ഊ!=null)
			{
				button=this.adb("UI_BuyNow");
				button.Click+=new EventHandler(this.OnBuyNowClick);
			}
		}
		#endregion
		#region -  Help Links  -
		/// <summary>
		/// Opens the URL that contains the privacy policy from the limit. 
		/// </summary>
		protected virtual void OpenPrivacyPolicy()
		{
			// Builds the Notice from the URL text saved in bth when ApplyLimit ran, resolved again
			// against the current context.
			base.ഌ(new Notice(LimitHelper.ഐ(this.privacyPolicyLink.bth,act.Context).ToString(),null),null);
		}
		#endregion
		#region -  Button Actions  -
		/// <summary>
		/// Declines the registration and closes the panel when the limit allows it.
		/// </summary>
		protected virtual void DeclineRegistration()
		{
			// Both this method and DeferRegistration pass Failure; they differ only in which limit
			// check must return true. When the check returns false, nothing happens.
			if (((RegistrationLimit)this.Limit).ൟ(act.Context))
			{
				this.ഊ(DialogResultCode.Failure);
			}
		}
		/// <summary>
		/// Defers the registration and closes the panel when the limit allows it.
		/// </summary>
		protected virtual void DeferRegistration()
		{
			if (((RegistrationLimit)this.Limit).__nd4435b342acc0669b7129006(act.Context))
			{
				this.ഊ(DialogResultCode.Failure);
			}
		}
		/// <summary>
		/// Validates the entered values and submits the registration.
		/// </summary>
		protected virtual void SubmitRegistration()
		{
			// The form is validated before any value is copied. The upgrade check runs before
			// registration so that an upgrade license can first collect its original serial
			// number. After a Valid upgrade, OnUpgradeCompleted calls this method again, which
			// repeats all three steps.
			if (!this.ValidateFields())
			{
				return;
			}
			LicenseValuesDictionary licenseData=this.ReadFormValues();
			if (this.CheckUpgradeSerialNumber(licenseData))
			{
				return;
			}
			RegistrationLimit regLimit=this.Limit as RegistrationLimit;
			if (regLimit.ഓ.Count==0)
			{
				// Only this path disables the button. It stays disabled with a wait cursor until
				// OnRegistrationFinished calls EnableRegisterButton; on Valid and Retry it is left
				// disabled.
				this.registrationTask=regLimit.ആ(act.Context,true,licenseData,new EventHandler(this.OnRegistrationFinished));
				this.registerButton.Enabled=false;
				this.Cursor=Cursors.WaitCursor;
			}
			else
			{
				// The request dialog reports back through OnRegistrationCompleted, which
				// re-enables the button whatever the outcome.
				this.ഌ(new RegistrationRequest(this.Limit as RegistrationLimit,licenseData),new ValidationHandler(this.OnRegistrationCompleted));
			}
		}
		/// <summary>
		/// Valid, Again and Retry are passed unchanged to ഊ, and Failure shows the invalid-serial
		/// message. Any other code does nothing beyond re-enabling the register button, which
		/// happens after every outcome.
		/// </summary>
		private void OnRegistrationCompleted(DialogResultCode auth)
		{
			switch(auth)
			{
				case DialogResultCode.Valid:
				case DialogResultCode.Again:
				case DialogResultCode.Retry:
					this.ഊ(auth);
					break;
				case DialogResultCode.Failure:
					this.ഐ("E_InvalidSerialOrFailure",null,MessageBoxButtons.OK,MessageBoxIcon.Hand);
					break;
			}
			// Invoke runs EnableRegisterButton on the thread that owns the panel's handle, so this
			// callback may arrive from another thread.
			this.Invoke(new MethodInvoker(this.EnableRegisterButton));
		}
		/// <summary>
		/// Retry is passed on, and Valid restarts SubmitRegistration so registration goes ahead
		/// after the upgrade step. Any other code leaves the form open as it is.
		/// </summary>
		private void OnUpgradeCompleted(DialogResultCode auth)
		{
			switch(auth)
			{
				case DialogResultCode.Retry:
					this.ഊ(DialogResultCode.Retry);
					break;
				case DialogResultCode.Valid:
					this.SubmitRegistration();
					break;
			}
		}
		private void OnRegistrationFinished(object sender,EventArgs e)
		{
			// Canceled re-enables the button, then shows the invalid-serial message. Any other
			// result builds a DetailsReport for the license and passes it to LicenseRegistrar.ux.
			// If its bsf is then false, E_CouldNotRegister is shown with the context's bqw record
			// and the button stays disabled; if bsf is true, the button is re-enabled.
			switch(this.registrationTask.ave())
			{
				case ValidationResult.Retry:
					this.ഊ(DialogResultCode.Retry);
					break;
				case ValidationResult.Valid:
					this.ഊ(DialogResultCode.Valid);
					break;
				case ValidationResult.Canceled:
					this.Invoke(new MethodInvoker(this.EnableRegisterButton));
					this.ഐ("E_InvalidSerialOrFailure",null,MessageBoxButtons.OK,MessageBoxIcon.Hand);
					break;
				default:
					DetailsReport preAuthorization=new DetailsReport(this.Limit.License,this.act.Context,this.act.Context.bqw);
					LicenseRegistrar.ux(preAuthorization);
					if (!preAuthorization.bsf)
					{
						base.ഌ(new ErrorDialogInfo(null,null,StringResources.bcq("E_CouldNotRegister"),new ValidationRecordCollection(new ValidationRecord[]{this.act.Context.bqw})),null);
					}
					else
					{
						this.Invoke(new MethodInvoker(this.EnableRegisterButton));
					}
					break;
			}
		}
		private void EnableRegisterButton()
		{
			this.registerButton.Enabled=true;
			this.Cursor=Cursors.Default;
		}
		/// <summary>
		/// Returns the list of data entered by the user - 
		/// </summary>
		/// <returns></returns>
		protected virtual LicenseValuesDictionary ReadFormValues()
		{
			// Writes into the dictionary returned by act.Context.bqv.ഊ and returns that
			// dictionary. The built-in values go under "name", "organization" and "serialNumber".
			LicenseValuesDictionary licenseData=this.act.Context.bqv.ഊ;
			licenseData["name"]=this.nameTextBox.Text;
			licenseData["organization"]=this.organizationTextBox.Text;
			licenseData["serialNumber"]=this.serialNumberTextBox.Text;
			// Only controls whose Tag is a CustomRegistrationField are read. This skips the
			// built-in boxes and the caption labels and star images that AddField creates;
			// separators and labels carry no value.
			foreach(Control c in this.controlsPanel.Controls)
			{
				CustomRegistrationField controlInfo=c.Tag as CustomRegistrationField;
				if (controlInfo==null)
				{
					continue;
				}
				switch(controlInfo.bxp)
				{
					case AccessMode.Separator:
					case AccessMode.Label:
						continue;
					case AccessMode.TextBox:
					case AccessMode.Multiline:
					case AccessMode.ReadWrite:
						licenseData[controlInfo.bxn]=((TextBox)c).Text;
						break;
					case AccessMode.CheckBox:
						licenseData[controlInfo.bxn]=((CheckBox)c).Checked.ToString();
						break;
					// Admin controls write their own entries into the dictionary under the field's
					// bxn key.
					case AccessMode.Admin:
						((ILicenseManager)c).SaveLicense(controlInfo.bxn,licenseData);
						break;
					default:
						continue;
				}
			}
			RegistrationLimit regLimit=this.Limit as RegistrationLimit;
			// "_autoactivate" is written only when the option is both offered (ഋ) and checked;
			// otherwise the key is not touched.
			if (regLimit.ഋ&&this.activateOption.Checked)
			{
				licenseData["_autoactivate"]="true";
			}
			return licenseData;
		}
		/// <summary>
		/// If this is an upgrade license, we need to prompt for the serial number of the original license-
		/// </summary>
		protected virtual bool CheckUpgradeSerialNumber(LicenseValuesDictionary data)
		{
			// Returns true only when it opened an UpgradeRequest, which tells SubmitRegistration
			// to stop. It looks up the license for the typed serial number. If that license
			// carries UpgradeLimit entries, the original serial comes from
			// data["upgradeSerialNumber"], or else from the first UpgradeLimit whose axz returns a
			// non-empty string, and is stored back under that key.
			SecureLicense license=((RegistrationLimit)this.Limit).ഇ(this.act.Context,this.serialNumberTextBox.Text);
			if (license!=null)
			{
				Limit[] upgradeLimits=license.x_.ഉ(typeof(UpgradeLimit),true);
				if (upgradeLimits!=null&&upgradeLimits.Length>0)
				{
					string serialNumber=data["upgradeSerialNumber"];
					if (serialNumber==null)
					{
						foreach(Limit limit in upgradeLimits)
						{
							UpgradeLimit updateLimit=(UpgradeLimit)limit;
							serialNumber=updateLimit.axz(act.Context);
							if (serialNumber!=null&&serialNumber.Length>0)
							{
								break;
							}
						}
					}
					if ((serialNumber==null)||(serialNumber.Length==0))
					{
						this.ഌ(new UpgradeRequest(license,(RegistrationLimit)this.Limit),new ValidationHandler(this.OnUpgradeCompleted));
						return true;
					}
					data["upgradeSerialNumber"]=serialNumber;
				}
			}
			return false;
		}
		#endregion
		#region -  Event Handlers  -
		/// <summary>
		/// Cancel clicked
		/// </summary>
		private void OnCancelClick(object d,EventArgs e)
		{
			this.ഊ(DialogResultCode.Again);
		}
		/// <summary>
		/// Buy now clicked
		/// </summary>
		private void OnBuyNowClick(object d,EventArgs e)
		{
			this.__nc3c65e4f1deba8edf0401ead();
		}
		/// <summary>
		/// License Agreement click
		/// </summary>
		private void OnLicenseAgreementClick(object d,EventArgs e)
		{
			this.__n990e62481dfa8ffe7c7fcee1();
		}
		private void OnControlsPanelScroll(object d,ScrollEventArgs e)
		{
			// Passing false repaints only the panel itself, not its child controls.
			this.controlsPanel.Invalidate(false);
		}
		/// <summary>
		/// Privacy policy link clicked
		/// </summary>
		private void OnPrivacyPolicyClick(object d,EventArgs e)
		{
			this.OpenPrivacyPolicy();
		}
		/// <summary>
		/// Don't register clicked
		/// </summary>
		private void OnDontRegisterClick(object d,EventArgs e)
		{
			this.DeclineRegistration();
		}
		/// <summary>
		/// Register later clicked
		/// </summary>
		private void OnRegisterLaterClick(object d,EventArgs e)
		{
			this.DeferRegistration();
		}
		/// <summary>
		/// Register clicked
		/// </summary>
		private void OnRegisterClick(object d,EventArgs e)
		{
			this.SubmitRegistration();
		}
		#endregion
		#region -  Helpers  -
		protected internal override void OnEnter(bool c)
		{
			base.OnEnter(c);
			// Moves focus to the next tab stop after controlsPanel, searching nested controls and
			// wrapping around.
			base.SelectNextControl(this.controlsPanel,true,true,true,true);
			// When c is true the serial box may also be filled from the trial; OnLoaded does the
			// same without a condition.
			if (c)
			{
				this.FillSerialNumberFromTrial();
			}
		}
		private void FillSerialNumberFromTrial()
		{
			// Never overwrites a serial number already shown, whether it came from the license,
			// the stored data or the user.
			if (this.serialNumberTextBox.Text.Length!=0)
			{
				return;
			}
			string trialInfo=((LicensePanel)this).bua.Context.ഽ();
			if (trialInfo!=null)
			{
				this.serialNumberTextBox.Text=trialInfo;
			}
		}
		protected internal override void OnLoaded()
		{
			base.OnLoaded();
			this.FillSerialNumberFromTrial();
		}
		/// <summary>
		/// Stacks one field in controlsPanel: an optional caption from resource m, a star when x is
		/// set, then the control at full panel width. Example: with nextTop 0, a 15-pixel caption
		/// and a 20-pixel control, the caption sits at 0 and nextTop becomes 18; the control sits
		/// at 18 and nextTop becomes 40. registrationPanel then becomes min(40+32, 247) = 72 pixels
		/// high, and the auto-activate option moves 4 pixels below it.
		/// </summary>
		protected void AddField(Control c,string e,string m,bool x)
		{
			if (m!=null)
			{
				ShadowLabel label=new ShadowLabel();
				label.Text=StringResources.bcq(m);
				label.AutoSize=true;
				label.Location=new Point(0,this.nextTop);
				label.BackColor=Color.Transparent;
				this.controlsPanel.Controls.Add(label);
				this.nextTop=this.nextTop+label.Height+3;
				if (x)
				{
					BufferedPictureBox star=new BufferedPictureBox();
					star.Image=this.fieldRequiredLabel.Image;
					// Centers the 8×8 star on the caption: a 15-pixel caption at top 0 puts it at
					// y 3, 2 pixels right of the text.
					star.SetBounds(label.Right+2,(label.Height-8)/2+label.Top,8,8);
					star.BackColor=Color.Transparent;
					this.controlsPanel.Controls.Add(star);
				}
			}
			c.SetBounds(0,this.nextTop,this.controlsPanel.Width,c.Height);
			c.Anchor=(((AnchorStyles.Top|AnchorStyles.Left)|AnchorStyles.Right));
			c.Name=e;
			this.controlsPanel.Controls.Add(c);
			this.nextTop=this.nextTop+c.Height+2;
			this.registrationPanel.Height=Math.Min(this.nextTop+32,247);
			this.activateOption.Top=this.registrationPanel.Bottom+4;
		}
		#endregion
		#region -  Control Creation  -
		/// <summary>
		/// Builds the control for one custom field from its bxp mode and fills it from the
		/// context's license data under bxn. CheckBox and Label fields pass a null caption to
		/// AddField because their own text is the caption, and a Label is never required. Admin
		/// fields create the type named by bxq. They throw E_CannotCreateCustomControl if that type
		/// cannot be resolved, does not implement ILicenseManager, or is not a Control.
		/// </summary>
		protected void AddCustomField(CustomRegistrationField field)
		{
			Control c=null;
			switch(field.bxp)
			{
				case AccessMode.TextBox:
					TextBox textBox=new TextBox();
					textBox.Font=this.act.buq;
					c=textBox;
					c.Text=this.act.Context.bqv.ഊ[field.bxn];
					break;
				case AccessMode.Multiline:
					TextBox multiLine=new TextBox();
					multiLine.Font=this.act.buq;
					multiLine.Multiline=true;
					// The box is four lines of the current font high.
					multiLine.Height=multiLine.Font.Height*4;
					multiLine.AcceptsReturn=true;
					multiLine.ScrollBars=ScrollBars.Vertical;
					c=multiLine;
					c.Text=this.act.Context.bqv.ഊ[field.bxn];
					break;
				case AccessMode.ReadWrite:
					TextBox passwordbox=new TextBox();
					passwordbox.PasswordChar='●';
					passwordbox.Font=this.act.buq;
					c=passwordbox;
					c.Text=this.act.Context.bqv.ഊ[field.bxn];
					break;
				case AccessMode.CheckBox:
					CheckBox box=new CheckBox();
					box.Text=field.bxo;
					box.Font=this.act.buq;
					box.BackColor=Color.Transparent;
					box.Tag=field;
					box.Checked=this.act.Context.bqv.ഊ[field.bxn]=="true";
					this.AddField(box,field.bxn,null,((RegistrationLimit)this.Limit).el_.ഇ(field.bxn));
					return;
				case AccessMode.Label:
					ShadowLabel label=new ShadowLabel();
					label.Text=field.bxo;
					label.Font=this.act.bur;
					label.Height=24;
					label.TextAlign=ContentAlignment.BottomLeft;
					this.AddField(label,field.bxn,null,false);
					return;
				case AccessMode.Admin:
					Type type=(field.bxq==null||field.bxq.Length==0)?null:TypeResolver.bdw(field.bxq,false);
					if (type==null)
					{
						throw new SecureLicenseException("E_CannotCreateCustomControl",field.bxn);
					}
					ILicenseManager prompt=Activator.CreateInstance(type) as ILicenseManager;
					if (prompt==null)
					{
						throw new SecureLicenseException("E_CannotCreateCustomControl",field.bxn);
					}
					c=prompt as Control;
					if (c==null)
					{
						throw new SecureLicenseException("E_CannotCreateCustomControl",field.bxn);
					}
					prompt.StoreLicenseValues(field.bxn,this.act.Context.bqv.ഊ);
					break;
			}
			c.Tag=field;
			this.AddField(c,field.bxn,field.bxo,((RegistrationLimit)this.Limit).el_.ഇ(field.bxn));
		}
		#endregion
		protected internal override void ApplyFonts()
		{
			base.ApplyFonts();
			// Example: a 9-point panel font gives a 14-point bold title.
			this.titleLabel.Font=new Font(this.Font.FontFamily,this.Font.Size+5,FontStyle.Bold);
		}
		/// <summary>
		/// Checks required fields in a fixed order: name, organization, serial number, then custom
		/// fields in panel order. It stops at the first empty one, shows a message and focuses that
		/// field. Whitespace-only text counts as empty, and so does an unchecked box. Admin
		/// controls answer through HasLicense, and labels and separators always pass.
		/// </summary>
		protected virtual bool ValidateFields()
		{
			RegistrationLimit regLimit=this.Limit as RegistrationLimit;
			if (regLimit.el_.ഇ("name")&&this.nameTextBox.Text.Trim().Length==0)
			{
				this.ഐ(StringResources.bcq("UI_FieldRequiredNotice",StringResources.bcq("UI_Name")),null,MessageBoxButtons.OK,MessageBoxIcon.Hand);
				this.nameTextBox.Select();
				return false;
			}
			if (regLimit.el_.ഇ("organization")&&this.organizationTextBox.Text.Trim().Length==0)
			{
				this.ഐ(StringResources.bcq("UI_FieldRequiredNotice",StringResources.bcq("UI_Organization")),null,MessageBoxButtons.OK,MessageBoxIcon.Hand);
				this.organizationTextBox.Select();
				return false;
			}
			if (regLimit.el_.ഇ("serialNumber")&&this.serialNumberTextBox.Text.Trim().Length==0)
			{
				this.ഐ(StringResources.bcq("UI_FieldRequiredNotice",StringResources.bcq("UI_SerialNumber")),null,MessageBoxButtons.OK,MessageBoxIcon.Hand);
				this.serialNumberTextBox.Select();
				return false;
			}
			foreach(Control c in this.controlsPanel.Controls)
			{
				CustomRegistrationField controlInfo=c.Tag as CustomRegistrationField;
				if (controlInfo==null)
				{
					continue;
				}
				//This is one of the fields we require-
				if (!regLimit.el_.ഇ(controlInfo.bxn))
				{
					continue;
				}
				bool hasValue=true;
				switch(controlInfo.bxp)
				{
					case AccessMode.TextBox:
					case AccessMode.Multiline:
					case AccessMode.ReadWrite:
						hasValue=((TextBox)c).Text.Trim().Length>0;
						break;
					case AccessMode.CheckBox:
						hasValue=((CheckBox)c).Checked;
						break;
					case AccessMode.Admin:
						ILicenseManager prompt=c as ILicenseManager;
						hasValue=prompt.HasLicense(controlInfo.bxn);
						break;
					case AccessMode.Separator:
						break;
					case AccessMode.Label:
						break;
				}
				if (!hasValue)
				{
					this.ഐ(StringResources.bcq("UI_FieldRequiredNotice",StringResources.bcq(controlInfo.bxo)),null,MessageBoxButtons.OK,MessageBoxIcon.Hand);
					c.Select();
					return false;
				}
			}
			return true;
		}
	}
}
