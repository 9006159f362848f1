/*
 * User control defined entirely by its XAML; the constructor only loads that markup.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace Prirador.SharePoint.GanttView.Controls
{
    public partial class ColorLegendControl : UserControl
    {
        public ColorLegendControl()
        {
            InitializeComponent();
        }
    }
}
