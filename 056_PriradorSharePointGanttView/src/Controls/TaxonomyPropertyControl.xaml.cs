/*
 * A Silverlight user control for choosing one managed-metadata term, either by typing into a text
 * box or by browsing a term tree shown in a popup. CreateView starts an asynchronous load of the
 * term set, and when it completes the tree is stored and the input and browse button replace the
 * loading text. Typing asks the taxonomy web service for suggestions and shows them in the same
 * tree control, while the browse button swaps the full tree back in. IsDropDownOpen is the switch
 * for the popup, and tagBrowser.Tag and the p_selectionFromValue flag keep selection or text
 * changes made in code from being handled as user input. FieldValue turns the chosen term, or the
 * typed text matched against the loaded terms, into a taxonomy string.
 */
namespace Prirador.SharePoint.GanttView.Controls {
    using Microsoft.SharePoint.Taxonomy.WebServices;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Documents;
    using System.Windows.Ink;
    using System.Windows.Input;
    using System.Windows.Media;
    using System.Windows.Media.Animation;
    using Prirador.SharePoint.GanttView.Taxonomy;


    public partial class TaxonomyPropertyControl : UserControl, IPropertyControl, INotifyPropertyChanged {
        /// <summary>
        /// The term the user picked or that FieldValue was set to; null means the text box holds
        /// free text, which FieldValue resolves by label.
        /// </summary>
        private TermNode p_selectedValue;
        /// <summary>
        /// Changing this property runs p_isDropDownOpen, which opens the popup and selects the
        /// current term on true and closes it on false; the control opens and closes the popup
        /// through this property.
        /// </summary>
        public static readonly DependencyProperty IsDropDownOpenProperty = DependencyProperty.Register("IsDropDownOpen", typeof(bool), typeof(TaxonomyPropertyControl), new PropertyMetadata(false, new PropertyChangedCallback(p_isDropDownOpen)));
        private List<TermNode> p_list;
        /// <summary>
        /// True while the tree shows service suggestions rather than the full term set;
        /// p_popupShown then leaves keyboard focus in the text box.
        /// </summary>
        private bool p_suggessionDropDown;
        /// <summary>
        /// Set just before the code itself writes fieldValue.Text, so the next
        /// fieldValueTextChanged skips clearing the selection and querying suggestions; that
        /// handler resets it.
        /// </summary>
        private bool p_programmingNeedUpdate;
        private string[] p_contentTypes;
        private string p_siteUrl;
        private string p_sspId;
        private string p_termSetId;
        private string p_anchor;
        private bool p_userCreted;
        /// <summary>
        /// Lets FieldValue accept typed labels that match no loaded term (see p_terms).
        /// </summary>
        private bool p_isAddTerms;

        private TermNode p_SelectedValue {
            get {
                return p_selectedValue;
            }
            set {
                p_selectedValue = value;
            }
        }

        private List<TermNode> p_Terms {
            get {
                return p_list;
            }
            set {
                p_list = value;
            }
        }

        public bool IsSuggestionDropDown {
            get {
                return p_suggessionDropDown;
            }
            set {
                p_suggessionDropDown = value;
            }
        }

        public bool IsDropDownOpen {
            get {
                return (bool)GetValue(IsDropDownOpenProperty);
            }
            set {
                SetValue(IsDropDownOpenProperty, value);
            }
        }

        /// <summary>
        /// Wires the popup, tree and text box events. p_Terms starts as an empty list so the browse
        /// button has a source before the load started by CreateView completes.
        /// </summary>
        public TaxonomyPropertyControl() {
            // Required to initialize variables
            InitializeComponent();

            // To show popup treeview
            btnTagBrowser.Click += new RoutedEventHandler(btnTermBrowserClicked);
            this.loadingText.Text = TextResources.Loading;
            this.SizeChanged += new SizeChangedEventHandler(p_controlSizeChanged);
            this.tagBrowser.SizeChanged += new SizeChangedEventHandler(p_popupControlSizeChanged);
            this.outsidePopupCanvas.MouseLeftButtonDown += new MouseButtonEventHandler(pp_closePopup);
            this.LostFocus += new RoutedEventHandler(p_controlLostFocusEvent);
            this.tagBrowser.SelectedItemChanged += new RoutedPropertyChangedEventHandler<object>(p_popupSelectedChanged);
            this.tagBrowser.MouseLeftButtonDown += new MouseButtonEventHandler(p_previvewMouseButtonDown);
            this.fieldValue.TextChanged += new TextChangedEventHandler(fieldValueTextChanged);
            this.p_Terms = new List<TermNode>();
            this.outsideCanvas.LostFocus += new RoutedEventHandler(p_window_LostFocus);
        }

