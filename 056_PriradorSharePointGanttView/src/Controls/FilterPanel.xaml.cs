/*
 * A filter bar with two modes: a free-text box, or a list of advanced conditions that are edited
 * in a separate window and shown as coloured words. The constructor restores the saved conditions,
 * the enable flag and the mode from UserSettings before it attaches any handlers. Every later
 * change, whether text typed, the checkbox toggled or the editor accepted, goes through
 * UpdateFilters. UpdateFilters redraws the condition text and raises FilterModified. Listeners
 * then call GetFilters to get the conditions that apply in the current mode.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Prirador.SharePoint.GanttView.Filters;

namespace Prirador.SharePoint.GanttView.Controls
{
	public partial class FilterPanel : UserControl
	{
		public event EventHandler FilterModified;

		public FilterPanel()
		{
			InitializeComponent();

			// Starts as an empty collection, so the panel always has one to draw even when no
			// settings or saved string exist.
			CustomFilters = new FilterExpressionCollection();

			if (UserSettings.Current != null)
			{
				string filtersString = UserSettings.Current.FiltersString;

				if (!String.IsNullOrEmpty(filtersString))
				{
					CustomFilters = SerializationHelper.Deserialize<FilterExpressionCollection>(filtersString);
				} 

				bool? advancedFilterEnable = UserSettings.Current.AdvancedFilterEnable;
				if (advancedFilterEnable.HasValue)
				{
					EnableFilterCheckBox.IsChecked = advancedFilterEnable.Value;
				}

				bool? isAdvancedFilter = UserSettings.Current.isAdvancedFilter;
				if (isAdvancedFilter.HasValue)
				{
					// Advanced mode is restored only when saved conditions exist, so the panel
					// never opens in advanced mode with nothing to show.
					if (isAdvancedFilter.Value && CustomFilters.Count > 0)
					{
						IsAdvancedFilter = true;
					}
					else
					{
						IsAdvancedFilter = false;
					}
				}

				FillCustomFilterPanel();
			}

			// The handlers are attached after the saved state is restored, so setting the checkbox
			// above raises neither Checked nor FilterModified during construction.
			FilterText.TextChanged += new TextChangedEventHandler(FilterText_TextChanged);
			CustomFilters.CollectionChanged += new System.Collections.Specialized.NotifyCollectionChangedEventHandler(CustomFilters_CollectionChanged);
			EnableFilterCheckBox.Checked += new RoutedEventHandler(EnableFilterCheckBox_ClickCommit);
			EnableFilterCheckBox.Unchecked += new RoutedEventHandler(EnableFilterCheckBox_ClickCommit);
			AdvancedSearchButton.Click += new RoutedEventHandler(AdvancedSearchButton_Click);
			CustomFilterPanel.MouseLeftButtonUp += new MouseButtonEventHandler(CustomFilterPanel_MouseLeftButtonUp);
		}

		void CustomFilterPanel_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			EditFilter();
		}

		void EnableFilterCheckBox_ClickCommit(object sender, RoutedEventArgs e)
		{
			if (UserSettings.Current != null)
			{
				// The new checkbox state is saved, and the conditions are redrawn because their
				// colours depend on it.
				UserSettings.Current.AdvancedFilterEnable = EnableFilterCheckBox.IsChecked.Value;
			}
			UpdateFilters();
		}

		internal bool IgnoreTextChanging { get; set; }

		void FilterText_TextChanged(object sender, TextChangedEventArgs e)
		{
			// The flag swallows exactly one text change and then resets, so the next edit filters
			// normally again.
			if (IgnoreTextChanging == true)
			{
				IgnoreTextChanging = false;
				return;
			}
            
            // Typing does not call UpdateFilters directly: the call is queued through
            // Utils.ThreadPool with an argument of 300.
            Utils.ThreadPool.QueueUserWorkItem(()=>UpdateFilters(), 300);
		}

		/// <summary>
		/// True - when UI in AdvancedFilter mode, false - when UI in SimpleFilter mode
		/// </summary>
		public bool IsAdvancedFilter
		{
			get {
				return CustomFilterPanel.Visibility == Visibility.Visible;
			}
			// Besides switching which panel is visible and the button caption, the setter saves
			// the mode to UserSettings. Switching to simple mode also moves focus to the text box.
			set
			{
				if (value == true)
				{
					SimpleFilterPanel.Visibility = Visibility.Collapsed;
					CustomFilterPanel.Visibility = Visibility.Visible;
					AdvancedSearchButton.Content = TextResources.FilterPanel_SimpleFilter_Text;
				}
				else
				{
					SimpleFilterPanel.Visibility = Visibility.Visible;
					CustomFilterPanel.Visibility = Visibility.Collapsed;
					AdvancedSearchButton.Content = TextResources.FilterPanel_AdvancedFilter_Text;
					this.FilterText.Focus();
				}

				if (UserSettings.Current != null)
				{
					UserSettings.Current.isAdvancedFilter = value;
				}
			}
		}

		void AdvancedSearchButton_Click(object sender, RoutedEventArgs e)
		{
			// In simple mode the button only opens the editor, and the mode changes only if the
			// editor is accepted with at least one condition. In advanced mode the button returns
			// to simple mode at once and raises the change.
			if (IsAdvancedFilter == false)
			{
				EditFilter();
			}
			else
			{
				IsAdvancedFilter = false;
				UpdateFilters();
			}
		}

		private void EditFilter()
		{
			EditFilterWindow filterWindow = new EditFilterWindow();
			// The editor works on a copy, so cancelling it leaves CustomFilters as it was.
			filterWindow.Filters = CustomFilters.Copy();

            filterWindow.Closed += filterWindow_Closed;
            filterWindow.Show();
		}

        void filterWindow_Closed(object sender, EventArgs e)
        {
            var filterWindow = (EditFilterWindow)sender;
            // The handler is detached because each EditFilter call creates a new window and
            // attaches to it.
            filterWindow.Closed -= filterWindow_Closed;

            if (filterWindow.DialogResult == true)
            {
                CustomFilters = filterWindow.Filters;

                if (UserSettings.Current != null)
                {
                    string filtersString = string.Empty;

                    // An empty list is saved as an empty string, which the constructor's
                    // IsNullOrEmpty check reads as having no saved conditions.
                    if (CustomFilters.Count > 0)
                    {
                        filtersString = SerializationHelper.Serialize(CustomFilters);
                    }

                    UserSettings.Current.FiltersString = filtersString;
                }

                // Accepting an empty list leaves the mode as it was; the displayed conditions
                // are redrawn and the change raised either way.
                if (CustomFilters.Count > 0)
                {
                    IsAdvancedFilter = true;
                }
                UpdateFilters();
            }
        }

		// Update state of ui + firing event that state of filter  changed
		void UpdateFilters()
		{
			FillCustomFilterPanel();
			if (FilterModified != null)
			{
				FilterModified(this, EventArgs.Empty);
			}
		}

		void CustomFilters_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
		{
			UpdateFilters();
		}

		/// <summary>
		/// Updating the text on the top to reflect filtering requirements
		/// </summary>
		private void FillCustomFilterPanel()
		{
			// Only TextBlock children are removed, and the loop runs backwards so removing one
			// does not shift the indexes still to be visited. Any other child of the panel stays.
			for (int i = this.CustomFilterPanel.Children.Count - 1; i >= 0; i--)
			{
				if (this.CustomFilterPanel.Children[i] is TextBlock)
				{
					this.CustomFilterPanel.Children.RemoveAt(i);
				}
			}

			// For two conditions this adds seven blocks: property, operator, value, "And",
			// property, operator, value. When the checkbox is unchecked, every block is drawn
			// light gray.
			bool first = true;
			foreach (FilterExpression filter in CustomFilters)
			{
				if (!first)
				{
					// and
					TextBlock andTextBlock = new TextBlock();
					andTextBlock.VerticalAlignment = VerticalAlignment.Center;
					andTextBlock.Margin = new Thickness(5, 0, 5, 0);
					andTextBlock.Foreground = new SolidColorBrush(EnableFilterCheckBox.IsChecked.Value ? Colors.Gray : Colors.LightGray);
					andTextBlock.Text = "And";
					this.CustomFilterPanel.Children.Add(andTextBlock);
				}
				else { first = false; }
				// property
				TextBlock propTextBlock = new TextBlock();
				propTextBlock.VerticalAlignment = VerticalAlignment.Center;
				propTextBlock.Margin = new Thickness(1, 0, 1, 0);
				propTextBlock.Foreground = new SolidColorBrush(EnableFilterCheckBox.IsChecked.Value ? Colors.Blue : Colors.LightGray);
				propTextBlock.Text = filter.Property.Description;
				this.CustomFilterPanel.Children.Add(propTextBlock);

				// operator
				TextBlock operTextBlock = new TextBlock();
				operTextBlock.VerticalAlignment = VerticalAlignment.Center;
				operTextBlock.Margin = new Thickness(1, 0, 1, 0);
				operTextBlock.Foreground = new SolidColorBrush(EnableFilterCheckBox.IsChecked.Value ? Colors.Black : Colors.LightGray);
				operTextBlock.Text = GetFilterOperDescription(filter.FilterOperator);
				this.CustomFilterPanel.Children.Add(operTextBlock);

				// filter Value
				TextBlock valueTextBlock = new TextBlock();
				valueTextBlock.VerticalAlignment = VerticalAlignment.Center;
				valueTextBlock.Margin = new Thickness(1, 0, 1, 0);
				valueTextBlock.Foreground = new SolidColorBrush(EnableFilterCheckBox.IsChecked.Value ? Colors.Green : Colors.LightGray);
				valueTextBlock.Text = filter.FilterValue;
				this.CustomFilterPanel.Children.Add(valueTextBlock);
			}
		}

		string GetFilterOperDescription(FilterOperatorType filterOper)
		{
			FilterOperatorTypeCollection filterOperTypes = new FilterOperatorTypeCollection();
			// The operator is matched to an entry of a new FilterOperatorTypeCollection by its
			// integer value, and that entry's description is shown.
			return filterOperTypes.First(x => x.EnumValue == (int)filterOper).EnumDescription;
		}

		public bool AdvancedFilterEnable
		{
			get
			{
				return EnableFilterCheckBox.IsChecked.Value;
			}
			set
			{
				EnableFilterCheckBox.IsChecked = value;
			}
		}

		public FilterExpressionCollection GetFilters()
		{
			// Create filter
			FilterExpressionCollection filter = new FilterExpressionCollection();
			// In advanced mode with the checkbox unchecked, an empty collection is returned, which
			// means no filtering. When the checkbox is checked, a copy is returned, so callers
			// cannot change the panel's own list.
			if (IsAdvancedFilter)
			{
				if (AdvancedFilterEnable == true)
				{
					filter = CustomFilters.Copy();
				}
			}
			else
			{
				if (!String.IsNullOrEmpty(FilterText.Text))
				{
					// Simple mode gives at most one condition. For example, typing "abc" gives
					// AllItemsText Contains "abc", and an empty box gives an empty collection.
					filter.Add(new FilterExpression() { Property = new PropertyData { PropertyName = "AllItemsText", Description = "" }, FilterOperator = FilterOperatorType.Contains, FilterValue = FilterText.Text });
				}
			}
			return filter;
		}

		/// <summary>
		/// The setter is private; the collection is replaced only in the constructor and when the
		/// editor is accepted.
		/// </summary>
		protected FilterExpressionCollection CustomFilters { get; private set; }
	}
}
