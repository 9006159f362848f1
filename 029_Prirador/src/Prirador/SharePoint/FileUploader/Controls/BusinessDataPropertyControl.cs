/*
 * Lets a user pick a record from an external BDC entity for one field, by typing, by a check
 * button or by browsing in an embedded chooser. Typing sends an asynchronous lookup whose results
 * fill a drop-down tree shown in a popup; the check button sends a validation request that either
 * adopts a single match or lists several. Service callbacks run off the UI thread and post their
 * work through the Dispatcher. Every resolution path writes the display name into the text box and
 * stores the entity through the BdcEntity property. The ignoreTextChanged flag stops those
 * programmatic writes from being treated as user edits, which would clear the entity and start a
 * new lookup.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Browser;
using System.Windows.Interop;
using System.Windows.Threading;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Runtime.Serialization.Json;
using System.Xml.Linq;
using System.Xml.Serialization;
using System.Xml.XPath;
using System.Xml.Schema;
using Prirador.SharePoint.FileUploader.Bdc;

namespace Prirador.SharePoint.FileUploader.Controls
{
    public partial class BusinessDataPropertyControl : UserControl, IPropertyControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Entity currently behind the text box, or null while the text is unresolved free text;
        /// always assign it through the BdcEntity property so the button and warning state follow
        /// it.
        /// </summary>
        private BdcEntity bdcEntity;
        private string siteUrl;
        private string entityNamespace;
        private string entityName;
        private string bdcIdentifierField;
        /// <summary>
        /// Filters and the other chooser settings are only forwarded to bdcChooseItemControl in the
        /// Loaded handler.
        /// </summary>
        private string[] filters;
        private string[] secondaryFieldBdcNames;
        /// <summary>
        /// True while the drop-down holds service suggestions; PositionDropDown reads it to leave
        /// keyboard focus in the text box so the user can keep typing.
        /// </summary>
        private bool isSuggestionDropDown;
        private string[] contentTypes;

        #region Properties
        /// <summary>
        /// Gets or sets the site URL.
        /// </summary>
        /// <value>The site URL.</value>
        public string SiteUrl
        {
            get { return siteUrl; }
            set { siteUrl = value; }
        }
        
        /// <summary>
        /// Gets or sets the name of the entity namespace.
        /// </summary>
        /// <value>The name of the entity namespace.</value>
        public string EntityNamespace
        {
            get { return entityNamespace; }
            set { entityNamespace = value; }
        }
        
        /// <summary>
        /// Gets or sets the name of the entity.
        /// </summary>
        /// <value>The name of the entity.</value>
        public string EntityName
        {
            get { return entityName; }
            set { entityName = value; }
        }
        
        /// <summary>
        /// Gets or sets the BDC identifier field.
        /// </summary>
        /// <value>The BDC identifier field.</value>
        public string BdcField
        {
            get { return bdcIdentifierField; }
            set { bdcIdentifierField = value; }
        }
        
        /// <summary>
        /// Gets or sets the filters.
        /// </summary>
        /// <value>The filters.</value>
        public string[] Filters
        {
            get { return filters; }
            set { filters = value; }
        }
        
        /// <summary>
        /// Gets or sets the BDC names secondary fields to show in editor.
        /// </summary>
        /// <value>The secondary fields names.</value>
        public string[] SecondaryFieldBdcNames
        {
            get { return secondaryFieldBdcNames; }
            set { secondaryFieldBdcNames = value; }
        }

        /// <summary>
        /// Setting an entity disables the check button and hides the warning, since nothing is left
        /// to validate. Setting null re-enables the button but leaves any warning as it is.
        /// </summary>
        private BdcEntity BdcEntity
        {
            get { return bdcEntity; }
            set
            {
                bdcEntity = value;
                btnCheckNames.IsEnabled = bdcEntity == null;
                if (bdcEntity != null)
                {
                    HideWarning();
                }
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is suggestion drop down.
        /// </summary>
        /// <value>
        ///     <c>true</c> if is suggestion drop down; otherwise, <c>false</c>.
        /// </value>
        public bool IsSuggestionDropDown
        {
            get { return isSuggestionDropDown ; }
            set { isSuggestionDropDown = value; }
        }

        /// <summary>
        /// Registered with default false and a change callback, so each change of IsDropDownOpen
        /// opens or closes the popup through OnIsDropDownOpenChanged.
        /// </summary>
        public static readonly DependencyProperty IsDropDownOpenProperty = DependencyProperty.Register("IsDropDownOpen", typeof(bool), typeof(BusinessDataPropertyControl), new PropertyMetadata(false,  OnIsDropDownOpenChanged));

        /// <summary>
        /// Gets or sets a value indicating whether this instance is drop down open.
        /// </summary>
        /// <value>
        ///     <c>true</c> if this instance is drop down open; otherwise, <c>false</c>.
        /// </value>
        public bool IsDropDownOpen
        {
            get { return (bool)GetValue(IsDropDownOpenProperty); }
            set { SetValue(IsDropDownOpenProperty, value); }
        }
        #endregion
        /// <summary>
        /// SiteUrl, the entity names and the other settings must be assigned before the control
        /// loads, because the Loaded handler copies them into the chooser once.
        /// </summary>
        public BusinessDataPropertyControl()
        {
            // Required to initialize variables
            InitializeComponent();
            
            btnTagBrowser.Click += new RoutedEventHandler(btnTagBrowser_Click);
            btnCheckNames.Click += new RoutedEventHandler(btnCheckNames_Click);

            this.Loaded += BusinessDataPropertyControl_Loaded;
            this.SizeChanged += new SizeChangedEventHandler(BusinessDataPropertyControl_SizeChanged);

            tagBrowser.SizeChanged += new SizeChangedEventHandler(tagBrowser_SizeChanged);
            outsidePopupCanvas.MouseLeftButtonDown += new MouseButtonEventHandler(outsidePopupCanvas_MouseLeftButtonDown);
            this.LostFocus += new RoutedEventHandler(BusinessDataPropertyControl_LostFocus);

            tagBrowser.SelectedItemChanged += new RoutedPropertyChangedEventHandler<object>(tagBrowser_SelectedItemChanged);
            tagBrowser.MouseLeftButtonDown += new MouseButtonEventHandler(tagBrowser_MouseLeftButtonDown);

            fieldValue.TextChanged += new TextChangedEventHandler(fieldValue_TextChanged);
            outsideCanvas.LostFocus += new RoutedEventHandler(outsideCanvas_LostFocus);
            
            bdcChooseItemControl.SelectionChanged += new SelectionChangedEventHandler(bdcControl_SelectionChanged);
        }

        /// <summary>
        /// The flag is set only when the assignment will actually change the text. If it were left
        /// set while the text stayed the same, the user's next edit would be swallowed. The text is
        /// written before the entity, so the entity survives the TextChanged that the write causes.
        /// </summary>
        private void bdcControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (bdcChooseItemControl.SelectedEntity != null)
            {
                ignoreTextChanged = fieldValue.Text != bdcChooseItemControl.SelectedEntity.DisplayName;
                fieldValue.Text = bdcChooseItemControl.SelectedEntity.DisplayName;
                BdcEntity = bdcChooseItemControl.SelectedEntity;
            }
        }

        /// <summary>
        /// Validates whatever is typed. The client object is passed as the async state, so the
        /// callback can call EndBdcValidate on the same instance. The request digest is attached
        /// only when the root page supplies one. The warning area shows the loading text until the
        /// callback replaces or hides it.
        /// </summary>
        private void btnCheckNames_Click(object sender, RoutedEventArgs e)
        {
            var value = fieldValue.Text;
            var asyncState = new UploadUtilityClient()
                                 { 
                                     BaseUrl = SiteUrl
                                 };

            // Check if it is in edit form
            if (!string.IsNullOrEmpty(((MainPage)Application.Current.RootVisual).RequestDigest))
            {
                asyncState.Digest = ((MainPage)Application.Current.RootVisual).RequestDigest;
            }
            ShowWarning(Prirador.SharePoint.FileUploader.Resources.Loading);
            asyncState.BeginBdcValidate(EntityNamespace, EntityName, value, this.btnCheckNamesCompleted, asyncState);
        }

        /// <summary>
        /// Three outcomes are handled. A null or empty result shows the not-found warning. Exactly
        /// one match is adopted, and the BdcEntity setter hides the warning. Several matches keep
        /// the warning and list the candidates in the drop-down. Exceptions from the service call
        /// or from parsing are also reported as not found. The UI is touched only inside
        /// Dispatcher.BeginInvoke, because this runs on a service thread.
        /// </summary>
        private void btnCheckNamesCompleted(IAsyncResult result)
        {
            try
            {
                // Get XML
                var xml = ((UploadUtilityClient)result.AsyncState).EndBdcValidate(result);

                // Results are parsed using BdcField, the same field that FieldValue parsing uses.
                var suggestions = BdcEntityCollection.ParseFromXml(BdcField, xml);
                if (suggestions == null || suggestions.Count <= 0)
                {
                    Dispatcher.BeginInvoke(
                        delegate
                            {
                                ShowWarning(Prirador.SharePoint.FileUploader.Resources.UserPropertyControl_NotFoundWaring);
                            });
                }
                else
                {
                    // For example, "Smith" returning one record replaces the text with that
                    // record's display name; returning two opens the list.
                    if (suggestions.Count == 1)
                    {
                        this.Dispatcher.BeginInvoke(
                            delegate()
                                {
                                    ignoreTextChanged = this.fieldValue.Text != suggestions[0].DisplayName;
                                    this.fieldValue.Text = suggestions[0].DisplayName;
                                    this.BdcEntity = suggestions[0];
                                });
                    }
                    else
                    {
                        Dispatcher.BeginInvoke(
                            delegate
                                {
                                    ShowWarning(Prirador.SharePoint.FileUploader.Resources.UserPropertyControl_NotFoundWaring);
                                    LoadTagBrowserBranch(suggestions);
                                });
                    }
                }
            }
            catch (Exception ex)
            {
                // Show warning if there was error in check name service
                Dispatcher.BeginInvoke(
                    delegate
                        {
                            ShowWarning(Prirador.SharePoint.FileUploader.Resources.UserPropertyControl_NotFoundWaring);
                        });
            }
        }

        #region IPropertyControl Members

        public bool IsEnabled(ResourceInfo ri)
        {
            return false;
        }

        public void CreateView()
        {
        }        

        /// <summary>
        /// The suggestion flag is cleared along with closing, so a later opening of the drop-down
        /// focuses the tree again. Setting IsDropDownOpen to false closes the popup through the
        /// property callback.
        /// </summary>
        private void CloseAndCleanSuggestList()
        {
            IsSuggestionDropDown = false;
            IsDropDownOpen = false;
        }

        /// <summary>
        /// The suggestion flag must be set before IsDropDownOpen, because opening immediately runs
        /// PositionDropDown, which reads the flag to decide where focus goes.
        /// </summary>
        private void LoadTagBrowserBranch(BdcEntityCollection suggestions)
        {
            tagBrowser.ItemsSource = suggestions;
            IsSuggestionDropDown = true;
            IsDropDownOpen = true;
        }

        /// <summary>
        /// Marks the press as handled so it does not bubble up to a parent handler such as
        /// outsidePopupCanvas's, which would close the drop-down before the selection is made.
        /// </summary>
        private void tagBrowser_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
        }

        /// <summary>
        /// One-shot guard. Code sets it just before writing fieldValue.Text, and the next
        /// TextChanged clears it instead of resetting the entity and querying.
        /// </summary>
        private bool ignoreTextChanged { get; set; }

        /// <summary>
        /// Acts only while the drop-down is open and Tag is null. CloseChildTrees sets Tag while it
        /// deselects items, so those programmatic changes are ignored here. The drop-down closes
        /// even when the new selection is null.
        /// </summary>
        private void tagBrowser_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (IsDropDownOpen && tagBrowser.Tag == null)
            {
                // Get selected item
                var selectedItem = (BdcEntity) tagBrowser.SelectedItem;

                if (selectedItem != null)
                {
                    ignoreTextChanged = true;
                    this.fieldValue.Text = selectedItem.DisplayName;
                    this.BdcEntity = selectedItem;
                }

                IsDropDownOpen = false;
            }
        }

        /// <summary>
        /// Passes true so that focus moving anywhere inside this control still keeps the drop-down
        /// open.
        /// </summary>
        private void BusinessDataPropertyControl_LostFocus(object sender, RoutedEventArgs e)
        {
            OutsideCanvasMoved(true);
        }

        private void outsideCanvas_LostFocus(object sender, RoutedEventArgs e)
        {
            OutsideCanvasMoved(false);
        }

        /// <summary>
        /// Closes the suggestion list when focus leaves the drop-down area. Focus on btnTagBrowser,
        /// or inside an element whose Canvas ancestor from FindParentElement is outsideCanvas,
        /// keeps it open. When called with true, focus still within this control also keeps it
        /// open. No focused UIElement at all closes it.
        /// </summary>
        private void OutsideCanvasMoved(bool isFocusInOutsideCanvas)
        {
            var focusedElement = FocusManager.GetFocusedElement() as UIElement;
            if (focusedElement != null)
            {
                if (focusedElement != btnTagBrowser)
                {
                    // back up to outsideCanvas if we aren't in it
                    var ocParent = focusedElement.FindParentElement<Canvas>();
                    if (ocParent != outsideCanvas)
                    {
                        if (isFocusInOutsideCanvas)
                        {
                            // back up to this if we aren't in it
                            var dpParent = focusedElement.FindParentElement<BusinessDataPropertyControl>();
                            if (dpParent != this)
                            {
                                CloseAndCleanSuggestList();
                            }
                        }
                        else
                        {
                            CloseAndCleanSuggestList();
                        }
                    }
                }
            }
            else
            {
                CloseAndCleanSuggestList();
            }
        }

        /// <summary>
        /// The sender is cast with as; the property is registered only for this type. Opening goes
        /// through PositionDropDown, while closing sets Popup.IsOpen directly.
        /// </summary>
        private static void OnIsDropDownOpenChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var dataPropertyControl = d as BusinessDataPropertyControl;
            var isOpen = (bool)e.NewValue;
            var oldValue = (bool)e.OldValue;

            if (isOpen)
            {
                dataPropertyControl.PositionDropDown();
            }
            else
            {
                dataPropertyControl.Popup.IsOpen = false;
            }
        }

        private static void IsValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {

        }

        /// <summary>
        /// This canvas is sized to the whole application behind the tree, so any click outside the
        /// tree lands here and closes the drop-down.
        /// </summary>
        private void outsidePopupCanvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            IsDropDownOpen = false;
        }

        /// <summary>
        /// Recomputes the placement once the tree's actual height is known, because that height
        /// decides whether the tree fits below the text box.
        /// </summary>
        private void tagBrowser_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            ResizeDropDown();
        }

        private void BusinessDataPropertyControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            
        }

        /// <summary>
        /// Toggles the embedded chooser, and gives it focus only when showing it.
        /// </summary>
        private void btnTagBrowser_Click(object sender, RoutedEventArgs e)
        {
            if (bdcChooseItemControl.Visibility == Visibility.Visible)
            {
                bdcChooseItemControl.Visibility = Visibility.Collapsed;
            }
            else
            {
                bdcChooseItemControl.Visibility = Visibility.Visible;
                bdcChooseItemControl.Focus();
            }
        }

        /// <summary>
        /// In browse mode the tree gets focus for keyboard navigation; in suggestion mode the text
        /// box keeps it.
        /// </summary>
        private void PositionDropDown()
        {
            OpenPopup();
            if (!IsSuggestionDropDown)
            {
                tagBrowser.Focus();
            }
        }

        /// <summary>
        /// Deselects every TreeViewItem found in the tree. Tag works as a guard that
        /// tagBrowser_SelectedItemChanged checks, and the finally block clears it even if
        /// collecting or deselecting throws, so later selections are not ignored.
        /// </summary>
        private void CloseChildTrees()
        {
            // Set flag for not showing popup - changing custom fields visibility and focus on browser tree
            tagBrowser.Tag = true;

            try
            {
                var itemList = new System.Collections.Generic.List<TreeViewItem>();
                VisualTreeHelpers.CollectDescendants(tagBrowser, ref itemList, true, false);
                foreach (TreeViewItem t in itemList)
                {
                    if (t.IsSelected)
                    {
                        t.IsSelected = false;
                    }
                }
            }
            finally
            {
                tagBrowser.Tag = null;
            }
        }

        /// <summary>
        /// The popup opens only when the application's root visual is a FrameworkElement.
        /// </summary>
        private void OpenPopup()
        {
            if (Application.Current != null && Application.Current.RootVisual as FrameworkElement != null)
            {
                Popup.IsOpen = true;
            }
        }

        /// <summary>
        /// Places the tree directly under the text box, or above it when there is not enough room.
        /// The text box's transform to the root is sampled at its origin and two unit points to get
        /// its position, scale and rotation. The inverse of that transform is set on the
        /// application-sized outsidePopupCanvas, undoing the text box placement.
        /// </summary>
        private void ResizeDropDown()
        {
            if (tagBrowser != null && 
                Application.Current != null && Application.Current.Host != null && Application.Current.Host.Content != null)
            {
                double applicationHeight = Application.Current.Host.Content.ActualHeight;
                double applicationWidth = Application.Current.Host.Content.ActualWidth;

                tagBrowser.Width = fieldValue.ActualWidth;
                double tagBrowserHeight = tagBrowser.ActualHeight;

                // Adds a 4-pixel gap between the text box and the tree.
                double spTextBoxHeight = fieldValue.ActualHeight + 4;

                var root = this;
                if (root != null)
                {
                    // Passing null maps the text box's coordinates to the application root.
                    var matrix = fieldValue.TransformToVisual(null);
                    if (matrix != null)
                    {
                        var spRootPoint = new Point(0.0, 0.0);
                        var spHPoint = new Point(1.0, 0.0);
                        var spVPoint = new Point(0.0, 1.0);

                        var spRootTranslated = matrix.Transform(spRootPoint);
                        var spHTranslated = matrix.Transform(spHPoint);
                        var spVTranslated = matrix.Transform(spVPoint);


                        double treeLeft = spRootTranslated.X;
                        double treeTop = spRootTranslated.Y;
                        double treePositionLeft = treeLeft;
                        double treePositionTop = treeTop + spTextBoxHeight;

                        // Example: text box top 500, height 20, so the tree would start at 524.
                        // With a 200-high tree and a 600-high application, 724 exceeds 600, so the
                        // top becomes 500 - 200 = 300.
                        if (applicationHeight < treePositionTop + tagBrowserHeight)
                        {
                            treePositionTop = treeTop - tagBrowserHeight;
                        }

                        Popup.HorizontalOffset = 0;
                        Popup.VerticalOffset = 0;
                        outsidePopupCanvas.Width = applicationWidth;
                        outsidePopupCanvas.Height = applicationHeight;
                        tagBrowser.HorizontalAlignment = HorizontalAlignment.Left;
                        tagBrowser.VerticalAlignment = VerticalAlignment.Top;

                        // Offsets are relative to the text box origin. Left is always 0; top is
                        // the box height plus the gap, or minus the tree height when flipped (-200
                        // in the example).
                        Canvas.SetLeft(tagBrowser, treePositionLeft - treeLeft);
                        Canvas.SetTop(tagBrowser, treePositionTop - treeTop);

                        Matrix popupMatrix = Matrix.Identity;
                        // Differences of the mapped unit points give the linear part. For an
                        // unscaled box at (100,50), M11 and M22 are 1, M12 and M21 are 0, and the
                        // offsets are 100 and 50.
                        popupMatrix.M11 = spHTranslated.X - spRootTranslated.X;
                        popupMatrix.M12 = spHTranslated.Y - spRootTranslated.Y;
                        popupMatrix.M21 = spVTranslated.X - spRootTranslated.X;
                        popupMatrix.M22 = spVTranslated.Y - spRootTranslated.Y;

                        popupMatrix.OffsetX = spRootTranslated.X;
                        popupMatrix.OffsetY = spRootTranslated.Y;

                        var matrixTransform = new MatrixTransform();
                        // The return value is not checked; a singular matrix is left as built.
                        TryToInvertMatrix(ref popupMatrix);
                        matrixTransform.Matrix = popupMatrix;

                        outsidePopupCanvas.RenderTransform = matrixTransform;
                    }
                }
            }
        }

        /// <summary>
        /// Attempts to invert this matrix. If the matrix is successfully inverted, this method will return true.
        /// </summary>
        /// <returns>true if this matrix has an inverse transform; otherwise false.</returns>
        private static bool TryToInvertMatrix(ref Matrix matrix)
        {
            // The determinant of the 2×2 linear part. When it is zero the matrix has no inverse,
            // and it is returned unchanged with false.
            double delta = matrix.M11 * matrix.M22 - matrix.M12 * matrix.M21;

            if (delta == 0)
            {
                return false;
            }

            // Matrix is a struct, so temp keeps the original values while the fields are
            // overwritten one by one.
            var temp = matrix;

            matrix.M11 = temp.M22 / delta;
            matrix.M12 = -1 * temp.M12 / delta;
            matrix.M21 = -1 * temp.M21 / delta;
            matrix.M22 = temp.M11 / delta;

            // Inverted offsets are minus the original offsets run through the inverted linear
            // part. For identity scaling with offsets (100,50), OffsetX is (50·0 - 100·1)/1 = -100
            // and OffsetY is -50.
            matrix.OffsetX = (temp.OffsetY * temp.M21 - temp.OffsetX * temp.M22) / delta;
            matrix.OffsetY = (temp.OffsetX * temp.M12 - temp.OffsetY * temp.M11) / delta;

            return true;
        }

        /// <summary>
        /// Copies this control's settings into the chooser and starts its first search. Settings
        /// changed after loading do not reach the chooser.
        /// </summary>
        private void BusinessDataPropertyControl_Loaded(object sender, RoutedEventArgs e)
        {
            bdcChooseItemControl.SiteUrl = SiteUrl;
            bdcChooseItemControl.EntityNamespace = EntityNamespace;
            bdcChooseItemControl.EntityName = EntityName;
            bdcChooseItemControl.BdcField = BdcField;
            bdcChooseItemControl.Filters = Filters;
            bdcChooseItemControl.SecondaryFieldBdcNames = SecondaryFieldBdcNames;

            bdcChooseItemControl.DoSearch();
        }

        private void FieldValue_GotFocus(object sender, EventArgs e)
        {
            GotFocus();
        }

        /// <summary>
        /// Makes the text box and both buttons visible.
        /// </summary>
        private void GotFocus()
        {
            this.fieldValue.Visibility = Visibility.Visible;
            this.btnTagBrowser.Visibility = Visibility.Visible;
            this.btnCheckNames.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// A user edit drops any resolved entity, which re-enables the check button. It then
        /// queries the model data with the typed text, passing 0 and 25 as the last numeric
        /// arguments; empty text just closes the list. A programmatic edit only clears the guard.
        /// Both paths raise FieldValue change notification.
        /// </summary>
        private void fieldValue_TextChanged(object sender, RoutedEventArgs e)
        {
            if (!ignoreTextChanged)
            {
                BdcEntity = null;
                var value = fieldValue.Text;
                if (!string.IsNullOrEmpty(value))
                {
                    var asyncState = new UploadUtilityClient()
                    {
                        BaseUrl = SiteUrl
                    };

                    // Check if it is in edit form
                    if (!string.IsNullOrEmpty(((MainPage)Application.Current.RootVisual).RequestDigest))
                    {
                        asyncState.Digest = ((MainPage)Application.Current.RootVisual).RequestDigest;
                    }
                   asyncState.BeginBdcGetModelData(EntityNamespace, EntityName, string.Empty, value, 0, 25, this.TypeWaitingCompleted, asyncState); 
                }
                else
                {
                    CloseAndCleanSuggestList();
                }
            }
            else
            {
                ignoreTextChanged = false;

            }
            NotifyPropertyChanged("FieldValue");
        }

        /// <summary>
        /// Any non-empty result is shown in the drop-down while the not-found text stays visible,
        /// until a pick sets BdcEntity and hides it. An empty result or a failure shows only the
        /// warning. Like the validation callback, all UI work is posted through the Dispatcher.
        /// </summary>
        private void TypeWaitingCompleted(IAsyncResult result)
        {
            try
            {
                // Get XML
                var xml = ((UploadUtilityClient)result.AsyncState).EndBdcGetModelData(result);

                var suggestions = BdcEntityCollection.ParseFromXml(BdcField, xml);
                if (suggestions != null && suggestions.Count > 0)
                {
                    Dispatcher.BeginInvoke(
                        delegate()
                            {
                                ShowWarning(Prirador.SharePoint.FileUploader.Resources.UserPropertyControl_NotFoundWaring);
                                LoadTagBrowserBranch(suggestions);
                            });
                }
                else
                {
                    Dispatcher.BeginInvoke(
                        delegate
                            {
                                ShowWarning(Prirador.SharePoint.FileUploader.Resources.UserPropertyControl_NotFoundWaring);
                            });
                }
            }
            catch (Exception ex)
            {
                // Show warning if there was error in check name service
                Dispatcher.BeginInvoke(
                    delegate
                        {
                            ShowWarning(Prirador.SharePoint.FileUploader.Resources.UserPropertyControl_NotFoundWaring);
                        });
            }
        }

        /// <summary>
        /// The field label's text doubles as the field name.
        /// </summary>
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

        public string FieldDescription
        {
            get
            {
                return descriptionField.Text;
            }
            set
            {
                descriptionField.Text = value;
            }
        }

        public string[] ContentTypes
        {
            get
            {
                return contentTypes;
            }
            set
            {
                contentTypes = value;
            }
        }



        /// <summary>
        /// The getter returns the entity's SharePointValue when one is resolved, otherwise the raw
        /// text. The setter first clears both. A value that BdcEntity.TryParse accepts is shown by
        /// display name with the guard set. Any other value is placed in the text box as plain
        /// text. Null leaves the field empty.
        /// </summary>
        public object FieldValue
        {
            get
            {
                return BdcEntity == null ? (object)fieldValue.Text : BdcEntity.SharePointValue;
            }
            set
            {
                fieldValue.Text = string.Empty;
                BdcEntity = null;
                if (value != null)
                {
                    string val = value.ToString();

                    BdcEntity entity;
                    if (BdcEntity.TryParse(BdcField, val, out entity))
                    {
                        ignoreTextChanged = true;
                        fieldValue.Text = entity.DisplayName;
                        BdcEntity = entity;
                    }
                    else
                    {
                        fieldValue.Text = val;
                    }
                }
            }
        }

        /// <summary>
        /// No separate field holds this: bold label weight is the stored state, and the getter
        /// reads it back.
        /// </summary>
        public bool Required
        {
            get
            {
                return fielName.FontWeight == FontWeights.Bold;
            }
            set
            {
                if (value)
                {
                    fielName.FontWeight = FontWeights.Bold;
                    fielReuquiredSign.Visibility = Visibility.Visible;
                }
                else
                {
                    fielName.FontWeight = FontWeights.Normal;
                    fielReuquiredSign.Visibility = Visibility.Collapsed;
                }
            }
        }

        #endregion

        #region INotifyPropertyChanged Members
        /// <summary>
        /// Raises PropertyChanged only when there are subscribers.
        /// </summary>
        private void NotifyPropertyChanged(String info)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(info));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        #endregion

        /// <summary>
        /// One label serves the loading, not-found and required messages, so each call replaces the
        /// previous text.
        /// </summary>
        public void ShowWarning(string text)
        {
            requiredFieldWarning.Text = text;
            requiredFieldWarning.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Shows the standard required-field message.
        /// </summary>
        public void ShowWarning()
        {
            ShowWarning(Prirador.SharePoint.FileUploader.Resources.RequiredFieldWarningLabel);
        }

        /// <summary>
        /// Also called by the BdcEntity setter when an entity is resolved.
        /// </summary>
        public void HideWarning()
        {
            requiredFieldWarning.Visibility = Visibility.Collapsed;
        }
    }
}