        private void p_hidePopup() {
            IsSuggestionDropDown = false;
            IsDropDownOpen = false;
        }

        /// <summary>
        /// The list replaces the tree's source, and IsSuggestionDropDown is set before opening so
        /// p_popupShown does not move focus away from the text box.
        /// </summary>
        private void p_showUpPopup(List<TermNode> items) {
            this.tagBrowser.ItemsSource = items;
            IsSuggestionDropDown = true;
            IsDropDownOpen = true;
        }

        /// <summary>
        /// Marks mouse clicks inside the tree as handled so they stop bubbling; a click that
        /// reaches outsidePopupCanvas instead closes the drop-down through pp_closePopup.
        /// </summary>
        private void p_previvewMouseButtonDown(object sender, MouseButtonEventArgs e) {
            e.Handled = true;
        }

        private bool p_selectionFromValue {
            get {
                return p_programmingNeedUpdate;
            }
            set {
                p_programmingNeedUpdate = value;
            }
        }

        /// <summary>
        /// Treats a tree selection as the user's choice only while the popup is open and
        /// tagBrowser.Tag is null; p_popupShown and p_expandPopupNode set Tag while they change
        /// selection in code, so their changes are ignored here. A null selection still closes the
        /// popup.
        /// </summary>
        private void p_popupSelectedChanged(object sender, RoutedPropertyChangedEventArgs<object> e) {
            if (IsDropDownOpen) {
                if (tagBrowser.Tag == null) {
                    TermNode selected = (TermNode)tagBrowser.SelectedItem;
                    if (selected != null) {
                        // The selection is stored first, so the FieldValue change raised from
                        // TextChanged gives the new term. This flag keeps that event from
                        // clearing the selection.
                        this.p_SelectedValue = selected;
                        p_selectionFromValue = true;
                        this.fieldValue.Text = selected.DefaultLabel;
                    }
                    IsDropDownOpen = false;
                }
            }
        }

        private void p_controlLostFocusEvent(object sender, RoutedEventArgs e) {
            p_focusChanged(true);
        }

        private void p_window_LostFocus(object sender, RoutedEventArgs e) {
            p_focusChanged(false);
        }

        /// <summary>
        /// Hides the drop-down when focus has moved to something other than the browse button and
        /// outside outsideCanvas, judged by the Canvas that FindVisualParent returns for the
        /// focused element; with no focused element it hides. The control's LostFocus passes true
        /// and outsideCanvas's passes false, and both paths hide under the same conditions.
        /// </summary>
        private void p_focusChanged(bool focus) {
            UIElement focused = FocusManager.GetFocusedElement() as UIElement;
            if (focused != null) {
                if (focused != this.btnTagBrowser) {
                    Canvas canvas = focused.FindVisualParent<Canvas>();
                    if (canvas != this.outsideCanvas) {
                        if (focus) {
                            TaxonomyPropertyControl control = focused.FindVisualParent<TaxonomyPropertyControl>();
                            if (canvas != this.outsideCanvas) {
                                p_hidePopup();
                            }
                        }
                        else {
                            p_hidePopup();
                        }
                    }

                }
            }
            else {
                p_hidePopup();
            }
        }

        /// <summary>
        /// Static change callback for IsDropDownOpen: true runs p_popupShown on the owning control,
        /// false closes Popup directly. As with any dependency property, assigning the value it
        /// already has does not invoke this.
        /// </summary>
        private static void p_isDropDownOpen(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            TaxonomyPropertyControl control = d as TaxonomyPropertyControl;
            bool newValue = (bool)e.NewValue;
            bool oldValue = (bool)e.OldValue;
            if (newValue) {
                control.p_popupShown();
            }
            else {
                control.Popup.IsOpen = false;
            }
        }

