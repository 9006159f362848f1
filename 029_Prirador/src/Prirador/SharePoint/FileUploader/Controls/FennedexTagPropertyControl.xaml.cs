/*
 * Edits a semicolon-separated list of hierarchical tags held in the fieldValue text box, with a
 * popup that shows either a full tag tree or prefix matches for the fragment being typed. When the
 * control loads, it fetches Title and Parent for every item of a SharePoint list through
 * Lists.asmx, or takes the rows from a static cache keyed by FieldName. It turns each row into a
 * FennedexTagInfo and links children to parents by the "ID;#" lookup prefix. Ticking a tree node
 * or picking a suggestion rewrites the text. Text changes re-run the suggestion lookup unless
 * _SkipAllTagsChanged marks the change as programmatic, and _SkipTreeChecked stops the tree's
 * check-box sync from writing back into the text.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.ComponentModel;
using System.Windows.Media;
using System.Linq;
using System.Xml.Linq;
using System.ServiceModel;
using Prirador.SharePoint.FileUploader.Services.Lists;
using System.Xml.XPath;
using System.Xml;
using System.Text;

namespace Prirador.SharePoint.FileUploader.Controls
{
    public partial class FennedexTagPropertyControl : UserControl, IPropertyControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Raw list-service XML per FieldName, shared by every instance, so later controls for the
        /// same field skip the web call.
        /// </summary>
        static Dictionary<string, XElement> _ConvertedListItemsCache = new Dictionary<string, XElement>();

        /// <summary>
        /// Opening or closing the popup goes through this property; its change callback opens the
        /// popup or sets Popup.IsOpen to false.
        /// </summary>
        public static readonly DependencyProperty IsDropDownOpenProperty = DependencyProperty.Register("IsDropDownOpen", typeof(bool), typeof(FennedexTagPropertyControl), new PropertyMetadata(false, IsDropDownOpenPropertyChanged));

        /// <summary>
        /// Flat list of every loaded tag; it stays null until the list rows arrive, and lookups and
        /// suggestions treat null as "nothing loaded".
        /// </summary>
        List<FennedexTagInfo> m_AllTags { get; set; }
        /// <summary>
        /// Root nodes of the tree built from m_AllTags; the nodes are the same objects, so their
        /// PropertyChanged handlers stay attached.
        /// </summary>
        List<FennedexTagInfo> m_AllTagsTree { get; set; }

        /// <summary>
        /// Chooses which tree OpenPopup prepares: true for the suggestion list, false for the full
        /// browser.
        /// </summary>
        public bool IsSuggestionDropDown { get; set; }

        public bool IsDropDownOpen
        {
            get { return (bool)GetValue(IsDropDownOpenProperty); }
            set { SetValue(IsDropDownOpenProperty, value); }
        }

        /// <summary>
        /// The field, button and tree controls come from the XAML, so handlers are attached after
        /// InitializeComponent; the tag list itself loads on Loaded.
        /// </summary>
        public FennedexTagPropertyControl()
        {
            InitializeComponent();
            btnTagBrowser.Click += btnTagBrowser_Click;
            loadingText.Text = Prirador.SharePoint.FileUploader.Resources.Loading;

            this.Loaded += FennedexTagPropertyControl_Loaded;
            SizeChanged += FennedexTagPropertyControl_SizeChanged;
            tagBrowser.SizeChanged += tagBrowser_SizeChanged;
            outsidePopupCanvas.MouseLeftButtonDown += outsideCanvas_MouseLeftButtonDown;
            LostFocus += TagControl_LostFocus;
            tagSuggestion.SelectedItemChanged += tagSuggestion_SelectedItemChanged;
            fieldValue.TextChanged += fieldValue_TextChanged;
            outsideCanvas.LostFocus += OutsideCanvas_LostFocus;
        }

        /// <summary>
        /// Clears the suggestion mode before closing, so a later open defaults to the browser path
        /// in OpenPopup.
        /// </summary>
        void CloseDropDown()
        {
            IsSuggestionDropDown = false;
            IsDropDownOpen = false;
        }

        /// <summary>
        /// Swaps the popup content to the suggestion tree, then sets IsDropDownOpen last so the
        /// change callback sees IsSuggestionDropDown already true.
        /// </summary>
        void ShowSuggestions(List<FennedexTagInfo> tags)
        {
            tagBrowser.Visibility = Visibility.Collapsed;
                tagSuggestion.Visibility = Visibility.Visible;
                tagSuggestion.ItemsSource = tags;
                IsSuggestionDropDown = true;
                IsDropDownOpen = true;

        }

        void tagSuggestion_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<Object> e)
        {
            // tagSuggestion.Tag is non-null only while ClearTagSuggestionSelection deselects
            // items, so those programmatic changes are not taken as picks.
            if (IsDropDownOpen && IsSuggestionDropDown && tagSuggestion.Tag == null)
            {
                var item = tagSuggestion.SelectedItem as FennedexTagInfo;

                if (item != null)
                    SuggestionSelected(item, false);
                IsDropDownOpen = false;
            }
        }

        /// <summary>
        /// Writes a chosen tag into the text. appendMode is true for tree check boxes, which keep
        /// all text, and false for typed suggestions, which replace the partly typed fragment.
        /// Setting _SkipAllTagsChanged first makes the resulting TextChanged skip the suggestion
        /// lookup once.
        /// </summary>
        void SuggestionSelected(FennedexTagInfo tag, bool appendMode)
        {
            if (tag == null)
                throw new ArgumentNullException("tag");

            _SkipAllTagsChanged = true;
            var text = fieldValue.Text;
            text = text.Trim();

            // Drops everything after the last ';', which is the typed fragment: "A;B;fr" becomes
            // "A;B", and text with no ';' becomes empty.
            if (!appendMode)
            {
                var index = text.LastIndexOf(';');
                if (index == -1)
                    text = string.Empty;
                else
                    text = text.Substring(0, index);
            }

            // Without new-tag insertion, only entries that match a loaded tag's full value
            // survive, each re-terminated with ';'; otherwise the text is kept and just given a
            // closing ';'.
            if (!AllowInsertNewTags)
                text = NormalizeTagListInternal(text);
            else if (!string.IsNullOrEmpty(text) && !text.EndsWith(";"))
                text += ";";

            // Appends the tag's path-qualified value, for example "Europe|France;".
            text += string.Format("{0};", tag.GetFullValue());

            fieldValue.Text = text;
        }

        /// <summary>
        /// Normalizes the text the same way as SuggestionSelected before filtering, so with
        /// AllowInsertNewTags false, unknown entries vanish as well.
        /// </summary>
        void SuggestionRemoved(FennedexTagInfo tag)
        {
            if (tag == null)
                throw new ArgumentNullException("tag");

            _SkipAllTagsChanged = true;
            var text = fieldValue.Text;
            text = text.Trim();

            if (!AllowInsertNewTags)
                text = NormalizeTagListInternal(text);
            else if (!string.IsNullOrEmpty(text) && !text.EndsWith(";"))
                text += ";";

            // Drops every entry equal to the full value and rebuilds the ';'-terminated list
            // from the remaining entries.
            text = string.Join(string.Empty, GetTagNames(text).Where(n => n != tag.GetFullValue()).Select(n => n + ";").ToArray());

            fieldValue.Text = text;
        }

        /// <summary>
        /// True when the text contains the full value followed by ';'; a trailing entry that has no
        /// ';' yet does not count.
        /// </summary>
        bool IsSuggestionChecked(FennedexTagInfo tag)
        {
            if (tag == null)
                return false;
            return fieldValue.Text.Contains(string.Format("{0};", tag.GetFullValue()));
        }

        /// <summary>
        /// Rebuilds the list from known tags only, in order of first appearance and without
        /// duplicates, for example "X; Europe|France;Europe|France" giving "Europe|France;" when X
        /// is not a loaded tag.
        /// </summary>
        string NormalizeTagListInternal(string input)
        {
            var buffer = new StringBuilder();
            foreach (var tag in GetTags(input))
                buffer.AppendFormat("{0};", tag.GetFullValue());
            return buffer.ToString();
        }

        void TagControl_LostFocus(object sender, RoutedEventArgs e)
        {
            HideSuggestions(true);
        }

        void OutsideCanvas_LostFocus(object sender, RoutedEventArgs e)
        {
            HideSuggestions(false);
        }

        /// <summary>
        /// Both callers reach the same rule: the drop-down closes when nothing has focus, or when
        /// focus moved to an element other than the browse button whose Canvas found by
        /// VisualTreeHelpers.FindAncestor is not outsideCanvas. Focus on the button is left alone,
        /// so its own Click can toggle the popup.
        /// </summary>
        void HideSuggestions(bool first)
        {
            var focused = FocusManager.GetFocusedElement() as UIElement;
            if (focused != null)
            {
                if (focused != btnTagBrowser)
                {
                    Canvas focusedCanvas = VisualTreeHelpers.FindAncestor<Canvas>(focused);
                    // did WE lose focus?
                    if (focusedCanvas != outsideCanvas)
                    {
                        if (first)
                        {
                            var parent = VisualTreeHelpers.FindAncestor<FennedexTagPropertyControl>(focused);

                            // if higher level is not OUR canvas, then close suggestions
                            if (focusedCanvas != outsideCanvas)
                                CloseDropDown();
                        }
                        else
                        {
                            CloseDropDown();
                        }
                    }
                }
            }
            else
            {
                CloseDropDown();
            }
        }

        /// <summary>
        /// Runs on every change of IsDropDownOpen; true builds and shows the popup through
        /// OpenPopup, false only closes it.
        /// </summary>
        static void IsDropDownOpenPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            FennedexTagPropertyControl _this = d as FennedexTagPropertyControl;
            bool n = (bool)e.NewValue;
            bool o = (bool)e.OldValue;

            if (n)
                _this.OpenPopup();
            else
                _this.Popup.IsOpen = false;
        }

        static void IsFocusedPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
        }

        /// <summary>
        /// outsidePopupCanvas is sized to the whole host in DesiredLocation, so a click anywhere
        /// outside the tree content closes the popup.
        /// </summary>
        void outsideCanvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            IsDropDownOpen = false;
        }

        void tagBrowser_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            DesiredLocation();
        }

        void FennedexTagPropertyControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {

        }

        /// <summary>
        /// Shows the full browser and toggles the popup, so a second click closes it.
        /// </summary>
        void btnTagBrowser_Click(object sender, RoutedEventArgs e)
        {
            tagSuggestion.Visibility = Visibility.Collapsed;
            tagBrowser.Visibility = Visibility.Visible;
            try
            {
                // Syncing check marks from the text sets IsChecked on every node; the flag keeps
                // tagInfo_PropertyChanged from writing those changes back into the text, and
                // finally clears it even if the sync throws.
                _SkipTreeChecked = true;
                UpdateTreeChecked(m_AllTagsTree);
            }
            finally
            {
                _SkipTreeChecked = false;
            }
            IsSuggestionDropDown = false;
            // IsSuggestionDropDown is cleared before the toggle so OpenPopup focuses the browser
            // rather than the suggestion list.
            IsDropDownOpen = !IsDropDownOpen;
        }

        /// <summary>
        /// Set only around UpdateTreeChecked; while true, check-box changes on tags are ignored by
        /// tagInfo_PropertyChanged.
        /// </summary>
        bool _SkipTreeChecked { get; set; }
        /// <summary>
        /// Walks the tree depth-first and marks each node checked when its full value already
        /// appears in the text; a null list, as before loading or for a leaf, ends the walk.
        /// </summary>
        void UpdateTreeChecked(List<FennedexTagInfo> tags)
        {
            if (tags == null)
                return;

            foreach (var tag in tags)
            {
                tag.IsChecked = IsSuggestionChecked(tag);
                UpdateTreeChecked(tag.Children);
            }
        }

        /// <summary>
        /// The popup is opened first so the trees are in the visual tree before focus, layout and
        /// selection clearing run.
        /// </summary>
        void OpenPopup()
        {
            UpdatePopupLocation();

            // The suggestion tree is not focused, which leaves keyboard focus in the text box
            // while typing.
            if (!IsSuggestionDropDown)
            {
                tagBrowser.Focus();
                tagBrowser.UpdateLayout();
            }
            else
            {
                tagSuggestion.UpdateLayout();
                ClearTagSuggestionSelection();
            }
        }

        /// <summary>
        /// because selected item is preserved when tree view is hidden - and when showed again, is remains selected
        /// </summary>
        void ClearTagSuggestionSelection()
        {
            // Marks the tree as being cleared; tagSuggestion_SelectedItemChanged ignores changes
            // while Tag is non-null, and finally resets it.
            tagSuggestion.Tag = true;
            try
            {
                var tvis = new List<TreeViewItem>();
                VisualTreeHelpers.CollectDescendants(tagSuggestion, ref tvis, true, false);
                foreach (var tvi in tvis)
                    if (tvi.IsSelected)
                        tvi.IsSelected = false;
            }
            finally
            {
                tagSuggestion.Tag = null;
            }
        }

        /// <summary>
        /// Only opens the popup, and only when an application with a FrameworkElement root visual
        /// exists; placement happens in DesiredLocation on size changes.
        /// </summary>
        void UpdatePopupLocation()
        {
            if (Application.Current != null && Application.Current.RootVisual as FrameworkElement != null)
            {
                Popup.IsOpen = true;
            }
        }

        /// <summary>
        /// Places the popup under the text field, or above it when there is no room below, and
        /// sizes both trees to the field's width. It reads host size and the field's position in
        /// root coordinates, so the field must have been laid out.
        /// </summary>
        void DesiredLocation()
        {
            if (Application.Current != null && Application.Current.Host != null && Application.Current.Host.Content != null)
            {
                var hostHeight = Application.Current.Host.Content.ActualHeight;
                var hostWidth = Application.Current.Host.Content.ActualWidth;

                tagBrowser.Width = fieldValue.ActualWidth;
                tagSuggestion.Width = fieldValue.ActualWidth;

                var popupHeight = tagBrowser.ActualHeight;
                // Four extra pixels separate the field from the popup below it.
                var fieldHeight = fieldValue.ActualHeight + 4;

                // Mapping (0,0), (1,0) and (0,1) gives the field's origin and its axis vectors in
                // root coordinates, which are used below to rebuild the full transform.
                var transform = fieldValue.TransformToVisual(null);
                if (transform != null)
                {
                    var origin = transform.Transform(new Point(0, 0));
                    var unitX = transform.Transform(new Point(1, 0));
                    var unitY = transform.Transform(new Point(0, 1));

                    var left = origin.X;
                    var top = origin.Y + fieldHeight;
                    // Worked case: field at y 200 and 20 high gives top 224; with a 300-high popup
                    // and a 400-high host, 524 exceeds 400, so top becomes 200 - 300 = -100.
                    if (hostHeight < top + popupHeight)
                        top = origin.Y - popupHeight;

                    Popup.HorizontalOffset = 0;
                    Popup.VerticalOffset = 0;
                    outsidePopupCanvas.Width = hostWidth;
                    outsidePopupCanvas.Height = hostHeight;

                    tagBrowser.HorizontalAlignment = HorizontalAlignment.Left;
                    tagBrowser.VerticalAlignment = VerticalAlignment.Top;
                    tagSuggestion.HorizontalAlignment = HorizontalAlignment.Left;
                    tagSuggestion.VerticalAlignment = VerticalAlignment.Top;

                    // Positions are stored relative to the field origin, so the browser sits at x
                    // 0 and at y fieldHeight below or -popupHeight above.
                    Canvas.SetLeft(tagBrowser, left - origin.X);
                    Canvas.SetTop(tagBrowser, top - origin.Y);
                    Canvas.SetLeft(tagSuggestion, left - origin.X);
                    Canvas.SetTop(tagSuggestion, top - origin.Y);

                    // The linear part comes from the axis vectors minus the origin, and the offset
                    // is the origin itself; this is the field's local-to-root mapping.
                    var matrix = Matrix.Identity;
                    matrix.M11 = unitX.X - origin.X;
                    matrix.M12 = unitX.Y - origin.Y;
                    matrix.M21 = unitY.X - origin.X;
                    matrix.M22 = unitY.Y - origin.Y;
                    matrix.OffsetX = origin.X;
                    matrix.OffsetY = origin.Y;

                    var matrixTransform = new MatrixTransform();
                    // The inverse is set as the canvas RenderTransform; when the determinant is
                    // zero, InvertMatrix leaves the matrix unchanged and that is what gets set.
                    InvertMatrix(ref matrix);
                    matrixTransform.Matrix = matrix;
                    outsidePopupCanvas.RenderTransform = matrixTransform;
                }
            }
        }

        /// <summary>
        /// Inverts a 2D affine matrix in place and returns false, changing nothing, when the linear
        /// part is singular. Example: scale 2 with OffsetX 10 gives determinant 4, M11 and M22 0.5
        /// and OffsetX -5, so 2p+10 maps back to p.
        /// </summary>
        static bool InvertMatrix(ref Matrix matrix)
        {
            var determinant = matrix.M11 * matrix.M22 - matrix.M12 * matrix.M21;
            if (determinant == 0)
                return false;

            var source = matrix;
            matrix.M11 = source.M22 / determinant;
            matrix.M12 = -1 * source.M12 / determinant;
            matrix.M21 = -1 * source.M21 / determinant;
            matrix.M22 = source.M11 / determinant;
            // Inverse offset is minus the original offset times the inverted linear part, written
            // out per component.
            matrix.OffsetX = (source.OffsetY * source.M21 - source.OffsetX * source.M22) / determinant;
            matrix.OffsetY = (source.OffsetX * source.M12 - source.OffsetY * source.M11) / determinant;
            return true;
        }

        void FennedexTagPropertyControl_Loaded(object sender, RoutedEventArgs e)
        {
            RefreshTagList();
        }

        /// <summary>
        /// A cache hit loads synchronously and returns; otherwise the rows come back later in
        /// proxy_GetListItemsCompleted. Two controls with the same FieldName that load before the
        /// first reply both call the service.
        /// </summary>
        void RefreshTagList()
        {
            var listName = FieldName; // this control is a field

            // The cache key is FieldName, not ListId.
            if (_ConvertedListItemsCache.ContainsKey(listName))
            {
                LoadTaxonomyList(_ConvertedListItemsCache[listName]);
                return;
            }

            var proxy = GetListService();
            proxy.GetListItemsCompleted += proxy_GetListItemsCompleted;

            var viewFields = new List<string>();
            viewFields.Add("Title");
            viewFields.Add("Parent");

            // Lists.asmx GetListItems with ListId as list, SortView as view, no query, only Title
            // and Parent, no row limit in practice, and RecursiveAll scope so items in folders are
            // included.
            proxy.GetListItemsAsync(ListId, SortView, null, new XElement("ViewFields", GetViewFields(viewFields)), int.MaxValue.ToString(), new XElement("QueryOptions",
                XElement.Parse("<IncludeMandatoryColumns>FALSE</IncludeMandatoryColumns>"),
                XElement.Parse("<DateInUtc>FALSE</DateInUtc>"),
                XElement.Parse("<ViewAttributes Scope='" + ViewScope.RecursiveAll + "' ModerationType='Moderator' />")
                ), WebId);
        }

        /// <summary>
        /// Runs when the asynchronous call finishes; if reading e.Result throws, the catch swallows
        /// it and nothing is loaded or cached, so the loading text stays.
        /// </summary>
        void proxy_GetListItemsCompleted(object sender, GetListItemsCompletedEventArgs e)
        {
            try
            {
                var xml = e.Result;
                LoadTaxonomyList(xml);
                // The cache is written only after a successful load, under a lock on the
                // dictionary.
                lock (_ConvertedListItemsCache) { _ConvertedListItemsCache[FieldName] = xml; }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Reveals the editor, then replaces m_AllTags with one tag per row; earlier tags and their
        /// handlers are dropped with the old list.
        /// </summary>
        void LoadTaxonomyList(XElement xml)
        {
            this.loadingText.Visibility = Visibility.Collapsed;
            this.fieldValue.Visibility = Visibility.Visible;
            this.btnTagBrowser.Visibility = Visibility.Visible;

            m_AllTags = new List<FennedexTagInfo>();

            // Prefixes for the SharePoint SOAP and rowset namespaces, so XPath can find the z:row
            // elements of the response.
            var nsMgr = new XmlNamespaceManager(new NameTable());
            nsMgr.AddNamespace("s", "http://schemas.microsoft.com/sharepoint/soap/");
            nsMgr.AddNamespace("rs", "urn:schemas-microsoft-com:rowset");
            nsMgr.AddNamespace("z", "#RowsetSchema");

            // Each row's ID, Title and Parent attributes are read through XmlUtils.GetString with
            // the ows_ prefix that the service puts on field names.
            foreach (var r in xml.XPathSelectElements("//z:row", nsMgr))
            {
                var id = XmlUtils.GetString(r, "ows_ID");
                var title = XmlUtils.GetString(r, "ows_Title");
                var parent = XmlUtils.GetString(r, "ows_Parent");

                var tagInfo = new FennedexTagInfo { Id = id, DefaultLabel = title, Parent = parent, IsChecked = false };

                // Only these loaded tags carry the handler, so ticking them in the browser edits
                // the text.
                tagInfo.PropertyChanged += tagInfo_PropertyChanged;

                m_AllTags.Add(tagInfo);
            }

            // With zero rows the tree is left as it was, which is null on first load.
            if (m_AllTags.Count > 0)
                this.UpdateTreeview();
        }

        /// <summary>
        /// Turns a check-box change on a browser node into a text edit: checked appends its full
        /// value, unchecked removes it.
        /// </summary>
        void tagInfo_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // cancel
            if (_SkipTreeChecked)
                return;

            var tag = sender as FennedexTagInfo;
            if (e.PropertyName == "IsChecked")
            {
                if (tag.IsChecked.Value)
                    SuggestionSelected(tag, true);
                else
                    SuggestionRemoved(tag);
            }
        }

        /// <summary>
        /// Builds a fresh proxy per call, with transport security when SiteUrl starts with "https",
        /// pointing at the site's /_vti_bin/Lists.asmx.
        /// </summary>
        ListsSoapClient GetListService()
        {
            var contextBinding = new BasicHttpBinding();
            if (IsSecuredUrl(SiteUrl))
                contextBinding.Security.Mode = BasicHttpSecurityMode.Transport;
            // Raises the reply size limit to 100 MB (100 x 1024 x 1024 bytes) so that large lists
            // fit.
            contextBinding.MaxReceivedMessageSize = 104857600;

            var contextAddress = new EndpointAddress(SiteUrl + "/_vti_bin/Lists.asmx");

            var proxy = new ListsSoapClient(contextBinding, contextAddress);

            return proxy;
        }

        /// <summary>
        /// Builds one FieldRef element per name; a null list gives an empty array, so the
        /// ViewFields element is empty.
        /// </summary>
        static XElement[] GetViewFields(List<string> viewFields)
        {
            if (viewFields == null)
                return new XElement[] { };

            var xPaths = new List<XElement>();
            foreach (var field in viewFields)
            {
                xPaths.Add(XElement.Parse(string.Format("<FieldRef Name='{0}' Nullable='TRUE' />", field)));
            }

            return xPaths.ToArray();
        }

        /// <summary>
        /// Rebuilds the tree from the root level, where tags have an empty Parent, with an empty
        /// path, and binds it to the browser.
        /// </summary>
        void UpdateTreeview()
        {
            var rootId = string.Empty;
            m_AllTagsTree = new List<FennedexTagInfo>();
            LoadTreeview(m_AllTags, rootId, string.Empty, m_AllTagsTree);
            this.tagBrowser.ItemsSource = m_AllTagsTree;
        }

        /// <summary>
        /// Recursive descent: each tag found at this level gets its path and a new Children list,
        /// then its own children are collected with the parent key "Id;#" and the path extended by
        /// the label and '|'. For example, root Europe with Id 5 gives child France the path
        /// "Europe|".
        /// </summary>
        void LoadTreeview(List<FennedexTagInfo> allTags, string parent, string path, List<FennedexTagInfo> treeTags)
        {
            foreach (var tag in GetTagsOfLevel(allTags, parent))
            {
                var pvalue = string.Format("{0};#", tag.Id);

                tag.Path = path;
                tag.Children = new List<FennedexTagInfo>();
                // Children are loaded before the tag is added, so each node is complete when it
                // joins its parent's list.
                LoadTreeview(allTags, pvalue, path + tag.DefaultLabel + "|", tag.Children);

                treeTags.Add(tag);
            }
        }

        /// <summary>
        /// Returns the tags under one parent: at root level those with an empty Parent, otherwise
        /// those whose Parent lookup value starts with the key, so "5;#Europe" matches "5;#" while
        /// "15;#X" does not.
        /// </summary>
        List<FennedexTagInfo> GetTagsOfLevel(List<FennedexTagInfo> allTags, string parent)
        {
            var result = new List<FennedexTagInfo>();
            foreach (var tag in allTags)
                if ((!string.IsNullOrEmpty(parent) && tag.Parent.StartsWith(parent)) || (string.IsNullOrEmpty(parent) && string.IsNullOrEmpty(tag.Parent)))
                    result.Add(tag);
            return result;
        }

        /// <summary>
        /// Set just before a programmatic text change; the next TextChanged clears it instead of
        /// looking up suggestions.
        /// </summary>
        bool _SkipAllTagsChanged { get; set; }

        /// <summary>
        /// Only the segment after the last ';' is matched, against labels by prefix, ignoring case.
        /// The suggestion items are fresh copies with no PropertyChanged handler, so
        /// ticking them does not edit the text.
        /// </summary>
        void fieldValue_TextChanged(object sender, RoutedEventArgs e)
        {
            if (!_SkipAllTagsChanged)
            {
                var text = fieldValue.Text;
                // Only the fragment after the last ';' is matched, trimmed; with no ';', the whole
                // text is used as typed. Example: "Europe|France; Ger" searches for "Ger".
                var index = text.LastIndexOf(';');
                if (index != -1)
                    text = text.Substring(index + 1).Trim();

                if (!string.IsNullOrEmpty(text) && m_AllTags != null)
                {
                    var collection = new List<FennedexTagInfo>();

                    // m_AllTags is null until the list loads, so no suggestions are shown before
                    // that.
                    foreach (var tag in m_AllTags)
                    {
                        if (tag.DefaultLabel.StartsWith(text, StringComparison.CurrentCultureIgnoreCase))
                        {
                            var tag2 = new FennedexTagInfo { Id = tag.Id, DefaultLabel = tag.DefaultLabel, Path = tag.Path, IsChecked = false };

                            // The copy has no PropertyChanged handler, so setting IsChecked here
                            // only shows whether the tag is already in the text.
                            tag2.IsChecked = IsSuggestionChecked(tag2);

                            collection.Add(tag2);
                        }
                    }

                    if (collection.Count > 0)
                    {
                        ShowSuggestions(collection);
                    }
                    else
                    {
                        CloseDropDown();
                    }
                }
                else
                {
                    CloseDropDown();
                }
            }
            else
            {
                // The skipped change is consumed here, so only one TextChanged is ignored per set
                // of the flag.
                _SkipAllTagsChanged = false;
            }

            // FieldValue change is reported for every text change, programmatic or typed.
            RaiseEvent("FieldValue");
        }

        /// <summary>
        /// Only the scheme prefix is checked, without regard to case; null or empty counts as not
        /// secured.
        /// </summary>
        bool IsSecuredUrl(string url)
        {
            if (string.IsNullOrEmpty(url))
                return false;

            return url.StartsWith("https", StringComparison.InvariantCultureIgnoreCase);
        }

        #region IPropertyControl Members
        public string FieldName
        {
            get { return fielName.Text; }
            set { fielName.Text = value; }
        }

        public string FieldDescription
        {
            get { return descriptionField.Text; }
            set { descriptionField.Text = value; }
        }

        string[] _ContentTypes;
        public string[] ContentTypes
        {
            get { return _ContentTypes; }
            set { _ContentTypes = value; }
        }

        /// <summary>
        /// Read through the same normalization as the editing methods, so with AllowInsertNewTags
        /// false, callers get only known tags as "full;value;" entries; null is stored as empty
        /// text.
        /// </summary>
        public object FieldValue
        {
            get
            {
                var value = fieldValue.Text;
                if (!AllowInsertNewTags)
                    value = NormalizeTagListInternal(value);
                return value;
            }
            set
            {
                if (value != null)
                    fieldValue.Text = value.ToString();
                else
                    fieldValue.Text = string.Empty;
            }
        }

        /// <summary>
        /// Maps names to loaded tags by full value, skipping unknown names and repeats, so the
        /// result follows first appearance.
        /// </summary>
        List<FennedexTagInfo> GetTags(string text)
        {
            var tags = new List<FennedexTagInfo>();
            foreach (var name in GetTagNames(text))
            {
                var tag = GetTagByLabel(name);
                if (tag != null && !tags.Contains(tag))
                    tags.Add(tag);
            }
            return tags;
        }

        /// <summary>
        /// Linear search for the first tag whose full value equals the label exactly, case
        /// included; null when nothing is loaded or nothing matches.
        /// </summary>
        FennedexTagInfo GetTagByLabel(string label)
        {
            if (m_AllTags == null)
                return null;
            FennedexTagInfo result = null;
            foreach (var tag in m_AllTags)
                if (label == tag.GetFullValue())
                {
                    result = tag;
                    break;
                }
            return result;
        }

        /// <summary>
        /// Splits on ';', trims each entry and drops empty ones: " A ; ;B" gives ["A","B"].
        /// </summary>
        List<string> GetTagNames(string input)
        {
            var result = new List<string>();

            foreach (var name in input.Split(';'))
            {
                var trimmed = name.Trim();
                if (!string.IsNullOrEmpty(trimmed))
                    result.Add(trimmed);
            }

            return result;
        }

        /// <summary>
        /// The bold label is the stored state: reading returns whether the name is bold, and
        /// writing also shows or hides the required sign.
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
                    this.fielName.FontWeight = FontWeights.Bold;
                    this.fielReuquiredSign.Visibility = Visibility.Visible;
                }
                else
                {
                    this.fielName.FontWeight = FontWeights.Normal;
                    this.fielReuquiredSign.Visibility = Visibility.Collapsed;
                }
            }
        }

        public string SiteUrl { get; set; }
        public string SspId { get; set; }
        public string TermSetId { get; set; }
        public string AnchorId { get; set; }
        public bool UserCreated { get; set; }

        void RaiseEvent(string propName)
        {
            if (this.pn != null)
                this.pn(this, new PropertyChangedEventArgs(propName));
        }

        event PropertyChangedEventHandler pn;
        /// <summary>
        /// Handlers are combined into the private pn delegate, which RaiseEvent invokes when it is
        /// not null.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged
        {
            add { pn = (PropertyChangedEventHandler)Delegate.Combine(pn, value); }
            remove { pn = (PropertyChangedEventHandler)Delegate.Remove(pn, value); }
        }

        public string WebId { get; set; }

        public string ListId { get; set; }

        public bool AllowInsertNewTags { get; set; }

        public string SortView { get; set; }

        #endregion

        public void ShowWarning()
        {
            this.requiredFieldWarning.Visibility = Visibility.Visible;
        }

        public void HideWarning()
        {
            this.requiredFieldWarning.Visibility = Visibility.Collapsed;
        }

        #region Nested types

        /// <summary>
        /// One tag node: a list row with its lookup parent, a path of ancestor labels and a
        /// three-state check mark that reports changes.
        /// </summary>
        public class FennedexTagInfo : INotifyPropertyChanged
        {
            /// <summary>
            /// Starts as null until a value is set; loaded tags and suggestion copies set it to
            /// false or to their checked state.
            /// </summary>
            bool? _IsChecked { get; set; }

            public string Id { get; set; }
            public string DefaultLabel { get; set; }
            public List<FennedexTagInfo> Children { get; set; }
            public string Parent { get; set; }
            public string Path { get; set; }

            /// <summary>
            /// Path is set by LoadTreeview and copied onto the suggestion items, so before the tree
            /// is built this is just the label. The semicolon list stores these full
            /// values, and GetTagByLabel and IsSuggestionChecked compare against them.
            /// </summary>
            internal string GetFullValue()
            {
                return string.Format("{0}{1}", this.Path, this.DefaultLabel);
            }

            public bool? IsChecked
            {
                get
                {
                    return _IsChecked;
                }
                set
                {
                    // Raises IsChecked only when the value actually changes, so setting the same
                    // state again does not edit the text.
                    if (value != _IsChecked)
                    {
                        _IsChecked = value;
                        RaiseEvent("IsChecked");
                    }
                }
            }
            void RaiseEvent(string propName)
            {
                if (pn != null)
                    pn(this, new PropertyChangedEventArgs(propName));
            }

            event PropertyChangedEventHandler pn;
            public event PropertyChangedEventHandler PropertyChanged
            {
                add { pn = (PropertyChangedEventHandler)Delegate.Combine(pn, value); }
                remove { pn = (PropertyChangedEventHandler)Delegate.Remove(pn, value); }
            }
        }

        #endregion
    }
}
