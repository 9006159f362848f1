/*
 * Lets the user filter items in one of two modes, reports every change through FilterModified, and
 * lets consumers read the active filters with GetFilters. Simple mode turns the text box into one
 * Contains filter on AllItemsText. Advanced mode shows the custom filter list as colored labels
 * and edits it in an EditFilterWindow. When ClientViewSettings.Current exists, the filters, the
 * enable checkbox and the mode are restored from it in the constructor and written back when they
 * change. Typing is debounced by a 300 ms timer, and every path ends in ModifyFilter, which
 * redraws the labels and raises the event.
 */
namespace Prirador.SharePoint.ResourceUtilizationView.Controls
{
    using System;
    using System.Collections.Specialized;
    using System.Linq;
    using System.Threading;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Media;
    using Prirador.SharePoint.ResourceUtilizationView.Filters;

    public partial class FilterPanel : UserControl
    {
        /// <summary>
        /// The custom add and remove keep handlers in this field so ModifyFilter can invoke it
        /// directly. Removing the last handler leaves it null.
        /// </summary>
        private EventHandler filterModified;

        public event EventHandler FilterModified
        {
            add { this.filterModified = (EventHandler)Delegate.Combine(this.filterModified, value); }
            remove { this.filterModified = (EventHandler)Delegate.Remove(this.filterModified, value); }
        }

        /// <summary>
        /// Reads IsChecked.Value, so the checkbox must hold true or false rather than null.
        /// </summary>
        public bool AdvancedFilterEnable
        {
            get { return this.EnableFilterCheckBox.IsChecked.Value; }
            set { this.EnableFilterCheckBox.IsChecked = value; }
        }

        /// <summary>
        /// Returns either a fresh collection or the result of CustomFilters.Clone(). In advanced
        /// mode with the checkbox cleared it returns an empty collection, even when custom filters
        /// exist. In simple mode, typing "abc" gives one expression, AllItemsText Contains "abc",
        /// and an empty box gives none.
        /// </summary>
        public FilterExpressionCollection GetFilters()
        {
            FilterExpressionCollection filters = new FilterExpressionCollection();
            if (this.IsAdvancedFilter)
            {
                if (this.AdvancedFilterEnable)
                {
                    filters = this.CustomFilters.Clone();
                }
            }
            else
            {
                if (!string.IsNullOrEmpty(FilterText.Text))
                {
                    filters.Add(new FilterExpression { Property = new PropertyData { PropertyName = "AllItemsText", Description = string.Empty }, FilterOperator = FilterOperatorType.Contains, FilterValue = FilterText.Text });
                }
            }
            return filters;
        }

        protected FilterExpressionCollection CustomFilters { get; private set; }

        /// <summary>
        /// InitializeComponent must run first because every later step uses the named controls.
        /// Saved state is restored before the handlers are attached. Otherwise setting the checkbox
        /// would run EnableFilterCheckBox_ChangeValue, which writes the setting back and raises
        /// FilterModified during construction.
        /// </summary>
        public FilterPanel()
        {
            this.InitializeComponent();

            this.CustomFilters = new FilterExpressionCollection();
            if (ClientViewSettings.Current != null)
            {
                string filters = ClientViewSettings.Current.GetCustomFilter();
                if (!string.IsNullOrEmpty(filters))
                {
                    // CustomFilterWindow_Closed saves the filters as JSON, and an empty string
                    // means none were saved.
                    this.CustomFilters = JsonHelper.FromJson<FilterExpressionCollection>(filters);
                }

                bool? advFiltersEnableCookie = ClientViewSettings.Current.GetEnableCustomFilter();
                if (advFiltersEnableCookie.HasValue)
                {
                    this.EnableFilterCheckBox.IsChecked = advFiltersEnableCookie.Value;
                }

                bool? advFiltersEnableExpander = ClientViewSettings.Current.GetShowAdvancedFilter();
                if (advFiltersEnableExpander.HasValue)
                {
                    // Advanced mode is restored only when it was saved as shown and saved filters
                    // exist; a saved true with no filters falls back to simple mode. Either branch
                    // writes the flag back through the setter. With no saved value, the mode from
                    // InitializeComponent stays.
                    if (advFiltersEnableExpander.Value == true && this.CustomFilters.Count > 0)
                    {
                        this.IsAdvancedFilter = true;
                    }
                    else
                    {
                        this.IsAdvancedFilter = false;
                    }
                }
                // Draws labels for the restored filters. Without settings this step is skipped and
                // the list stays empty.
                this.RefreshLabelFilters();
            }

            FilterText.TextChanged += new TextChangedEventHandler(FilterText_TextChanged);
            this.CustomFilters.CollectionChanged += new NotifyCollectionChangedEventHandler(CustomFilters_CollectionChanged);
            this.EnableFilterCheckBox.Checked += new RoutedEventHandler(EnableFilterCheckBox_ChangeValue);
            this.EnableFilterCheckBox.Unchecked += new RoutedEventHandler(EnableFilterCheckBox_ChangeValue);
            this.AdvancedSearchButton.Click += new RoutedEventHandler(AdvancedSearchButton_Click);
            this.CustomFilterPanel.MouseLeftButtonUp += new MouseButtonEventHandler(CustomFilterPanel_MouseLeftButtonUp);
        }