        private static void p_hidePopup(DependencyObject d, DependencyPropertyChangedEventArgs e) {
        }

        private void pp_closePopup(object sender, MouseButtonEventArgs e) {
            IsDropDownOpen = false;
        }

        private void p_popupControlSizeChanged(object sender, SizeChangedEventArgs e) {
            p_syncPopupSizePosition();
        }

        private void p_controlSizeChanged(object sender, SizeChangedEventArgs e) {
        }

        /// <summary>
        /// If suggestions replaced the tree's source, the loaded terms are put back first, and
        /// IsSuggestionDropDown is cleared so p_popupShown focuses the tree before the popup is
        /// toggled.
        /// </summary>
        private void btnTermBrowserClicked(object sender, RoutedEventArgs e) {
            if (this.tagBrowser.ItemsSource != this.p_Terms) {
                this.tagBrowser.ItemsSource = this.p_Terms;
            }

            IsSuggestionDropDown = false;
            IsDropDownOpen = !IsDropDownOpen;
        }

        /// <summary>
        /// Opens the popup, then, if a term is chosen, expands every node, finds the tree item
        /// whose term Id matches, selects it and collapses the other branches. Tag is set for the
        /// whole search and cleared in finally, so the selection made here is not taken as a user
        /// pick even if an exception is thrown.
        /// </summary>
        private void p_popupShown() {
            p_showPopup();
            // If this control shown from suggession control
            // should no be focused
            if (!IsSuggestionDropDown) {
                // Need to make focus to show popup
                this.tagBrowser.Focus();
            }
            if (this.p_SelectedValue != null) {
                // Expand tree to find corresponding item
                tagBrowser.Tag = true;
                try {
                    // Layout is updated before and after ExpandAll so the item containers,
                    // including newly expanded children, exist before FindVisualChildren walks
                    // them.
                    tagBrowser.UpdateLayout();
                    tagBrowser.ExpandAll();
                    tagBrowser.UpdateLayout();
                    List<TreeViewItem> items = new List<TreeViewItem>();
                    tagBrowser.FindVisualChildren(ref items, true, false);
                    foreach (TreeViewItem item in items) {
                        if (((TermNode)item.DataContext != null) && p_SelectedValue.Id == ((TermNode)item.DataContext).Id) {
                            item.IsSelected = true;
                            tagBrowser.CollapseAllButSelectedPath();
                            break;
                        }
                    }
                }
                finally {
                    tagBrowser.Tag = null;
                }
            }
        }

        /// <summary>
        /// Clears the selection of every found tree item under the same Tag guard, so
        /// p_popupSelectedChanged ignores these changes.
        /// </summary>
        private void p_expandPopupNode() {
            tagBrowser.Tag = true;
            try {
                List<TreeViewItem> items = new List<TreeViewItem>();
                tagBrowser.FindVisualChildren(ref items, true, false);
                foreach (TreeViewItem item in items) {
                    if (item.IsSelected) {
                        item.IsSelected = false;
                    }
                }
            }
            finally {
                tagBrowser.Tag = null;
            }
        }

        /// <summary>
        /// Opens the popup only when the application and its root visual exist.
        /// </summary>
        private void p_showPopup() {
            if (Application.Current != null) {
                if (Application.Current.RootVisual as FrameworkElement != null) {
                    Popup.IsOpen = true;
                }
            }
        }

