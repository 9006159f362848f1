namespace Prirador.LicenseManager
{
	partial class LicenseFormViewControl
	{
		/// <summary> 
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		/// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
		protected override void Dispose( bool disposing )
		{
			if ( disposing && ( components != null ) )
			{
				components.Dispose();
			}
			base.Dispose( disposing );
		}

		#region Component Designer generated code

		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(LicenseFormViewControl));
			this.panel = new System.Windows.Forms.Panel();
			this.groupBoxLimits = new System.Windows.Forms.GroupBox();
			this.listViewLimits = new System.Windows.Forms.ListView();
			this.columnHeaderLimitName = new System.Windows.Forms.ColumnHeader();
			this.columnHeaderLimitSummary = new System.Windows.Forms.ColumnHeader();
			this.groupBoxRegistrationInfo = new System.Windows.Forms.GroupBox();
			this.listViewRegistrationInfo = new System.Windows.Forms.ListView();
			this.columnHeaderregInfoName = new System.Windows.Forms.ColumnHeader();
			this.columnHeaderRegInfoValue = new System.Windows.Forms.ColumnHeader();
			this.groupBoxCommonInformation = new System.Windows.Forms.GroupBox();
			this.textBoxUserName = new System.Windows.Forms.TextBox();
			this.labelUserName = new System.Windows.Forms.Label();
			this.textBoxOrganization = new System.Windows.Forms.TextBox();
			this.labelOrganization = new System.Windows.Forms.Label();
			this.textBoxLicenseStatus = new System.Windows.Forms.TextBox();
			this.labelLicenseStatus = new System.Windows.Forms.Label();
			this.textBoxSerialNumber = new System.Windows.Forms.TextBox();
			this.labelSerialNumber = new System.Windows.Forms.Label();
			this.textBoxLicenseName = new System.Windows.Forms.TextBox();
			this.labelLicenseName = new System.Windows.Forms.Label();
			this.logoControl = new Prirador.LicenseManager.LogoControl();
			this.panel.SuspendLayout();
			this.groupBoxLimits.SuspendLayout();
			this.groupBoxRegistrationInfo.SuspendLayout();
			this.groupBoxCommonInformation.SuspendLayout();
			this.SuspendLayout();
			// 
			// panel
			// 
			this.panel.Controls.Add(this.groupBoxLimits);
			this.panel.Controls.Add(this.groupBoxRegistrationInfo);
			this.panel.Controls.Add(this.groupBoxCommonInformation);
			this.panel.Dock = System.Windows.Forms.DockStyle.Fill;
			this.panel.Location = new System.Drawing.Point( 0, 57 );
			this.panel.Name = "panel";
			this.panel.Padding = new System.Windows.Forms.Padding( 7 );
			this.panel.Size = new System.Drawing.Size( 547, 362 );
			this.panel.TabIndex = 3;
			// 
			// groupBoxLimits
			//
			this.groupBoxLimits.Controls.Add( this.listViewLimits );
			this.groupBoxLimits.Dock = System.Windows.Forms.DockStyle.Fill;
			this.groupBoxLimits.Location = new System.Drawing.Point( 7, 228 );
			this.groupBoxLimits.Name = "groupBoxLimits";
			this.groupBoxLimits.Size = new System.Drawing.Size( 533, 127 );
			this.groupBoxLimits.TabIndex = 2;
			this.groupBoxLimits.TabStop = false;
			this.groupBoxLimits.Text = "Limits";
			// 
			// listViewLimits
			// 
			this.listViewLimits.Anchor = ( ( System.Windows.Forms.AnchorStyles ) ( ( ( ( System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom )
												| System.Windows.Forms.AnchorStyles.Left )
												| System.Windows.Forms.AnchorStyles.Right ) ) );
			this.listViewLimits.BorderStyle = System.Windows.Forms.BorderStyle.None;
			this.listViewLimits.Columns.AddRange( new System.Windows.Forms.ColumnHeader[] {
            this.columnHeaderLimitName,
            this.columnHeaderLimitSummary} );
			this.listViewLimits.FullRowSelect = true;
			this.listViewLimits.GridLines = true;
			this.listViewLimits.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
			this.listViewLimits.Location = new System.Drawing.Point( 8, 19 );
			this.listViewLimits.Name = "listViewLimits";
			this.listViewLimits.Scrollable = false;
			this.listViewLimits.Size = new System.Drawing.Size( 516, 102 );
			this.listViewLimits.TabIndex = 1;
			this.listViewLimits.UseCompatibleStateImageBehavior = false;
			this.listViewLimits.View = System.Windows.Forms.View.Details;
			// 
			// columnHeaderLimitName
			// 
			this.columnHeaderLimitName.Text = "Name";
			this.columnHeaderLimitName.Width = 150;
			// 
			// columnHeaderLimitSummary
			// 
			this.columnHeaderLimitSummary.Text = "Summary";
			this.columnHeaderLimitSummary.Width = 350;
			// 
			// groupBoxRegistrationInfo
			// 
			this.groupBoxRegistrationInfo.Controls.Add( this.listViewRegistrationInfo );
			this.groupBoxRegistrationInfo.Dock = System.Windows.Forms.DockStyle.Top;
			this.groupBoxRegistrationInfo.Location = new System.Drawing.Point( 7, 115 );
			this.groupBoxRegistrationInfo.Name = "groupBoxRegistrationInfo";
			this.groupBoxRegistrationInfo.Size = new System.Drawing.Size( 533, 113 );
			this.groupBoxRegistrationInfo.TabIndex = 1;
			this.groupBoxRegistrationInfo.TabStop = false;
			this.groupBoxRegistrationInfo.Text = "Registration Information";
			// 
			// listViewRegistrationInfo
			// 
			this.listViewRegistrationInfo.Anchor = ( ( System.Windows.Forms.AnchorStyles ) ( ( ( ( System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom )
												| System.Windows.Forms.AnchorStyles.Left )
												| System.Windows.Forms.AnchorStyles.Right ) ) );
			this.listViewRegistrationInfo.BorderStyle = System.Windows.Forms.BorderStyle.None;
			this.listViewRegistrationInfo.Columns.AddRange( new System.Windows.Forms.ColumnHeader[] {
            this.columnHeaderregInfoName,
            this.columnHeaderRegInfoValue} );
			this.listViewRegistrationInfo.FullRowSelect = true;
			this.listViewRegistrationInfo.GridLines = true;
			this.listViewRegistrationInfo.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
			this.listViewRegistrationInfo.Location = new System.Drawing.Point( 6, 19 );
			this.listViewRegistrationInfo.Name = "listViewRegistrationInfo";
			this.listViewRegistrationInfo.Scrollable = false;
			this.listViewRegistrationInfo.Size = new System.Drawing.Size( 516, 88 );
			this.listViewRegistrationInfo.TabIndex = 0;
			this.listViewRegistrationInfo.UseCompatibleStateImageBehavior = false;
			this.listViewRegistrationInfo.View = System.Windows.Forms.View.Details;
			// 
			// columnHeaderregInfoName
			// 
			this.columnHeaderregInfoName.Text = "Name";
			this.columnHeaderregInfoName.Width = 150;
			// 
			// columnHeaderRegInfoValue
			// 
			this.columnHeaderRegInfoValue.Text = "Value";
			this.columnHeaderRegInfoValue.Width = 350;
			// 
			// groupBoxCommonInformation
			// 
			this.groupBoxCommonInformation.Controls.Add( this.textBoxUserName );
			this.groupBoxCommonInformation.Controls.Add( this.labelUserName );
			this.groupBoxCommonInformation.Controls.Add( this.textBoxOrganization );
			this.groupBoxCommonInformation.Controls.Add( this.labelOrganization );
			this.groupBoxCommonInformation.Controls.Add( this.textBoxLicenseStatus );
			this.groupBoxCommonInformation.Controls.Add( this.labelLicenseStatus );
			this.groupBoxCommonInformation.Controls.Add( this.textBoxSerialNumber );
			this.groupBoxCommonInformation.Controls.Add( this.labelSerialNumber );
			this.groupBoxCommonInformation.Controls.Add( this.textBoxLicenseName );
			this.groupBoxCommonInformation.Controls.Add( this.labelLicenseName );
			this.groupBoxCommonInformation.Dock = System.Windows.Forms.DockStyle.Top;
			this.groupBoxCommonInformation.Location = new System.Drawing.Point( 7, 7 );
			this.groupBoxCommonInformation.Margin = new System.Windows.Forms.Padding( 8 );
			this.groupBoxCommonInformation.Name = "groupBoxCommonInformation";
			this.groupBoxCommonInformation.Padding = new System.Windows.Forms.Padding( 8 );
			this.groupBoxCommonInformation.Size = new System.Drawing.Size( 533, 108 );
			this.groupBoxCommonInformation.TabIndex = 0;
			this.groupBoxCommonInformation.TabStop = false;
			this.groupBoxCommonInformation.Text = "Common Information";
			// 
			// textBoxUserName
			// 
			this.textBoxUserName.Anchor = ( ( System.Windows.Forms.AnchorStyles ) ( ( System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left )
												| System.Windows.Forms.AnchorStyles.Right ) );
			this.textBoxUserName.BackColor = System.Drawing.SystemColors.Window;
			this.textBoxUserName.BorderStyle = System.Windows.Forms.BorderStyle.None;
			this.textBoxUserName.Location = new System.Drawing.Point( 107, 78 );
			this.textBoxUserName.Name = "textBoxUserName";
			this.textBoxUserName.ReadOnly = true;
			this.textBoxUserName.Size = new System.Drawing.Size( 415, 13 );
			this.textBoxUserName.TabIndex = 4;
			// 
			// labelUserName
			// 
			this.labelUserName.AutoSize = true;
			this.labelUserName.Font = new System.Drawing.Font( "Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ( ( byte ) ( 204 ) ) );
			this.labelUserName.Location = new System.Drawing.Point( 11, 78 );
			this.labelUserName.Name = "labelUserName";
			this.labelUserName.Size = new System.Drawing.Size( 73, 13 );
			this.labelUserName.TabIndex = 8;
			this.labelUserName.Text = "User Name:";
			// 
			// textBoxOrganization
			// 
			this.textBoxOrganization.Anchor = ( ( System.Windows.Forms.AnchorStyles ) ( ( System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left )
												| System.Windows.Forms.AnchorStyles.Right ) );
			this.textBoxOrganization.BackColor = System.Drawing.SystemColors.Window;
			this.textBoxOrganization.BorderStyle = System.Windows.Forms.BorderStyle.None;
			this.textBoxOrganization.Location = new System.Drawing.Point( 107, 59 );
			this.textBoxOrganization.Name = "textBoxOrganization";
			this.textBoxOrganization.ReadOnly = true;
			this.textBoxOrganization.Size = new System.Drawing.Size( 415, 13 );
			this.textBoxOrganization.TabIndex = 3;
			// 
			// labelOrganization
			// 
			this.labelOrganization.AutoSize = true;
			this.labelOrganization.Font = new System.Drawing.Font( "Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ( ( byte ) ( 204 ) ) );
			this.labelOrganization.Location = new System.Drawing.Point( 11, 59 );
			this.labelOrganization.Name = "labelOrganization";
			this.labelOrganization.Size = new System.Drawing.Size( 82, 13 );
			this.labelOrganization.TabIndex = 6;
			this.labelOrganization.Text = "Organization:";
			// 
			// textBoxLicenseStatus
			// 
			this.textBoxLicenseStatus.Anchor = ( ( System.Windows.Forms.AnchorStyles ) ( ( System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right )));
			this.textBoxLicenseStatus.BackColor = System.Drawing.SystemColors.Window;
			this.textBoxLicenseStatus.BorderStyle = System.Windows.Forms.BorderStyle.None;
			this.textBoxLicenseStatus.Font = new System.Drawing.Font( "Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ( ( byte ) ( 204 ) ) );
			this.textBoxLicenseStatus.Location = new System.Drawing.Point( 404, 21 );
			this.textBoxLicenseStatus.Name = "textBoxLicenseStatus";
			this.textBoxLicenseStatus.ReadOnly = true;
			this.textBoxLicenseStatus.Size = new System.Drawing.Size( 118, 13 );
			this.textBoxLicenseStatus.TabIndex = 1;
			// 
			// labelLicenseStatus
			// 
			this.labelLicenseStatus.Anchor = ( ( System.Windows.Forms.AnchorStyles ) ( ( System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right )));
			this.labelLicenseStatus.AutoSize = true;
			this.labelLicenseStatus.Font = new System.Drawing.Font( "Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ( ( byte ) ( 204 ) ) );
			this.labelLicenseStatus.Location = new System.Drawing.Point( 351, 21 );
			this.labelLicenseStatus.Name = "labelLicenseStatus";
			this.labelLicenseStatus.Size = new System.Drawing.Size( 47, 13 );
			this.labelLicenseStatus.TabIndex = 4;
			this.labelLicenseStatus.Text = "Status:";
			// 
			// textBoxSerialNumber
			// 
			this.textBoxSerialNumber.Anchor = ( ( System.Windows.Forms.AnchorStyles ) ( ( System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left )
												| System.Windows.Forms.AnchorStyles.Right ) );
			this.textBoxSerialNumber.BackColor = System.Drawing.SystemColors.Window;
			this.textBoxSerialNumber.BorderStyle = System.Windows.Forms.BorderStyle.None;
			this.textBoxSerialNumber.Location = new System.Drawing.Point( 107, 40 );
			this.textBoxSerialNumber.Name = "textBoxSerialNumber";
			this.textBoxSerialNumber.ReadOnly = true;
			this.textBoxSerialNumber.Size = new System.Drawing.Size( 415, 13 );
			this.textBoxSerialNumber.TabIndex = 2;
			// 
			// labelSerialNumber
			// 
			this.labelSerialNumber.AutoSize = true;
			this.labelSerialNumber.Font = new System.Drawing.Font( "Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ( ( byte ) ( 204 ) ) );
			this.labelSerialNumber.Location = new System.Drawing.Point( 11, 40 );
			this.labelSerialNumber.Name = "labelSerialNumber";
			this.labelSerialNumber.Size = new System.Drawing.Size( 90, 13 );
			this.labelSerialNumber.TabIndex = 2;
			this.labelSerialNumber.Text = "Serial Number:";
			// 
			// textBoxLicenseName
			// 
			this.textBoxLicenseName.Anchor = ( ( System.Windows.Forms.AnchorStyles ) ( ( System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left )| System.Windows.Forms.AnchorStyles.Right ) );
			this.textBoxLicenseName.BackColor = System.Drawing.SystemColors.Window;
			this.textBoxLicenseName.BorderStyle = System.Windows.Forms.BorderStyle.None;
			this.textBoxLicenseName.Location = new System.Drawing.Point( 107, 21 );
			this.textBoxLicenseName.Name = "textBoxLicenseName";
			this.textBoxLicenseName.ReadOnly = true;
			this.textBoxLicenseName.Size = new System.Drawing.Size( 238, 13 );
			this.textBoxLicenseName.TabIndex = 0;
			// 
			// labelLicenseName
			// 
			this.labelLicenseName.AutoSize = true;
			this.labelLicenseName.Font = new System.Drawing.Font( "Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ( ( byte ) ( 204 ) ) );
			this.labelLicenseName.Location = new System.Drawing.Point( 11, 21 );
			this.labelLicenseName.Name = "labelLicenseName";
			this.labelLicenseName.Size = new System.Drawing.Size( 43, 13 );
			this.labelLicenseName.TabIndex = 0;
			this.labelLicenseName.Text = "Name:";
			// 
			// logoControl
			// 
			this.logoControl.BackColor = System.Drawing.Color.Transparent;
			this.logoControl.BackgroundImage = ( ( System.Drawing.Image ) ( resources.GetObject( "logoControl.BackgroundImage" ) ) );
			this.logoControl.Caption = "License Information";
			this.logoControl.CausesValidation = false;
			this.logoControl.Dock = System.Windows.Forms.DockStyle.Top;
			this.logoControl.Location = new System.Drawing.Point( 0, 0 );
			this.logoControl.Name = "logoControl";
			this.logoControl.Size = new System.Drawing.Size( 547, 57 );
			this.logoControl.TabIndex = 0;
			// 
			// LicenseFormViewControl
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF( 6F, 13F );
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.BackColor = System.Drawing.SystemColors.Window;
			this.Controls.Add( this.panel );
			this.Controls.Add( this.logoControl );
			this.DoubleBuffered = true;
			this.Name = "LicenseFormViewControl";
			this.Size = new System.Drawing.Size( 547, 419 );
			this.panel.ResumeLayout( false );
			this.groupBoxLimits.ResumeLayout( false );
			this.groupBoxRegistrationInfo.ResumeLayout( false );
			this.groupBoxCommonInformation.ResumeLayout( false );
			this.groupBoxCommonInformation.PerformLayout();
			this.ResumeLayout( false );

		}

		#endregion

		private LogoControl logoControl;
		private System.Windows.Forms.Panel panel;
		private System.Windows.Forms.GroupBox groupBoxLimits;
		private System.Windows.Forms.GroupBox groupBoxCommonInformation;
		private System.Windows.Forms.TextBox textBoxLicenseName;
		private System.Windows.Forms.Label labelLicenseName;
		private System.Windows.Forms.TextBox textBoxSerialNumber;
		private System.Windows.Forms.Label labelSerialNumber;
		private System.Windows.Forms.TextBox textBoxLicenseStatus;
		private System.Windows.Forms.Label labelLicenseStatus;
		private System.Windows.Forms.TextBox textBoxUserName;
		private System.Windows.Forms.Label labelUserName;
		private System.Windows.Forms.TextBox textBoxOrganization;
		private System.Windows.Forms.Label labelOrganization;
		private System.Windows.Forms.GroupBox groupBoxRegistrationInfo;
		private System.Windows.Forms.ListView listViewRegistrationInfo;
		private System.Windows.Forms.ColumnHeader columnHeaderregInfoName;
		private System.Windows.Forms.ColumnHeader columnHeaderRegInfoValue;
		private System.Windows.Forms.ListView listViewLimits;
		private System.Windows.Forms.ColumnHeader columnHeaderLimitName;
		private System.Windows.Forms.ColumnHeader columnHeaderLimitSummary;
	}
}
