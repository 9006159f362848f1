/*
 * An editor for a multi-value SharePoint taxonomy field: the user types semicolon-separated term
 * labels, picks terms from a suggestion list fetched from the taxonomy web service as they type,
 * or checks them in a popup tree of the whole term set. CreateView loads that tree through
 * TermChildLoader, then subscribes to every node so checking or unchecking one adds or removes it
 * from currentItems and rewrites the text box. Typing goes the other way: each text change resyncs
 * currentItems from the text and asks for suggestions for the unfinished last label. Two flags
 * break the feedback loop between text and selection: updatingA_Tags marks a text change made by
 * the code itself, and updatingA_text marks IsChecked changes made by the code. FieldValue reads
 * and writes the serialized taxonomy value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.SharePoint.Taxonomy.WebServices;
using Prirador.SharePoint.FileUploader.Taxonomy;
using System.ComponentModel;

namespace Prirador.SharePoint.FileUploader.Controls
{
    public partial class MultiTaxonomyPropertyControl : UserControl, IPropertyControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Dependency property whose change callback opens or closes the Popup, so setting it to
        /// the value it already holds does nothing; the browse button relies on this when it
        /// toggles it.
        /// </summary>
        public static readonly DependencyProperty IsDropDownOpenProperty =
            DependencyProperty.Register("IsDropDownOpen", typeof(bool), typeof(MultiTaxonomyPropertyControl),
                new PropertyMetadata(false, OnIsDropDownOpenPropertyChanged));

        /// <summary>
        /// Selected terms in the order their labels appear in the text box. A slot can hold null
        /// when a typed label matches no known term and IsAddTerms is off.
        /// </summary>
        List<TermNode> _currentItems;
        /// <summary>
        /// Root nodes of the term tree. It stays empty for keyword fields and until the loader
        /// completes, so label lookups find nothing until then.
        /// </summary>
        List<TermNode> _allTermItems;
        /// <summary>
        /// Chooses which list the popup shows: true for web service suggestions, false for the term
        /// tree browser.
        /// </summary>
        bool IsSuggestionDropDown_;
        string[] _ContentTypes;
        string _SiteUrl;
        string _SspId;
        string _TermSetId;
        string _AnchorId;
        bool _UserCreated;
        bool _IsKeyword;
        bool _IsAddTerms;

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

        List<TermNode> currentItems
        {
            get { return _currentItems; }
            set
            {
                _currentItems = value;
            }
        }
        List<TermNode> allTermItems
        {
            get { return _allTermItems; }
            set
            {
                _allTermItems = value;
            }
        }

        public bool IsSuggestionDropDown
        {
            get { return IsSuggestionDropDown_; }
            set { IsSuggestionDropDown_ = value; }
        }

        public bool IsDropDownOpen
        {
            get
            {
                return (bool)GetValue(IsDropDownOpenProperty);
            }
            set
            {
                SetValue(IsDropDownOpenProperty, value);
            }
        }


        public MultiTaxonomyPropertyControl()
        {
            InitializeComponent();
            AttachEvents();
            // The loading text stays visible until RenderMultiTaxonomyControl swaps it for the
            // text box.
            loadingText.Text = Prirador.SharePoint.FileUploader.Resources.Loading;
        }

        void AttachEvents()
        {
            this.btnTagBrowser.Click += this.btnTagBrowser_Click;
            this.SizeChanged += this.MultiTaxonomyFieldControl_SizeChanged;
            this.tagBrowser.SizeChanged += this.tagBrowser_SizeChanged;
            this.outsidePopupCanvas.MouseLeftButtonDown += this.outsidePopupCanvas_MouseLeftButtonDown;
            this.LostFocus += this.MultiTaxonomyFieldControl_LostFocus;
            this.tagSuggestion.SelectedItemChanged += this.tagSuggestion_SelectedItemChanged;
            // TextChanged also fires when the code itself sets fieldValue.Text, which is why the
            // updatingA_Tags flag exists.
            this.fieldValue.TextChanged += this.fieldValue_keyUp;

            // Both lists are created here so they are never null before the term tree arrives.
            allTermItems = new List<TermNode>();
            currentItems = new List<TermNode>();

            this.outsideCanvas.LostFocus += this.outsideCanvas_LostFocus;
        }
        void closePopups()
        {
            IsSuggestionDropDown = false;
            IsDropDownOpen = false;
        }
        
        
        /// <summary>
        /// Switches the popup to suggestion mode and opens it. IsDropDownOpen is set last, so
        /// ShowPop already sees the suggestion flag.
        /// </summary>
        void showSugesstion(List<TermNode> items)
        {
            tagBrowser.Visibility = Visibility.Collapsed;
            tagSuggestion.Visibility = Visibility.Visible;
            tagSuggestion.ItemsSource = items;
            IsSuggestionDropDown = true;
            IsDropDownOpen = true;
        }
        /// <summary>
        /// Set just before the code writes fieldValue.Text, so the next TextChanged skips reparsing
        /// the text and only clears the flag.
        /// </summary>
        bool updatingA_Tags { get; set; }
        void tagSuggestion_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // A non-null Tag means UpdateSelectionVisuals is clearing the selection, and those
            // selection changes must not pick a term.
            if (IsDropDownOpen && IsSuggestionDropDown && tagSuggestion.Tag == null)
            {
                var newItem = (TermNode)tagSuggestion.SelectedItem;
                if (newItem != null && newItem.AllowForSelection)
                {
                    SelectTag(newItem);
                }

                // The popup stays open only when the picked node cannot be selected. Suggestions
                // are always built selectable, so picking one closes the list.
                this.IsDropDownOpen =
                    newItem != null &&
                    !newItem.AllowForSelection;
            }
        }
        private void SelectTag(TermNode newItem)
        {
            if (newItem == null)
                throw new ArgumentNullException("newItem");

            // Set before the text is rewritten, so fieldValue_keyUp does not parse the display
            // string back into currentItems.
            updatingA_Tags = true;

            if (!currentItems.Contains(newItem))
                this.currentItems.Add(newItem);


            fieldValue.Text = TermNode.ToDisplayString(currentItems);
        }
        void MultiTaxonomyFieldControl_LostFocus(object sender, RoutedEventArgs e)
        {
            CheckFocusLost(true);
        }

        void outsideCanvas_LostFocus(object sender, RoutedEventArgs e)
        {
            CheckFocusLost(false);
        }
        /// <summary>
        /// The popups stay open only when focus has moved to the browse button, which toggles them
        /// itself, or to an element whose nearest Canvas ancestor is outsideCanvas. With
        /// checkParent either true or false, every other focused element closes them, and so does
        /// having no focused element at all.
        /// </summary>
        void CheckFocusLost(bool checkParent)
        {
            var fe = FocusManager.GetFocusedElement() as UIElement;
            if (fe != null)
            {
                if (fe != this.btnTagBrowser)
                {
                    var closeCanvasParent = VisualTreeHelpers.FindAncestor<Canvas>(fe);
                    if (closeCanvasParent != outsideCanvas)
                    {
                        if (checkParent)
                        {
                            var parentTermControl = VisualTreeHelpers.FindAncestor<MultiTaxonomyPropertyControl>(fe);
                            if (closeCanvasParent != outsideCanvas)
                            {
                                this.closePopups();
                                return;
                            }
                        }
                        else
                        {
                            this.closePopups();
                            return;
                        }
                    }
                }
            }
            else
            {
                this.closePopups();
            }

        }
        #region Popup

        /// <summary>
        /// Opening goes through ShowPop, which positions the popup and prepares the active list.
        /// Closing only hides the Popup and leaves IsSuggestionDropDown unchanged.
        /// </summary>
        static void OnIsDropDownOpenPropertyChanged(DependencyObject s, DependencyPropertyChangedEventArgs a)
        {
            var control = s as MultiTaxonomyPropertyControl;
            var newOpen = (bool)a.NewValue;

            if (newOpen)
            {
                control.ShowPop();
            }
            else
            {
                control.Popup.IsOpen = false;
            }
            
        }

        /// <summary>
        /// This canvas is stretched over the whole application by UpdatePopupTransform, so any
        /// click outside the lists lands here and closes the drop-down.
        /// </summary>
        void outsidePopupCanvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            IsDropDownOpen = false;
        }

        /// <summary>
        /// Each resize of the browser means a new popup height, so the popup placement is computed
        /// again.
        /// </summary>
        void tagBrowser_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdatePopupTransform();
        }
        void MultiTaxonomyFieldControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
        }
        /// <summary>
        /// Tree check marks are brought in line with currentItems while updatingA_text is set, so
        /// node_changed ignores them. Without the flag, each mark would add or remove a tag and
        /// rewrite the text.
        /// </summary>
        void btnTagBrowser_Click(object sender, RoutedEventArgs e)
        {
            if (tagBrowser.ItemsSource != allTermItems) tagBrowser.ItemsSource = allTermItems;
            tagSuggestion.Visibility = Visibility.Collapsed;
            tagBrowser.Visibility = Visibility.Visible;
            try
            {
                updatingA_text = true;
                MarkSelectedItems(allTermItems);
            }
            finally
            {
                updatingA_text = false;
            }
            IsSuggestionDropDown = false;
            // Toggles, so a second click on the button closes the browser.
            IsDropDownOpen = !IsDropDownOpen;
        }
        /// <summary>
        /// Walks the whole tree depth-first and checks exactly the nodes found in currentItems.
        /// </summary>
        void MarkSelectedItems(List<TermNode> nodes)
        {
            if (nodes == null) return;
            foreach (var node in nodes)
            {
                node.IsChecked = currentItems.Contains(node);
                if (node.Children != null)
                    MarkSelectedItems(node.Children);
            }
        }

        bool updatingA_text { get; set; }

        /// <summary>
        /// In browser mode the tree takes focus. In suggestion mode the tree items are generated
        /// first with UpdateLayout, so their selection can then be cleared.
        /// </summary>
        void ShowPop()
        {
            PositionPopup();
            if (!IsSuggestionDropDown)
                tagBrowser.Focus();
            else
            {
                tagSuggestion.UpdateLayout();
                UpdateSelectionVisuals();
            }
        }

        /// <summary>
        /// Tag is set for the duration so that tagSuggestion_SelectedItemChanged ignores these
        /// deselections. The finally block clears it even if the walk throws.
        /// </summary>
        void UpdateSelectionVisuals()
        {
            tagSuggestion.Tag = true;
            try
            {
                var trvItems = new List<TreeViewItem>();
                VisualTreeHelpers.CollectDescendants(tagSuggestion, ref trvItems, true, false);
                foreach (var item in trvItems)
                {
                    if (item.IsSelected)
                        item.IsSelected = false;
                }
            }
            finally
            {
                tagSuggestion.Tag = null;
            }
        }
        void PositionPopup()
        {
            // The popup opens only when the root visual is a FrameworkElement; otherwise nothing
            // happens.
            var rv = Application.Current != null ? Application.Current.RootVisual as FrameworkElement : null;
            if (rv == null) return;
            Popup.IsOpen = true;
        }
        /// <summary>
        /// Sizes both lists to the text box width and places them below the field, 4 pixels past
        /// its height, or above it when they would run past the bottom of the application. Example:
        /// field top 500, height 20, browser height 200, app height 600 gives 524 + 200 = 724 &gt;
        /// 600, so the top becomes 500 - 200 = 300. The offsets are set relative to the field, so
        /// left is always 0 and top is either 24 or -200.
        /// </summary>
        void UpdatePopupTransform()
        {
            if (tagBrowser == null || Application.Current == null || Application.Current.Host == null || Application.Current.Host.Content == null)
                return;

            var appHeight = Application.Current.Host.Content.ActualHeight;
            var appWidth = Application.Current.Host.Content.ActualWidth;
            tagBrowser.Width = fieldValue.ActualWidth;
            tagSuggestion.Width = fieldValue.ActualWidth;
            var pheight = tagBrowser.ActualHeight;
            var theight = fieldValue.ActualHeight + 4.0;


            if (fieldValue != null)
            {
                // Mapping the points (0,0), (1,0) and (0,1) to the root gives the origin and axis
                // vectors of the field's transform, from which the matrix below is rebuilt.
                GeneralTransform transform = fieldValue.TransformToVisual(null);

                if (transform != null)
                {
                    Point pnt = new Point(0, 0);
                    Point pnt1 = new Point(1, 0);
                    Point pnt2 = new Point(0, 1);

                    var toplPoint = transform.Transform(pnt);
                    var topRPoint = transform.Transform(pnt1);
                    var bottomLPoint = transform.Transform(pnt2);
                    double fieldTopX = toplPoint.X;
                    double fieldTopY = toplPoint.Y;

                    double popupLeft = fieldTopX;
                    double popupTop = fieldTopY + theight;

                    if (appHeight < popupTop + pheight)
                    {
                        popupTop = fieldTopY - pheight;
                    }

                    Popup.HorizontalOffset = 0.0;
                    Popup.VerticalOffset = 0.0;
                    
                    outsidePopupCanvas.Width = appWidth;
                    outsidePopupCanvas.Height = appHeight;

                    {
                        tagBrowser.HorizontalAlignment = HorizontalAlignment.Left;
                        tagBrowser.VerticalAlignment = VerticalAlignment.Top;
                        tagSuggestion.HorizontalAlignment = HorizontalAlignment.Left;
                        tagSuggestion.VerticalAlignment = VerticalAlignment.Top;

                        Canvas.SetLeft(tagBrowser, popupLeft - fieldTopX);
                        Canvas.SetTop(tagBrowser, popupTop - fieldTopY);
                        Canvas.SetLeft(tagSuggestion, popupLeft - fieldTopX);
                        Canvas.SetTop(tagSuggestion, popupTop - fieldTopY);

                        Matrix renderTransform = System.Windows.Media.Matrix.Identity;
                        renderTransform.M11 = topRPoint.X - toplPoint.X;
                        renderTransform.M12 = topRPoint.Y - toplPoint.Y;
                        renderTransform.M21 = bottomLPoint.X - toplPoint.X;
                        renderTransform.M22 = bottomLPoint.Y - toplPoint.Y;
                        renderTransform.OffsetX = toplPoint.X;
                        renderTransform.OffsetY = toplPoint.Y;

                        // The inverse of the field-to-root matrix undoes the field's placement for
                        // outsidePopupCanvas. The full-app canvas then lines up with the
                        // application instead of starting at the field.
                        MatrixTransform mxTransform = new MatrixTransform();
                        InvertMatrix(ref renderTransform);
                        mxTransform.Matrix = renderTransform;
                        outsidePopupCanvas.RenderTransform = mxTransform;
                    }
                }
            }
        }

        /// <summary>
        /// Inverts a 2D affine matrix in place using the determinant of its 2x2 part. A zero
        /// determinant leaves m untouched and returns false. Example: scale 2 with offset (10,20)
        /// has det 4 and gives M11 = M22 = 0.5 and offsets (-5,-10), which maps (10,20) back to
        /// (0,0).
        /// </summary>
        private static bool InvertMatrix(ref Matrix m)
        {
            var det = m.M11 * m.M22 - m.M12 * m.M21;
            if (det == 0d) return false;
            var mx = m;
            m.M11 = mx.M22 / det;
            m.M12 = -1 * mx.M12 / det;
            m.M21 = -1 * mx.M21 / det;
            m.M22 = mx.M11 / det;
            m.OffsetX = (mx.OffsetY * mx.M21 - mx.OffsetX * mx.M22) / det;
            m.OffsetY = (mx.OffsetX * mx.M12 - mx.OffsetY * mx.M11) / det;
            return true;
        }
        #endregion
        /// <summary>
        /// A new client is built for each suggestion request from the current connection
        /// properties, with the endpoint URL derived from SiteUrl.
        /// </summary>
        private TaxonomyInternalServiceClient GetWebServiceClient()
        {
            TaxonomyInternalServiceClient client = new TaxonomyInternalServiceClient();
            client.WebServiceUrl = SiteUrl + "/_vti_bin/TaxonomyInternalService.json";
            client.AnchorId = AnchorId;
            client.SspId = SspId;
            client.TermSetId = TermSetId;
            client.Language = 1033; // English
            client.IsKeyword = IsKeyword;
            return client;
        }
        #region IPropertyControl Members

        /// <summary>
        /// Keyword fields do not load the tree and never show the browse button; the tree comes
        /// through TermChildLoader and TaxonomyValueLoader_Completed.
        /// </summary>
        public void CreateView()
        {
            if (!IsKeyword)
            {
                TaxonomyValueLoaderTaskInfo tInfo = new TaxonomyValueLoaderTaskInfo();
                tInfo.SiteUrl = SiteUrl;
                tInfo.AnchorId = AnchorId;
                tInfo.SspId = SspId;
                tInfo.TermSetId = TermSetId;
                tInfo.Language = 1033; // English
                TermChildLoader.RegisterTask(tInfo, TaxonomyValueLoader_Completed);
            }
            else
            {
                RenderMultiTaxonomyControl();
            }
        }
        /// <summary>
        /// Replaces the empty list with the loaded tree. It subscribes to every node before showing
        /// the field, so check marks set from then on reach node_changed.
        /// </summary>
        void TaxonomyValueLoader_Completed(object sender, TaxonomyValueLoadedEventArgs e)
        {
            allTermItems = e.TermTree;
            SetTagsChangedEvents(allTermItems);
            RenderMultiTaxonomyControl();
        }
        /// <summary>
        /// Recurses into each non-empty Children list, so every node in the tree gets the handler
        /// once per call.
        /// </summary>
        void SetTagsChangedEvents(List<TermNode> ls)
        {
            foreach (var item in ls)
            {
                item.PropertyChanged += node_changed;
                if (item.Children != null && item.Children.Count > 0)
                    SetTagsChangedEvents(item.Children);
            }
        }

        private void RenderMultiTaxonomyControl()
        {
            loadingText.Visibility = Visibility.Collapsed;
            fieldValue.Visibility = Visibility.Visible;
            if (!IsKeyword)
                btnTagBrowser.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Only IsChecked changes made by the user matter here. Changes made during
        /// MarkSelectedItems are skipped through updatingA_text.
        /// </summary>
        void node_changed(object sender, PropertyChangedEventArgs e)
        {
            if (updatingA_text) return;
            var tag = (TermNode)sender;
            if (e.PropertyName == "IsChecked")
            {
                if (tag.IsChecked.Value)
                    SelectTag(tag);
                else
                    RemoveTag(tag);
            }
        }
        /// <summary>
        /// Like SelectTag, this sets updatingA_Tags before rewriting the text, so the change is not
        /// parsed back.
        /// </summary>
        private void RemoveTag(TermNode tag)
        {
            if (tag == null)
                throw new ArgumentNullException("tag");

            updatingA_Tags = true;
            if (currentItems.Contains(tag))
                currentItems.Remove(tag);


            fieldValue.Text = TermNode.ToDisplayString(currentItems);
        }
 
        /// <summary>
        /// Text the user typed, or text that has been cleared, is parsed into currentItems. Then a
        /// suggestion request is sent for the part after the last semicolon. Example: "Red; Gre"
        /// requests suggestions for "Gre", while "Red;" leaves nothing to look up and closes the
        /// popups. When the code itself set the text, the flag is only cleared. Either way,
        /// FieldValue change is announced.
        /// </summary>
        void fieldValue_keyUp(object sender, RoutedEventArgs e)
        {
            if (!updatingA_Tags || (string.IsNullOrWhiteSpace(fieldValue.Text)))
            {
                //All tags
                var txt = fieldValue.Text;

                this.OnFieldValueChanged(txt);

                //Suggestions are requested only for the text after the last semicolon
                var iof = txt.LastIndexOf(';');
                if (iof != -1)
                {
                    txt = txt.Substring(iof + 1).Trim();
                }

                if (!string.IsNullOrEmpty(txt))
                {
                    var taxonomyService = GetWebServiceClient();
                    taxonomyService.GetSuggestionsComleted += TaxonomyServiceGetHintsCompleted;
                    taxonomyService.GetSuggestionsAsync(txt, null);
                }
                else
                {
                    this.closePopups();
                }
            }
            else
            {
                updatingA_Tags = false;
            }

            this.OnPropertyChanged("FieldValue");
        }

        /// <summary>
        /// Keeps currentItems aligned by position with the completed labels in the text; the
        /// unfinished last label is left out. Extra items are cut from the end. Each slot whose
        /// label differs is looked up again in the tree, or a new term with an empty Guid id is
        /// created when IsAddTerms is on. Example: items [Red, Blue] and text "Red; Green;" keep
        /// Red and replace Blue with the node labelled Green.
        /// </summary>
        private void OnFieldValueChanged(string txt)
        {
            var tags = GetTermNodeTags(txt);
            if (tags.Count == 0)
            {
                //deleted everything
                currentItems.Clear();
                return;
            }

            if (currentItems.Count == 0)
            {
                // The first fill goes through ParseTags, which drops unknown labels and duplicates
                // instead of storing null slots.
                currentItems.AddRange(ParseTags(txt));
                return;
            }
            if (currentItems.Count > tags.Count)
            {
                currentItems.RemoveRange(tags.Count, currentItems.Count - tags.Count);
            }
            for (var i = 0; i < tags.Count; i++)
            {
                if (currentItems.Count > i)
                {
                    var ci = currentItems[i];
                    if (ci == null || ci.DefaultLabel != tags[i])
                    {
                        var newTag = TermNode.FindTermNodeByLabel(allTermItems, tags[i]);
                        if (newTag == null && IsAddTerms)
                        {
                            newTag = new TermNode { Id = Guid.Empty.ToString(), DefaultLabel = tags[i] };
                        }
                        currentItems[i] = newTag;
                    }
                }
                else
                {
                    var newTag = TermNode.FindTermNodeByLabel(allTermItems, tags[i]);
                    if (newTag == null && IsAddTerms)
                    {
                        newTag = new TermNode { Id = Guid.Empty.ToString(), DefaultLabel = tags[i] };
                    }
                    currentItems.Add(newTag);
                }
            }
        }

        /// <summary>
        /// Every suggestion from every group becomes a selectable TermNode in one flat list. Any
        /// exception while reading the result is swallowed, which leaves the popup as it was.
        /// </summary>
        void TaxonomyServiceGetHintsCompleted(object sender, GetSuggestionsComletedEventArgs e)
        {
            try
            {
                var results = new List<TermNode>();
                foreach (var suggestionGroup in e.Items)
                {
                    foreach (var suggestion in suggestionGroup.Suggestions)
                    {
                        var node = new TermNode { Id = suggestion.Id, DefaultLabel = suggestion.DefaultLabel, Paths = suggestion.Paths, AllowForSelection = true };
                        results.Add(node);
                    }
                }
                if (results.Count > 0)
                {
                    showSugesstion(results);
                }
                else
                {
                    this.closePopups();
                }
            }
            catch (Exception)
            {

            }
        }

        public string FieldName
        {
            get
            {
                return fielName.Text;
            }
            set
            {
                fielName.Text = value;
            }
        }

        public string[] ContentTypes
        {
            get { return _ContentTypes; }
            set { _ContentTypes = value; }
        }

        /// <summary>
        /// With IsAddTerms on and no trailing semicolon, a ";" is appended so the last typed label
        /// counts as a tag. The value is then built from the text alone, with unknown labels
        /// becoming new terms. Otherwise currentItems is used, falling back to parsing the text
        /// when it is empty.
        /// </summary>
        public object FieldValue
        {
            get
            {
                string result = fieldValue.Text.Trim();
                if (IsAddTerms && !result.EndsWith(";"))
                {
                    result += ";";
                    return TermNode.ToTaxonomyString(ParseTags(result));
                }

                if (currentItems.Count == 0)
                {
                    return TermNode.ToTaxonomyString(ParseTags(result));
                }
                else
                {
                    return TermNode.ToTaxonomyString(currentItems);
                }
            }
            // Parses the serialized value: pieces are separated by ";#" and each one is split at
            // its first '|' into label and id. Example: "Red|a;#Blue|b" gives two terms. Pieces
            // without '|' are skipped. The text is rewritten under updatingA_Tags only when at
            // least one term was found.
            set
            {
                fieldValue.Text = string.Empty;
                currentItems.Clear();
                if (value != null)
                {
                    string taxonomyValue = value.ToString();


                    foreach (var tag in taxonomyValue.Split(new[] { ";#" }, StringSplitOptions.None))
                    {
                        var idIof = tag.IndexOf('|');
                        if (idIof != -1)
                        {
                            TermNode newTag;
                            var newTag2 = new TermNode();
                            newTag2.DefaultLabel = tag.Substring(0, idIof);
                            newTag2.Id = tag.Substring(idIof + 1);
                            newTag = newTag2;
                            currentItems.Add(newTag);
                        }
                    }
                    if (currentItems.Count > 0)
                    {
                        this.updatingA_Tags = true;
                        fieldValue.Text = TermNode.ToDisplayString(currentItems);
                    }
                }
            }
        }
        /// <summary>
        /// Converts the completed labels into term nodes. A label that is not in the tree, with
        /// IsAddTerms off, is dropped, and a node already in the result is not added twice.
        /// </summary>
        List<TermNode> ParseTags(string text)
        {
            var result = new List<TermNode>();
            var tntags = GetTermNodeTags(text);
            foreach (var tag in tntags)
            {
                var newTag = TermNode.FindTermNodeByLabel(allTermItems, tag);
                if (newTag == null && this.IsAddTerms)
                {
                    newTag = new TermNode { Id = Guid.Empty.ToString(), DefaultLabel = tag };
                }
                if (newTag != null && !result.Contains(newTag))
                    result.Add(newTag);
            }
            return result;
        }
        /// <summary>
        /// Returns only labels that end with a semicolon, trimmed and non-empty. Example: "A; B; C"
        /// gives [A, B], because C is still being typed, and "A;;B;" gives [A, B].
        /// </summary>
        List<string> GetTermNodeTags(string text)
        {
            var tags = new List<string>();
            if (!string.IsNullOrEmpty(text))
            {
                text = text.Trim();
                bool hasRemainder = !text.EndsWith(";");
                var parts = text.Split(';');
                var count = hasRemainder ? parts.Length - 1 : parts.Length;
                for (var i = 0; i < count; i++)
                {
                    var parsedTag = parts[i].Trim();
                    if (!string.IsNullOrEmpty(parsedTag))
                    {
                        tags.Add(parsedTag);
                    }
                }

            }
            return tags;
        }

        public bool Required
        {
            get
            {
                // The bold font weight of the name label is the only stored record of this flag,
                // so the getter reads it back from there.
                return this.fielName.FontWeight == FontWeights.Bold;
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

        public string SiteUrl
        {
            get { return _SiteUrl; }
            set { _SiteUrl = value; }
        }

        public string SspId
        {
            get { return _SspId; }
            set { _SspId = value; }
        }

        public string TermSetId
        {
            get { return _TermSetId; }
            set { _TermSetId = value; }
        }

        public string AnchorId
        {
            get { return _AnchorId; }
            set { _AnchorId = value; }
        }

        public bool UserCreated
        {
            get { return _UserCreated; }
            set { _UserCreated = value; }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        void OnPropertyChanged(string name)
        {
            // The handler is copied to a local first, so it cannot become null between the check
            // and the call.
            var pc = this.PropertyChanged;
            if (pc != null)
            {
                pc(this, new PropertyChangedEventArgs(name));
            }
        }

        #endregion
        public bool IsKeyword
        {
            get { return _IsKeyword; }
            set { _IsKeyword = value; }
        }

        #region IPropertyControl Members

        public bool IsAddTerms
        {
            get { return _IsAddTerms; }
            set { _IsAddTerms = value; }
        }

        #endregion

        #region IPropertyControl Members

        public void ShowWarning()
        {
            requiredFieldWarning.Visibility = Visibility.Visible;
        }

        public void HideWarning()
        {
            requiredFieldWarning.Visibility = Visibility.Collapsed;
        }

        #endregion
    }
}