        /// <summary>
        /// Gives the tree the text box's width and places it below the box, flipping it above when
        /// it would run past the bottom of the host. The box's mapping to root coordinates is
        /// rebuilt as an affine matrix from where three points land: (0,0) gives the offset, (1,0)
        /// and (0,1) give the axis vectors. The inverse of that mapping is applied to
        /// outsidePopupCanvas, which is sized to the whole host.
        /// </summary>
        private void p_syncPopupSizePosition() {

            if (tagBrowser != null && Application.Current != null && Application.Current.Host != null && Application.Current.Host.Content != null) {
                double parentActualHeight = Application.Current.Host.Content.ActualHeight;
                double parentActualWidth = Application.Current.Host.Content.ActualWidth;

                tagBrowser.Width = fieldValue.ActualWidth;
                double popupHeight = tagBrowser.ActualHeight;
                // Gap below the text box: its height plus 4 pixels.
                double offset = fieldValue.ActualHeight + 4;

				if ((this != null)) {
					GeneralTransform vs = fieldValue.TransformToVisual(null);
					if ((vs != null)) {
						Point p1 = new Point(0, 0);
						Point p2 = new Point(1, 0);
						Point p3 = new Point(0, 1);

						Point tp1 = vs.Transform(p1);
						Point tp2 = vs.Transform(p2);
						Point tp3 = vs.Transform(p3);

						double nx = tp1.X;
						double ny = tp1.Y;

						double cx = nx;
						double cy = ny + offset;

						// Popup should appear below control 

						// Popup should not appear out user screen border
						// So if bottom border performed, need to show popup on top
						if (parentActualHeight < (cy + popupHeight)) {
							// Example: a text box at ny = 500 with height 20 gives cy = 524; with
							// a 150-high tree in a 600-high host, 524 + 150 exceeds 600, so cy
							// becomes 350, a top of −150 relative to the text box.
							cy = ny - popupHeight;
						}

						Popup.HorizontalOffset = 0;
						Popup.VerticalOffset = 0;
						outsidePopupCanvas.Width = parentActualWidth;
						outsidePopupCanvas.Height = parentActualHeight;


						tagBrowser.HorizontalAlignment = HorizontalAlignment.Left;
						tagBrowser.VerticalAlignment = VerticalAlignment.Top;
						// The tree's position is relative to the text box's origin: left 0, top
						// either the gap below it or minus the tree height above it.
						Canvas.SetLeft(tagBrowser, cx - nx);
						Canvas.SetTop(tagBrowser, cy - ny);

						Matrix m = Matrix.Identity;
						m.M11 = tp2.X - tp1.X;
						m.M12 = tp2.Y - tp1.Y;
						m.M21 = tp3.X - tp1.X;
						m.M22 = tp3.Y - tp1.Y;
						m.OffsetX = tp1.X;
						m.OffsetY = tp1.Y;

						MatrixTransform mt = new MatrixTransform();
						bool inverted = tryInvert(ref m);
						mt.Matrix = m;
						outsidePopupCanvas.RenderTransform = mt;
					}
				}
            }
		}

		/// <summary>
		/// Inverts a 2D affine matrix in place using Silverlight's row-vector convention (x' =
		/// x·M11 + y·M21 + OffsetX). Returns false and leaves m unchanged when the determinant is
		/// zero. Example: a pure translation by (10, 20) has determinant 1, and its inverse has
		/// offsets (−10, −20).
		/// </summary>
		private static bool tryInvert(ref Matrix m) {
			double det = m.M11 * m.M22 - m.M21 * m.M12;
			if (det == 0) {
				return false;
			}
			
			// m0 keeps the original values because m is overwritten field by field.
			Matrix m0 = m;
	
			m.M11 = m0.M22 / det;
			m.M12 = -1 * m0.M12 / det;
			m.M21 = -1 * m0.M21 / det;
			m.M22 = m0.M11 / det;
			m.OffsetX = ((m0.OffsetY * m0.M21) - (m0.OffsetX * m0.M22)) / det;
			m.OffsetY = ((m0.OffsetX * m0.M12) - (m0.OffsetY * m0.M11)) / det;
			return true;
		}

        /// <summary>
        /// Starts the asynchronous load of the term tree for the configured site, term store, term
        /// set and anchor, so SiteUrl, SspId, TermSetId and AnchorId must be set first; the result
        /// arrives in taxonomyValueHandler.
        /// </summary>
        public void CreateView() {
            TaxonomyValueLoaderTaskInfo info = new TaxonomyValueLoaderTaskInfo();
            info.SiteUrl = this.SiteUrl;
            info.AnchorId = this.AnchorId;
            info.SspId = this.SspId;
            info.TermSetId = this.TermSetId;
            info.Language = 1033;
            TaxonomyValueLoader.loadTaxonomyValuesAsync(info, taxonomyValueHandler);
        }