        void CustomFilterPanel_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            this.EditFilters();
        }

        /// <summary>
        /// Label colors and the result of GetFilters both depend on the checkbox. So the state is
        /// persisted, and ModifyFilter then redraws and notifies.
        /// </summary>
        void EnableFilterCheckBox_ChangeValue(object sender, RoutedEventArgs e)
        {
            if (ClientViewSettings.Current != null)
            {
                ClientViewSettings.Current.SetEnableCustomFilter(this.EnableFilterCheckBox.IsChecked.Value);
            }
            this.ModifyFilter();
        }
        /// <summary>
        /// The pending debounce timer, or null when none is waiting. lock(this) guards it because
        /// the timer callback runs on a thread-pool thread.
        /// </summary>
        private Timer timerHandler;

        internal bool SuppressTextChange { get; set; }

        /// <summary>
        /// A set SuppressTextChange swallows exactly one TextChanged and then clears itself.
        /// Setting it before writing FilterText therefore skips one refresh.
        /// </summary>
        void FilterText_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (this.SuppressTextChange)
            {
                this.SuppressTextChange = false;
                return;
            }
            // Each keystroke disposes the pending timer and starts a fresh one-shot 300 ms timer
            // (period Timeout.Infinite). Keys at 0, 100 and 250 ms lead to a single ModifyFilter
            // near 550 ms.
            lock (this)
            {
                if (this.timerHandler != null)
                {
                    this.timerHandler.Dispose();
                }
                this.timerHandler = new Timer(o =>
                {
                    lock (this)
                    {
                        if (this.timerHandler != null)
                        {
                            this.timerHandler.Dispose();
                            this.timerHandler = null;
                        }
                        // The callback runs off the UI thread, so ModifyFilter, which touches
                        // controls, is queued on the Dispatcher.
                        this.Dispatcher.BeginInvoke(new Action(this.ModifyFilter));
                    }
                }, null, 300, Timeout.Infinite);
            }
        }

        /// <summary>
        /// The mode has no field of its own and is read back from the custom panel's visibility.
        /// The setter swaps the panels, labels the button with the other mode, focuses the text box
        /// in simple mode and persists the choice. It does not raise FilterModified, so callers
        /// follow it with ModifyFilter.
        /// </summary>
        public bool IsAdvancedFilter
        {
            get
            {
                return (this.CustomFilterPanel.Visibility == Visibility.Visible);
            }

            set
            {
                if (value)
                {
                    this.SimpleFilterPanel.Visibility = Visibility.Collapsed;
                    this.CustomFilterPanel.Visibility = Visibility.Visible;
                    this.AdvancedSearchButton.Content = TextResources.FilterPanel_SimpleFilter_Text;

                }
                else
                {
                    this.SimpleFilterPanel.Visibility = Visibility.Visible;
                    this.CustomFilterPanel.Visibility = Visibility.Collapsed;
                    this.AdvancedSearchButton.Content = TextResources.FilterPanel_AdvancedFilter_Text;
                    this.FilterText.Focus();
                }

                if (ClientViewSettings.Current != null)
                {
                    ClientViewSettings.Current.SetShowAdvancedFilter(value);
                }
            }
        }

        /// <summary>
        /// From advanced mode the button returns to simple mode at once. From simple mode it only
        /// opens the editor, and advanced mode begins after the editor is confirmed with at least
        /// one filter.
        /// </summary>
        void AdvancedSearchButton_Click(object sender, RoutedEventArgs args)
        {
            if (this.IsAdvancedFilter)
            {
                this.IsAdvancedFilter = false;
                this.ModifyFilter();
            }
            else
            {
                this.EditFilters();
            }
        }

        /// <summary>
        /// The window edits the result of Clone(), and CustomFilters changes only when the window
        /// closes with DialogResult true. Show() returns without waiting, so the outcome is handled
        /// in the Closed handler.
        /// </summary>
        private void EditFilters()
        {
            EditFilterWindow window = new EditFilterWindow();
            window.Filters = this.CustomFilters.Clone();
            window.Closed += new EventHandler(CustomFilterWindow_Closed);
            window.Show();
        }

        private void CustomFilterWindow_Closed(object sender, EventArgs e)
        {
            EditFilterWindow window = (EditFilterWindow)sender;
            // Detaching the handler means the closed window no longer holds a reference to this
            // panel.
            window.Closed -= new EventHandler(CustomFilterWindow_Closed);
            // A null or false DialogResult, as from a cancelled edit, leaves the filters, the mode
            // and the settings untouched.
            if (window.DialogResult.HasValue)
            {
                if (window.DialogResult.Value)
                {
                    this.CustomFilters = window.Filters;

                    if (ClientViewSettings.Current != null)
                    {
                        // Zero filters are saved as an empty string, which the constructor treats
                        // as nothing saved.
                        string v = string.Empty;
                        if (this.CustomFilters.Count > 0)
                        {
                            v = JsonHelper.ToJson(this.CustomFilters);
                        }
                        ClientViewSettings.Current.SetCustomFilter(v);
                    }
                    // With zero filters the mode is left unchanged; the labels are redrawn and
                    // FilterModified is raised either way.
                    if (this.CustomFilters.Count > 0)
                    {
                        this.IsAdvancedFilter = true;
                    }
                    this.ModifyFilter();
                }
            }
        }

        private void CustomFilters_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            this.ModifyFilter();
        }

        private void ModifyFilter()
        {
            this.RefreshLabelFilters();
            if (this.filterModified != null)
            {
                this.filterModified(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Removes every TextBlock, walking backwards so RemoveAt does not shift the indexes still
        /// to visit, and keeps other children. It then adds property, operator and value labels for
        /// each filter, with "And" between filters, so two filters give seven TextBlocks. All
        /// labels turn light gray while the checkbox is cleared.
        /// </summary>
        private void RefreshLabelFilters()
        {
            for (int i = this.CustomFilterPanel.Children.Count - 1; i >= 0; i--)
            {
                if (this.CustomFilterPanel.Children[i] is TextBlock)
                {
                    this.CustomFilterPanel.Children.RemoveAt(i);
                }
            }

            //Fill panel with CustomFilters
            bool firstItem = true;
            foreach (var filter in this.CustomFilters)
            {
                if (firstItem != true)
                {
                    TextBlock txtSeparator = new TextBlock();
                    txtSeparator.VerticalAlignment = System.Windows.VerticalAlignment.Center;
                    txtSeparator.Margin = new Thickness(5, 0, 5, 0);
                    txtSeparator.Foreground = new SolidColorBrush((this.EnableFilterCheckBox.IsChecked.Value) ? Colors.Gray : Colors.LightGray);
                    txtSeparator.Text = "And";
                    this.CustomFilterPanel.Children.Add(txtSeparator);
                }
                else
                {
                    firstItem = false;
                }

                TextBlock txtProperty = new TextBlock();
                txtProperty.VerticalAlignment = System.Windows.VerticalAlignment.Center;
                txtProperty.Margin = new Thickness(1, 0, 1, 0);
                txtProperty.Foreground = new SolidColorBrush((this.EnableFilterCheckBox.IsChecked.Value) ? Colors.Blue : Colors.LightGray);
                txtProperty.Text = filter.Property.Description;
                this.CustomFilterPanel.Children.Add(txtProperty);

                TextBlock txtOperation = new TextBlock();
                txtOperation.VerticalAlignment = System.Windows.VerticalAlignment.Center;
                txtOperation.Margin = new Thickness(1, 0, 1, 0);
                txtOperation.Foreground = new SolidColorBrush((this.EnableFilterCheckBox.IsChecked.Value) ? Colors.Black : Colors.LightGray);
                txtOperation.Text = GetFilterOperatorDescription(filter.FilterOperator);
                this.CustomFilterPanel.Children.Add(txtOperation);

                TextBlock txtValue = new TextBlock();
                txtValue.VerticalAlignment = System.Windows.VerticalAlignment.Center;
                txtValue.Margin = new Thickness(1, 0, 1, 0);
                txtValue.Foreground = new SolidColorBrush((this.EnableFilterCheckBox.IsChecked.Value) ? Colors.Green : Colors.LightGray);
                txtValue.Text = filter.FilterValue;
                this.CustomFilterPanel.Children.Add(txtValue);
            }
        }

        /// <summary>
        /// Builds the operator list anew on each call and matches each EnumValue to the enum's
        /// integer. First throws InvalidOperationException if no entry matches.
        /// </summary>
        private string GetFilterOperatorDescription(FilterOperatorType operation)
        {
            var op = new FilterOperatorTypeCollection();
            return op.First(o => o.EnumValue == (int)operation).EnumDescription;
        }
    }
}
