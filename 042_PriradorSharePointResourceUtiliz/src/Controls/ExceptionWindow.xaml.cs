using System;
using System.Windows;
using System.Windows.Controls;

namespace Prirador.SharePoint.ResourceUtilizationView.Controls
{
    public partial class ExceptionWindow : ChildWindow
    {
        public string ErrorMessage
        {
            get { return this.userFriendlyMessageTextBlock.Text; }
            set { this.userFriendlyMessageTextBlock.Text = value; }
        }
        
        public string DetailedInformation
        {
            get { return this.detailedInforTextBox.Text; }
            set { this.detailedInforTextBox.Text = value; }
        }

        /// <summary>
        /// Handle window resize on its load event.
        /// </summary>
        private ChildWindowResizeActivator resizeActivator = new ChildWindowResizeActivator();

        /// <summary>
        /// Constructor.
        /// </summary>
        public ExceptionWindow()
        {
            this.InitializeComponent();

            // Wire-up the controls here.
            this.OKButton.Click += new RoutedEventHandler(OKButton_Click);
            // Copy and OK are wired here rather than in XAML, so both handlers live in this file.
            this.CopyButton.Click += new RoutedEventHandler(CopyButton_Click);
            this.LayoutRoot.Loaded += new RoutedEventHandler(LayoutRoot_Loaded);
        }

        /// <summary>
        /// Handle window resize on its load event.
        /// </summary>
        private void LayoutRoot_Loaded(object sender, RoutedEventArgs e)
        {
            // Activation waits for LayoutRoot to load because the window has no rendered size
            // before then.
            this.resizeActivator.Activate(this);
        }

        /// <summary>
        /// Close the window by setting DialogResult property to true if
        /// the OK button is clicked.
        /// </summary>
        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes the ChildWindow and reports true to whoever opened it.
            this.DialogResult = true;
        }

        /// <summary>
        /// Copy the information to the clipboard when the copy button is clicked.
        /// </summary>
        private void CopyButton_Click(object sender, RoutedEventArgs e)
        {
            // The message comes first and the detail follows on a new line, so a pasted report
            // reads in the same order as the dialog.
            Clipboard.SetText(this.ErrorMessage + Environment.NewLine + this.DetailedInformation);
        }
    }
}
