/*
 * A dialog that shows a short error message and its details, with each property reading and
 * writing its text control directly. Once the layout loads, the window is handed to a resize
 * helper; OK closes it with a true result, and Copy puts both texts on the clipboard.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace Prirador.SharePoint.GanttView.Controls
{
	public partial class ExceptionWindow : ChildWindow
	{
		public string ErrorMessage
		{
			get { return userFriendlyMessageTextBlock.Text; }
			set
			{
				userFriendlyMessageTextBlock.Text = value;
			}
		}

		public string DetailedInformation
		{
			get { return detailedInforTextBox.Text; }
			set
			{
				detailedInforTextBox.Text = value;
			}
		}

		ChildWindowResizeActivator activator = new ChildWindowResizeActivator();

		public ExceptionWindow()
		{
			InitializeComponent();

			OKButton.Click += OKButton_Click;

			CopyButton.Click += CopyButton_Click;
			LayoutRoot.Loaded += LayoutRoot_Loaded;
		}

		void LayoutRoot_Loaded(object sender, RoutedEventArgs e)
		{
			activator.Activate(this);
		}

		// Executes when the user clicks the OK button.
		void OKButton_Click(object sender, RoutedEventArgs e)
		{
			this.DialogResult = true;
		}

		private void CopyButton_Click(object sender, RoutedEventArgs e)
		{
			// The message comes first and the details follow on a new line, so both parts stay
			// separate when pasted.
			System.Windows.Clipboard.SetText(ErrorMessage + Environment.NewLine + DetailedInformation);
		}
	}
}
