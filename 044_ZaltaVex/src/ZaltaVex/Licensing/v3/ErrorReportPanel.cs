/*
 * Shows a validation failure message and, on request, a tabbed details view built from
 * ValidationRecords, the loaded assemblies and system information, with links to copy or email a
 * diagnostic report. InitializePanel adds the buttons and uses SuperForm.Context.SupportInfo to
 * decide whether details and email are offered. ShowDetails fills the tabs once, guarded by
 * _detailsInitialized, and moves the next-steps links into the side panel. Both links build the
 * same report from the message, the records and the context.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Text;
using System.Drawing;
using System.Reflection;
using System.IO;
using System.Globalization;

namespace ZaltaVex.Licensing.v3
{
	internal class ErrorReportPanel : SplitPanel
	{
		private string _title;
		private string _subTitle;

		private Button _details;

		private bool _startDetailsVisible;

		private ValidationRecordCollection _records;

		/// <summary>
		/// Loaded once for the type and shared by every tree node as severity icons.
		/// </summary>
		private static readonly Bitmap _error = Images.Error_png as Bitmap;
		private static readonly Bitmap _warning = Images.Warning_png as Bitmap;
		private static readonly Bitmap _notice = Images.Notice_png as Bitmap;

		private ShadowLabel _errorMessage;
		private TreeList _detailsTree;
		private TabControl _detailsTabs;
		private TabPage _detailsPage;
		private TabPage _assembliesPage;
		private TabPage _systemInfoPage;
		private ListView _assemblyList;
		private ColumnHeader _assemblyHeader;
		private ColumnHeader _versionHeader;
		private ColumnHeader _fileVersionHeader;
		private ColumnHeader _locationHeader;
		private TextBox _systemInfo;
		private BufferedPanel _nextStepsPanel;
		private ShadowLabel _nextStepsTitle;
		private ShadowLabel _nsEmail;
		private ShadowLabel _nsCopy;
		private ColumnHeader _frameworkVersionHeader;

		private bool _detailsInitialized;

		/// <summary>
		/// Starts with the details hidden.
		/// </summary>
		public ErrorReportPanel(string title, string subTitle, string message, ValidationRecordCollection records)
			: this(title, subTitle, message, records, false)
		{
		}

		private System.ComponentModel.IContainer components = null;

        public ErrorReportPanel(string title, string subTitle, string message, ValidationRecordCollection records, bool startDetailsVisible)
			: base(null)
		{
			InitializeComponent();
			// All sets every side to 3, then Top is overridden to 8.
			_detailsPage.DockPadding.All = 3;
			_detailsPage.DockPadding.Top = 8;
			_assembliesPage.DockPadding.All = 3;
			_systemInfoPage.DockPadding.Top = 10;

			_errorMessage.Text = message;

			_records = records;

			_title = title;
			_subTitle = subTitle;

			KeepSupportVisible = true;
			_startDetailsVisible = startDetailsVisible;

			Icon = Images.BigWarning_png;

		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
				components.Dispose();

			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			this._errorMessage = new ZaltaVex.Licensing.v3.ShadowLabel();
			this._detailsTree = new ZaltaVex.Licensing.v3.TreeList();
			this._detailsTabs = new System.Windows.Forms.TabControl();
			this._detailsPage = new System.Windows.Forms.TabPage();
			this._assembliesPage = new System.Windows.Forms.TabPage();
			this._assemblyList = new System.Windows.Forms.ListView();
			this._assemblyHeader = new System.Windows.Forms.ColumnHeader();
			this._versionHeader = new System.Windows.Forms.ColumnHeader();
			this._fileVersionHeader = new System.Windows.Forms.ColumnHeader();
			this._frameworkVersionHeader = new System.Windows.Forms.ColumnHeader();
			this._locationHeader = new System.Windows.Forms.ColumnHeader();
			this._systemInfoPage = new System.Windows.Forms.TabPage();
			this._systemInfo = new System.Windows.Forms.TextBox();
			this._nextStepsPanel = new ZaltaVex.Licensing.v3.BufferedPanel();
			this._nsEmail = new ZaltaVex.Licensing.v3.ShadowLabel();
			this._nsCopy = new ZaltaVex.Licensing.v3.ShadowLabel();
			this._nextStepsTitle = new ZaltaVex.Licensing.v3.ShadowLabel();
			this.BodyPanel.SuspendLayout();
			this._detailsTabs.SuspendLayout();
			this._detailsPage.SuspendLayout();
			this._assembliesPage.SuspendLayout();
			this._systemInfoPage.SuspendLayout();
			this._nextStepsPanel.SuspendLayout();
			this.SuspendLayout();
			// 
			// SidePanel
			// 
			this.SidePanel.Location = new System.Drawing.Point(0, 0);
			this.SidePanel.Size = new System.Drawing.Size(170, 421);
			// 
			// BodyPanel
			// 
			this.BodyPanel.Controls.Add(this._nextStepsPanel);
			this.BodyPanel.Controls.Add(this._detailsTabs);
			this.BodyPanel.Controls.Add(this._errorMessage);
			this.BodyPanel.Location = new System.Drawing.Point(170, 0);
			this.BodyPanel.Size = new System.Drawing.Size(514, 421);
			// 
			// _errorMessage
			// 
			this._errorMessage.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
			this._errorMessage.BackColor = System.Drawing.Color.Transparent;
			this._errorMessage.Cursor = System.Windows.Forms.Cursors.Default;
			this._errorMessage.Location = new System.Drawing.Point(16, 16);
			this._errorMessage.Name = "_errorMessage";
			this._errorMessage.Size = new System.Drawing.Size(482, 71);
			this._errorMessage.TabIndex = 11;
			this._errorMessage.Text = "label1";
			this._errorMessage.Url = null;
			this._errorMessage.UseMediumFont = true;
			// 
			// _detailsTree
			// 
			this._detailsTree.BackColor = System.Drawing.SystemColors.Window;
			this._detailsTree.Dock = System.Windows.Forms.DockStyle.Fill;
			this._detailsTree.Location = new System.Drawing.Point(0, 0);
			this._detailsTree.Name = "_detailsTree";
			this._detailsTree.Size = new System.Drawing.Size(474, 292);
			this._detailsTree.TabIndex = 12;
			// 
			// _detailsTabs
			// 
			this._detailsTabs.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
			this._detailsTabs.Controls.Add(this._detailsPage);
			this._detailsTabs.Controls.Add(this._assembliesPage);
			this._detailsTabs.Controls.Add(this._systemInfoPage);
			this._detailsTabs.Location = new System.Drawing.Point(16, 87);
			this._detailsTabs.Name = "_detailsTabs";
			this._detailsTabs.SelectedIndex = 0;
			this._detailsTabs.Size = new System.Drawing.Size(482, 318);
			this._detailsTabs.TabIndex = 14;
			this._detailsTabs.Visible = false;
			// 
			// _detailsPage
			// 
			this._detailsPage.Controls.Add(this._detailsTree);
			this._detailsPage.Location = new System.Drawing.Point(4, 22);
			this._detailsPage.Name = "_detailsPage";
			this._detailsPage.Size = new System.Drawing.Size(474, 292);
			this._detailsPage.TabIndex = 0;
			this._detailsPage.Text = "#UI_DetailsTab";
			// 
			// _assembliesPage
			// 
			this._assembliesPage.Controls.Add(this._assemblyList);
			this._assembliesPage.Location = new System.Drawing.Point(4, 22);
			this._assembliesPage.Name = "_assembliesPage";
			this._assembliesPage.Size = new System.Drawing.Size(474, 292);
			this._assembliesPage.TabIndex = 1;
			this._assembliesPage.Text = "#UI_AssembliesTab";
			// 
			// _assemblyList
			// 
			this._assemblyList.BorderStyle = System.Windows.Forms.BorderStyle.None;
			this._assemblyList.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
				this._assemblyHeader,
				this._versionHeader,
				this._fileVersionHeader,
				this._frameworkVersionHeader,
				this._locationHeader});
			this._assemblyList.Dock = System.Windows.Forms.DockStyle.Fill;
			this._assemblyList.FullRowSelect = true;
			this._assemblyList.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
			this._assemblyList.Location = new System.Drawing.Point(0, 0);
			this._assemblyList.Name = "_assemblyList";
			this._assemblyList.Size = new System.Drawing.Size(474, 292);
			this._assemblyList.TabIndex = 0;
			this._assemblyList.View = System.Windows.Forms.View.Details;
			// 
			// _assemblyHeader
			// 
			this._assemblyHeader.Text = "Assembly";
			this._assemblyHeader.Width = 200;
			// 
			// _versionHeader
			// 
			this._versionHeader.Text = "Version";
			this._versionHeader.Width = 90;
			// 
			// _fileVersionHeader
			// 
			this._fileVersionHeader.Text = "File Version";
			this._fileVersionHeader.Width = 110;
			// 
			// _frameworkVersionHeader
			// 
			this._frameworkVersionHeader.Text = ".NET";
			this._frameworkVersionHeader.Width = 37;
			// 
			// _locationHeader
			// 
			this._locationHeader.Text = "Location";
			this._locationHeader.Width = 300;
			// 
			// _systemInfoPage
			// 
			this._systemInfoPage.Controls.Add(this._systemInfo);
			this._systemInfoPage.Location = new System.Drawing.Point(4, 22);
			this._systemInfoPage.Name = "_systemInfoPage";
			this._systemInfoPage.Size = new System.Drawing.Size(474, 292);
			this._systemInfoPage.TabIndex = 2;
			this._systemInfoPage.Text = "#UI_SystemInfoTab";
			// 
			// _systemInfo
			// 
			this._systemInfo.BackColor = System.Drawing.SystemColors.Window;
			this._systemInfo.BorderStyle = System.Windows.Forms.BorderStyle.None;
			this._systemInfo.Dock = System.Windows.Forms.DockStyle.Fill;
			this._systemInfo.Location = new System.Drawing.Point(0, 0);
			this._systemInfo.Multiline = true;
			this._systemInfo.Name = "_systemInfo";
			this._systemInfo.ReadOnly = true;
			this._systemInfo.ScrollBars = System.Windows.Forms.ScrollBars.Both;
			this._systemInfo.Size = new System.Drawing.Size(474, 292);
			this._systemInfo.TabIndex = 0;
			// 
			// _nextStepsPanel
			// 
			this._nextStepsPanel.BackColor = System.Drawing.Color.Transparent;
			this._nextStepsPanel.Controls.Add(this._nsEmail);
			this._nextStepsPanel.Controls.Add(this._nsCopy);
			this._nextStepsPanel.Controls.Add(this._nextStepsTitle);
			this._nextStepsPanel.Location = new System.Drawing.Point(65, 124);
			this._nextStepsPanel.Name = "_nextStepsPanel";
			this._nextStepsPanel.PaintFakeBackground = true;
			this._nextStepsPanel.Size = new System.Drawing.Size(379, 86);
			this._nextStepsPanel.TabIndex = 17;
			// 
			// _nsEmail
			// 
			this._nsEmail.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
			this._nsEmail.BackColor = System.Drawing.Color.Transparent;
			this._nsEmail.Cursor = System.Windows.Forms.Cursors.Hand;
			this._nsEmail.Location = new System.Drawing.Point(15, 55);
			this._nsEmail.Name = "_nsEmail";
			this._nsEmail.Size = new System.Drawing.Size(361, 26);
			this._nsEmail.TabIndex = 22;
			this._nsEmail.Text = "#UI_GenerateDetailedEmailReport";
			this._nsEmail.Url = "#";
			this._nsEmail.UseMediumFont = true;
			this._nsEmail.Click += new System.EventHandler(this._nsEmail_Click);
			// 
			// _nsCopy
			// 
			this._nsCopy.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
			this._nsCopy.BackColor = System.Drawing.Color.Transparent;
			this._nsCopy.Cursor = System.Windows.Forms.Cursors.Hand;
			this._nsCopy.Location = new System.Drawing.Point(15, 29);
			this._nsCopy.Name = "_nsCopy";
			this._nsCopy.Size = new System.Drawing.Size(361, 26);
			this._nsCopy.TabIndex = 20;
			this._nsCopy.Text = "#UI_CopyDetailsToClipboard";
			this._nsCopy.Url = "#";
			this._nsCopy.UseMediumFont = true;
			this._nsCopy.Click += new System.EventHandler(this._nsCopy_Click);
			// 
			// _nextStepsTitle
			// 
			this._nextStepsTitle.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
			this._nextStepsTitle.BackColor = System.Drawing.Color.Transparent;
			this._nextStepsTitle.Cursor = System.Windows.Forms.Cursors.Default;
			this._nextStepsTitle.Location = new System.Drawing.Point(0, 0);
			this._nextStepsTitle.Name = "_nextStepsTitle";
			this._nextStepsTitle.Size = new System.Drawing.Size(376, 24);
			this._nextStepsTitle.TabIndex = 16;
			this._nextStepsTitle.Text = "#UI_NextSteps";
			this._nextStepsTitle.Url = null;
			this._nextStepsTitle.UseMediumFont = true;
			// 
			// ErrorReportPanel
			// 
			this.DefaultIconName = "DefaultWarningIcon,DefaultIcon";
			this.Name = "ErrorReportPanel";
			this.BodyPanel.ResumeLayout(false);
			this._detailsTabs.ResumeLayout(false);
			this._detailsPage.ResumeLayout(false);
			this._assembliesPage.ResumeLayout(false);
			this._systemInfoPage.ResumeLayout(false);
			this._systemInfoPage.PerformLayout();
			this._nextStepsPanel.ResumeLayout(false);
			this.ResumeLayout(false);

		}

		/// <summary>
		/// Builds the details view once; later calls do nothing.
		/// </summary>
		private void ShowDetails()
		{
			if (!_detailsInitialized)
			{
				AddDetailRecord(_records, _detailsTree.Nodes, true);
				Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
				Array.Sort(assemblies, new AssemblyComparer());

				// The assemblies tab needs both IncludeAssemblies and IncludeDetails; otherwise
				// the tab is removed.
				if (SuperForm.Context.SupportInfo.IncludeAssemblies && SuperForm.Context.SupportInfo.IncludeDetails)
				{
					foreach (Assembly asm in assemblies)
					{
						ListViewItem item = new ListViewItem();
						item.UseItemStyleForSubItems = false;

						try
						{
							AssemblyName name = asm.GetName();

							item.Text = name.Name;

							// Assemblies whose names do not start with these prefixes are shown in
							// bold.
							if (!item.Text.StartsWith("mscorlib") &&
								!item.Text.StartsWith("System") &&
								!item.Text.StartsWith("Microsoft.") &&
								!item.Text.StartsWith("vshost"))
								item.SubItems[0].Font = new Font(Font, FontStyle.Bold);

							LicenseVersion v2 = TypeHelper.GetAssemblyVersion(asm);

							// Sub-items follow the column order: Version in gray, File Version,
							// .NET (ToString2 with "f"), then Location.
							item.SubItems.Add(name.Version.ToString(), SystemColors.GrayText, Color.Empty, null);
							item.SubItems.Add(v2.ToString());
							item.SubItems.Add(v2.ToString2("f"));

							// Dynamic assemblies get a gray label instead of a location.
							if (!(asm is System.Reflection.Emit.AssemblyBuilder))
							{
								if (asm.GlobalAssemblyCache)
									item.SubItems.Add("GAC");
								else if (string.Compare("file://", 0, asm.CodeBase, 0, 7, true, CultureInfo.InvariantCulture) == 0)
									item.SubItems.Add(asm.Location);
								else
									item.SubItems.Add(asm.CodeBase);
							}
							else
							{
								item.SubItems.Add(SR.GetString("M_DynamicAssembly"), SystemColors.GrayText, Color.Empty, null);
							}
						}
						catch (Exception x)
						{
							// A failing assembly still gets a row, with the error in red, and the
							// loop goes on.
							item.Text = "ERROR: " + x.Message;
							item.ForeColor = Color.Red;
						}

						_assemblyList.Items.Add(item);
					}

					// In WinForms, a width of -1 sizes a column to its longest item and -2 sizes
					// it to its header.
					_assemblyHeader.Width = -1;
					_versionHeader.Width = -1;
					_fileVersionHeader.Width = -2;
					_locationHeader.Width = -1;
				}
                else
                    _detailsTabs.TabPages.Remove(_assembliesPage);

				if (SuperForm.Context.SupportInfo.IncludeSystemInfo && SuperForm.Context.SupportInfo.IncludeDetails)
					_systemInfo.Text = Toolbox.MakeSystemInfoString();

                else
                    _detailsTabs.TabPages.Remove(_systemInfoPage);

				// Adding the panel to SidePanel takes it out of BodyPanel.
				SidePanel.Controls.Add(_nextStepsPanel);
				_nextStepsPanel.SetBounds(0, 135, 160, 250);
				_nextStepsPanel.PaintFakeBackground = false;

				// A null Font makes the labels use their parent's font again.
				_nsCopy.Font = null;
				_nsEmail.Font = null;
				_nextStepsTitle.Left += 10;

				_nsCopy.UseMediumFont = false;
				_nsEmail.UseMediumFont = false;

				_detailsInitialized = true;
				_detailsTabs.Visible = true;

				// _details is null when IncludeDetails is off.
				if (_details != null)
					_details.Visible = false;
				
			}
		}

		/// <summary>
		/// Adds each record as a tree node, then adds its sub-records below it. Only top-level
		/// nodes may start expanded, and Low-severity nodes never do.
		/// </summary>
		private void AddDetailRecord(ValidationRecordCollection records, TreeListNodeCollection nodes, bool expand)
		{
			foreach (ValidationRecord r in records)
			{
				TreeListNode n = new TreeListNode();

				n.Text = r.Message;
				n.IsExpanded = expand && r.Severity != ErrorSeverity.Low;

				nodes.Add(n);

				switch (r.Severity)
				{
					case ErrorSeverity.High:
						n.Image = _error;
						break;

					case ErrorSeverity.Normal:
						n.Image = _warning;
						break;

					case ErrorSeverity.Low:
					case ErrorSeverity.NotSet:
						n.Image = _notice;
						break;
				}

				AddDetailRecord(r.SubRecords, n.Nodes, false);
			}
		}

		protected internal override void InitializePanel()
		{
			// The same button is both accept and cancel, so Enter and Esc both return Success.
			Button b = AddBottomButton("#UI_OK");
			b.Click += new EventHandler(ok_Click);
			b.Focus();

			SuperForm.AcceptButton = b;
			SuperForm.CancelButton = b;

            if (SuperForm.Context.SupportInfo.IncludeDetails)
            {
                _details = AddBottomButton("UI_ShowDetails");
                _details.Click += new EventHandler(_details_Click);
            }
            else
                _nextStepsPanel.Visible = false;

            // Runs after _details is assigned so that ShowDetails can hide the button.
            if (_startDetailsVisible)
				ShowDetails();

			if (_title != null)
				SetHeader(_title, _subTitle);

			_nsCopy.Image = Images.Bullet_png;
			_nsEmail.Image = Images.Bullet_png;

			_nextStepsTitle.Image = Images.Help_png;

			// The email link is hidden when there is no support address.
			if (SuperForm.Context.SupportInfo.Email == null)
				_nsEmail.Visible = false;
		}

		private void ok_Click(object sender, EventArgs e)
		{
			Return(FormResult.Success);
		}

		private void _details_Click(object sender, EventArgs e)
		{
			ShowDetails();
		}



		private void _nsCopy_Click(object sender, EventArgs e)
		{
			string report = Toolbox.MakeDiagnosticReportString(_errorMessage.Text, _records, SuperForm.Context);

			try
			{
				SharedToolbox.SetClipboard(DataFormats.Text, report);

				ShowMessageBox("UI_DetailsCopied", "UI_DetailsCopiedTitle", MessageBoxButtons.OK, MessageBoxIcon.Information);
			}
			catch (Exception x)
			{
				MessageBoxEx.ShowException(x);
			}
		}

		private void _nsEmail_Click(object sender, EventArgs e)
		{
			string report = Toolbox.MakeDiagnosticReportString(_errorMessage.Text, _records, SuperForm.Context);

			try
			{
				// A false result from SendMail shows a warning; an exception is shown in the
				// exception box.
				if (!Mapi.SendMail(SuperForm.Context.SupportInfo.Email, null, SR.GetString("UI_DetailsReport"), report, null, null))
				{
					ShowMessageBox("E_CouldNotCreateEmail", null, MessageBoxButtons.OK, MessageBoxIcon.Warning);
				}
			}
			catch (Exception x)
			{
				MessageBoxEx.ShowException(x);
			}
		}
	}
}
