/*
 * Provides two ways to filter: a simple text box that yields one Contains condition on
 * AllItemsText once typing pauses for 300 ms, and an advanced list of conditions edited in a
 * separate window and shown as coloured text runs joined by "And". The constructor restores the
 * saved conditions, the enabled state and the mode from AppSettings.Current, and later changes
 * write these back there. Every path that changes the filter ends in OnFilterChanged, which
 * redraws the condition text and raises FilterModified; listeners then call GetFilters to read the
 * filter now in effect.
 */
using System;
using System.Collections.Specialized;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Prirador.ResourceUtilization.View.Filters;

namespace Prirador.ResourceUtilization.View.Controls
{
	public partial class FilterPanel
	{
		/// <summary>
		/// One-shot debounce timer, replaced on each keystroke and disposed and cleared by its own
		/// callback; both threads reach it only inside lock(this).
		/// </summary>
		[SuppressMessage("Microsoft.Usage", "CA2213:DisposableFieldsShouldBeDisposed", MessageId = "_timer")]
		private Timer _timer;

		public event EventHandler FilterModified;

		public bool AdvancedFilterEnable
		{
			get { return EnableFilterCheckBox.IsChecked.Value; }
			set { EnableFilterCheckBox.IsChecked = value; }
		}

		/// <summary>
		/// Builds a new result on each call. In advanced mode it returns the result of
		/// CustomFilters.TypedClone() only while the enable box is checked, so an advanced but
		/// disabled filter yields an empty collection. In simple mode non-empty text gives exactly
		/// one condition, for example "cpu" becomes AllItemsText Contains "cpu".
		/// </summary>
		public FilterExpressionCollection GetFilters()
		{
			var result = new FilterExpressionCollection();
			if (IsAdvancedFilter)
			{
				if (AdvancedFilterEnable)
				{
					result = CustomFilters.TypedClone();
				}
			}
			else
			{
				if (!string.IsNullOrEmpty(FilterText.Text))
				{
					result.Add(new FilterExpression
					{
						Property = new PropertyData { PropertyName = "AllItemsText", Description = string.Empty },
						FilterOperator = FilterOperatorType.Contains,
						FilterValue = FilterText.Text
					});
				}
			}
			return result;
		}

		protected FilterExpressionCollection CustomFilters { get; private set; }

		/// <summary>
		/// Saved state is restored before any handler is attached, so setting IsChecked and
		/// IsAdvancedFilter here raises no FilterModified. CollectionChanged is subscribed after
		/// CustomFilters may be replaced by the deserialized list, so it observes the restored
		/// collection.
		/// </summary>
		public FilterPanel()
		{
			InitializeComponent();
			CustomFilters = new FilterExpressionCollection();
			var settings = AppSettings.Current;
			if (settings != null)
			{
				string value = settings.AdvancedFilters;
				if (!string.IsNullOrEmpty(value))
				{
					CustomFilters = JsonHelper.Deserialize<FilterExpressionCollection>(value);
				}
				bool? enableFilter = settings.AdvancedFiltersEnabled;
				if (enableFilter.HasValue)
				{
					EnableFilterCheckBox.IsChecked = enableFilter.Value;
				}

				bool? useAdv = settings.UseAdvancedFilter;
				if (useAdv.HasValue)
				{
					// Advanced mode is restored only when at least one condition was saved.
					// Because the IsAdvancedFilter setter writes back to settings, a saved true
					// with an empty list is stored as false.
					if (useAdv.Value && CustomFilters.Count > 0)
					{
						IsAdvancedFilter = true;
					}
					else
					{
						IsAdvancedFilter = false;
					}
				}
				ReBuildFilterTextList();
			}
			FilterText.TextChanged += FilterTextTextChanged;
			CustomFilters.CollectionChanged += CustomFilterCollectionChanged;
			EnableFilterCheckBox.Checked += EnableFilterChecked;
			EnableFilterCheckBox.Unchecked += EnableFilterChecked;
			AdvancedSearchButton.Click += AdvancedSearchButtonClick;
			CustomFilterPanel.MouseLeftButtonUp += SimpleFilterPanelMouseLeftButtonUp;
		}

		private void SimpleFilterPanelMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			OpenAdvancedFilterWindow();
		}

		/// <summary>
		/// Handles both Checked and Unchecked. The redraw is needed because the condition colours
		/// depend on the box's state.
		/// </summary>
		private void EnableFilterChecked(object sender, RoutedEventArgs e)
		{
			if (AppSettings.Current != null)
			{
				AppSettings.Current.AdvancedFiltersEnabled = EnableFilterCheckBox.IsChecked.Value;
			}
			OnFilterChanged();
		}

		private Timer Timer
		{
			get { return _timer; }
			set { _timer = value; }
		}

		internal bool SuppressTextChanged { get; set; }

		/// <summary>
		/// Each keystroke disposes the pending timer and starts a new 300 ms timer with an infinite
		/// period, so it fires once. Typing "abc" at 100 ms intervals therefore fires once, 300 ms
		/// after "c". The callback runs off the UI thread, so OnFilterChanged is posted through
		/// Dispatcher.BeginInvoke.
		/// </summary>
		private void FilterTextTextChanged(object sender, TextChangedEventArgs e)
		{
			// One-shot flag: it swallows exactly the next text change and then resets.
			if (SuppressTextChanged)
			{
				SuppressTextChanged = false;
				return;
			}
			lock (this)
			{
				if (Timer != null)
					Timer.Dispose();
				Timer = new Timer(_ =>
				{
					lock (this)
					{
						if (Timer != null)
						{
							Timer.Dispose();
							Timer = null;
						}
						Dispatcher.BeginInvoke(OnFilterChanged);
					}
				}, null, 300, Timeout.Infinite);
			}
		}

