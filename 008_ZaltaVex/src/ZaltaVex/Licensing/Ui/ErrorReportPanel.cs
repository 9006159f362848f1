/*
 * Displays a licensing validation failure as a report panel: the report title sits in the header,
 * and the validation records appear as a tree with severity icons. Optional tabs list the loaded
 * assemblies and system information, and two links copy a summary to the clipboard or email it.
 * The constructor only stores its inputs. InitializePanel runs once the page is loaded and adds
 * the OK button and, if enabled, a Show Details button. ShowDetails fills the tabs lazily and only
 * once, guarded by _detailsLoaded. The copy and email handlers build the same summary text from
 * the header text and the stored records.
 */
using System;
using System.Windows.Forms;
using System.Reflection;

namespace ZaltaVex.Licensing.Ui
{
	internal class ErrorReportPanel : SplitPanel
	{
        private String _title;
        private String _message;
        private Button _details;
		/// <summary>
		/// When true, InitializePanel calls ShowDetails straight away instead of waiting for the
		/// Show Details button.
		/// </summary>
		private bool _showDetailsInitially;
		private ValidationRecordCollection _validationRecord;
		/// <summary>
		/// Loaded once in the static constructor and shared by every instance; LoadErrorInfo picks
		/// one of these per record severity.
		/// </summary>
		private static readonly System.Drawing.Bitmap SevereIcon;
		private static readonly System.Drawing.Bitmap MajorIcon;
		private static readonly System.Drawing.Bitmap MinorIcon;


		public ErrorReportPanel(String title, String message, String reportTitle, ValidationRecordCollection validationRecord) 
			: this(title, message, reportTitle, validationRecord, false) {}

		/// <summary>
		/// Casting null to Limit selects the base constructor overload that takes a Limit, passing
		/// none.
		/// </summary>
		public ErrorReportPanel(String title, String message, String reportTitle, ValidationRecordCollection validationRecord, bool showDetailsInitially) 
			: base((Limit)null)
		{
			InitializeComponent();
			// Top is set after All, so only the top edge changes: 3 pixels on left, right and
			// bottom, 8 on top.
			_detailsPage.DockPadding.All = 3;
			_detailsPage.DockPadding.Top = 8;
			_assembliesPage.DockPadding.All = 3;
			_systemInfoPage.DockPadding.Top = 10;

			_errorMessage.Text = reportTitle;
			_validationRecord = validationRecord;
			_title = title;
			_message = message;
			IsBusy = true;
			_showDetailsInitially = showDetailsInitially;
			IconImage = EmbeddedImages.EmbeddedImage04;
		}

		static ErrorReportPanel()
		{
			SevereIcon = EmbeddedImages.EmbeddedImage06 as System.Drawing.Bitmap;
			MajorIcon = EmbeddedImages.EmbeddedImage15 as System.Drawing.Bitmap;
			MinorIcon = EmbeddedImages.EmbeddedImage10 as System.Drawing.Bitmap;
		}
		protected override void Dispose(bool disposing)
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}



		#region Designer generated code
		private ShadowLabel _errorMessage;
		private DetailsTreeView _detailsTree;
		private System.Windows.Forms.TabControl _detailsTabs;
		private System.Windows.Forms.TabPage _detailsPage;
		private System.Windows.Forms.TabPage _assembliesPage;
		private System.Windows.Forms.TabPage _systemInfoPage;
		private System.Windows.Forms.ListView _assemblyList;
		private System.Windows.Forms.ColumnHeader assemblyHeader;
		private System.Windows.Forms.ColumnHeader versionHeader;
		private System.Windows.Forms.ColumnHeader fileVersionHeader;
		private System.Windows.Forms.ColumnHeader locationHeader;
		private System.Windows.Forms.TextBox _systemInfo;
		private BufferedPanel _nextStepsPanel;
		private ShadowLabel _nsSend;
		private ShadowLabel _nsCopy;
		private ShadowLabel _nextStepsTitle;
		private ColumnHeader netHeader;
		private System.ComponentModel.IContainer components;

