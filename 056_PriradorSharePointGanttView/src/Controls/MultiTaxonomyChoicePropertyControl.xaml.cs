/*
 * A WPF editor row that lets the user pick several taxonomy terms with check boxes and holds the
 * choice in FieldValue as a taxonomy string. The caller sets SiteUrl, SspId, TermSetId, AnchorId
 * and FieldValue, then calls CreateView, which starts an asynchronous load. When the term list
 * arrives, one check box is built per term, pre-checked if FieldValue already holds that term.
 * Each click rebuilds FieldValue from every checked box and raises PropertyChanged for
 * "FieldValue".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Prirador.SharePoint.GanttView.Taxonomy;
using System.ComponentModel;
using Microsoft.SharePoint.Taxonomy.WebServices;

namespace Prirador.SharePoint.GanttView.Controls
{
	public partial class MultiTaxonomyChoicePropertyControl : UserControl, IPropertyControl, INotifyPropertyChanged
	{
		public MultiTaxonomyChoicePropertyControl()
		{
			InitializeComponent();
			
			this.loadingText.Text = TextResources.Loading;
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

		public string[] ContentTypes { get; set; }

		public object FieldValue { get; set; }

		/// <summary>
		/// Required is read back from the label's font weight, so any other code that makes the
		/// label bold also makes this return true.
		/// </summary>
		public bool Required
		{
			get
			{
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

		private PropertyChangedEventHandler PropertyChangedHandler;

		private void NotifyPropertyChanged(string info)
		{
			if (PropertyChangedHandler != null)
			{
				PropertyChangedHandler(this, new PropertyChangedEventArgs(info));
			}
		}

		public event PropertyChangedEventHandler PropertyChanged
		{
			add
			{
				// The add and remove accessors retry in a compare-exchange loop: if another thread
				// swapped the delegate between the read and the exchange, the loop reads again, so
				// no concurrent subscription is lost.
				PropertyChangedEventHandler handler = PropertyChangedHandler;
				PropertyChangedEventHandler newHandler;

				do
				{
					newHandler = handler;
					PropertyChangedEventHandler handler2 = (PropertyChangedEventHandler)Delegate.Combine(newHandler, value);
					handler = System.Threading.Interlocked.CompareExchange(ref PropertyChangedHandler, handler2, newHandler);
				} while (handler != newHandler);
			}
			remove
			{
				PropertyChangedEventHandler handler = PropertyChangedHandler;
				PropertyChangedEventHandler newHandler;

				do
				{
					newHandler = handler;
					PropertyChangedEventHandler handler2 = (PropertyChangedEventHandler)Delegate.Remove(newHandler, value);
					handler = System.Threading.Interlocked.CompareExchange(ref PropertyChangedHandler, handler2, newHandler);
				} while (handler != newHandler);
			}
		}

		public void ShowWarning()
		{
			this.requiredFieldWarning.Visibility = Visibility.Visible;
		}

		public void HideWarning()
		{
			this.requiredFieldWarning.Visibility = Visibility.Collapsed;
		}

		public string SiteUrl { get; set; }

		public string SspId { get; set; }

		public string TermSetId { get; set; }

		public string AnchorId { get; set; }

		public void CreateView()
		{
			TaxonomyValueLoaderTaskInfo task = new TaxonomyValueLoaderTaskInfo();
			task.SiteUrl = this.SiteUrl;
			task.AnchorId = this.AnchorId;
			task.SspId = this.SspId;
			task.TermSetId = this.TermSetId;
			task.Language = 1033;
			// Only the terms directly returned for the anchor are shown; with Recursive false no
			// child terms are requested.
			task.Recursive = false;
			TaxonomyValueLoader.LoadTaxonomyValues(task, this.LoadTaxonomyValues_TaskCompleted);
		}

		private void LoadTaxonomyValues_TaskCompleted(object sender, TaxonomyValueLoadedEventArgs e)
		{
			this.loadingText.Visibility = Visibility.Collapsed;
			// Clearing first keeps a second CreateView call from leaving two sets of boxes.
			this.valueStackPanel.Children.Clear();
			List<TermNode> topTermNodes = e.TermTree;
			TermNode[] terms = TermNode.ParseAll(FieldValue as string);

			CheckBox cb;
			foreach (TermNode term in topTermNodes)
			{
				cb = new CheckBox();
				cb.Content = term;
				// LINQ Contains uses TermNode's equality, so pre-checking depends on how parsed
				// and loaded nodes compare.
				if (terms.Contains(term))
				{
					cb.IsChecked = true;
				}
				cb.Click += ValueCheckBox_Click;
				this.valueStackPanel.Children.Add(cb);
			}
		}

		void ValueCheckBox_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			OnValueCheckBoxClicked();
		}

		private void OnValueCheckBoxClicked()
		{
			List<TermNode> values = new List<TermNode>();
			CheckBox cb;
			foreach (var child in this.valueStackPanel.Children)
			{
				// The cast relies on the panel holding only the check boxes added in
				// LoadTaxonomyValues_TaskCompleted.
				cb = (CheckBox)child;
				// An indeterminate box (null IsChecked) counts as unchecked.
				if (cb.IsChecked != null)
				{
					if (cb.IsChecked.Value)
					{
						if (cb.Content is TermNode)
						{
							values.Add(cb.Content as TermNode);
						}
					}
				}
			}

			// With no box checked, an empty list is passed, so FieldValue becomes whatever
			// ToTaxonomyString returns for no terms.
			this.FieldValue = TermNode.ToTaxonomyString(values);
			NotifyPropertyChanged("FieldValue");
		}
	}
}
