/*
 * Shows an error as a short message plus detailed text in a child window. OK closes it with a true
 * DialogResult. Copy puts both texts on the clipboard, separated by a newline. Resizing is enabled
 * once the layout root has loaded.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using Prirador.SharePoint.FileUploader.Controls;

namespace Prirador.SharePoint.FileUploader
{
    public partial class ExceptionWindow : ChildWindow
    {
        public string ErrorMessage
        {
            get
            {
                return this.userFriendlyMessageTextBlock.Text;
            }
            set
            {
                this.userFriendlyMessageTextBlock.Text = value;
            }
        }

        public string DetailedInformation
        {
            get
            {
                return this.detailedInforTextBox.Text;
            }
            set
            {
                this.detailedInforTextBox.Text = value;
            }
        }

        /// <summary>
        /// Enables resizing of this window once Activate is called with it.
        /// </summary>
        private ChildWindowResizeActivator resizeActivator = new ChildWindowResizeActivator();

        public ExceptionWindow()
        {
            InitializeComponent();

            this.OKButton.Click += new RoutedEventHandler(OKButton_Click);
            this.CopyButton.Click += new RoutedEventHandler(CopyButton_Click);
            // Activation waits for LayoutRoot to load so it works on the built layout.
            this.LayoutRoot.Loaded += (sender, e) => { resizeActivator.Activate(this); };
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
        }

        private void CopyButton_Click(object sender, RoutedEventArgs e)
        {
            // The message comes first and the details follow on the next line.
            Clipboard.SetText(this.ErrorMessage + Environment.NewLine + this.DetailedInformation);
        }
    }
}