		/// <summary>
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		void InitializeComponent()
		{
			_errorMessage = new ShadowLabel();
			_detailsTree = new DetailsTreeView();

			_detailsTabs = new TabControl();
			_detailsPage = new TabPage();
			_assembliesPage = new TabPage();
			_assemblyList = new ListView();
			this.assemblyHeader = new System.Windows.Forms.ColumnHeader();
			this.versionHeader = new System.Windows.Forms.ColumnHeader();
			this.fileVersionHeader = new System.Windows.Forms.ColumnHeader();
			this.netHeader = new System.Windows.Forms.ColumnHeader();
			this.locationHeader = new System.Windows.Forms.ColumnHeader();
			_systemInfoPage = new TabPage();
			_systemInfo = new TextBox();
			_nextStepsPanel = new BufferedPanel();
			_nsSend = new ShadowLabel();
			_nsCopy = new ShadowLabel();
			_nextStepsTitle = new ShadowLabel();

			BodyPanel.SuspendLayout();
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
			this._errorMessage.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this._errorMessage.BackColor = System.Drawing.Color.Transparent;
			this._errorMessage.Cursor = System.Windows.Forms.Cursors.Default;
			this._errorMessage.Location = new System.Drawing.Point(16, 16);
			this._errorMessage.Name = "_errorMessage";
			this._errorMessage.Size = new System.Drawing.Size(482, 71);
			this._errorMessage.TabIndex = 11;
			this._errorMessage.Text = "label1";
			this._errorMessage.PrefixKey = null;
			this._errorMessage.WordWrap = true;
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
			this._detailsTabs.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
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
            this.assemblyHeader,
            this.versionHeader,
            this.fileVersionHeader,
            this.netHeader,
            this.locationHeader});
			this._assemblyList.Dock = System.Windows.Forms.DockStyle.Fill;
			this._assemblyList.FullRowSelect = true;
			this._assemblyList.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
			this._assemblyList.Location = new System.Drawing.Point(0, 0);
			this._assemblyList.Name = "_assemblyList";
			this._assemblyList.Size = new System.Drawing.Size(474, 292);
			this._assemblyList.TabIndex = 0;
			this._assemblyList.View = System.Windows.Forms.View.Details;
			// 
			// assemblyHeader
			// 
			this.assemblyHeader.Text = "Assembly";
			this.assemblyHeader.Width = 200;
			// 
			// versionHeader
			// 
			this.versionHeader.Text = "Version";
			this.versionHeader.Width = 90;
			// 
			// fileVersionHeader
			// 
			this.fileVersionHeader.Text = "File Version";
			this.fileVersionHeader.Width = 110;
			// 
			// netHeader
			// 
			this.netHeader.Text = ".NET";
			this.netHeader.Width = 37;
			// 
			// locationHeader
			// 
			this.locationHeader.Text = "Location";
			this.locationHeader.Width = 300;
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
			this._nextStepsPanel.Controls.Add(this._nsSend);
			this._nextStepsPanel.Controls.Add(this._nsCopy);
			this._nextStepsPanel.Controls.Add(this._nextStepsTitle);
			this._nextStepsPanel.Location = new System.Drawing.Point(65, 124);
			this._nextStepsPanel.Name = "_nextStepsPanel";
			this._nextStepsPanel.UseBackgroundImage = true;
			this._nextStepsPanel.Size = new System.Drawing.Size(379, 86);
			this._nextStepsPanel.TabIndex = 17;
			// 
			// _nsSend
			// 
			this._nsSend.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this._nsSend.BackColor = System.Drawing.Color.Transparent;
			this._nsSend.Cursor = System.Windows.Forms.Cursors.Hand;
			this._nsSend.Location = new System.Drawing.Point(15, 55);
			this._nsSend.Name = "_nsEmail";
			this._nsSend.Size = new System.Drawing.Size(361, 26);
			this._nsSend.TabIndex = 22;
			this._nsSend.Text = "#UI_GenerateDetailedEmailReport";
			this._nsSend.PrefixKey = "#";
			this._nsSend.WordWrap = true;
			this._nsSend.Click += new System.EventHandler(this.OnSendEmail);
			// 
			// _nsCopy
			// 
			this._nsCopy.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this._nsCopy.BackColor = System.Drawing.Color.Transparent;
			this._nsCopy.Cursor = System.Windows.Forms.Cursors.Hand;
			this._nsCopy.Location = new System.Drawing.Point(15, 29);
			this._nsCopy.Name = "_nsCopy";
			this._nsCopy.Size = new System.Drawing.Size(361, 26);
			this._nsCopy.TabIndex = 20;
			this._nsCopy.Text = "#UI_CopyDetailsToClipboard";
			this._nsCopy.PrefixKey = "#";
			this._nsCopy.WordWrap = true;
			this._nsCopy.Click += new System.EventHandler(this.OnCopyToClipboard);
			// 
			// _nextStepsTitle
			// 
			this._nextStepsTitle.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this._nextStepsTitle.BackColor = System.Drawing.Color.Transparent;
			this._nextStepsTitle.Cursor = System.Windows.Forms.Cursors.Default;
			this._nextStepsTitle.Location = new System.Drawing.Point(0, 0);
			this._nextStepsTitle.Name = "_nextStepsTitle";
			this._nextStepsTitle.Size = new System.Drawing.Size(376, 24);
			this._nextStepsTitle.TabIndex = 16;
			this._nextStepsTitle.Text = "#UI_NextSteps";
			this._nextStepsTitle.PrefixKey = null;
			this._nextStepsTitle.WordWrap = true;
			// 
			// ErrorReportPanel
			// 
			IconName = "DefaultWarningIcon,DefaultIcon";
			this.Name = "ErrorReportPanel";
			BodyPanel.ResumeLayout(false);
			this._detailsTabs.ResumeLayout(false);
			this._detailsPage.ResumeLayout(false);
			this._assembliesPage.ResumeLayout(false);
			this._systemInfoPage.ResumeLayout(false);
			this._systemInfoPage.PerformLayout();
			this._nextStepsPanel.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// Set at the end of ShowDetails so that a second call returns early and the tree, list and
		/// tabs are not filled twice.
		/// </summary>
		private bool _detailsLoaded;
        /// <summary>
        /// Loads the validation records into the details tree.
        /// </summary>
        /// <param name="validationRecord">The validation record.</param>
        /// <param name="rootNode">The root node.</param>
		/// <param name="expanded">if set to <c>true</c> [expanded].</param>
		void LoadErrorInfo(ValidationRecordCollection validationRecord, ITreeNodeCollection rootNode, bool expanded)
		{
			// Recursive: each record becomes one node, and its childErrors are loaded under that
			// node with expanded forced to false. Only top-level nodes can start expanded, and Low
			// records never do. For example, a top-level High record with a Low child shows the
			// High node open and the child collapsed. A severity outside the four listed cases
			// gets no image.
			ErrorTreeNode validationNode;
			foreach (ValidationRecord record in validationRecord)
			{
				validationNode = new ErrorTreeNode();
			    validationNode.Text = record.message;
                validationNode.Expanded = expanded && record.type != ErrorSeverity.Low;
				rootNode.Add(validationNode);
				switch(record.type)
				{
					case ErrorSeverity.High:
						validationNode.ImageObject = SevereIcon;
						break;
					case ErrorSeverity.Normal:
						validationNode.ImageObject = MajorIcon;
						break;
					case ErrorSeverity.NotSet:
					case ErrorSeverity.Low:
						validationNode.ImageObject = MinorIcon;
						break;
				}
				LoadErrorInfo(record.childErrors, validationNode.Nodes, false);
			}
		}

        /// <summary>
        /// Performs instantiation that has to wait until the page is loaded.
        /// </summary>
        protected internal override void InitializePanel()
		{
			// The OK button serves as both the accept and the cancel button, so Enter and Esc both
			// end the wizard through OnExitWizard.
			Button okButton = CreateButton("#UI_OK");
			okButton.Click += new EventHandler(OnExitWizard);
			okButton.Focus();
			PanelHost.AcceptButton = okButton;
			PanelHost.CancelButton = okButton;

            // Without DisplayErrorDetails, no Show Details button is created and the copy/email
            // links are hidden.
            if (Host.Context.licenseManager.DisplayErrorDetails)
            {
                _details = CreateButton("UI_ShowDetails");
                _details.Click += new EventHandler(ShowDetails);
            }
            else
            {
                _nextStepsPanel.Visible = false;
            }
            if (_showDetailsInitially)
                ShowDetails();
            if (_title != null)
                SetStatusText(_title, _message);

            _nsCopy.Image = EmbeddedImages.EmbeddedImage05;
            _nsSend.Image = EmbeddedImages.EmbeddedImage05;
            _nextStepsTitle.Image = EmbeddedImages.EmbeddedImage08;

            // The email link is hidden when no support address is configured.
            if (Host.Context.licenseManager.SupportEmail == null)
                _nsSend.Visible = false;
		}

		void OnExitWizard(object sender, EventArgs e)
		{
            RequestAction(PanelResult.Exit);
		}

		void ShowDetails(object sender, EventArgs e)
		{
			ShowDetails();
		}

		void ShowDetails()
		{
			if (_detailsLoaded)
				return;

			LoadErrorInfo(_validationRecord, _detailsTree.Nodes, true);

			Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
			Array.Sort(assemblies, new AssemblyNameComparer());

			// The assembly tab needs both flags; otherwise it is removed from the tab control
			// rather than left empty.
			if (Host.Context.licenseManager.ShowTechnicalDetails && Host.Context.licenseManager.DisplayErrorDetails)
			{
				ListViewItem item;
				AssemblyName name;
				AssemblyInfo info;
				foreach (Assembly assembly in assemblies)
				{
					item = new ListViewItem();
					item.UseItemStyleForSubItems = false;
					try
					{
						name = assembly.GetName();
						item.Text = name.Name;
						// Names not starting with these framework prefixes are shown in bold so
						// application assemblies stand out; for example, "System.Xml" stays
						// regular.
						if (!item.Text.StartsWith("mscorlib") && !item.Text.StartsWith("System") && !item.Text.StartsWith("Microsoft.") && !item.Text.StartsWith("vshost"))
						{
							item.SubItems[0].Font = new System.Drawing.Font(this.Font, System.Drawing.FontStyle.Bold);
						}

						info = AssemblyInfoProvider.GetInformation(assembly);
						// Sub-items are added in column order: Version, File Version, .NET, then
						// Location.
						item.SubItems.Add(name.Version.ToString(), System.Drawing.SystemColors.GrayText, System.Drawing.Color.Empty, null);
						item.SubItems.Add(info.ToString());
						item.SubItems.Add(info.ToDotNetVersion("f"));

						// Dynamic assemblies built with AssemblyBuilder have no file location, so
						// a localized label is shown instead of GAC, path or CodeBase.
						if (!(assembly is System.Reflection.Emit.AssemblyBuilder))
						{
							if (assembly.GlobalAssemblyCache)
							{
								item.SubItems.Add("GAC");
							}
							else if (String.Compare("file://", 0, assembly.CodeBase, 0, 7, true, System.Globalization.CultureInfo.InvariantCulture) == 0)
							{
								item.SubItems.Add(assembly.Location);
							}
							else
							{
								item.SubItems.Add(assembly.CodeBase);
							}
						}
						else
						{
							item.SubItems.Add(Localizer.GetString("M_DynamicAssembly", new object[0]), System.Drawing.SystemColors.GrayText, System.Drawing.Color.Empty, null);
						}
					}
					catch (Exception ex)
					{
						item.Text = "ERROR: " + ex.Message;
						item.ForeColor = System.Drawing.Color.Red;
					}
					_assemblyList.Items.Add(item);
				}
				// In WinForms, -1 sizes a column to its longest item and -2 sizes it to fit the
				// header; fileVersionHeader uses the header width.
				assemblyHeader.Width = -1;
				versionHeader.Width = -1;
				fileVersionHeader.Width = -2;
				locationHeader.Width = -1;
			}
			else
			{
				_detailsTabs.TabPages.Remove(_assembliesPage);
			}

		    if (Host.Context.licenseManager.ShowDiagnostics && Host.Context.licenseManager.DisplayErrorDetails)
		    {
                _systemInfo.Text = LimitValueHelper.GetSystemInfo();
		    }
            else
            {
                _detailsTabs.TabPages.Remove(_systemInfoPage);
            }

			// Moves the next-steps links from the body into the side column and restyles them for
			// it. A null Font falls back to the parent font.
			SidePanel.Controls.Add(_nextStepsPanel);
			_nextStepsPanel.SetBounds(0, 135, 160, 250);
			_nextStepsPanel.UseBackgroundImage = false;
			_nsCopy.Font = null;
			_nsSend.Font = null;
			_nextStepsTitle.Left += 10;
            _nsCopy.WordWrap = false;
            _nsSend.WordWrap = false;
            _detailsLoaded = true;
			_detailsTabs.Visible = true;
			// The button is hidden because the details cannot be loaded again.
			if (_details != null)
			{
				_details.Visible = false;
			}
		}

		void OnCopyToClipboard(object sender, EventArgs e)
		{
			// The summary uses the header text, which is the reportTitle passed to the
			// constructor, not _title. Clipboard failures are passed to ExceptionReporter instead
			// of being rethrown.
			String summaryText = LimitValueHelper.GetSummaryText(_errorMessage.Text, _validationRecord, Host.Context);
			try
			{
				ClipboardService.SetData(DataFormats.Text, summaryText);
				ShowMessage("UI_DetailsCopied", "UI_DetailsCopiedTitle", MessageBoxButtons.OK, MessageBoxIcon.Information);
			}
			catch (Exception ex)
			{
                ExceptionReporter.Report(ex);
			}
		}

		void OnSendEmail(object sender, EventArgs e)
		{
            String summaryText = LimitValueHelper.GetSummaryText(_errorMessage.Text, _validationRecord, Host.Context);
			try
			{
				// A false return from SendEmail shows a warning, and exceptions go to
				// ExceptionReporter.
				if (!MailService.SendEmail(Host.Context.licenseManager.SupportEmail, null, Localizer.GetString("UI_DetailsReport", new object[0]), summaryText, null, null))
				{
					ShowMessage("E_CouldNotCreateEmail", null, MessageBoxButtons.OK, MessageBoxIcon.Warning);
				}
			}
			catch (Exception ex)
			{
                ExceptionReporter.Report(ex);
			}
		}
	}
}