		/// <summary>
		/// The mode is read from the advanced panel's visibility, so the visibility is the only
		/// state. The setter also persists the choice when settings exist.
		/// </summary>
		public bool IsAdvancedFilter
		{
			get { return CustomFilterPanel.Visibility == Visibility.Visible; }
			set
			{
				if (value)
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
					FilterText.Focus();
				}
				if (AppSettings.Current != null)
				{
					AppSettings.Current.UseAdvancedFilter = value;
				}
			}
		}

		/// <summary>
		/// In simple mode the button only opens the editor, and the mode switches when the editor
		/// returns a non-empty list. In advanced mode it returns to simple mode and raises the
		/// change at once.
		/// </summary>
		private void AdvancedSearchButtonClick(object sender, RoutedEventArgs e)
		{
			if (IsAdvancedFilter == false)
			{
				OpenAdvancedFilterWindow();
			}
			else
			{
				IsAdvancedFilter = false;
				OnFilterChanged();
			}
		}

		/// <summary>
		/// The window is shown non-modally, and its result is handled only in the Closed handler.
		/// </summary>
		private void OpenAdvancedFilterWindow()
		{
			var editFilterWindow = new EditFilterWindow();
			editFilterWindow.Filters = CustomFilters.TypedClone();
			editFilterWindow.Closed += EditFilterWindowClose;
			editFilterWindow.Show();

		}

		/// <summary>
		/// Unsubscribes first, and applies the result only when DialogResult is true. An empty list
		/// is saved as an empty string, which the constructor treats as nothing saved.
		/// </summary>
		private void EditFilterWindowClose(object sender, EventArgs e)
		{
			var w = (EditFilterWindow)sender;
			w.Closed -= EditFilterWindowClose;
			if (w.DialogResult.HasValue && w.DialogResult.Value)
			{
				CustomFilters = w.Filters;
				var settings = AppSettings.Current;
				if (settings != null)
				{
					string value = string.Empty;
					if (CustomFilters.Count > 0)
					{
						value = JsonHelper.Serialize(CustomFilters);
					}
					settings.AdvancedFilters = value;
				}

				// An empty result leaves the panel in its current mode; the conditions are
				// redrawn and the change raised either way.
				if (CustomFilters.Count > 0)
				{
					IsAdvancedFilter = true;
				}
				OnFilterChanged();
			}
		}

		private void OnFilterChanged()
		{
			ReBuildFilterTextList();
			if (FilterModified != null)
			{
				FilterModified(this, EventArgs.Empty);
			}
		}

		private void CustomFilterCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			OnFilterChanged();
		}

		/// <summary>
		/// Removes only TextBlock children, counting down so that indexes stay valid after each
		/// RemoveAt, and leaves all other children of the panel in place. Three conditions produce
		/// 3 + 4 + 4 = 11 blocks, because each condition after the first is preceded by an "And"
		/// block. While the filter is disabled, every block is drawn LightGray.
		/// </summary>
		private void ReBuildFilterTextList()
		{
			for (int i = CustomFilterPanel.Children.Count - 1; i >= 0; i--)
			{
				if (CustomFilterPanel.Children[i] is TextBlock)
				{
					CustomFilterPanel.Children.RemoveAt(i);
				}
			}
			bool isFirstItem = true;
			foreach (var filterExpression in CustomFilters)
			{
				if (!isFirstItem)
				{
					var andText = new TextBlock();
					andText.VerticalAlignment = VerticalAlignment.Center;
					andText.Margin = new Thickness(5, 0, 5, 0);
					andText.Foreground = new SolidColorBrush(EnableFilterCheckBox.IsChecked.Value ? Colors.Gray : Colors.LightGray);
					andText.Text = "And";
					CustomFilterPanel.Children.Add(andText);
				}
				else
				{
					isFirstItem = false;
				}
				var property = new TextBlock();
				property.VerticalAlignment = VerticalAlignment.Center;
				property.Margin = new Thickness(1, 0, 1, 0);
				property.Foreground = new SolidColorBrush(EnableFilterCheckBox.IsChecked.Value ? Colors.Blue : Colors.LightGray);
				property.Text = filterExpression.Property.Description;
				CustomFilterPanel.Children.Add(property);
				var operation = new TextBlock();
				operation.VerticalAlignment = VerticalAlignment.Center;
				operation.Margin = new Thickness(1, 0, 1, 0);
				operation.Foreground = new SolidColorBrush(EnableFilterCheckBox.IsChecked.Value ? Colors.Black : Colors.LightGray);
				operation.Text = GetDescriptionFromFilterOperatorType(filterExpression.FilterOperator);
				CustomFilterPanel.Children.Add(operation);
				var value = new TextBlock();
				value.VerticalAlignment = VerticalAlignment.Center;
				value.Margin = new Thickness(1, 0, 1, 0);
				value.Foreground = new SolidColorBrush(EnableFilterCheckBox.IsChecked.Value ? Colors.Green : Colors.LightGray);
				value.Text = filterExpression.FilterValue;
				CustomFilterPanel.Children.Add(value);
			}
		}

		/// <summary>
		/// First throws InvalidOperationException if no entry in the collection has the operator's
		/// integer value.
		/// </summary>
		private string GetDescriptionFromFilterOperatorType(FilterOperatorType @operator)
		{
			var cl = new FilterOperatorTypeCollection();
			return cl.First(item => item.EnumValue == (int)@operator).EnumDescription;
		}
	}
}
