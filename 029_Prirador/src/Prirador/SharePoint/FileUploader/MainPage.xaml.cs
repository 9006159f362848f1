/*
 * Runs a Silverlight bulk-upload page for a SharePoint document library. Files enter the Files
 * collection from drag and drop, from an open-file dialog, or from page script sending base64 data
 * URLs, and each becomes a FileElement shown in the grid. Before upload, ShowGridViewLimits checks
 * them against the list schema XML and the size and type settings. The upload then runs one file
 * at a time: each completion handler advances m_currentFileIndex and starts the next file through
 * the Dispatcher. UploadStatus moves the page through New, Loading, Uploading and Uploaded, and
 * UpdateUI redraws buttons, progress and limit text from it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows.Browser;
using System.Windows.Controls.Primitives;
using  System.Linq;
using System.Xml.Linq;
using System.Xml.XPath;
using System.ComponentModel;
using System.Windows.Media.Imaging;
using System.ServiceModel;
using System.Net.NetworkInformation;
using System.Globalization;
using AppResources = Prirador.SharePoint.FileUploader.Resources;

namespace Prirador.SharePoint.FileUploader
{
	public partial class MainPage : UserControl
	{

		#region Private fields

		/// <summary>
		/// Files is the grid's ItemsSource and the one list every step works on: registration
		/// appends to it, validation flags its items, the upload walks it by index, and completion
		/// removes from it.
		/// </summary>
		protected FileElementCollection Files { get; set; }

		protected int TotalFileCount {
			get {
				return Files.Count;
			}
		}

		/// <summary>
		/// Sums each file's Length in bytes; after a JPEG is resized its Length becomes the
		/// re-encoded size, so the total shown after upload can differ from the total shown before
		/// it.
		/// </summary>
		protected long TotalUploadSize {
			get {
				if (Files.Count == 0) {
					return 0;
				}
				
				return Files.Sum (p => p.Length);
			}
		}

		internal SettingsListItemAdvanced settings;
		private bool m_overwriteFile;
		/// <summary>
		/// Holds fields applied to every file unless that file's own metadata has the same key. The
		/// constructor also stores the resize and unzip settings here under two fixed keys, and the
		/// batch property window edits this dictionary.
		/// </summary>
		private readonly Dictionary<string, object> m_commonFields;
		/// <summary>
		/// Index into Files of the file being uploaded; it only moves forward, in
		/// UploadFileComplete, and equals Files.Count when the run ends.
		/// </summary>
		private int m_currentFileIndex;
		/// <summary>
		/// Percentage of the current file, as reported by the upload client; reset to 0 for each
		/// new file.
		/// </summary>
		private int m_currentFileProgress;
		private ChunkFileUploadClient m_uploadService;
		/// <summary>
		/// Set by Cancel during an upload and read by both completion handlers, so the chain stops
		/// after the current file even if CancelAsync fails.
		/// </summary>
		private bool m_cancelPending;
		/// <summary>
		/// Holds the list schema XML that ShowGridViewLimits parses and the property windows
		/// receive. It starts as the constructor's url argument and is replaced by the loaded
		/// schema when that argument is empty.
		/// </summary>
		private string m_globalMessage;
		protected string SourceFolder { get; set; }
		protected bool LibrarySupportVersions { get; set; }
		protected UploadStatus UploadStatus { get; set; }
		protected string SiteUrl { get; set; }
		/// <summary>
		/// Compared with "back" and "refresh" when closing the dialog; any other non-empty value is
		/// navigated to as a URI, and when it is empty, Done resets the page instead.
		/// </summary>
		private string m_closeLink;
		public bool CheckRequiredFields { get; set; }
		private string m_docLibName;
		private bool m_hideUrlPath;
		private string m_targetFolderPath;
		private bool m_suppressBrowse;

		/// <summary>
		/// Trimmed, lower-cased extensions, one per line of settings.AllowedTypes; an empty array
		/// lets any extension pass.
		/// </summary>
		private string[] m_allowedTypes;
		/// <summary>
		/// Taken from the page's __REQUESTDIGEST hidden input and passed to both the schema loader
		/// and each upload client.
		/// </summary>
		public string RequestDigest { get; set; }

		#endregion

		#region Constructors

		/// <summary>
		/// Initializes a new instance of the <see cref="MainPage"/> class.
		/// </summary>
		public MainPage(string siteUrl, string sourceFolder, string docLibName, string closeLink, bool libSupportVersions, string url, Dictionary<string, object> commonFields, bool checkRequiredFields, bool overwriteFile, string targetFolderName, bool hideUrlPath, bool suppressBrowse, SettingsListItemAdvanced settings)
		{
			SiteUrl = siteUrl;
			LibrarySupportVersions = libSupportVersions;
			SourceFolder = sourceFolder;
			m_closeLink = closeLink;
			m_globalMessage = url;
			m_docLibName = docLibName;
			Files = new FileElementCollection();
			UploadStatus = UploadStatus.New;
			m_commonFields = new Dictionary<string, object>();
			CheckRequiredFields = checkRequiredFields;
			// When commonFields is given, the caller's dictionary object itself is kept, so the
			// resize and unzip entries added at the end of the constructor land in it; if it
			// already holds either fixed key, Dictionary.Add throws.
			if (commonFields != null) {
				m_commonFields = commonFields;
			}
			
			InitializeComponent();
			// Exposes the ScriptableMember methods RegisterFiles and RegisterFile to page script
			// under the name PriradorBulkUpload, which is how files read by browser-side drag and
			// drop reach this control.
			HtmlPage.RegisterScriptableObject ("PriradorBulkUpload", this);
			checkBoxOwerwrite.IsChecked = overwriteFile;
			checkBoxOwerwrite.Visibility = settings.ShowOverwriteOption ? Visibility.Visible : Visibility.Collapsed;
			editBatchProperties.Visibility = settings.ShowSetAllFilesProperties ? Visibility.Visible : Visibility.Collapsed;

			// Column positions come from the XAML; index 3 is the properties column, so its
			// visibility follows the batch-properties button.
			dataGridFiles.Columns [0].Header = AppResources.MainPage_dataGridFiles_TypeHeader_Name;
			dataGridFiles.Columns [1].Header = AppResources.MainPage_dataGridFiles_NameHeader_Name;
			dataGridFiles.Columns [2].Header = AppResources.MainPage_dataGridFiles_SizeHeader_Name;
			dataGridFiles.Columns [3].Header = AppResources.MainPage_dataGridFiles_PropertiesHeader_Name;
			dataGridFiles.Columns [4].Header = AppResources.MainPage_dataGridFiles_StatusHeader_Name;
			dataGridFiles.Columns [3].Visibility = editBatchProperties.Visibility;

			// If enabling drop throws, the info text switches to a browse-only message; the
			// click-to-browse path still works.
			try {
				AllowDrop = true;
			} catch (Exception) {
				textBlockInfo.Text = AppResources.MainPage_textBlockInfo_TextOnlyBrowse;
			}

			// Clicks on the empty area, the info text or the grid all go to Grid_Click, which
			// opens the file dialog unless a grid cell was hit.
			Drop += new DragEventHandler (Page_Drop);
			rectSelectedFiles.MouseLeftButtonUp += new MouseButtonEventHandler (Grid_Click);
			textBlockInfo.MouseLeftButtonUp += new MouseButtonEventHandler (Grid_Click);
			dataGridFiles.MouseLeftButtonUp += new MouseButtonEventHandler (Grid_Click);
			buttonOK.Click += new RoutedEventHandler (ButtonOK_Click);
			buttonCancel.Click += new RoutedEventHandler (ButtonCancel_Click);
			editBatchProperties.Click += new RoutedEventHandler (EditBatchProperties_Click);
			dataGridFiles.ItemsSource = Files;

			this.settings = settings;
			m_targetFolderPath = targetFolderName;
			this.m_suppressBrowse = suppressBrowse;
			changeFolder.Click += new RoutedEventHandler (changeFolder_Click);
			this.m_hideUrlPath = hideUrlPath;

			this.m_allowedTypes = ToSplittedLowerCase(settings.AllowedTypes);

			var digest = HtmlPage.Document.GetElementById ("__REQUESTDIGEST");
			if (digest != null)
				this.RequestDigest = digest.GetAttribute ("value");

			// Appends the configured comment below the default info text, on a new line.
			if (!string.IsNullOrEmpty (settings.Comment)) {
				textBlockInfo.Text += "\r\n" + settings.Comment;
			}

			// When no schema text was passed and the path is shown, the page enters Loading so
			// UpdateUI shows the busy indicator; the schema callback below clears it.
			if (string.IsNullOrEmpty (m_globalMessage) && !m_hideUrlPath) {
				UploadStatus = UploadStatus.Loading;
			}
			UpdateUI();
			if (string.IsNullOrEmpty(m_globalMessage) && !m_hideUrlPath) {
				UploadUtilityClient loader = new UploadUtilityClient();
				loader.BaseUrl = SiteUrl;
				loader.Digest = RequestDigest;
				// The callback's work is marshalled through the Dispatcher before it touches
				// controls. The loader is passed as the async state and recovered to call
				// EndLoadListSchema, and the returned XML replaces m_globalMessage before the UI
				// refresh.
				loader.BeginLoadListSchema(m_docLibName, delegate(IAsyncResult result)
					{
						Dispatcher.BeginInvoke(delegate()
							{
								BusyStop();
								this.UploadStatus = UploadStatus.New;
								UploadUtilityClient asyncContext = (UploadUtilityClient)result.AsyncState;

								m_globalMessage = asyncContext.EndLoadListSchema(result);
								UpdateUI();
							});
					}, loader);
			}
			// For "back", page script registers a workspace resize handler that keeps the plug-in
			// 30 pixels shorter than the viewport; any script error is ignored.
			if (closeLink == "back") {
				try {
					HtmlPage.Window.Eval (@"if(g_workspaceResizedHandlers!=null && typeof(g_workspaceResizedHandlers)!='undefined')
					  {
						g_workspaceResizedHandlers.push(function()
							{
								var elmWorkspace=GetCachedElement(""s4-workspace"");
								var plugin = GetCachedElement('" + HtmlPage.Plugin.Id + @"')

								if(!elmWorkspace || !plugin)
								{
									return;
								}

								plugin.style.height = (GetViewportHeight() - 30) + ""px"";

							});
					  }");
				} catch (Exception) {}
			}
			// Resize settings are copied into a field value stored in m_commonFields under a fixed
			// key; UploadFile reads it, resizes, and removes that key before sending metadata.
			ResizeImageFieldValue resizeImageField = new ResizeImageFieldValue()
			{
				ResizeEnable = settings.ResizeEnable,
				ResizeMode = settings.ResizeMode,
				ResizeMode0NewWidth = settings.ResizeMode0NewWidth,
				ResizeMode0NewHeight = settings.ResizeMode0NewHeight,
				ResizeMode0SmartCroppingEnable = settings.ResizeMode0SmartCroppingEnable,
				ResizeMode1Percent = settings.ResizeMode1Percent,
				ResizeMode2SideType = settings.ResizeMode2SideType,
				ResizeMode2Pixels = settings.ResizeMode2Pixels,
			};
			m_commonFields.Add("11111111-EEEE-425A-9537-CD6E5E00256F", resizeImageField);
			// Unzip settings are stored in m_commonFields under their own key and, unlike the
			// resize entry, are sent with each file's metadata.
			UnzipFieldValue unzipField = new UnzipFieldValue()
			{
				UnzipArchive = settings.UnzipArchive,
				UnzipOverwrite = settings.UnzipOverwrite,
				UnzipDeleteArchive = settings.UnzipDeleteArchive,
				UnzipKeepDateTime = settings.UnzipKeepDateTime
			};
			m_commonFields.Add("11111111-FFFF-425A-9537-58F052FE90E0", unzipField);
		}

		/// <summary>
		/// Splits on CR and LF with empty entries dropped, then trims and lower-cases each piece;
		/// for example "PDF\r\n docx " gives ["pdf", "docx"]. Null or empty input gives an empty
		/// array.
		/// </summary>
		private static string[] ToSplittedLowerCase(string input)
		{
			if (String.IsNullOrEmpty (input))
				return new string[0];
			
			var allowedTypes = new List<string> ();
			foreach (var str in input.Split(new []{'\r', '\n'}, StringSplitOptions.RemoveEmptyEntries)) 
				allowedTypes.Add (str.Trim ().ToLower ());
			return allowedTypes.ToArray ();
		}
		#endregion

		#region UI updating, Busy indicator

		/// <summary>
		/// Empty when the path is hidden; otherwise built by FolderBrowserWindow from SiteUrl and
		/// the current SourceFolder.
		/// </summary>
		private string CurrentPath ()
		{
			if (m_hideUrlPath) {
				return string.Empty;
			}
			return FolderBrowserWindow.GetFolderDisplayPath (SiteUrl, SourceFolder);
		}

		private void BusyStart ()
		{
			busyIndicator.IsBusy = true;
			busyIndicator.BusyContent = "Loading, Please Wait...";
		}

		private void BusyStop ()
		{
			busyIndicator.IsBusy = false;
		}

		/// <summary>
		/// Opens the folder picker at the current folder; the choice is applied in popup_Closed.
		/// </summary>
		void changeFolder_Click (object sender, RoutedEventArgs e)
		{
			FolderBrowserWindow window = new FolderBrowserWindow (SiteUrl, m_docLibName, SourceFolder);
			window.Closed += new EventHandler (popup_Closed);
			window.Show ();
		}

		void popup_Closed (object sender, EventArgs e)
		{
			// Only an OK result (DialogResult true) changes SourceFolder; a null or false result
			// leaves the target folder as it was.
			FolderBrowserWindow window = (FolderBrowserWindow)sender;
			if (window.DialogResult != null) {
				if (window.DialogResult.Value) {
					SourceFolder = window.SourceFolderUrl;
					UpdateUI ();
				}
			}
		}
		#endregion

		#region RegisterFile methods (for javascript drag&drop)
		[ScriptableMember]
		public void RegisterFiles (ScriptObject args)
		{
			// Script numbers arrive as double, so length is cast through double to int; items are
			// then read by their string index "0", "1" and so on, as on any script array.
			int count = (int)(double)args.GetProperty("length");
			for (int i = 0; i < count; i++) {
				ScriptObject o = (ScriptObject)args.GetProperty(i.ToString());
				RegisterFile(o);
			}
		}

		[ScriptableMember]
		public void RegisterFile (ScriptObject obj)
		{
			if (obj == null) {
				return;
			}
			
			// Expects an object with dataUrl, fileName and size, and drops anything that is not a
			// base64 data URL. The payload starts 8 characters after the position of the
			// ";base64," marker, which is 8 characters long.
			string dataUrl = (string)obj.GetProperty("dataUrl");
			if (!dataUrl.StartsWith("data:") || !dataUrl.Contains(";base64,")) {
				return;
			}
			int offset = IndexOf(dataUrl, ";base64,");
			string base64 = dataUrl.Substring(offset + 8);
			byte[] data = Convert.FromBase64String(base64);
			// The size comes from the script object, not from the decoded byte count, and the item
			// is appended before the UI refresh.
			RegisterFileData((string)obj.GetProperty("fileName"), (long)(double)obj.GetProperty("size"), data);
			UpdateUI();
			UpdateLayout();
		}

		/// <summary>
		/// Ordinal substring search: returns the first index where value occurs, -1 when it is not
		/// found, and 0 when either string is null or empty.
		/// </summary>
		private static int IndexOf(string source, string value)
		{
			int j = 0;
			if (String.IsNullOrEmpty(value) || String.IsNullOrEmpty(source)) {
				return 0;
			}
			for (int i = 0; i < source.Length - value.Length; i++) {
				j = 0;
				for (; j < value.Length; j++) {
					if (source[i + j] != value[j]) {
						break;
					}
				}
				if (j == value.Length) {
					return i;
				}
			}
			return -1;
		}

		/// <summary>
		/// Builds an in-memory FileElement from bytes, encoding the name first when
		/// ReplaceInvalidChars is set.
		/// </summary>
		internal void RegisterFileData (string fileName, long fileSize, byte[] data)
		{
			if (settings.ReplaceInvalidChars) {
				fileName = FileElement.EncodeStringBigChars (fileName);
			}
			var newItem = new FileElement(SiteUrl, Dispatcher, fileName, fileSize, data);
			Files.Add (newItem);
		}

		/// <summary>
		/// Disk-backed counterpart of RegisterFileData: the FileElement keeps the FileInfo and
		/// reads it only at upload; a null argument throws.
		/// </summary>
		internal void RegisterFile (FileInfo fileInfo)
		{
			if (fileInfo == null) {
				throw new ArgumentNullException("fileInfo");
			}
			var fileName = fileInfo.Name;
			if (settings.ReplaceInvalidChars) {
				fileName = FileElement.EncodeStringBigChars(fileName);
			}
			var newItem = new FileElement(SiteUrl, Dispatcher, fileName, fileInfo);
			Files.Add (newItem);
		}
		#endregion

		/// <summary>
		/// Re-applies every status-dependent part of the UI after file-list and status changes. It
		/// also runs ShowGridViewLimits, ignoring the returned flags, so each file's validity flag
		/// is refreshed before the limits summary is rebuilt.
		/// </summary>
		private void UpdateUI ()
		{
			// The overwrite option is labelled as adding a new version when the library keeps
			// versions and the path is shown.
			if (this.LibrarySupportVersions && !this.m_hideUrlPath) {
				checkBoxOwerwrite.Content = AppResources.MainPage_checkBoxOwerwrite_ContentAddNewVersion;
			} else {
				checkBoxOwerwrite.Content = AppResources.MainPage_checkBoxOwerwrite_Content;
			}
			if (m_hideUrlPath) {
				editBatchProperties.Visibility = Visibility.Collapsed;
				currentPathGrid.Visibility = Visibility.Collapsed;
				dataGridFiles.Columns [3].Visibility = Visibility.Collapsed;
			} else {
				currentFolderLabel.Text = CurrentPath ();
			}
			// changeFolder stays visible only when m_suppressBrowse is true; this method never
			// sets it back to Visible.
			if (!m_suppressBrowse) {
				changeFolder.Visibility = Visibility.Collapsed;
			}
			switch (this.UploadStatus) {
			case UploadStatus.New:
				SetNewState ();
				break;
			case UploadStatus.Uploading:
				SetUploadingState ();
				break;
			case UploadStatus.Uploaded:
				SetUploadedState ();
				break;
			// Loading looks like New plus the busy indicator, which the schema callback stops.
			case UploadStatus.Loading:
				SetNewState ();
				BusyStart ();
				break;
			default:
				break;
			}
			ShowGridViewLimits ();
			// Each configured limit adds one sentence; a zero MaxFileSize or MaxUploadLimit and an
			// empty type list add nothing.
			StringBuilder limitText = new StringBuilder ();
			if (settings.MaxFileSize > 0) {
				limitText.AppendFormat(AppResources.MaxFileSize_LimitWarning, settings.MaxFileSize);
				limitText.Append (' ');
			}
			if (settings.MaxUploadLimit > 0) {
				limitText.AppendFormat(AppResources.MaxUploadLimit_LimitWarning, settings.MaxUploadLimit);
				limitText.Append (' ');
			}
			if (m_allowedTypes != null && m_allowedTypes.Length > 0) {
				limitText.AppendFormat(AppResources.AllowedTypes_LimitWarning, String.Join(", ", m_allowedTypes));
				limitText.Append (' ');
			}
			limitsTextBlock.Text = limitText.ToString ();
		}

		#region UI state setting
		/// <summary>
		/// Done state: OK closes or resets, Cancel is disabled and the progress bar is hidden.
		/// </summary>
		private void SetUploadedState ()
		{
			labelTextInformation.Content = string.Format (AppResources.MainPage_labelTextInformation_Content, FileElement.GetFileLengthString (TotalUploadSize));
			buttonOK.Content = AppResources.MainPage_buttonOK_ContentDone;
			buttonCancel.Content = AppResources.MainPage_buttonCancel_Content;
			buttonOK.IsEnabled = true;
			buttonCancel.IsEnabled = false;
			editBatchProperties.IsEnabled = false;
			progressBarUpload.Visibility = Visibility.Collapsed;
		}

		private void SetUploadingState ()
		{
			labelTextInformation.Content = string.Format (AppResources.MainPage_labelTextInformation_Content, FileElement.GetFileLengthString (TotalUploadSize));
			buttonOK.Content = AppResources.MainPage_buttonOK_ContentUpload;
			buttonOK.IsEnabled = false;
			buttonCancel.Content = AppResources.MainPage_buttonCancel_Content;
			// Overall percent is whole files done plus the current file's share, each divided by
			// the file count in integer arithmetic; with 4 files, index 1 and 50% progress it is
			// 100/4 + 50/4 = 25 + 12 = 37.
			progressBarUpload.Value = (m_currentFileIndex * 100) / Files.Count + m_currentFileProgress / Files.Count;
			progressBarUpload.Visibility = Visibility.Visible;
			checkBoxOwerwrite.IsEnabled = false;
		}

		/// <summary>
		/// Ready state: OK is enabled only when there is at least one file, and the grid is hidden
		/// while the list is empty.
		/// </summary>
		private void SetNewState ()
		{
			editBatchProperties.IsEnabled = true;
			labelTextInformation.Content = string.Format (AppResources.MainPage_labelTextInformation_Content, FileElement.GetFileLengthString (TotalUploadSize));
			buttonOK.Content = AppResources.MainPage_buttonOK_ContentUpload;
			buttonCancel.Content = AppResources.MainPage_buttonCancel_Content;
			
			progressBarUpload.Visibility = Visibility.Collapsed;
			progressBarUpload.Value = 0;
			checkBoxOwerwrite.IsEnabled = true;
			if (Files.Count == 0) {
				dataGridFiles.Visibility = Visibility.Collapsed;
				buttonOK.IsEnabled = false;
			} else {
				dataGridFiles.Visibility = Visibility.Visible;
				buttonOK.IsEnabled = true;
			}
		}
		#endregion

		#region Click handlers
		/// <summary>
		/// Row action button whose Tag holds the file Id. Before an upload it removes a file that
		/// is still New; after a failed upload it shows that file's error text. Scanning backwards
		/// keeps indices valid across RemoveAt.
		/// </summary>
		protected void HyperlinkButton_Click (object sender, RoutedEventArgs e)
		{
			HyperlinkButton btn = (HyperlinkButton)sender;
			for (int i = Files.Count - 1; i >= 0; i--) {
				FileElement item = Files [i];
				if (item.Id == (Guid)btn.Tag) {
					if (this.UploadStatus == UploadStatus.New && item.Status == UploadStatus.New) {
						Files.RemoveAt (i);
						break;
					} else if (item.Status == UploadStatus.Uploaded && item.Error != null) {
						ExceptionWindow exceptionWindow = new ExceptionWindow();
						exceptionWindow.ErrorMessage = AppResources.MainPage_Error_ErrorMessage;
						exceptionWindow.DetailedInformation = item.Error;
						exceptionWindow.Show();
					}
				}
			}
			UpdateUI ();
		}

		private void ButtonOK_Click (object sender, RoutedEventArgs e)
		{
			switch (this.UploadStatus) {
			case UploadStatus.New:
				
				// Before validating, successfully uploaded rows are dropped and failed rows are
				// reset to New with their error cleared, so a second press retries only the
				// failures.
				RemoveUploadedItems (true);
				// Any limit flag blocks the whole upload, and the message lists one line per
				// flagged kind of limit.
				UploadLimits uploadLimits = ShowGridViewLimits ();
				if (uploadLimits != UploadLimits.None) {
					StringBuilder stringBuilder = new StringBuilder();
					if ((uploadLimits & UploadLimits.RequiredProperty) == UploadLimits.RequiredProperty)
					{
						stringBuilder.Append(AppResources.RequiredFieldWarning);
						stringBuilder.AppendLine();
					}
					if ((uploadLimits & UploadLimits.FileSize) == UploadLimits.FileSize)
					{
						stringBuilder.AppendFormat(AppResources.MaxFileSize_LimitWarning, settings.MaxFileSize);
						stringBuilder.AppendLine();
					}
					if ((uploadLimits & UploadLimits.TotalSize) == UploadLimits.TotalSize)
					{
						stringBuilder.AppendFormat(AppResources.MaxUploadLimit_LimitWarning, settings.MaxUploadLimit);
						stringBuilder.AppendLine();
					}
					if ((uploadLimits & UploadLimits.FileType) == UploadLimits.FileType)
					{
						stringBuilder.AppendFormat(AppResources.AllowedTypes_LimitWarning, String.Join(", ", m_allowedTypes));
						stringBuilder.AppendLine();
					}
					MessageBox.Show(stringBuilder.ToString(), "Bulk Upload Limit Reached", MessageBoxButton.OK);
					return;
				}
				
				// Resets the per-run counters and the cancel flag, reads the overwrite choice once
				// for the whole run, and starts with Files[0]; later files are chained from the
				// completion handlers.
				m_currentFileIndex = 0;
				m_currentFileProgress = 0;
				m_cancelPending = false;
				this.UploadStatus = UploadStatus.Uploading;
				m_overwriteFile = checkBoxOwerwrite.IsChecked.Value;
				UpdateUI();
				UploadFile ();
				break;
			// After an upload, OK closes the dialog when a close link was given, otherwise clears
			// the list for another batch.
			case UploadStatus.Uploaded:
				if (!string.IsNullOrEmpty(m_closeLink)) {
					CloseModalDialog(false);
				} else {
					Reset ();
				}
				break;
			case UploadStatus.Uploading:
				break;
			default:
				break;
			}
		}

		/// <summary>
		/// Closes through SharePoint dialog script for "back" (OK or cancel) and "refresh"; any
		/// other value is navigated to as a relative or absolute URI.
		/// </summary>
		private void CloseModalDialog(bool cancel)
		{
			
			if (m_closeLink == "back") {
				if (cancel) {
					HtmlPage.Window.Eval ("SP.UI.ModalDialog.commonModalDialogClose(SP.UI.DialogResult.cancel, false);");
				} else {
					HtmlPage.Window.Eval ("SP.UI.ModalDialog.commonModalDialogClose(SP.UI.DialogResult.OK);");
				}
			} else if (m_closeLink == "refresh") {
				HtmlPage.Window.Eval ("SP.UI.ModalDialog.RefreshPage(SP.UI.DialogResult.OK)");
			} else {
				HtmlPage.Window.Navigate (new Uri (m_closeLink, UriKind.RelativeOrAbsolute));
			}
		}

        /// <summary>
        /// Walks backwards so RemoveAt skips nothing. Files that are Uploaded with no error are
        /// removed. Failed ones are reset to New for retry when keepWithError is true, otherwise
        /// they are left as they are, with their error.
        /// </summary>
        private void RemoveUploadedItems(bool keepWithError)
        {
            for (int i = Files.Count - 1; i >= 0; i--) {
                FileElement file = Files[i];
                if (file.Status == UploadStatus.Uploaded) {
                    if (String.IsNullOrEmpty(file.Error)) {
                        Files.RemoveAt(i);
                    } else if (keepWithError) {
                        file.Status = UploadStatus.New;
                        file.Error = null;
                    }
                }
            }
        }

        /// <summary>
        /// Rechecks every file against the schema's required fields and the size and type limits,
        /// sets each file's IsValidRequiredFields, and returns the combined UploadLimits flags.
        /// With no schema text it returns None at once and checks nothing.
        /// </summary>
        private UploadLimits ShowGridViewLimits()
        {
            var result = UploadLimits.None;
            if (String.IsNullOrEmpty(m_globalMessage)) {
                return result;
            }

            var xDoc = XDocument.Parse(m_globalMessage);
            // A field carrying _VContantType decides the branch. Without it, every Field with
            // Required='TRUE' is checked; with it, which fields are required depends on the value
            // chosen for that field.
            var contantTypeFieldElement = xDoc.XPathSelectElement("Fields/Field[@_VContantType]");

            int totalSize = 0;
            foreach (var file in Files) {
                // Reset first so a file corrected since the last pass loses its earlier flag; any
                // failed check below sets it back to false.
                file.IsValidRequiredFields = true;
                if (CheckRequiredFields) {
                    var meta = GetMetaInformation(file);
                    if (contantTypeFieldElement == null) {
                        // The first empty required field is enough to flag the file, so the loop
                        // stops there.
                        foreach (var fieldElement in xDoc.XPathSelectElements("Fields/Field[@Required='TRUE']")) {
                            var fieldId = XmlUtils.GetString(fieldElement, "ID").ToUpper(CultureInfo.InvariantCulture);
                            // Field IDs are upper-cased, and the Title field is mapped to
                            // vti_title, the key GetMetaInformation fills.
                            fieldId = GetSystemFieldNameBySpecialGuid(fieldId);
                            if (IsMetaValueEmpty(meta, fieldId)) {
                                file.IsValidRequiredFields = false;
                                result |= UploadLimits.RequiredProperty;
                                break;
                            }
                        }
                    } else {
                        var currentContantTypeId = contantTypeFieldElement.Attribute("ID").Value.ToUpper(CultureInfo.InvariantCulture); 
                        var currentContant = GetMetaValue(meta, currentContantTypeId);
                        var defaultContant = GetDefaultContant(contantTypeFieldElement);
                        // With no value chosen, the file is flagged only when the CHOICES element
                        // holds two or more nodes.
                        if (String.IsNullOrEmpty(currentContant)) {
                            if (contantTypeFieldElement.Element("CHOICES").Nodes().Count() >= 2) {
                                file.IsValidRequiredFields = false;
                                result |= UploadLimits.RequiredProperty;
                            }
                        } else {
                            // Each _VContantTypes entry ending in "#Required" names a value of the
                            // selector field for which this field must be filled; the suffix is
                            // cut off and the rest compared with the file's chosen value.
                            foreach (var fieldElement in xDoc.XPathSelectElements("Fields/Field[@_VContantTypes]")) {
                                var fieldId = XmlUtils.GetString(fieldElement, "ID").ToUpper(CultureInfo.InvariantCulture);
                                fieldId = GetSystemFieldNameBySpecialGuid(fieldId);
                                foreach (var contantTypeWithRequired in XmlUtils.GetArray(fieldElement, "_VContantTypes")) {
                                    if (contantTypeWithRequired.EndsWith("#Required")) {
                                        var contantType = contantTypeWithRequired.Substring(0, contantTypeWithRequired.LastIndexOf("#Required"));
                                        if (currentContant == contantType || (String.IsNullOrEmpty(currentContant) && contantType == defaultContant)) {
                                            if (IsMetaValueEmpty(meta, fieldId)) {
                                                file.IsValidRequiredFields = false;
                                                result |= UploadLimits.RequiredProperty;
                                                break;
                                            }
                                        }
                                    }
                                }
                                // Stops at the first failing field for this file.
                                if (!file.IsValidRequiredFields){
                                    break;
                                }
                            }
                        }
                    }
                }
                // Sizes are compared in whole megabytes, truncated: a 1.5 MB file counts as 1, so
                // with MaxFileSize 1 it is flagged because 1 >= 1. The running total adds these
                // truncated values; with MaxUploadLimit 10, files of 4 MB and 6 MB reach 10 on the
                // second file and set TotalSize.
                var fileSize = (int)(file.Length / 1024 / 1024);
                totalSize += fileSize;
                if (settings.MaxFileSize > 0 && fileSize >= settings.MaxFileSize) {
                    file.IsValidRequiredFields = false;
                    result |= UploadLimits.FileSize;
                }

                var fileExtension = file.Extension;
                // Files with no extension skip the type check; any other extension must appear
                // exactly in the lower-cased allowed list when that list is non-empty.
                if (fileExtension.Length > 0 && (m_allowedTypes.Length > 0 && !m_allowedTypes.Contains(fileExtension))) {
                    file.IsValidRequiredFields = false;
                    result |= UploadLimits.FileType;
                }

                // TotalSize only sets the result flag; it marks no single file invalid.
                if (settings.MaxUploadLimit > 0 && (totalSize >= settings.MaxUploadLimit)) {
                    result |= UploadLimits.TotalSize;
                }
            }
            return result;
        }

		/// <summary>
		/// Returns the first CHOICE under CHOICES, or an empty string when there is none.
		/// </summary>
		private static string GetDefaultContant (XElement parent)
		{
			var defaultElement = parent.XPathSelectElement("CHOICES/CHOICE");
			if (defaultElement != null) {
				return defaultElement.Value;
			}
			return string.Empty;
		}

		/// <summary>
		/// Missing keys and null values both give an empty string; any other value is converted
		/// with ToString.
		/// </summary>
		private static string  GetMetaValue (Dictionary<string, object> meta, string fieldName)
		{
			object metaValue;
			if (meta.TryGetValue(fieldName, out metaValue) && metaValue != null) {
				return metaValue.ToString();
			}
			return string.Empty;
		}

		/// <summary>
		/// Missing, null or empty-string values count as empty; any non-string value, such as the
		/// resize or unzip settings, counts as filled.
		/// </summary>
		private static bool IsMetaValueEmpty (Dictionary<string, object> meta, string fieldName)
		{
			object metaValue;
			return !meta.TryGetValue(fieldName, out metaValue) || metaValue == null || metaValue is string && String.IsNullOrEmpty((string)metaValue);
		}

		/// <summary>
		/// Only the Title field id maps to vti_title; any other id, or text that does not parse as
		/// a Guid, is returned unchanged.
		/// </summary>
		private static string GetSystemFieldNameBySpecialGuid(string fieldId)
		{
			Guid newGuid;
			if (Guid.TryParse(fieldId, out newGuid) && newGuid == SpecialFieldIds.Title) {
				return "vti_title";
				}
			return fieldId;
		}

		/// <summary>
		/// Clears all files and returns to New; used after a finished upload when there is no close
		/// link.
		/// </summary>
		void Reset ()
		{
			this.UploadStatus = UploadStatus.New;
			Files.Clear();
			UpdateUI ();
		}

		/// <summary>
		/// Starts uploading Files[m_currentFileIndex] and returns before the transfer finishes;
		/// uploader_UploadCompleted or the catch block continues the chain through
		/// UploadFileComplete.
		/// </summary>
		private void UploadFile ()
		{
			FileElement file = Files[m_currentFileIndex];
			// Files not in New are skipped, and the next step is posted to the Dispatcher rather
			// than called directly.
			if (file.Status != UploadStatus.New) {
				Dispatcher.BeginInvoke(new Action (UploadFileComplete));
				return;
			}
			try {
				file.Status = UploadStatus.Uploading;
				// A fresh client for each file; the field keeps the current one so Cancel can call
				// CancelAsync on it.
				m_uploadService = new ChunkFileUploadClient();
				m_uploadService.Overwrite = m_overwriteFile;
				m_uploadService.ShowSetproperty = settings.ShowSetAllFilesProperties;
				m_uploadService.UploadProgress += new EventHandler<ProgressChangedEventArgs>(uploader_UploadProgress);
				m_uploadService.UploadCompleted += new EventHandler<AsyncCompletedEventArgs>(uploader_UploadCompleted);
                m_uploadService.SiteUrl = SiteUrl;
                m_uploadService.RequestDigest = RequestDigest;
				// The metadata is the file's own values merged with the common fields. The resize
				// entry is used here and removed from this copy, so it is not sent as a field.
				Dictionary<string, object> commonFields = GetMetaInformation(file);
				object resizeValue;
				if (commonFields.TryGetValue("11111111-EEEE-425A-9537-CD6E5E00256F", out resizeValue)) {
					// Resizing runs before the stream is chosen: when it replaces the image it
					// clears FileInfo, so the MemoryStream branch below uploads the resized bytes.
					ResizeFileIfRequiredAsync(file, (ResizeImageFieldValue)resizeValue);
					commonFields.Remove("11111111-EEEE-425A-9537-CD6E5E00256F");
				}
				if (file.FileInfo != null) {
					m_uploadService.BeginUpload(file.FileInfo.OpenRead(), SourceFolder, file.Name, m_targetFolderPath, commonFields);
				} else {
					m_uploadService.BeginUpload(new MemoryStream(file.DataBuffer), SourceFolder, file.Name, m_targetFolderPath, commonFields);
				}
			} catch (Exception error) {
				// Any setup error marks the file as finished with the full exception text and
				// moves on to the next file.
				file.Error = error.ToString();
				file.Status = UploadStatus.Uploaded;
				Dispatcher.BeginInvoke(new Action (UploadFileComplete));
			}
		}

		/// <summary>
		/// Opens the file for exclusive read/write, and an IOException is taken to mean the file is
		/// locked; the test stream, when opened, is closed in finally.
		/// </summary>
		protected virtual bool IsFileLocked (FileInfo file)
		{
			FileStream stream = null;
			
			try
			{
				stream = file.Open (FileMode.Open, FileAccess.ReadWrite, FileShare.None);
			}
			catch (IOException)
			{
				return true;
			}
			finally
			{
				if (stream != null)
					stream.Close();
			}
			
			return false;
		}

		private Dictionary<string, object> GetMetaInformation (FileElement file)
		{
			// Copies the file's metadata so changes to the copy, such as removing the resize key,
			// leave the file untouched. Common fields fill only missing keys, and a missing or
			// empty vti_title defaults to the name without extension, e.g. "report.final.pdf"
			// gives "report.final".
			var metaInformation = new Dictionary<string, object>(file.MetaInformation);
			foreach (var key in m_commonFields.Keys) {
				if (!metaInformation.ContainsKey(key)) {
					metaInformation[key] = m_commonFields[key];
				}
			}
			if (!metaInformation.ContainsKey("vti_title") || string.IsNullOrEmpty(metaInformation["vti_title"] as string))
			{
				metaInformation["vti_title"] = System.IO.Path.GetFileNameWithoutExtension (file.Name);
			}
			return metaInformation;
		}

		void uploader_UploadCompleted (object sender, AsyncCompletedEventArgs e)
		{
			FileElement file = Files[m_currentFileIndex];
			// Either the client's Cancelled flag or m_cancelPending ends the run: the current file
			// gets the user-cancel text as its error, and the page moves to Uploaded without
			// touching later files.
			if (e.Cancelled || m_cancelPending) {
				file.Error = AppResources.FileStatus_UserCancel;
				file.Status = UploadStatus.Uploaded;
				UploadSequenceStop ();
				return;
			}
			if (e.Error != null) {
				// UploadPointException contributes only its message; other exceptions keep the
				// full text, stack trace included.
				if (e.Error is UploadPointException) {
					file.Error = e.Error.Message;
				} else {
					file.Error = e.Error.ToString ();
				}
			}
			file.Status = UploadStatus.Uploaded;
			Dispatcher.BeginInvoke (new Action (UploadFileComplete));
		}

		/// <summary>
		/// Runs on the Dispatcher after each file. A pending cancel ends the run here too;
		/// otherwise the index advances, a progress refresh is queued, and either the next file
		/// starts or the run ends.
		/// </summary>
		private void UploadFileComplete ()
		{
			if (m_cancelPending) {
				UploadSequenceStop ();
			} else {
				m_currentFileIndex++;
				m_currentFileProgress = 0;
				UpdateProgressBarOnly ();
				if (m_currentFileIndex < Files.Count) {
					UploadFile ();
				} else {
					UploadSequenceCompleted ();
				}
			}
		}

        /// <summary>
        /// Posts the stop to the Dispatcher; StopUploadingPresentation then moves to Uploaded,
        /// leaving any untried files in New.
        /// </summary>
        private void UploadSequenceStop()
        {
            Dispatcher.BeginInvoke(new Action(StopUploadingPresentation));
        }

		private void UploadSequenceCompleted ()
		{
			Dispatcher.BeginInvoke (new Action (EndUploadingPresentation));
		}

		private void UpdateProgressBarOnly()
		{
			Dispatcher.BeginInvoke(new Action (UploadProgress));
		}

		private void StopUploadingPresentation ()
		{
			this.UploadStatus = UploadStatus.Uploaded;
			UpdateUI ();
		}

		/// <summary>
		/// With no errors the page ends in Uploaded with the Done button. With errors it returns to
		/// New, removes the successful files and keeps the failed ones with their errors; e.g. 5
		/// files with 2 failures give a message built from 2 and 5 and leave 2 rows. totalCount is
		/// read before the removal so it still counts every file.
		/// </summary>
		private void EndUploadingPresentation ()
		{
			this.UploadStatus = UploadStatus.Uploaded;
			int errorCount = 0;
			foreach (FileElement file in Files) {
				if (!string.IsNullOrEmpty(file.Error)) {
					errorCount++;
				}
			}
			if (errorCount == 0) {
				this.UploadStatus = UploadStatus.Uploaded;
				UpdateUI ();
				return;
			}
			this.UploadStatus = UploadStatus.New;
			int totalCount = Files.Count;
			RemoveUploadedItems (false);
			UpdateUI ();
			MessageBox.Show (string.Format (AppResources.UploadFailedWarning + " " + settings.AdditionalErrorMessage, errorCount, totalCount), "Bulk Upload Error Warning", MessageBoxButton.OK);
		}

		private void UploadProgress ()
		{
			UpdateUI ();
		}

		/// <summary>
		/// Records progress on the row and for the overall bar, then queues a UI refresh.
		/// </summary>
		void uploader_UploadProgress (object sender, ProgressChangedEventArgs e)
		{
			FileElement file = Files [m_currentFileIndex];
			file.ProgressPercentage = e.ProgressPercentage;
			m_currentFileProgress = e.ProgressPercentage;
			UpdateProgressBarOnly();
		}

		/// <summary>
		/// Before an upload, Cancel closes the dialog only when a close link exists. During an
		/// upload it sets the pending flag and asks the client to cancel, ignoring any exception.
		/// After an upload it does nothing.
		/// </summary>
		private void ButtonCancel_Click (object sender, RoutedEventArgs e)
		{
			switch (this.UploadStatus) {
			case UploadStatus.New:
				if (!string.IsNullOrEmpty(m_closeLink)) {
					CloseModalDialog(true);
				}
				break;
			case UploadStatus.Uploading:
				m_cancelPending = true;
				if (m_uploadService != null) {
					try {
						m_uploadService.CancelAsync ();
					} catch (Exception) {}
				}
				break;
			case UploadStatus.Uploaded:
			default:
				break;
			}
			
		}
		#endregion

		#region Drag'n'drop handlers
		/// <summary>
		/// Drops are accepted only in New; the data is an array of FileInfo, and entries that no
		/// longer exist are skipped.
		/// </summary>
		private void Page_Drop (object sender, DragEventArgs e)
		{
			if (this.UploadStatus != UploadStatus.New) {
				return;
			}
			if (e.Data.GetDataPresent (DataFormats.FileDrop)) {
				var fileInfos = (FileInfo[])e.Data.GetData (DataFormats.FileDrop);
				foreach (FileInfo info in fileInfos) {
					if (info.Exists) {
						RegisterFile (info);
					}
				}
			}
			UpdateUI ();
		}
		#endregion

		#region Grid Click handlers

		/// <summary>
		/// Clicks that hit a grid cell are left to the grid; a click anywhere else while in New
		/// opens a multi-select file dialog and adds each chosen file that exists.
		/// </summary>
		private void Grid_Click (object sender, MouseButtonEventArgs e)
		{
			if (this.UploadStatus != UploadStatus.New) {
				return;
			}
			int rowIndex = -1;
			int cellIndex = -1;
			object value;
			if (FindClickedField (e.GetPosition (null), this.dataGridFiles, out rowIndex, out cellIndex, out value))
				return;
			var openFileDialog = new OpenFileDialog {
				Multiselect = true,
				Filter = AppResources.OpenFileDialog_Filter
			};
			if (openFileDialog.ShowDialog() == true) {
				foreach (FileInfo info in openFileDialog.Files) {
					if (info.Exists) {
						RegisterFile (info);
					}
				}
			}
			UpdateUI ();
		}

		/// <summary>
		/// Walks up Parent links to the first parent whose exact runtime type equals targetType;
		/// derived types don't match, and null is returned at the top of the tree.
		/// </summary>
		private FrameworkElement FindParentControl (FrameworkElement startingControl, Type targetType)
		{
			var parent = startingControl.Parent;

			if (parent != null) {
				if (parent.GetType () == targetType)
					return parent as FrameworkElement;

				return FindParentControl (parent as FrameworkElement, targetType);
			}

			return null;
		}

		/// <summary>
		/// Hit-tests the grid at position. Returns false when no cell was hit; otherwise returns
		/// true and reports the row index and data item of each hit row, plus the DisplayIndex of
		/// the column whose cell is the first hit cell. colClicked can stay -1 while the result is
		/// still true.
		/// </summary>
		private bool FindClickedField (Point position, DataGrid grd, out int rowClicked, out int colClicked, out object value)
		{
			rowClicked = colClicked = -1;
			value = null;
			var items = VisualTreeHelper.FindElementsInHostCoordinates (position, grd);
			if (items != null && items.Count () > 0) {
				var rowViews = items.Where (obj => obj is DataGridRow).Select (obj => obj as DataGridRow);
				var result = items.Where (obj => obj is DataGridCell).Select (obj => obj as DataGridCell).ToList ();
				if (result.Count == 0)
					return false;
				foreach (var rowView in rowViews) {
					value = rowView.DataContext;
					rowClicked = rowView.GetIndex();
					foreach (var column in grd.Columns) {
						var cellContent = column.GetCellContent( rowView );
						var parentControl = FindParentControl( cellContent, typeof( DataGridCell ) );
						if (parentControl != null) {
							var parent = (DataGridCell)parentControl;
							if (object.ReferenceEquals( parent, result[0] )) {
								colClicked = column.DisplayIndex;
							}
						}
					}
				}
				return true;
			}
			return false;
		}
		#endregion

		#region Image resize
		/// <summary> 
		///  Shows the generic image when a file icon can't be loaded.
		/// </summary>
		protected void Image_ImageFailed (object sender, ExceptionRoutedEventArgs e)
		{
			((Image)sender).Source = new BitmapImage (new Uri ("/Images/gen.png", UriKind.Relative));
		}

		/// <summary> 
		///  Opens the property window for the clicked file.
		/// </summary>
		protected void PropertiesHyperlinkButton_Click (object sender, RoutedEventArgs e)
		{
			// Ignored once an upload has started or when the path is hidden.
			if (this.UploadStatus != UploadStatus.New || m_hideUrlPath)
				return;
			var btn = (HyperlinkButton)sender;
			for (int i = Files.Count - 1; i >= 0; i--) {
				FileElement item = Files[i];
				if (item.Id == (Guid)btn.Tag) {
					// A successfully uploaded file's properties can't be opened; a failed one can
					// still be edited before a retry.
					if (item.Status == UploadStatus.Uploaded && String.IsNullOrEmpty(item.Error)) break;
					PropertyWindow window = new PropertyWindow(SiteUrl);
					window.Height = this.ActualHeight - 30;
					window.CheckRequiredFields = CheckRequiredFields;
					// Resize options appear only for jpeg/jpg files and unzip options only for zip
					// files, each further gated by its setting.
					if (item.Extension == "jpeg" || item.Extension == "jpg") {
						window.DisplayResizeImageControl = settings.DisplayResizeControl;
					}
					if (item.Extension == "zip") {
						window.DisplayUnzipControl = settings.DisplayUnzipControl;
					}
					// The window receives the schema, the file and the shared common fields.
					window.Show (m_globalMessage, item, m_commonFields);
					window.Closed += window_Closed;
					break;
				}
			}
		}

		/// <summary>
		/// Detaches itself and reruns validation so the grid flags reflect the edited properties;
		/// the returned flags are discarded.
		/// </summary>
		void window_Closed (object sender, EventArgs e)
		{
			PropertyWindow window = (PropertyWindow)sender;
			window.Closed -= window_Closed;
			ShowGridViewLimits ();
		}

		/// <summary>
		/// Batch editing works on m_commonFields, whose entries fill every key that a file's own
		/// metadata lacks. One JPEG or ZIP among the files is enough to show the matching option.
		/// </summary>
		private void EditBatchProperties_Click (object sender, RoutedEventArgs e)
		{
			if (this.UploadStatus != UploadStatus.New || m_hideUrlPath)
				return;
			var window = new PropertyWindow(SiteUrl);
			window.Height = this.ActualHeight - 30;
			window.HideDefaultValue = true;
			window.CheckRequiredFields = CheckRequiredFields;
			foreach (var item in Files) {
				if (item.Extension == "jpeg" || item.Extension == "jpg") {
					window.DisplayResizeImageControl = settings.DisplayResizeControl;
				}
				if (item.Extension == "zip") {
					window.DisplayUnzipControl = settings.DisplayUnzipControl;
				}
			}
			window.Show (m_globalMessage, m_commonFields);
			window.Closed += window_Closed;
		}

		/// <summary>
		/// Replaces a JPEG's content with a resized re-encoding when resizing is enabled. Other
		/// extensions and unknown modes leave the file unchanged, and any exception is swallowed so
		/// the original is uploaded.
		/// </summary>
		private static void ResizeFileIfRequiredAsync(FileElement file, ResizeImageFieldValue resizeImageSettings)
		{
			if (!resizeImageSettings.ResizeEnable) {
				return;
			}
			
			string extension = file.Extension;
			if (extension != "jpeg" && extension != "jpg") {
				return;
			}
			
			try {
				BitmapImage bitmapImage = new BitmapImage();
				if (file.DataBuffer != null) {
					bitmapImage.SetSource(new MemoryStream(file.DataBuffer));
				} else {
					bitmapImage.SetSource(file.FileInfo.OpenRead());
				}
				
				WriteableBitmap originalBitmap = new WriteableBitmap(bitmapImage);
				
				WriteableBitmap resizedBitmap = null;
				// Mode 0 resizes to an exact width and height. With smart cropping it scales by
				// the larger ratio so both sides cover the target, then crops the centre:
				// 4000x3000 to 800x800 gives ratios 0.2 and 0.2667, so it resizes to 1066x800 and
				// crops from x = (1066 - 800) / 2 = 133.
				if (resizeImageSettings.ResizeMode == 0) {
                    if (resizeImageSettings.ResizeMode0SmartCroppingEnable) {
                        double widthRatio = (double)resizeImageSettings.ResizeMode0NewWidth / bitmapImage.PixelWidth;
                        double heightRatio = (double)resizeImageSettings.ResizeMode0NewHeight / bitmapImage.PixelHeight;
                        if (widthRatio > heightRatio) {
                            resizedBitmap = originalBitmap.Resize(resizeImageSettings.ResizeMode0NewWidth, (int)(bitmapImage.PixelHeight * widthRatio), WriteableBitmapExtensions.Interpolation.Bilinear);
                            resizedBitmap = resizedBitmap.Crop(0, (resizedBitmap.PixelHeight - resizeImageSettings.ResizeMode0NewHeight) / 2, resizeImageSettings.ResizeMode0NewWidth, resizeImageSettings.ResizeMode0NewHeight);
                        } else {
                            resizedBitmap = originalBitmap.Resize((int)(bitmapImage.PixelWidth * heightRatio), resizeImageSettings.ResizeMode0NewHeight, WriteableBitmapExtensions.Interpolation.Bilinear);
                            resizedBitmap = resizedBitmap.Crop((resizedBitmap.PixelWidth - resizeImageSettings.ResizeMode0NewWidth) / 2, 0, resizeImageSettings.ResizeMode0NewWidth, resizeImageSettings.ResizeMode0NewHeight);
                        }
                    } else {
                        resizedBitmap = originalBitmap.Resize(resizeImageSettings.ResizeMode0NewWidth, resizeImageSettings.ResizeMode0NewHeight, WriteableBitmapExtensions.Interpolation.Bilinear);
                    }
                } else if (resizeImageSettings.ResizeMode == 1) {
					// Mode 1 scales both sides by a percentage in integer arithmetic: 25% of
					// 4000x3000 gives 1000x750.
					resizedBitmap = originalBitmap.Resize(bitmapImage.PixelWidth * resizeImageSettings.ResizeMode1Percent / 100, bitmapImage.PixelHeight * resizeImageSettings.ResizeMode1Percent / 100, WriteableBitmapExtensions.Interpolation.Bilinear);
                } else if (resizeImageSettings.ResizeMode == 2) {
                    // Mode 2 fixes one side at ResizeMode2Pixels and keeps the aspect ratio: side
                    // type 0 fixes the width, 1 the height, 2 the longer side and 3 the shorter
                    // side. For 4000x3000 with 1000 pixels, type 2 gives 1000x750 and type 3 gives
                    // 1333x1000.
                    if (resizeImageSettings.ResizeMode2SideType == 0) {
                        double ratio = (double)resizeImageSettings.ResizeMode2Pixels / (double)bitmapImage.PixelWidth;
                        resizedBitmap = originalBitmap.Resize(resizeImageSettings.ResizeMode2Pixels, (int)((double)bitmapImage.PixelHeight * ratio), WriteableBitmapExtensions.Interpolation.Bilinear);
                    } else if (resizeImageSettings.ResizeMode2SideType == 1) {
                        double ratio = (double)resizeImageSettings.ResizeMode2Pixels / (double)bitmapImage.PixelHeight;
                        resizedBitmap = originalBitmap.Resize((int)((double)bitmapImage.PixelWidth * ratio), resizeImageSettings.ResizeMode2Pixels, WriteableBitmapExtensions.Interpolation.Bilinear);
                    } else if (resizeImageSettings.ResizeMode2SideType == 2) {
                        if (bitmapImage.PixelWidth > bitmapImage.PixelHeight) {
                            double ratio = (double)resizeImageSettings.ResizeMode2Pixels / (double)bitmapImage.PixelWidth;
                            resizedBitmap = originalBitmap.Resize(resizeImageSettings.ResizeMode2Pixels, (int)((double)bitmapImage.PixelHeight * ratio), WriteableBitmapExtensions.Interpolation.Bilinear);
                        } else {
                            double ratio = (double)resizeImageSettings.ResizeMode2Pixels / (double)bitmapImage.PixelHeight;
                            resizedBitmap = originalBitmap.Resize((int)((double)bitmapImage.PixelWidth * ratio), resizeImageSettings.ResizeMode2Pixels, WriteableBitmapExtensions.Interpolation.Bilinear);
                        }
                    } else if (resizeImageSettings.ResizeMode2SideType == 3) {
                        if (bitmapImage.PixelWidth < bitmapImage.PixelHeight) {
                            double ratio = (double)resizeImageSettings.ResizeMode2Pixels / (double)bitmapImage.PixelWidth;
                            resizedBitmap = originalBitmap.Resize(resizeImageSettings.ResizeMode2Pixels, (int)((double)bitmapImage.PixelHeight * ratio), WriteableBitmapExtensions.Interpolation.Bilinear);
                        } else {
                            double ratio = (double)resizeImageSettings.ResizeMode2Pixels / (double)bitmapImage.PixelHeight;
                            resizedBitmap = originalBitmap.Resize((int)((double)bitmapImage.PixelWidth * ratio), resizeImageSettings.ResizeMode2Pixels, WriteableBitmapExtensions.Interpolation.Bilinear);
                        }
                    }
                }
				
				// The result is encoded as JPEG at quality 95; FileInfo is cleared so the buffer
				// becomes the upload source, and Length follows the new size.
				if (resizedBitmap != null) {
					using (MemoryStream stream = new MemoryStream()) {
						EncodeJpegExtenstionForWriteableBitmap.EncodeJpeg(resizedBitmap, stream, 95);
						file.FileInfo = null;
						file.DataBuffer = stream.ToArray();
						file.Length = file.DataBuffer.Length;
					}
				}
			} catch (Exception) {}
		}
		#endregion

	}
}
