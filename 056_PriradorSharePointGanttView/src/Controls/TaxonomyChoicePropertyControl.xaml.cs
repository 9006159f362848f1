/*
 * Lets the user pick one taxonomy term for a field from a combo box that is filled asynchronously.
 * Callers set SiteUrl, SspId, TermSetId, AnchorId, Required and FieldValue, then call CreateView.
 * CreateView registers a loading task with TermChildLoader, and its callback fills the combo box
 * and selects the term parsed from FieldValue. From then on, each selection change rewrites
 * FieldValue as a taxonomy string, or as an empty string for no term, and raises PropertyChanged.
 */
using System;
using System.Windows.Controls;
using System.ComponentModel;
using System.Windows.Browser;
using System.Windows.Documents;
using System.Windows.Media.Animation;
using Microsoft.SharePoint.Taxonomy.WebServices;
using Prirador.SharePoint.GanttView.CrossOriginAJAX;
using Prirador.SharePoint.GanttView.Taxonomy;
using Prirador.SharePoint.GanttView.Controls.Utils;

namespace Prirador.SharePoint.GanttView.Controls
{
	public partial class TaxonomyChoicePropertyControl : UserControl, IPropertyControl, INotifyPropertyChanged
	{
		private string[] contentTypes;
		
		public TaxonomyChoicePropertyControl()
		{
			this.InitializeComponent();
			this.lookupComboBox.SelectionChanged += lookupComboBox_SelectionChanged;
			this.loadingText.Text = TextResources.Loading;
		}

		public string FieldName
		{
			get { return this.fielName.Text; }
			set { this.fielName.Text = value; }
		}

		public string[] ContentTypes
		{
			get { return this.contentTypes; }
			set { this.contentTypes = value; }
		}

		/// <summary>
		/// Plain storage: setting it after the terms have loaded does not change the combo box
		/// selection.
		/// </summary>
		public object FieldValue
		{
			get;
			set;
		}

		public bool Required
		{
			get { return this.fielName.FontWeight == System.Windows.FontWeights.Bold;}
			set
			{
				if (value)
				{
					this.fielName.FontWeight = System.Windows.FontWeights.Bold;
					this.fielReuquiredSign.Visibility = System.Windows.Visibility.Visible;
				}
				else
				{
					this.fielName.FontWeight = System.Windows.FontWeights.Normal;
					this.fielReuquiredSign.Visibility = System.Windows.Visibility.Collapsed;
				}
			}
		}

		public string SiteUrl
		{
			get;
			set;
		}

		public string SspId
		{
			get;
			set;
		}

		public string TermSetId
		{
			get;
			set;
		}

		public string AnchorId
		{
			get;
			set;
		}

        public void CreateView()
		{
			var taskInfo = new TaxonomyValueLoaderTaskInfo();
			taskInfo.SiteUrl = this.SiteUrl;
			taskInfo.AnchorId = this.AnchorId;
			taskInfo.SspId = this.SspId;
			taskInfo.TermSetId = this.TermSetId;
            taskInfo.Language = 1033;
			taskInfo.Recursive = false;
			// The callback reads Required and FieldValue when it runs, so both must be set before
			// the terms arrive.
			TermChildLoader.RegisterTask(taskInfo, TaxonomyValueLoaderCallBack);
		}

		private void TaxonomyValueLoaderCallBack(object sender, TaxonomyValueLoadedEventArgs e)
		{
			this.loadingText.Visibility = System.Windows.Visibility.Collapsed;
			this.lookupComboBox.Visibility = System.Windows.Visibility.Visible;
			
			var termNodes = e.TermTree;

			// Optional fields get a first item with an empty Id and the not-set label. The same
			// list is bound below, and the selection handler turns this item into an empty
			// FieldValue.
			if (!this.Required)
			{
				termNodes.Insert(0, new TermNode() { Id = string.Empty, DefaultLabel = TextResources.NotSetValue});
			}

			this.lookupComboBox.ItemsSource = e.TermTree;
			try
			{
				// If FieldValue does not parse to a term, the first item is selected, which for an
				// optional field is the not-set item. Any exception from parsing or selecting is
				// ignored and leaves the selection as it is.
				var termNode = TermNode.Parse(this.FieldValue as string);
				if (termNode != null)
					this.lookupComboBox.SelectedItem = termNode;
				else
					this.lookupComboBox.SelectedIndex = 0;
			}
			catch (Exception)
			{
			}
		}

		void lookupComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			var termNode = (TermNode)this.lookupComboBox.SelectedValue;
			// A null selection and the not-set item both clear the value to an empty string.
			if (termNode == null || string.IsNullOrEmpty(termNode.Id))
			{
			this.FieldValue = string.Empty;
			}
			else
			{
				this.FieldValue = termNode.ToTaxonomyString();
			}

			this.NotifyPropertyChanged("FieldValue");
		}

		#region INotifyPropertyChanged region

		private void NotifyPropertyChanged(string propertyName)
		{
			if (PropertyChanged != null)
				PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
		}

		public event PropertyChangedEventHandler PropertyChanged;

		#endregion

		#region Implementation of IPropertyControl

		public void ShowWarning()
		{
			this.requiredFieldWarning.Visibility = System.Windows.Visibility.Visible;
		}

		public void HideWarning()
		{
			this.requiredFieldWarning.Visibility = System.Windows.Visibility.Collapsed;
		}

		#endregion
	}
}