        /// <summary>
        /// Replaces p_Terms with the loaded tree, which FieldValue uses for label lookups and the
        /// browse button shows, then reveals the input controls.
        /// </summary>
        private void taxonomyValueHandler(object sender, TaxonomyValueLoadedEventArgs e) {
            this.p_Terms = e.TermTree;
            p_setChoiceValues();
        }

        /// <summary>
        /// Builds a new service client per request, addressed at the site's
        /// TaxonomyInternalService.json endpoint and scoped to the same term store, term set and
        /// anchor as the tree load.
        /// </summary>
        private Microsoft.SharePoint.Taxonomy.WebServices.TaxonomyInternalServiceClient GetTaxonomyServiceClient () {
			var client = new Microsoft.SharePoint.Taxonomy.WebServices.TaxonomyInternalServiceClient();
			client.WebServiceUrl = this.SiteUrl + "/_vti_bin/TaxonomyInternalService.json";
			client.AnchorId = AnchorId;
			client.SspId = SspId;
			client.TermSetId = TermSetId;
			client.Language = 1033;
			return client;
		}

        private void p_setChoiceValues() {
            this.loadingText.Visibility = Visibility.Collapsed;
            this.fieldValue.Visibility = Visibility.Visible;
            this.btnTagBrowser.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// For user typing, clears the chosen term so FieldValue falls back to label matching, then
        /// requests suggestions for non-empty text or hides the drop-down for empty text. When the
        /// change came from code, it only resets p_selectionFromValue. Each call raises
        /// PropertyChanged for FieldValue.
        /// </summary>
        private void fieldValueTextChanged(object sender, RoutedEventArgs e) {
            if (!p_selectionFromValue) {
                this.p_SelectedValue = null;
                string t = this.fieldValue.Text;
                if (!string.IsNullOrEmpty(t)) {
					Microsoft.SharePoint.Taxonomy.WebServices.TaxonomyInternalServiceClient client = GetTaxonomyServiceClient();
					client.GetSuggestionsComleted += new EventHandler<Microsoft.SharePoint.Taxonomy.WebServices.GetSuggestionsComletedEventArgs>(client_GetSuggestionsComleted);
					client.GetSuggestionsAsync(t, null);
                } else {
                    this.p_hidePopup();
                }
            }
            else {
                p_selectionFromValue = false;
            }
            OnPropertyChanged("FieldValue");
        }

		/// <summary>
		/// Flattens every suggestion of every returned item into TermNodes and shows them as a
		/// suggestion drop-down; no suggestions hide it. Any exception raised here is swallowed and
		/// the popup stays as it was.
		/// </summary>
		void client_GetSuggestionsComleted(object sender, Microsoft.SharePoint.Taxonomy.WebServices.GetSuggestionsComletedEventArgs e) {
			try {
				List<TermNode> list = new List<TermNode>();
				foreach (var item in e.Items) {
					foreach (var suggestion in item.Suggestions) {
						list.Add(new TermNode() { Id = suggestion.Id, DefaultLabel = suggestion.DefaultLabel, Paths = suggestion.Paths });
					}
				}

				if (list.Count > 0) {
					this.p_showUpPopup(list);
				}
				else {
					this.p_hidePopup();
				}
			} catch (Exception) {
			}
		}

		#region IFeatureProperty Members

		public string FieldName {
            get {
                return this.fielName.Text;
            }
            set {
                this.fielName.Text = value;
            }
        }

        public string[] ContentTypes {
            get {
                return this.p_contentTypes;
            }
            set {
                this.p_contentTypes = value;
            }
        }

        /// <summary>
        /// Getter: a chosen term is serialized directly; otherwise the typed text is resolved
        /// through p_terms and that list is serialized. Setter: clears text and selection, then
        /// parses the value with TermNode.Parse and, on success, shows its label and keeps it as
        /// the chosen term; a null or unparsable value leaves the field empty.
        /// </summary>
        public object FieldValue {
            get {
                if(this.p_SelectedValue == null) {
					string text = fieldValue.Text;
                return Microsoft.SharePoint.Taxonomy.WebServices.TermNode.ToTaxonomyString( p_terms(text));
                }
                return this.p_SelectedValue.ToTaxonomyString();
            }
            set {
                this.fieldValue.Text = string.Empty;
                this.p_SelectedValue = null;
                if (value != null) {
                    string valueString = value.ToString();
                    TermNode node = TermNode.Parse(valueString);
                    if (node != null) {
                        // Keeps the TextChanged raised by the next line from clearing the
                        // selection and querying suggestions for a term that is already known.
                        p_selectionFromValue = true;
                        this.fieldValue.Text = node.DefaultLabel;
                        this.p_SelectedValue = node;
                    }
                }
            }
        }

        /// <summary>
        /// Resolves the text to at most one term: the semicolon-separated labels are tried in
        /// order, and the first that matches a loaded term by label, or any label when IsAddTerms
        /// allows a new term with an empty Guid id, is returned. Example: "Foo; Bar" with only Bar
        /// loaded and IsAddTerms false yields [Bar]; with IsAddTerms true it yields a new Foo.
        /// </summary>
        private List<TermNode> p_terms(string value) {
            List<TermNode> returnTerms = new List<TermNode>();
            foreach (string term in p_splitTaxonamy(value)) {
                TermNode selectedValue = TermNode.FindTermNodeByLabel(p_list, term);
                if (selectedValue == null && this.IsAddTerms) {
                    selectedValue = new TermNode() {
                        Id = Guid.Empty.ToString(),
                        DefaultLabel = term
                    };
                }
                if (selectedValue != null) {
                    returnTerms.Add(selectedValue);
                    break;
                }
            }
            return returnTerms;
        }

        /// <summary>
        /// Splits on ';', trims each part and drops empty ones: " a ; ;b " gives ["a", "b"].
        /// </summary>
        private List<string> p_splitTaxonamy(string value) {
            List<string> returnValues = new List<string>();
            foreach (string term in value.Split(new char[] { ';' })) {
                string trimmedTerm = term.Trim();
                if (!string.IsNullOrEmpty(trimmedTerm)) {
                    returnValues.Add(trimmedTerm);
                }
            }
            return returnValues;
        }


        /// <summary>
        /// Required state is stored only as the label's font weight; the setter also toggles the
        /// required sign.
        /// </summary>
        public bool Required {
            get {
                return this.fielName.FontWeight == FontWeights.Bold;
            }
            set {
                if (value) {
                    this.fielName.FontWeight = FontWeights.Bold;
                    this.fielReuquiredSign.Visibility = Visibility.Visible;
                }
                else {
                    this.fielName.FontWeight = FontWeights.Normal;
                    this.fielReuquiredSign.Visibility = Visibility.Collapsed;
                }
            }
        }

        public string SiteUrl {
            get { return p_siteUrl; }
            set { p_siteUrl = value; }
        }

        public string SspId {
            get { return p_sspId; }
            set { p_sspId = value; }
        }

        public string TermSetId {
            get { return p_termSetId; }
            set { p_termSetId = value; }
        }

        public string AnchorId {
            get { return p_anchor; }
            set { p_anchor = value; }
        }

        public bool UserCreated {
            get { return p_userCreted; }
            set { p_userCreted = value; }
        }

        public bool IsAddTerms {
            get { return p_isAddTerms; }
            set { p_isAddTerms = value; }
        }

        private void OnPropertyChanged(string propertyName) {
            if (PropertyChanged != null) {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        #region IFeaturePropertyControl Members

        public void ShowWarning() {
            this.requiredFieldWarning.Visibility = Visibility.Visible;
        }

        public void HideWarning() {
            this.requiredFieldWarning.Visibility = Visibility.Collapsed;
        }

        #endregion
    }
}
