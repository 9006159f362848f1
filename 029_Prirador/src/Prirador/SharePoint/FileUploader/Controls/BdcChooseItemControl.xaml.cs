/*
 * Lets the user page through and pick an entity returned by a BDC model-data query, filtered by a
 * chosen field and a typed value. Handle fills the filter list and runs the first search. Edits to
 * the filter restart a 300 ms one-shot timer whose callback resets to the first page and posts
 * Search to the UI thread, while the paging buttons call Search directly. Search starts an
 * UploadUtilityClient request and records it as the latest; the completion callback parses the
 * reply and, on the UI thread, fills the grid only if that client is still the latest. Selecting a
 * row stores SelectedEntity and raises SelectionChanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Xml;
using System.Xml.Linq;
using Prirador.SharePoint.FileUploader.Bdc;


namespace Prirador.SharePoint.FileUploader.Controls
{
    /// <summary>
    /// Browser that allows to select entity from BDC
    /// </summary>
    public partial class BdcChooseItemControl : UserControl
    {
        public string SiteUrl { get; set; }
        public string EntityNamespace { get; set; }
        public string EntityName { get; set; }


        /// <summary>
        /// Passed to BdcEntityCollection.ParseFromXml with each reply.
        /// </summary>
        public string BdcField {get;set;} 
        /// <summary>
        /// Items added to the filter combo by Handle, so it must be set before Handle runs.
        /// </summary>
        public string[] Filters { get; set; }

        public string[] SecondaryFieldBdcNames { get; set; }

        /// <summary>
        /// Rows requested per page; PageIndex is zero-based and is reset to 0 whenever a filter
        /// change fires the timer.
        /// </summary>
        public int PageSize { get; set; }
        public int PageIndex { get; set; }
        
        #region SelContChanged
        private event SelectionChangedEventHandler _SelContChanged;
        /// <summary>
        /// Selected entity changed event
        /// </summary>
        public event SelectionChangedEventHandler SelectionChanged
        {
            add
            {
                _SelContChanged = (SelectionChangedEventHandler)Delegate.Combine(_SelContChanged, value);
            }
            remove
            {
                _SelContChanged = (SelectionChangedEventHandler)Delegate.Remove(_SelContChanged, value);
            }
        }
        #endregion

        #region SelectedEntity
        /// <summary>
        /// Gets currently selected entity
        /// </summary>
        public Prirador.SharePoint.FileUploader.Bdc.BdcEntity SelectedEntity
        {
            get;
            private set;
        }
        #endregion

        #region OnSelectionChanged
        private void OnSelectionChanged(BdcEntity newTaxon)
        {
            if (_SelContChanged != null)
            {
                // The event args carry empty added and removed lists, so handlers read the new
                // choice from SelectedEntity.
                _SelContChanged(this,new SelectionChangedEventArgs(Selector.SelectionChangedEvent, new BdcEntity[0], new BdcEntity[0]));
            }
        }
        #endregion

        #region constructors

        public BdcChooseItemControl()
        {
            InitializeComponent();
            PageSize = 25;
            PageIndex = 0;
            
            this.Loaded += BdcChooseItemControl_Loaded;

            tbFilterValue.TextChanged += tbFilterValue_TextChanged;
            cbFilter.SelectionChanged += cbFilter_SelectionChanged;
            dataGridEntities.SelectionChanged += dataGridEntities_SelectionChanged;

            // Paging stays hidden until a reply shows a full page or a later page.
            HideNavBar();

            prevNavButton.Click += new RoutedEventHandler(prevNavButton_Click);
            nextNavButton.Click += new RoutedEventHandler(nextNavButton_Click);
        }

        #endregion

        #region nextNavButton_Click

        void nextNavButton_Click(object sender, RoutedEventArgs e)
        {
            // Paging bypasses the timer and keeps the current filter, so the page index is not
            // reset.
            PageIndex++;
            Search();
        }

        #endregion

        #region prevNavButton_Click

        void prevNavButton_Click(object sender, RoutedEventArgs e)
        {
            // ShowNavBar enables this button only when PageIndex > 0, which keeps the index from
            // going below 0.
            PageIndex--;
            Search();
        }

        #endregion

        #region dataGridEntities_SelectionChanged

        void dataGridEntities_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectedItem is null when the selection is cleared, so SelectedEntity can be null.
            SelectedEntity = (BdcEntity)dataGridEntities.SelectedItem;

            OnSelectionChanged(SelectedEntity);
        }

        #endregion

        #region cbFilter_SelectionChanged

        void cbFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Filter changes go through the delayed DoSearch rather than searching on every
            // change.
            DoSearch();
        }

        #endregion

        #region tbFilterValue_TextChanged

        void tbFilterValue_TextChanged(object sender, TextChangedEventArgs e)
        {
            DoSearch();
        }

        #endregion

        #region BdcChooseItemControl_Loaded

        void BdcChooseItemControl_Loaded(object sender, RoutedEventArgs e)
        {
           
        }

        #endregion

        #region ShowBusyIndicator

        private void ShowBusyIndicator()
        {
            busyIndicator.IsBusy = true;
            busyIndicator.BusyContent = "Searching...";
        }

        #endregion

        #region HideBusyIndicator

        private void HideBusyIndicator()
        {
            busyIndicator.IsBusy = false;
        }

        #endregion

        #region DoSearch

        /// <summary>
        /// Timer to delay searching
        /// </summary>
        private System.Threading.Timer SearchTimer { get; set; }

        /// <summary>
        /// Timer is active
        /// </summary>
        internal bool SearchTimerActive { get; set; }

        internal void DoSearch()
        {
            // The busy indicator appears at once and is hidden only when the reply of the latest
            // search arrives.
            ShowBusyIndicator();

            lock (this)
            {
                if (SearchTimer != null)
                    SearchTimer.Dispose();

                // One-shot: due in 300 ms, no period. Each change disposes the pending timer
                // first, so typing three characters 100 ms apart runs one search, 300 ms after the
                // last.
                SearchTimer = new System.Threading.Timer(OnSearchTimerCallback, null, 300, Timeout.Infinite);
            }
        }

        /// <summary>
        /// Client of the search started last; replies from earlier searches are dropped.
        /// </summary>
        private UploadUtilityClient LastSearchClient { get; set; }

        /// <summary>
        /// Immediate searches with changed page size
        /// </summary>
        private void Search()
        {
            // Each call makes a new client and records it as the latest; replies for older clients
            // are dropped in OnSearchCompleteCallback.
            ShowBusyIndicator();

            UploadUtilityClient client = new UploadUtilityClient();
            LastSearchClient = client;

            client.BaseUrl = SiteUrl;
            if (!string.IsNullOrEmpty(((MainPage)Application.Current.RootVisual).RequestDigest))
                client.Digest = ((MainPage)Application.Current.RootVisual).RequestDigest;
 
            // Filter index 0 sends an empty field name; any other index sends the selected item as
            // text. The client is the async state, used to end the call and to spot stale replies.
            client.BeginBdcGetModelData(EntityNamespace,
                EntityName,
                cbFilter.SelectedIndex == 0 ? string.Empty : (string)cbFilter.SelectedItem,
                tbFilterValue.Text, 
                PageIndex, 
                PageSize,
                OnSearchCompleteCallback,
                client);
        }

        /// <summary>
        /// Runs on a thread-pool thread; the lock keeps it from interleaving with timer replacement
        /// in DoSearch.
        /// </summary>
        private void OnSearchTimerCallback(object state)
        {
            lock (this)
            {
                if (SearchTimer != null)
                {
                    SearchTimer.Dispose();
                    SearchTimer  = null;
                }

                // A new filter starts again from the first page.
                PageIndex = 0;

                // Search reads controls, so it is posted to the UI thread.
                Dispatcher.BeginInvoke(Search);
            }
        }

        private void OnSearchCompleteCallback(IAsyncResult asyncResult)
        {
           
            string responseString = null;
            BdcEntityCollection result = null;

            // Request or parse failures are swallowed: result stays null, the grid is emptied and
            // paging is hidden.
            try
            {
                UploadUtilityClient client = (UploadUtilityClient)asyncResult.AsyncState;
                responseString = client.EndBdcGetModelData(asyncResult);

                result = BdcEntityCollection.ParseFromXml(BdcField, responseString);
            }
            catch (Exception)
            {
            }

            Dispatcher.BeginInvoke(delegate
            {
                // A newer search is still outstanding: its reply fills the grid.
                if (asyncResult.AsyncState != LastSearchClient)
                    return;

                HideBusyIndicator();

                this.dataGridEntities.ItemsSource = null;

                // Columns are built once, from the first reply whose schema yields names; if none
                // are found the next reply tries again.
                if (this.dataGridEntities.Columns.Count == 0)
                {
                    string[] columnNames = GetColumnNames(responseString);
                    foreach (string columnName in columnNames)
                    {
                        this.AddGridColumn(columnName);
                    }
                }

                this.dataGridEntities.ItemsSource = result;

                // Paging shows when a page came back full, so there may be more, or when not on
                // the first page.
                if (result != null && (result.Count == PageSize || PageIndex > 0))
                {
                    ShowNavBar(result.Count);
                }
                else
                {
                    this.HideNavBar();
                }
            });
        }

        #endregion

        #region HideNavBar

        private void HideNavBar()
        {
            this.navigationPanel.Visibility = System.Windows.Visibility.Collapsed;
        }

        #endregion

        #region ShowNavBar

        void ShowNavBar(int count)
        {
            // Next is enabled only for a full page. With PageSize 25, PageIndex 2 and 10 rows the
            // text is "51 .. 60", Next is disabled and Previous enabled.
            bool nextNavEnabled = count == this.PageSize;
            this.navText.Text = string.Format("{0} .. {1}", this.PageIndex * this.PageSize + 1, this.PageIndex * this.PageSize + count);

            this.navigationPanel.Visibility = System.Windows.Visibility.Visible;
            this.nextNavButton.IsEnabled = nextNavEnabled;
            this.prevNavButton.IsEnabled = this.PageIndex > 0;
        }

        #endregion

        #region AddGridColumn

        private void AddGridColumn(string columnName)
        {
            DataGridTextColumn newColumn = new DataGridTextColumn();
            newColumn.Header = columnName;
            // The bracketed binding path reads each cell through the entity's indexer by column
            // name.
            newColumn.Binding = new System.Windows.Data.Binding("[" + columnName + "]");
            newColumn.Width = DataGridLength.Auto;
            newColumn.IsReadOnly = true;
            this.dataGridEntities.Columns.Add(newColumn);
        }

        #endregion

        #region GetColumnNames

        private string[] GetColumnNames(string xmlSchema)
        {
            List<string> list = new List<string>();

            try
            {
                XDocument xdoc = XDocument.Parse(xmlSchema);
                XmlNamespaceManager xnm = new XmlNamespaceManager(new NameTable());
                xnm.AddNamespace("xs", "http://www.w3.org/2001/XMLSchema");

                // Only the child elements of the complexType under the xs:element named Entity
                // become columns.
                var elems = System.Xml.XPath.Extensions.XPathSelectElements(xdoc, "//xs:element[@name='Entity']/xs:complexType/xs:sequence/xs:element", xnm);

                if (elems != null)
                {
                    string val;
                    foreach (XElement elem in elems)
                    {
                        val = XmlUtils.GetString(elem, "name");
                        // Unnamed elements and BdcIdentity are not shown as columns.
                        if (!string.IsNullOrEmpty(val) &&
                            val != "BdcIdentity")
                            list.Add(val);
                    }
                }
            }
            catch (Exception)
            {
            }
            // Returns an empty array when the text is not valid XML.
            return list.ToArray();
        }

        #endregion

        #region Handle

        internal void Handle()
        {
            // Adds each filter after any existing combo items, then searches with the current
            // PageIndex, 0 unless changed.
            foreach (var item in Filters)
            {
                cbFilter.Items.Add(item);
            }
            Search();
        }

        #endregion
    }
}
