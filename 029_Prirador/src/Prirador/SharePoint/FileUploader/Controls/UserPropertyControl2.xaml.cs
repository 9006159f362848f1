/*
 * Implements a people-picker field for the uploader form: the user types a name, picks one from a
 * tree drop-down, or asks the server to resolve the typed text. CreateView loads the candidate
 * list asynchronously, and OnUsersLoaded then reveals the input controls and fills Users, which
 * local suggestion filtering and group checks read. The resolved choice lives in ResInfo, and
 * FieldValue returns either its SharePoint value or the raw text. The IsDropDownOpen dependency
 * property drives the popup, and the IsEqualGroupValue flag lets code set the text box without the
 * next TextChanged clearing the selection.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Prirador.SharePoint.FileUploader;
using System.ComponentModel;

namespace Prirador.SharePoint.FileUploader.Controls
{
	public partial class UserPropertyControl2 : UserControl, IPropertyControl, INotifyPropertyChanged
	{
		private ResourceInfo resInfo; // Использовать свойство ResInfo вместо resInfo
		private string siteUrl;
		private string userSelectionMode;
		private string sharePointGroup;
		private ResourceInfoCollection users;
		private bool isSuggestionDropDown;
		/// <summary>
		/// One-shot flag that makes the next fieldValue_TextChanged skip its reset and filtering.
		/// Code sets it just before assigning a resolved name to the text box.
		/// </summary>
		private bool isEqualGroupValue;
		private string[] contentTypes;

		public string FieldDescription
		{
			get
			{
				return this.descriptionField.Text;
			}
			set
			{
				this.descriptionField.Text = value;
			}
		}

		public string SiteUrl
		{
			get
			{
				return this.siteUrl;
			}
			set
			{
				this.siteUrl = value;
			}
		}

		public string UserSelectionMode
		{
			get
			{
				return this.userSelectionMode;
			}
			set
			{
				this.userSelectionMode = value;
			}
		}

		public string SharePointGroup
		{
			get
			{
				return this.sharePointGroup;
			}
			set
			{
				this.sharePointGroup = value;
			}
		}

		private ResourceInfo ResInfo
		{
			get
			{
				return this.resInfo;
			}
			set
			{
				this.resInfo = value;
				// Check Names is useful only while the typed text is unresolved, so it is enabled
				// only when no resource is held and the box is not empty.
				this.btnCheckNames.IsEnabled = ((this.resInfo == null) && !string.IsNullOrEmpty(fieldValue.Text));

				if (this.resInfo != null)
				{
					this.HideWarning();
				}
			}
		}

		private ResourceInfoCollection Users
		{
			get
			{
				return this.users;
			}
			set
			{
				this.users = value;
			}
		}

		public bool IsSuggestionDropDown
		{
			get
			{
				return this.isSuggestionDropDown;
			}
			set
			{
				this.isSuggestionDropDown = value;
			}
		}

		public static readonly DependencyProperty IsDropDownOpenProperty =
		DependencyProperty.Register(
		"IsDropDownOpen",
		typeof(bool),
		typeof(UserPropertyControl2),
		new PropertyMetadata(false, OnIsDropDownOpenPropertyChanged)
		);

		public bool IsDropDownOpen
		{
			get
			{
				return (bool)GetValue(IsDropDownOpenProperty);
			}
			set
			{
				this.SetValue(IsDropDownOpenProperty, value);
			}
		}

		public UserPropertyControl2()
		{
			InitializeComponent();

			this.btnTagBrowser.Click += UserPropertyControl2_Click;

			this.btnCheckNames.Click += new RoutedEventHandler(btnCheckNames_Click);
			this.loadingText.Text = FileUploader.Resources.Loading;
			this.Loaded += new RoutedEventHandler(UserPropertyControl2_Loaded);
			this.SizeChanged += new SizeChangedEventHandler(UserPropertyControl2_SizeChanged);
			this.tagBrowser.SizeChanged += new SizeChangedEventHandler(tagBrowser_SizeChanged);
			this.outsidePopupCanvas.MouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(outsidePopupCanvas_MouseLeftButtonDown);
			this.LostFocus += new RoutedEventHandler(UserPropertyControl2_LostFocus);
			this.tagBrowser.SelectedItemChanged += new RoutedPropertyChangedEventHandler<object>(tagBrowser_SelectedItemChanged);
			this.tagBrowser.MouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(tagBrowser_MouseLeftButtonDown);
			this.fieldValue.TextChanged += new TextChangedEventHandler(fieldValue_TextChanged);
			// Starts empty; OnUsersLoaded appends to it and never replaces it, so suggestion lists
			// and group checks stay empty until CreateView's request completes.
			this.Users = new ResourceInfoCollection();
			this.outsideCanvas.LostFocus += new RoutedEventHandler(outsideCanvas_LostFocus);
		}

		void btnCheckNames_Click(object sender, RoutedEventArgs e)
		{
			string query = this.fieldValue.Text;
			UploadUtilityClient ups = new UploadUtilityClient();
			ups.BaseUrl = this.SiteUrl;

			// The request digest is attached only when the root page has one.
			if (!string.IsNullOrEmpty(((MainPage)Application.Current.RootVisual).RequestDigest))
			{
				ups.Digest = ((MainPage)Application.Current.RootVisual).RequestDigest;
			}

			// The warning area shows a loading message until the callback replaces it with a
			// warning or hides it by setting ResInfo.
			this.ShowWarning(FileUploader.Resources.Loading);
			ups.BeginResolvePrincipal(query, new AsyncCallback(OnEnsureUser_Completed), ups);
		}

		void OnEnsureUser_Completed(IAsyncResult result)
		{
			// This callback can run off the UI thread, so every control update is posted through
			// Dispatcher.BeginInvoke. Any exception from the call is shown as "not found".
			try
			{
				ResourceInfoCollection resInfoCollection = null;
				resInfoCollection = ((UploadUtilityClient)result.AsyncState).EndResolvePrincipal(result);
				// Only the first result is checked against the configured group. A single match is
				// accepted directly; several matches show a warning and open them as suggestions.
				if (resInfoCollection != null && resInfoCollection.Count > 0 && IsEqualGroup(resInfoCollection[0]))
				{
					if (resInfoCollection.Count == 1 && IsEqualGroup(resInfoCollection[0]))
					{
						this.Dispatcher.BeginInvoke(() =>
						{
							// Если в ответ получили 1 значение, то нужно его сразу подставить
							this.IsEqualGroupValue = (this.fieldValue.Text != resInfoCollection[0].Name);
							this.fieldValue.Text = resInfoCollection[0].Name;
							this.ResInfo = resInfoCollection[0];
						});
					}
					else
					{
						this.Dispatcher.BeginInvoke(() =>
						{
							this.ShowWarning(FileUploader.Resources.UserPropertyControl_NotFoundWaring);
							// Если результатов > 1 то в выпадающем окошке показать их
							this.ShowSuggestions(resInfoCollection);
						});
					}
				}
				else
				{
					this.Dispatcher.BeginInvoke(() =>
					{
						this.ShowWarning(FileUploader.Resources.UserPropertyControl_NotFoundWaring);
					});
				}
			}
			catch (Exception)
			{
				this.Dispatcher.BeginInvoke(() =>
				{
					this.ShowWarning(FileUploader.Resources.UserPropertyControl_NotFoundWaring);
				});
			}
		}

		/// <summary>
		/// With no group configured every principal passes. Otherwise the ID must match an entry in
		/// Users, so while Users is still empty every principal fails.
		/// </summary>
		private bool IsEqualGroup(ResourceInfo info)
		{
			if (string.IsNullOrEmpty(this.SharePointGroup))
			{
				return true;
			}
			foreach (ResourceInfo item in this.Users)
			{
				if (info.ID == item.ID)
				{
					return true;
				}
			}
			return false;
		}

		public void CreateView()
		{
			// The second argument is true for any selection mode other than "PeopleOnly".
			// OnUsersLoaded receives the result.
			ClientListHelper.RequestResources(this.SiteUrl, this.UserSelectionMode != "PeopleOnly", this.SharePointGroup, new EventHandler<LoadCompletedEventArgs>(OnUsersLoaded));
		}

		private void HideSuggestions()
		{
			this.IsSuggestionDropDown = false;
			this.IsDropDownOpen = false;
		}

		/// <summary>
		/// Suggestion mode tells OpenPopup not to move focus into the tree, so the user can keep
		/// typing in the text box.
		/// </summary>
		private void ShowSuggestions(ResourceInfoCollection suggestions)
		{
			this.tagBrowser.ItemsSource = suggestions;
			this.IsSuggestionDropDown = true;
			this.IsDropDownOpen = true;
		}

		void tagBrowser_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
		{
			// Marking the click handled stops it from bubbling to outsidePopupCanvas, whose click
			// handler closes the drop-down.
			e.Handled = true;
		}

		private bool IsEqualGroupValue
		{
			get
			{
				return this.isEqualGroupValue;
			}
			set
			{
				this.isEqualGroupValue = value;
			}
		}

		void tagBrowser_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
		{
			// A non-null Tag means OpenPopup is selecting the current value in code, which must
			// not count as a user pick.
			if ((this.IsDropDownOpen) && (this.tagBrowser.Tag == null))
			{
				ResourceInfo newUser = this.tagBrowser.SelectedItem as ResourceInfo;
				if (newUser != null)
				{
					this.IsEqualGroupValue = (this.fieldValue.Text != newUser.Name);
					this.fieldValue.Text = newUser.Name;
					this.ResInfo = newUser;
				}
				this.IsDropDownOpen = false;
			}
		}

		void UserPropertyControl2_LostFocus(object sender, RoutedEventArgs e)
		{
			// The drop-down stays open while focus is on the browse button or inside
			// outsideCanvas. Focus anywhere else, or no focused element, closes it.
			if (!IsFocusInPopup(true))
			{
				this.HideSuggestions();
			}
		}

		void outsideCanvas_LostFocus(object sender, RoutedEventArgs e)
		{
			if (!IsFocusInPopup(false))
			{
				this.HideSuggestions();
			}
		}

		private bool IsFocusInPopup(bool equalGroupOnly)
		{
			// Find focused element
			UIElement focusedElement = FocusManager.GetFocusedElement() as UIElement;
			if (focusedElement != null)
			{
				if (focusedElement != this.btnTagBrowser)
				{
					Canvas parentCanvas = VisualTreeHelpers.FindParentOfType<Canvas>(focusedElement);
					if (parentCanvas != this.outsideCanvas)
					{
						if (equalGroupOnly)
						{
							VisualTreeHelpers.FindParentOfType<UserPropertyControl2>(focusedElement);
							if (parentCanvas != this.outsideCanvas)
							{
								return false;
							}
						}
						else
						{
							return false;
						}
					}
				}
				return true;
			}
			return false;
		}

		private static void OnIsDropDownOpenPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			UserPropertyControl2 con = (d as UserPropertyControl2);

			// The control registers this property only on its own type, so d is assumed to be this
			// control.
			bool newValue = (bool)e.NewValue;

			bool oldValue = (bool)e.OldValue;

			if (newValue)
			{
				con.OpenPopup();
			}
			else
			{
				con.Popup.IsOpen = false;
			}
		}

		void outsidePopupCanvas_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
		{
			this.IsDropDownOpen = false;
		}

		void tagBrowser_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			this.RefreshPopupAlignmentRenderTransform();
		}

		void UserPropertyControl2_SizeChanged(object sender, SizeChangedEventArgs e)
		{
		}

		/// <summary>
		/// Shows the full user tree in browse mode and toggles it open or closed. The items source
		/// is switched back to Users because typing may have left a filtered suggestion list in
		/// place.
		/// </summary>
		void UserPropertyControl2_Click(object sender, RoutedEventArgs e)
		{
			// Обновить данные
			if (this.tagBrowser.ItemsSource != this.Users)
			{
				this.tagBrowser.ItemsSource = this.Users;
			}

			this.IsSuggestionDropDown = false;
			// Открыть
			this.IsDropDownOpen = !this.IsDropDownOpen;
		}

		private void OpenPopup()
		{
			this.RefreshPopupAlignment();
			// Only browse mode moves focus into the tree; in suggestion mode focus stays in the
			// text box.
			if (!this.IsSuggestionDropDown)
			{
				this.tagBrowser.Focus();
			}

			if (this.ResInfo != null)
			{
				// The Tag guard stays set for the whole programmatic selection. The finally block
				// clears it even if layout or expansion throws.
				this.tagBrowser.Tag = true; // To aviod process, when active item button is clicked
				try
				{
					// Layout is updated before and after ExpandAll so that TreeViewItem containers
					// exist for every node before the search. The node whose data ID matches
					// ResInfo is then selected, and the other branches are collapsed.
					this.tagBrowser.UpdateLayout();
					this.tagBrowser.ExpandAll();
					this.tagBrowser.UpdateLayout();
					List<TreeViewItem> treeViewItems = new List<TreeViewItem>();
					VisualTreeHelpers.CollectDescendants(tagBrowser, ref treeViewItems, true, false);
					foreach (TreeViewItem item in treeViewItems)
					{
						ResourceInfo info = item.DataContext as ResourceInfo;
						if ((info != null) && (this.ResInfo.ID == info.ID))
						{
							item.IsSelected = true;
							tagBrowser.CollapseAllButSelectedPath();
							break;
						}
					}
				}
				finally
				{
					this.tagBrowser.Tag = null; // Endable selection process
				}
			}
		}

		private void RefreshPopupAlignment()
		{
			// Force an update.
			if ((Application.Current != null) && (Application.Current.RootVisual as FrameworkElement != null))
			{
				// Opening the popup forces it to lay out before
				// RefreshPopupAlignmentRenderTransform positions its content.
				this.Popup.IsOpen = true;
			}
		}

		private void RefreshPopupAlignmentRenderTransform()
		{
			if ((this.tagBrowser != null) && (Application.Current != null) && (Application.Current.Host != null) && (Application.Current.Host.Content != null))
			{
				double coldHeight = Application.Current.Host.Content.ActualHeight;
				double coldWidth = Application.Current.Host.Content.ActualWidth;
				// The tree takes the text box's width and drops 4 pixels below it.
				this.tagBrowser.Width = this.fieldValue.ActualWidth;

				double tagBrowserHeight = this.tagBrowser.ActualHeight;
				double fieldValueHeigh = this.fieldValue.ActualHeight + 4;

				if (this != null)
				{
					// The text box's mapping to the root is sampled at the origin and the two unit
					// points. This gives its offset and linear transform, from which the matrix
					// below is built.
					GeneralTransform transform = this.fieldValue.TransformToVisual(null);

					if (transform != null)
					{
						// extremes
						Point p0 = new Point(0.0, 0.0);
						Point p1 = new Point(1.0, 0.0);
						Point p2 = new Point(0.0, 1.0);

						Point result0 = transform.Transform(p0);
						Point result1 = transform.Transform(p1);
						Point result2 = transform.Transform(p2);

						double left = result0.X;
						double top = result0.Y;

						double popupLeft = left;
						double popupTop = top + fieldValueHeigh;

						// If the tree would run past the host's bottom edge it opens above the box
						// instead. Example: host height 600, box top 500, box height 20: popupTop
						// is 524, and a 150-high tree would end at 674, so popupTop becomes 350.
						if (coldHeight < popupTop + tagBrowserHeight)
						{
							popupTop = top - (tagBrowserHeight);
						}

						this.Popup.HorizontalOffset = 0;
						this.Popup.VerticalOffset = 0;

						// Matrix approach.  
						this.outsidePopupCanvas.Width = coldWidth;
						this.outsidePopupCanvas.Height = coldHeight;

						this.tagBrowser.HorizontalAlignment = HorizontalAlignment.Left;
						this.tagBrowser.VerticalAlignment = VerticalAlignment.Top;

						// The tree is placed relative to the text box's top-left, so below the box
						// its offsets are (0, box height + 4).
						Canvas.SetLeft(this.tagBrowser, popupLeft - left);
						Canvas.SetTop(this.tagBrowser, popupTop - top);

						Matrix m = Matrix.Identity;
						m.M11 = result1.X - result0.X;
						m.M12 = result1.Y - result0.Y;
						m.M21 = result2.X - result0.X;
						m.M22 = result2.Y - result0.Y;
						m.OffsetX = result0.X;
						m.OffsetY = result0.Y;

						MatrixTransform mt = new MatrixTransform();

						// outsidePopupCanvas gets the inverse of the text box's transform while
						// being sized to the whole host. If the matrix is singular it is left
						// unchanged.
						bool b = InvertMatrix(ref m);

						mt.Matrix = m;

						this.outsidePopupCanvas.RenderTransform = mt;
					}
				}
			}
		}

		/// <summary>
		/// Inverts a 2D affine matrix in place and returns false, leaving m untouched, when the
		/// determinant is zero. Example: scale 2 with offset (10, 20) gives determinant 4, scale
		/// 0.5 and offset (-5, -10).
		/// </summary>
		private static bool InvertMatrix(ref Matrix m)
		{
			double determinant = m.M11 * m.M22 - m.M12 * m.M21;
			if (determinant == 0.0)
			{
				return false;
			}

			Matrix im = m;
			m.M11 = im.M22 / determinant;
			m.M12 = -1 * im.M12 / determinant;
			m.M21 = -1 * im.M21 / determinant;
			m.M22 = im.M11 / determinant;
			m.OffsetX = (im.OffsetY * im.M21 - im.OffsetX * im.M22) / determinant;
			m.OffsetY = (im.OffsetX * im.M12 - im.OffsetY * im.M11) / determinant;
			return true;
		}

		void UserPropertyControl2_Loaded(object sender, RoutedEventArgs e)
		{
		}

		private void OnUsersLoaded(object sender, LoadCompletedEventArgs args)
		{
			// The loading text is replaced by the input controls only once the user list arrives.
			this.DisableControledUsage();

			ResourceInfoCollection users = args.Resources;

			foreach (ResourceInfo info in users)
			{
				this.Users.Add(info);
			}

			// After loading, the current value is re-parsed so a stored key resolves into ResInfo.
			// Parse exceptions are ignored, and the plain text is kept.
			ResourceInfo val = null;
			try
			{
				if (ResourceInfo.TryParse(this.FieldValue as string, out val))
				{
					this.ResInfo = val;
				}
			}
			catch (Exception ex)
			{
			}
		}

		private void DisableControledUsage()
		{
			this.loadingText.Visibility = Visibility.Collapsed;
			this.fieldValue.Visibility = Visibility.Visible;

			this.btnTagBrowser.Visibility = Visibility.Visible;
			this.btnCheckNames.Visibility = Visibility.Visible;

		}

		void fieldValue_TextChanged(object sender, RoutedEventArgs e)
		{
			// Typing drops any resolved value and filters Users by a case-insensitive substring
			// match, not only a prefix. Example: "an" matches both "Anna" and "Ivan".
			if (!this.IsEqualGroupValue)
			{
				this.ResInfo = null;
				var prefix = this.fieldValue.Text;

				if (!string.IsNullOrEmpty(prefix))
				{
					ResourceInfoCollection suggestions = new ResourceInfoCollection();

					foreach (ResourceInfo item in this.Users)
					{
						if (item.Name.IndexOf(prefix, StringComparison.CurrentCultureIgnoreCase) != -1)
						{
							suggestions.Add(item);
						}
					}

					if (suggestions.Count > 0)
					{
						ShowSuggestions(suggestions);
					}
					else
					{
						this.HideSuggestions();
					}
				}
				else
				{
					this.HideSuggestions();
				}
			}
			else
			{
				// The text was set by code, so the flag is consumed here and the selection is
				// kept.
				this.IsEqualGroupValue = false;
			}

			// Raised on every text change, including code-driven ones.
			this.NotifyPropertyChanged("FieldValue");
		}

		public string FieldName
		{
			get
			{
				return this.fielName.Text;
			}
			set
			{
				this.fielName.Text = value;
			}
		}

		public string[] ContentTypes
		{
			get
			{
				return this.contentTypes;
			}
			set
			{
				this.contentTypes = value;
			}
		}

		public object FieldValue
		{
			get
			{
				// An unresolved entry returns the raw text; a resolved one returns its SharePoint
				// value.
				if (this.ResInfo == null)
				{
					string val = fieldValue.Text;
					return val;
				}
				else
				{
					return this.ResInfo.SharePointValue;
				}
			}
			set
			{
				// Reset
				this.fieldValue.Text = string.Empty;
				this.ResInfo = null;

				if (value != null)
				{
					string key = value.ToString();
					ResourceInfo info;
					if (ResourceInfo.TryParse(key, out info))
					{
						// The flag keeps the name assignment from undoing the parsed value. A key
						// that fails to parse goes in as raw text and runs normal filtering, so it
						// can open suggestions.
						this.IsEqualGroupValue = true;
						this.fieldValue.Text = info.Name;
						this.ResInfo = info;
						return;
					}
					this.fieldValue.Text = key;
				}
			}
		}

		public bool Required
		{
			get
			{
				// Required is not stored separately; it is read back from the bold weight of the
				// name label.
				return this.fielName.FontWeight == FontWeights.Bold;
			}
			set
			{
				if (value)
				{
					this.fielName.FontWeight = FontWeights.Bold;
					this.fielReuquiredSign.Visibility = Visibility.Visible;
					return;
				}
				this.fielName.FontWeight = FontWeights.Normal;
				this.fielReuquiredSign.Visibility = Visibility.Collapsed;
			}
		}

		#region INotifyPropertyChanged Members

		private void NotifyPropertyChanged(string member)
		{
			if (this.PropertyChanged != null)
			{
				this.PropertyChanged(this, new PropertyChangedEventArgs(member));
			}
		}

		public event PropertyChangedEventHandler PropertyChanged;

		#endregion

		public void ShowWarning(string text)
		{
			this.requiredFieldWarning.Text = text;
			this.requiredFieldWarning.Visibility = Visibility.Visible;
		}

		public void ShowWarning()
		{
			// With no text given, the generic required-field message is shown.
			this.ShowWarning(FileUploader.Resources.RequiredFieldWarningLabel);
		}

		public void HideWarning()
		{
			this.requiredFieldWarning.Visibility = Visibility.Collapsed;
		}
	}
}
