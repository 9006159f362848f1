/*
 * Obtains administrator rights for a licensing operation in one of two ways. It can launch the
 * request's elevation command with the "runas" verb, or it can log a typed user on and impersonate
 * them. The constructor picks the mode from the OS product and from whether
 * RequestInfo.ElevationCommand is set. _ok_Click carries out that mode and sets DialogResult to OK
 * only on success. GetAdminContext shows the dialog through the license context and then copies
 * the impersonation context and the elevation flag into the caller's handle.
 */
using System;
using System.Windows.Forms;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.IO;
using Microsoft.Win32;
using System.ComponentModel;
using System.Drawing;
using System.Text;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Runtime.Versioning;

namespace ZaltaVex.Licensing.v3
{
	internal sealed class AdminCredentialsForm : Form
	{
		/// <summary>
		/// Sending this message with an lParam of 1 draws the shield glyph on a button. The glyph
		/// only appears on a system-styled button, which is why FlatStyle.System is set just before
		/// each SendMessage.
		/// </summary>
		private const uint BCM_SETSHIELD = 0x160C;
		private const int LOGON32_LOGON_INTERACTIVE = 2;
		private const int LOGON32_PROVIDER_DEFAULT = 0;
		private const int SecurityImpersonation = 2;

		public AdminCredentialsForm(SecureLicenseContext context)
		{
			AutoScaleMode = AutoScaleMode.Dpi;
			this.Font = SystemFonts.MessageBoxFont;

			InitializeComponent();

			_licenseContext = context;

			_password.PasswordChar = '●';
			_tellMeMoreIcon.Image = Images.Notice_png;
			_icon.Image = Images.BigWarning_png;
			_noticeLabel.Text = SR.GetString("UI_AdminRequiredNotice", context.SupportInfo.Product);

			SR.LocalizeControl(this, true);

			// At or above WindowsVista, or at or below Windows2000, the credentials group is not
			// used. A set ElevationCommand turns OK into an Authorize button; without one, OK is
			// hidden and Cancel becomes Close. Between those versions _vistaNotice is hidden,
			// which uncovers the credentials group, since both share the same bounds.
			if (OSRecord.ThisMachine.Product >= OSProduct.WindowsVista)
			{
				if (context.RequestInfo.ElevationCommand != null)
				{
                    _callElevation = true;
                    _ok.Text = SR.GetString("UI_Authorize");
					_vistaNotice.Text = SR.GetString("UI_AdminVistaNotice");

					_ok.FlatStyle = FlatStyle.System;
					SafeNativeMethods.SendMessage(_ok.Handle, BCM_SETSHIELD, IntPtr.Zero, (IntPtr)1);
				}
				else
				{
					_ok.Visible = false;
					_cancel.Text = SR.GetString("UI_Close");
					_vistaNotice.Text = SR.GetString("UI_AdminVistaNotice11");
				}
			}
			else if (OSRecord.ThisMachine.Product <= OSProduct.Windows2000)
			{
				if (context.RequestInfo.ElevationCommand != null)
				{
                    _callElevation = true;
                    _ok.Text = SR.GetString("UI_Authorize");
					_vistaNotice.Text = SR.GetString("UI_AdminVistaNotice");

					_ok.FlatStyle = FlatStyle.System;
					SafeNativeMethods.SendMessage(_ok.Handle, BCM_SETSHIELD, IntPtr.Zero, (IntPtr)1);
				}
				else
				{
					_ok.Visible = false;
					_cancel.Text = SR.GetString("UI_Close");
					_vistaNotice.Text = SR.GetString("UI_Admin2000Notice11");
				}
			}
			else
				_vistaNotice.Visible = false;
		}

		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null)
				{
					components.Dispose();
				}
            }

			base.Dispose (disposing);
		}

		private void InitializeComponent()
		{
            this._ok = new System.Windows.Forms.Button();
            this._cancel = new System.Windows.Forms.Button();
            this._controlHost = new ZaltaVex.Licensing.v3.GradientPanel();
            this._credentialsGroup = new System.Windows.Forms.GroupBox();
            this.shadowLabel3 = new ZaltaVex.Licensing.v3.ShadowLabel();
            this.shadowLabel2 = new ZaltaVex.Licensing.v3.ShadowLabel();
            this._tellMeMoreIcon = new System.Windows.Forms.PictureBox();
            this._adminNotice = new ZaltaVex.Licensing.v3.ShadowLabel();
            this._password = new ZaltaVex.Licensing.v3.LicenseCodeTextBox();
            this._username = new ZaltaVex.Licensing.v3.LicenseCodeTextBox();
            this._vistaNotice = new ZaltaVex.Licensing.v3.ShadowLabel();
            this._noticeLabel = new ZaltaVex.Licensing.v3.ShadowLabel();
            this._icon = new System.Windows.Forms.PictureBox();
            this._controlHost.SuspendLayout();
            this._credentialsGroup.SuspendLayout();
            this.SuspendLayout();
            // 
            // _ok
            // 
            this._ok.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
            this._ok.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this._ok.Location = new System.Drawing.Point(215, 224);
            this._ok.Name = "_ok";
            this._ok.Size = new System.Drawing.Size(100, 26);
            this._ok.TabIndex = 1;
            this._ok.Text = "#UI_OK";
            this._ok.Click += new System.EventHandler(this._ok_Click);
            // 
            // _cancel
            // 
            this._cancel.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
            this._cancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this._cancel.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this._cancel.Location = new System.Drawing.Point(321, 224);
            this._cancel.Name = "_cancel";
            this._cancel.Size = new System.Drawing.Size(100, 26);
            this._cancel.TabIndex = 2;
            this._cancel.Text = "#UI_Cancel";
            // 
            // _controlHost
            // 
            this._controlHost.BackColor = System.Drawing.Color.White;
            this._controlHost.Controls.Add(this._vistaNotice);
            this._controlHost.Controls.Add(this._noticeLabel);
            this._controlHost.Controls.Add(this._icon);
            this._controlHost.Controls.Add(this._credentialsGroup);
            this._controlHost.Dock = System.Windows.Forms.DockStyle.Top;
            this._controlHost.Location = new System.Drawing.Point(0, 0);
            this._controlHost.Name = "_controlHost";
            this._controlHost.Size = new System.Drawing.Size(429, 216);
            this._controlHost.TabIndex = 0;
            // 
            // _credentialsGroup
            // 
            this._credentialsGroup.Controls.Add(this.shadowLabel3);
            this._credentialsGroup.Controls.Add(this.shadowLabel2);
            this._credentialsGroup.Controls.Add(this._tellMeMoreIcon);
            this._credentialsGroup.Controls.Add(this._adminNotice);
            this._credentialsGroup.Controls.Add(this._password);
            this._credentialsGroup.Controls.Add(this._username);
            this._credentialsGroup.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this._credentialsGroup.Location = new System.Drawing.Point(73, 75);
            this._credentialsGroup.Name = "_credentialsGroup";
            this._credentialsGroup.Size = new System.Drawing.Size(346, 125);
            this._credentialsGroup.TabIndex = 8;
            this._credentialsGroup.TabStop = false;
            this._credentialsGroup.Text = "#UI_Credentials";
            // 
            // shadowLabel3
            // 
            this.shadowLabel3.AutoSize = true;
            this.shadowLabel3.Cursor = System.Windows.Forms.Cursors.Default;
            this.shadowLabel3.Location = new System.Drawing.Point(12, 68);
            this.shadowLabel3.Name = "shadowLabel3";
            this.shadowLabel3.Size = new System.Drawing.Size(74, 15);
            this.shadowLabel3.TabIndex = 2;
            this.shadowLabel3.Text = "#UI_Password";
            this.shadowLabel3.Url = null;
            this.shadowLabel3.UseMediumFont = false;
            // 
            // shadowLabel2
            // 
            this.shadowLabel2.AutoSize = true;
            this.shadowLabel2.Cursor = System.Windows.Forms.Cursors.Default;
            this.shadowLabel2.Location = new System.Drawing.Point(12, 19);
            this.shadowLabel2.Name = "shadowLabel2";
            this.shadowLabel2.Size = new System.Drawing.Size(76, 15);
            this.shadowLabel2.TabIndex = 0;
            this.shadowLabel2.Text = "#UI_Username";
            this.shadowLabel2.Url = null;
            this.shadowLabel2.UseMediumFont = false;
            // 
            // _tellMeMoreIcon
            // 
            this._tellMeMoreIcon.Location = new System.Drawing.Point(198, 38);
            this._tellMeMoreIcon.Name = "_tellMeMoreIcon";
            this._tellMeMoreIcon.Size = new System.Drawing.Size(16, 17);
            this._tellMeMoreIcon.TabIndex = 12;
            this._tellMeMoreIcon.TabStop = false;
            // 
            // _adminNotice
            // 
            this._adminNotice.Cursor = System.Windows.Forms.Cursors.Default;
            this._adminNotice.Location = new System.Drawing.Point(220, 35);
            this._adminNotice.Name = "_adminNotice";
            this._adminNotice.Size = new System.Drawing.Size(120, 52);
            this._adminNotice.TabIndex = 4;
            this._adminNotice.Text = "#UI_ProxyHelpNote";
            this._adminNotice.Url = null;
            this._adminNotice.UseMediumFont = false;
            // 
            // _password
            // 
            this._password.CharacterSet = null;
            this._password.Location = new System.Drawing.Point(15, 87);
            this._password.Mask = null;
            this._password.Name = "_password";
            this._password.Prompt = "";
            this._password.Size = new System.Drawing.Size(161, 20);
            this._password.TabIndex = 3;
            // 
            // _username
            // 
            this._username.CharacterSet = null;
            this._username.Location = new System.Drawing.Point(15, 38);
            this._username.Mask = null;
            this._username.Name = "_username";
            this._username.Prompt = "";
            this._username.Size = new System.Drawing.Size(161, 20);
            this._username.TabIndex = 1;
            // 
            // _vistaNotice
            // 
            this._vistaNotice.Cursor = System.Windows.Forms.Cursors.Default;
            this._vistaNotice.Location = new System.Drawing.Point(73, 75);
            this._vistaNotice.Name = "_vistaNotice";
            this._vistaNotice.Size = new System.Drawing.Size(346, 125);
            this._vistaNotice.TabIndex = 9;
            this._vistaNotice.Text = "#UI_AdminVistaNotice";
            this._vistaNotice.Url = null;
            this._vistaNotice.UseMediumFont = false;
            // 
            // _noticeLabel
            // 
            this._noticeLabel.Cursor = System.Windows.Forms.Cursors.Default;
            this._noticeLabel.Location = new System.Drawing.Point(70, 12);
            this._noticeLabel.Name = "_noticeLabel";
            this._noticeLabel.Size = new System.Drawing.Size(349, 57);
            this._noticeLabel.TabIndex = 7;
            this._noticeLabel.Text = "#UI_AdminRequiredNotice";
            this._noticeLabel.Url = null;
            this._noticeLabel.UseMediumFont = false;
            // 
            // _icon
            // 
            this._icon.BackColor = System.Drawing.Color.Transparent;
            this._icon.Location = new System.Drawing.Point(12, 12);
            this._icon.Name = "_icon";
            this._icon.Size = new System.Drawing.Size(48, 48);
            this._icon.TabIndex = 6;
            this._icon.TabStop = false;
            // 
            // AdminCredentialsForm
            // 
            this.AcceptButton = this._ok;
            this.CancelButton = this._cancel;
            this.ClientSize = new System.Drawing.Size(429, 258);
            this.Controls.Add(this._ok);
            this.Controls.Add(this._cancel);
            this.Controls.Add(this._controlHost);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "AdminCredentialsForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "#UI_AdminFormTitle";
            this._controlHost.ResumeLayout(false);
            this._credentialsGroup.ResumeLayout(false);
            this._credentialsGroup.PerformLayout();
            this.ResumeLayout(false);

		}

        public bool CallElevation
        {
            get { return _callElevation; }
        }
        /// <summary>
        /// Set only in the constructor, when an elevation command exists. GetAdminContext reports
        /// it through CallElevation.
        /// </summary>
        private bool _callElevation = false;

		protected override void OnActivated(EventArgs e)
		{
			base.OnActivated (e);
			
			// Puts focus back in the user name box every time the dialog is activated, not just
			// the first time.
			_username.Select();
		}

		/// <summary>
		/// Every failure path shows a message and leaves DialogResult unset, so the modal dialog
		/// stays open for another try.
		/// </summary>
		private void _ok_Click(object sender, EventArgs e)
		{
			if (_callElevation)
			{
				Process p = null;

				try
				{
					ProcessStartInfo info = new ProcessStartInfo();
					info.UseShellExecute = true;

					string me = typeof(SecureLicense).Assembly.Location;
					
					if (me != null)
					{
						info.WorkingDirectory = Path.GetDirectoryName(me);
                        // The assembly path is wrapped in quotes so a path containing spaces
                        // reaches the elevation command as a single argument.
                        info.Arguments = string.Format("\"{0}\"", me);
					}

					info.Verb = "runas";
					info.FileName = _licenseContext.RequestInfo.ElevationCommand;

					p = Process.Start(info);

					// Waits at most 30000 ms. It succeeds only if the process exits within that
					// time with code 0; a timeout or a nonzero code shows the could-not-authorize
					// message.
					if (p.WaitForExit(30000) && p.ExitCode == 0)
						this.DialogResult = DialogResult.OK;
					else
						MessageBoxEx.Show(this, "UI_CouldNotAuthorizeLicense", null, MessageBoxButtons.OK, MessageBoxIcon.Stop);
				}
				catch (Win32Exception)
				{
					if (p != null)
						MessageBoxEx.Show(this, p.StandardOutput.ToString()); // Most likely means they cancelled the elevation dialog
				}
			}
			else
			{
				// Both fields must be non-empty before any logon is attempted.
				if (_username.Text.Length == 0 || _password.Text.Length == 0)
				{
					MessageBoxEx.Show(this, "UI_PleaseEnterValidCredentials", null, MessageBoxButtons.OK, MessageBoxIcon.Stop);
				}
				else
				{
					IntPtr p = IntPtr.Zero;
					IntPtr np = IntPtr.Zero;

					try
					{
						string user, domain;

						Toolbox.SplitUserName(_username.Text, out user, out domain);

						// For example, "alice" gets the domain from the USERDOMAIN environment
						// variable.
						if (domain == null && user.IndexOf('@') < 0) // If it's a user@domain format, let sit in there
							domain = System.Environment.GetEnvironmentVariable("USERDOMAIN");

						// LogonUser returns a primary token in p. DuplicateToken makes np, an
						// impersonation-level token (SecurityImpersonation = 2), from which the
						// WindowsIdentity is built.
						if (SafeNativeMethods.LogonUser(user, domain, _password.Text, LOGON32_LOGON_INTERACTIVE, LOGON32_PROVIDER_DEFAULT, ref p))
						{
							if (SafeNativeMethods.DuplicateToken(p, SecurityImpersonation, ref np))
							{
								WindowsIdentity id = new WindowsIdentity(np);

								WindowsPrincipal principal = new WindowsPrincipal(id);

								// Only members of the built-in Administrators role are accepted.
								// Impersonation starts on the calling thread, and its context is
								// kept in _context for GetAdminContext.
								if (principal.IsInRole(WindowsBuiltInRole.Administrator))
									_context = id.Impersonate();
								else
								{
									MessageBoxEx.Show(this, SR.GetString("UI_UserIsNotAdmin", _username.Text), null, MessageBoxButtons.OK, MessageBoxIcon.Stop);
									return;
								}
							}
						}
						else
						{
							// The error code is read right after the failed LogonUser, before any
							// other call can overwrite the last Win32 error. The code and the
							// exception text are both shown to the user.
							int err = Marshal.GetLastWin32Error();
							Win32Exception ex = new Win32Exception(err);

							MessageBoxEx.Show(this, string.Format("{0}\r\n\r\nError {1}\r\n{2}", SR.GetString("UI_InvalidCredentials"), err, ex.ToString()),
								null, MessageBoxButtons.OK, MessageBoxIcon.Stop, MessageBoxDefaultButton.Button1, MessageBoxExOptions.SupportButtons);

							return;
						}
					}
					finally
					{
						// Runs on every path, including the early returns, so both token handles
						// are closed.
						if (p != IntPtr.Zero)
							SafeNativeMethods.CloseHandle(p);

						if (np != IntPtr.Zero)
							SafeNativeMethods.CloseHandle(np);
					}
	
					this.DialogResult = DialogResult.OK;
				}
			}
		}

		internal static bool GetAdminContext(SecureLicenseContext context, ref ImpHandle handle)
		{
			using (AdminCredentialsForm form = new AdminCredentialsForm(context))
			{
				// On OK the handle gets _context, which stays null on the elevation path, plus the
				// elevation flag. On any other result the handle is left as it was. In both cases
				// the return value is the handle's IsValid.
				if (context.ShowDialog(form) == DialogResult.OK)
				{
                    handle.Imp = form._context;
                    handle.CalledElevation = form.CallElevation;
                }
			}

			return handle.IsValid;
		}

		#region Variables
		private System.ComponentModel.IContainer components = null;
		private SecureLicenseContext _licenseContext;
		private System.Windows.Forms.Button _cancel;
		private System.Windows.Forms.Button _ok;
		private System.Windows.Forms.PictureBox _icon;
		private ShadowLabel _noticeLabel;
		private System.Windows.Forms.GroupBox _credentialsGroup;
		private ShadowLabel shadowLabel3;
		private ShadowLabel shadowLabel2;
		private System.Windows.Forms.PictureBox _tellMeMoreIcon;
		private ShadowLabel _adminNotice;
		private LicenseCodeTextBox _password;
		private LicenseCodeTextBox _username;
		private GradientPanel _controlHost;
		private ShadowLabel _vistaNotice;
		private WindowsImpersonationContext _context;
		#endregion

	}
}
