/*
 * Implements a taxonomy field editor for the uploader: a text box where the user types a term
 * label, plus a popup tree (tagBrowser) that shows either the full term tree or server suggestions
 * for the typed text. CreateView loads the term tree in the background, and FieldLoaded then swaps
 * the loading text for the input. Typing sends a suggestion request whose results replace the
 * tree's items. Picking a selectable node writes its label into the text box and remembers it in
 * LastSelectedNode. The FieldValue getter serializes either that node or the typed labels resolved
 * against the loaded tree. The IsDropDownOpen dependency property drives the popup, and
 * tagBrowser.Tag works as a flag that mutes selection handling while the code changes the
 * selection itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Browser;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.ComponentModel;
using Prirador.SharePoint.FileUploader;
using Microsoft.SharePoint.Taxonomy.WebServices;
using Prirador.SharePoint.FileUploader.Taxonomy;

namespace Prirador.SharePoint.FileUploader.Controls
{
    public partial class TaxonomyPropertyControl : UserControl, IPropertyControl, INotifyPropertyChanged
    {
        #region Properties
        public string FieldDescription
        {
            set { descriptionField.Text = value; }
            get { return descriptionField.Text; }
        }

        /// <summary>
        /// Term chosen from the tree or suggestions, or parsed from an assigned FieldValue. Any
        /// user edit of the text resets it to null, after which FieldValue is rebuilt from the
        /// typed text.
        /// </summary>
        private TermNode LastSelectedNode { get; set; }
        /// <summary>
        /// Full term tree delivered by the loader task in CreateView. Until then it is an empty
        /// list, so label lookups in PrepereFieldValues find nothing.
        /// </summary>
        private List<TermNode> TermTree { get; set; }
        /// <summary>
        /// True while the popup shows suggestion results rather than the full TermTree.
        /// OpenDropDown reads it to decide whether focus moves into the tree.
        /// </summary>
        public bool IsSuggestionDropDown { get; set; }
        public bool IsDropDownOpen
        {
            get { return (bool)GetValue(IsDropDownOpenProperty); }
            set { SetValue(IsDropDownOpenProperty, value); }
        }

        /// <summary>
        /// Setting this property opens or closes the popup through IsDropDownOpenChangedCallback,
        /// so callers only toggle the bool and never touch Popup directly.
        /// </summary>
        public static readonly DependencyProperty IsDropDownOpenProperty =
            DependencyProperty.Register("IsDropDownOpen", typeof(bool), typeof(TaxonomyPropertyControl),
                new PropertyMetadata(false, new PropertyChangedCallback(IsDropDownOpenChangedCallback)));
        #endregion

        #region Constructor
        public TaxonomyPropertyControl()
        {
            InitializeComponent();

            #region event handlers
            btnTagBrowser.Click += new RoutedEventHandler(btnTagBrowser_Click);
            loadingText.Text = Prirador.SharePoint.FileUploader.Resources.Loading;
            this.SizeChanged += new SizeChangedEventHandler(TaxonomyPropertyControl_SizeChanged);
            tagBrowser.SizeChanged += new SizeChangedEventHandler(tagBrowser_SizeChanged);

            // A click on the backdrop canvas, outside the tree, closes the drop-down.
            outsidePopupCanvas.MouseLeftButtonDown += (sender, e) => IsDropDownOpen = false;
            this.LostFocus += (a, s) => TaxonomyPropertyControl_LostFocus(true);
            // Reacts only to selections the user makes while the popup is open. A non-null Tag
            // marks selection changes made by OpenDropDown or ClearSelectedItem, which are
            // ignored.
            tagBrowser.SelectedItemChanged += (s, e) =>
            {
                if (IsDropDownOpen && tagBrowser.Tag == null)
                {
                    var selectedItem = tagBrowser.SelectedItem as TermNode;
                    if (selectedItem != null && selectedItem.AllowForSelection)
                    {
                        // Stored before the text, so the FieldValue change raised from TextChanged
                        // gives the new term.
                        LastSelectedNode = selectedItem;
                        // Flags the coming text change as programmatic, so fieldValue_TextChanged
                        // keeps LastSelectedNode and sends no suggestion request.
                        IsFieldValueChange = true;
                        fieldValue.Text = selectedItem.DefaultLabel;
                    }
                    // Stays open only when a non-selectable node was clicked, so the user can keep
                    // browsing. A selectable node, or no selection, closes it.
                    IsDropDownOpen = selectedItem != null && selectedItem.AllowForSelection == false;
                }
            };
            // Marks clicks inside the tree as handled so they stop bubbling up to parent mouse
            // handlers.
            tagBrowser.MouseLeftButtonDown += (s, e) => e.Handled = true;
            

            fieldValue.TextChanged += new TextChangedEventHandler(fieldValue_TextChanged);

            TermTree = new List<TermNode>();

            // Unlike the control-level handler above, this one passes false, but both run the same
            // focus check.
            outsideCanvas.LostFocus += (a, s) => TaxonomyPropertyControl_LostFocus(false);
            #endregion

        }
        #endregion

        #region Events/Handlers
        /// <summary>
        /// Also clears the suggestion mode, so the next open through the button shows the full tree
        /// and moves focus into it.
        /// </summary>
        void HideTagBrowser()
        {
            IsSuggestionDropDown = false;
            IsDropDownOpen = false;//will hide
        }
        /// <summary>
        /// Shows the tag browser with the supplied suggestions
        /// </summary>
        /// <param name="l"></param>
        private void ShowTagBrowser(List<TermNode> l)
        {
            // Replaces the tree's items with the suggestion list. btnTagBrowser_Click later
            // rebinds TermTree.
            tagBrowser.ItemsSource = l;
            IsSuggestionDropDown = true;
            IsDropDownOpen = true;
        }

        /// <summary>
        /// Closes the popup when focus has left the control. Focus staying on the toggle button, or
        /// on any element whose parent Canvas is outsideCanvas, keeps it open. With no focused
        /// element at all, it also closes.
        /// </summary>
        void TaxonomyPropertyControl_LostFocus(bool removeGlobalScope)
        {
            var v = FocusManager.GetFocusedElement() as UIElement;
            if (v != null)
            {
                if (v != btnTagBrowser)
                {
                    if (v.FindParentElement<Canvas>() != outsideCanvas)
                    {//leaving
                        HideTagBrowser(); return;
                    }
                }
            }
            else //focus shifted while mouse button is up and down does not fire. or a scrollbar thumb was clicked
            {
                HideTagBrowser(); return;
            }
        }

        private static void IsDropDownOpenChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // The property is registered only on this class, so d is expected to be a
            // TaxonomyPropertyControl.
            TaxonomyPropertyControl pc = d as TaxonomyPropertyControl;
            bool open = (bool)e.NewValue;

            if (open)
            {
                pc.OpenDropDown();
            }
            else
            {
                pc.Popup.IsOpen = false;
            }
        }

        /// <summary>
        /// Not referenced by any registration in this class, so it never runs.
        /// </summary>
        private static void IsSuggestionDropDownChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
        }

        void TaxonomyPropertyControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
        }

        void tagBrowser_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // The popup's height feeds the above-or-below choice in UpdateTagBrowserPosition, so
            // the layout is redone whenever the tree resizes.
            UpdateTagBrowserPosition();
        }

        void btnTagBrowser_Click(object sender, RoutedEventArgs e)
        {
            //suggestion dropdown rebinding
            if (tagBrowser.ItemsSource != this.TermTree)
            {
                tagBrowser.ItemsSource = this.TermTree;
            }

            IsSuggestionDropDown = false;
            IsDropDownOpen = !IsDropDownOpen;
        }
        #endregion

        #region Methods

        /// <summary>
        /// Opens the popup. When a term is already chosen, it expands the whole tree so its
        /// TreeViewItem containers exist, selects the matching item by Id and collapses every other
        /// branch.
        /// </summary>
        void OpenDropDown()
        {
            AttachToBrowserRoot();

            // In suggestion mode focus stays in the text box so the user can keep typing. Only the
            // full tree takes focus.
            if(!IsSuggestionDropDown)
            tagBrowser.Focus();

            if (LastSelectedNode != null)
            {
                // Tag is set around the programmatic selection so the SelectedItemChanged handler
                // does not treat it as a user pick. The finally block resets it even if the layout
                // or search throws.
                tagBrowser.Tag = true;
                try
                {
                    // Layout runs before and after ExpandAll so the expanded items are realized as
                    // visual children before CollectDescendants walks them.
                    tagBrowser.UpdateLayout();
                    tagBrowser.ExpandAll();
                    this.tagBrowser.UpdateLayout();
                    List<TreeViewItem> av = new List<TreeViewItem>();
                    VisualTreeHelpers.CollectDescendants(tagBrowser, ref av, true, false);
                    foreach (TreeViewItem item in av)
                    {
                        // Ids are compared rather than object references, because LastSelectedNode
                        // may come from parsing or suggestions and not from TermTree itself.
                        if ((TermNode)item.DataContext != null && LastSelectedNode.Id == ((TermNode)item.DataContext).Id)
                        {
                            item.IsSelected = true;
                            tagBrowser.CollapseAllButSelectedPath();
                            break;
                        }
                    }
                }
                finally
                { 
                    tagBrowser.Tag = null;
                }
            }
        }

        /// <summary>
        /// Deselects every realized item in the tree, with the same Tag guard so the deselection
        /// raises no selection handling.
        /// </summary>
        private void ClearSelectedItem()
        {
            tagBrowser.Tag = true;
            try
            {
                List<TreeViewItem> av = new List<TreeViewItem>();
                VisualTreeHelpers.CollectDescendants(tagBrowser, ref av, true, false);
                foreach (TreeViewItem item in av)
                {
                    if (item.IsSelected)
                    {
                        item.IsSelected = false;
                    }
                }
            }
            finally
            { 
                tagBrowser.Tag = null;
            }

        }

        /// <summary>
        /// The popup opens only when an application root visual exists.
        /// </summary>
        void AttachToBrowserRoot()
        {
            if (Application.Current != null && Application.Current.RootVisual as FrameworkElement != null)
                Popup.IsOpen = true;
        }

        /// <summary>
        /// Lays out the popup in host-content coordinates. outsidePopupCanvas is stretched to the
        /// full host size and moved back to the root origin by the inverse of the text box's
        /// transform. The tree is placed just below the text box, or above it when there is not
        /// enough room below. Example: host height 600, box at Y 550 and 20 high, list 200 high
        /// gives listY = 574. Since 774 &gt; 600, listY becomes 350, so the tree's top is 200 above
        /// the box.
        /// </summary>
        void UpdateTagBrowserPosition()
        {
            if (tagBrowser != null && Application.Current != null && Application.Current.Host != null && Application.Current.Host.Content != null)
            {
                double adjustToHeight = Application.Current.Host.Content.ActualHeight;
                double adjustToWidth = Application.Current.Host.Content.ActualWidth;

                tagBrowser.Width = fieldValue.ActualWidth;

                var listHeight = tagBrowser.ActualHeight;
                var basePointYOffset = fieldValue.ActualHeight+4;


                if (this != null)
                {
                    // Mapping the points (0,0), (1,0) and (0,1) to the root gives the origin and
                    // both axis vectors of the box's render transform. These form the matrix
                    // rebuilt below.
                    var transform = fieldValue.TransformToVisual(null);
                    if (transform != null)
                    {
                        Point p11 = new Point(0.0d, 0.0d), p12 = new Point(1.0d, 0.0d), p21 = new Point(0.0d, 1.0d);
                        Point p11_ = transform.Transform(p11);
                        Point p12_ = transform.Transform(p12);
                        Point p21_ = transform.Transform(p21);

                        double aX = p11_.X;
                        double aY = p11_.Y;
                        double listX = aX;
                        double listY = aY + basePointYOffset;

                        if (adjustToHeight < listY + listHeight)
                            listY = aY - listHeight;

                        Popup.HorizontalOffset = 0;
                        Popup.VerticalOffset = 0;
                        outsidePopupCanvas.Width = adjustToWidth;
                        outsidePopupCanvas.Height = adjustToHeight;


                        // Specify the configuration of the portion of the user interface to move.
                        tagBrowser.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                        tagBrowser.VerticalAlignment = System.Windows.VerticalAlignment.Top;
                        // Left is always 0 here, since listX equals aX. Top is either
                        // basePointYOffset below the box or minus the list height above it.
                        Canvas.SetLeft(tagBrowser, listX - aX);
                        Canvas.SetTop(tagBrowser, listY - aY);

                        //Create a matrix for the calculated transformation

                        Matrix matrix = Matrix.Identity;
                        matrix.M11 = p12_.X - p11_.X;
                        matrix.M12 = p12_.Y - p11_.Y;
                        matrix.M21 = p21_.X - p11_.X;
                        matrix.M22 = p21_.Y - p11_.Y;
                        matrix.OffsetX = p11_.X;
                        matrix.OffsetY = p11_.Y;

                        //Create a MatrixTransform and pass the Matrix to it.
                        MatrixTransform myMatrixTransform = new MatrixTransform();

                        // The popup content inherits the text box's transform. Applying the
                        // inverse to the backdrop cancels it, so the canvas lines up with the host
                        // area. The returned bool is not checked: a singular matrix is applied
                        // uninverted.
                        Invert(ref matrix);
                        myMatrixTransform.Matrix = matrix;
                        outsidePopupCanvas.RenderTransform = myMatrixTransform;

                    }
                }

            }
        }
        /// <summary>
        /// Inverts an affine matrix in place, using the row-vector convention of Matrix. Returns
        /// false and leaves m unchanged when the 2x2 part has zero determinant. Example: scale 2
        /// with offset (10,0) gives M11 = M22 = 0.5 and OffsetX = -5.
        /// </summary>
        static bool Invert(ref Matrix m)
        {
            double determinant = m.M11 * m.M22 - m.M12 * m.M21;
            if (determinant == 0)
                return false;

            Matrix matrix = m;
            m.M11 = matrix.M22 / determinant;
            m.M12 = -1 * matrix.M12 / determinant;
            m.M21 = -1 * matrix.M21 / determinant;
            m.M22 = matrix.M11 / determinant;
            m.OffsetX = (matrix.OffsetY * matrix.M21 - matrix.OffsetX * matrix.M22) / determinant;
            m.OffsetY = (matrix.OffsetX * matrix.M12 - matrix.OffsetY * matrix.M11) / determinant;
            return true;
        }

        /// <summary>
        /// Starts a background load of the term set named by SiteUrl, AnchorId, SspId and
        /// TermSetId. The callback stores the tree and reveals the input controls, so those
        /// properties must be set before this call.
        /// </summary>
        public void CreateView()
        {
            //Create the request information to pass into the task
            TaxonomyValueLoaderTaskInfo ti = new TaxonomyValueLoaderTaskInfo();
            ti.SiteUrl = this.SiteUrl;
            ti.AnchorId = this.AnchorId;
            ti.SspId = this.SspId;
            ti.TermSetId = this.TermSetId;
            // Fixed language value. InitializeTaxonomyServiceClient uses the same value for
            // suggestion requests.
            ti.Language = 1033;
            
            //Create the task
            TermChildLoader.RegisterTask(ti, delegate(object sender, TaxonomyValueLoadedEventArgs e)
            {
                this.TermTree = e.TermTree;

                FieldLoaded();
            });
        }

        #region Client initializers
        /// <summary>
        /// Builds a new service client for each suggestion request, pointed at the site's taxonomy
        /// JSON endpoint with the same term-set identifiers as CreateView.
        /// </summary>
        private TaxonomyInternalServiceClient InitializeTaxonomyServiceClient()
        {
            TaxonomyInternalServiceClient client = new TaxonomyInternalServiceClient();
            client.WebServiceUrl = this.SiteUrl + "/_vti_bin/TaxonomyInternalService.json";
            client.AnchorId = this.AnchorId;
            client.SspId = this.SspId;
            client.TermSetId = this.TermSetId;
            client.Language = 1033;
            return client;
        }
        #endregion 


        /// <summary>
        /// Runs from the loader callback. The text box and browse button stay hidden until the term
        /// tree has arrived.
        /// </summary>
        private void FieldLoaded()
        {
            loadingText.Visibility = System.Windows.Visibility.Collapsed;
            fieldValue.Visibility = System.Windows.Visibility.Visible;
            btnTagBrowser.Visibility = System.Windows.Visibility.Visible;
        }

        /// <summary>
        /// One-shot marker: set just before a programmatic text assignment and cleared by the next
        /// TextChanged.
        /// </summary>
        bool IsFieldValueChange = false;

        /// <summary>
        /// Separates programmatic text changes from typing. Typing drops the chosen term and asks
        /// the service for suggestions, or hides the popup when the box is empty. Both paths report
        /// a FieldValue change.
        /// </summary>
        void fieldValue_TextChanged(object sender, RoutedEventArgs e)
        {
            if (IsFieldValueChange)
            {
                IsFieldValueChange = false;
            }
            else
            {//user change
                LastSelectedNode = null;
                var searchValue = fieldValue.Text;
                if (!string.IsNullOrEmpty(searchValue))
                {
                    TaxonomyInternalServiceClient client2 = InitializeTaxonomyServiceClient();
                    // A fresh client and handler are made per keystroke. Every completed request,
                    // in whatever order it arrives, replaces the popup items.
                    client2.GetSuggestionsComleted += client2_GetSuggestionsComleted;
                    client2.GetSuggestionsAsync(searchValue, null);
                }
                else
                {
                    HideTagBrowser();
                }
            }
            RiseFiledPropertyChanged("FieldValue");
        }

        /// <summary>
        /// Turns every suggestion in every group into a selectable TermNode, then shows the list or
        /// hides the popup when it is empty. Exceptions here are caught and dropped, which leaves
        /// the popup as it was.
        /// </summary>
        void client2_GetSuggestionsComleted(object sender, GetSuggestionsComletedEventArgs e)
        {
            try
            {
                List<TermNode> list = new List<TermNode>();
                foreach (SuggestionGroupReturnObject suggestionGroupReturnObject in e.Items)
                {
                    foreach (SuggestionReturnObject suggestionReturnObject in suggestionGroupReturnObject.Suggestions)
                    {
                        list.Add(new TermNode
                        {
                            Id = suggestionReturnObject.Id,
                            DefaultLabel = suggestionReturnObject.DefaultLabel,
                            Paths = suggestionReturnObject.Paths,
                            AllowForSelection = true                            
                        });
                    }
                }

                if (list.Count > 0)
                {
                    ShowTagBrowser(list);
                }
                else
                {
                    HideTagBrowser();
                }
            }
            catch (Exception)
            {
            }

        }

        #endregion

        #region IPropertyControl Members
        //field name
        //The field name displayed in the control
        public string FieldName
        {
            set { fielName.Text = value; }
            get { return fielName.Text; }
        }

        public string[] ContentTypes { get; set; }

        //value of the field.
        public object FieldValue
        {
            // Clears the text and the chosen term first. If clearing raises TextChanged, it runs
            // the user-edit path, which with empty text only hides the popup. A value that
            // TermNode.Parse cannot turn into a node leaves the field empty.
            set {
                this.fieldValue.Text = string.Empty;
                LastSelectedNode = null;

                if (value != null)
                {
                    var str = value.ToString();

                    var splFieldValues = TermNode.Parse(str);
                    if (splFieldValues != null)
                    {
                        IsFieldValueChange = true;
                        fieldValue.Text = splFieldValues.DefaultLabel;
                        LastSelectedNode = splFieldValues;
                    }
                }

            }
            get {

                // Without a chosen term, the typed text is resolved through PrepereFieldValues.
                // With one, that node is serialized as is.
                if (LastSelectedNode == null)
                {
                    string str = fieldValue.Text;
                    return TermNode.ToTaxonomyString(PrepereFieldValues(str));
                }
                else
                {
                    return LastSelectedNode.ToTaxonomyString();
                }
            }
        }

        /// <summary>
        /// Tries the semicolon-separated labels in order and keeps only the first one that
        /// resolves, so the result has zero or one node. A label missing from TermTree becomes a
        /// new node with the empty Guid as Id, but only when IsAddTerms is true.
        /// </summary>
        List<TermNode> PrepereFieldValues(string values)
        {
            var res = new List<TermNode>();
            var itemsArray = GetLabelsFromString(values); //get all feild values
            foreach (var item in itemsArray)
            {
                TermNode it = TermNode.FindTermNodeByLabel(TermTree, item);
                if (it == null && this.IsAddTerms)
                    it = new TermNode() { Id = Guid.Empty.ToString(), DefaultLabel = item };
                if (it != null)
                {
                    res.Add(it);
                    break;
                }
            }
            return res;
        }
        //parse label from "value1; value2" string
        List<string> GetLabelsFromString(string line)
        {
            var skipTerms = new List<string>();
            foreach (var term in line.Split(';'))
            {
                var f = term.Trim();
                if (!string.IsNullOrEmpty(f))
                    skipTerms.Add(f);
                
            }
            return skipTerms;
        }

        //required
        public bool Required
        {
            set
            {
                if (value)
                {
                    fielName.FontWeight = System.Windows.FontWeights.Bold;
                    this.fielReuquiredSign.Visibility = System.Windows.Visibility.Visible;
                }
                else
                {
                    fielName.FontWeight = System.Windows.FontWeights.Normal;
                    this.fielReuquiredSign.Visibility = System.Windows.Visibility.Collapsed;
                }
            }
            // The required state is read back from the label's font weight set above, not from a
            // separate field.
            get { return fielName.FontWeight == System.Windows.FontWeights.Bold; }
        }
        public string SiteUrl { get; set; }
        public string SspId { get; set; }
        public string TermSetId { get; set; }
        public string AnchorId { get; set; }
        public bool UserCreated { get; set; }
        
        /// <summary>
        /// When true, labels not found in TermTree are still returned from FieldValue as new terms.
        /// </summary>
        public bool IsAddTerms { get; set; }

        void RiseFiledPropertyChanged(string propertyName)
        {
            // raises the PropertyChanged event.
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public void ShowWarning()
        {
            // Shows the required-field warning. HideWarning collapses it again.
            requiredFieldWarning.Visibility = System.Windows.Visibility.Visible;
        }

        public void HideWarning()
        {
            requiredFieldWarning.Visibility = System.Windows.Visibility.Collapsed;
        }

        #endregion
    }
}
