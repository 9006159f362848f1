/*
 * Code-behind for a user control whose only logic is loading its markup when constructed.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace Prirador.SharePoint.ResourceUtilizationView.Controls
{
	public partial class CircularProgressBar : UserControl
	{
		public CircularProgressBar()
		{
			this.InitializeComponent();
		}
	}
}
