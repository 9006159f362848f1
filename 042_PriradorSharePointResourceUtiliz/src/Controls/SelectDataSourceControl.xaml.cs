/*
 * Code-behind that fills the fielName text from the DataSourceEditor_TitleName resource, after
 * InitializeComponent has created the named elements.
 */
namespace Prirador.SharePoint.ResourceUtilizationView.Controls
{
    using System.Windows;
    using System.Windows.Controls;

    public partial class SelectDataSourceControl : UserControl
    {
        public SelectDataSourceControl()
        {
            this.InitializeComponent();
            this.fielName.Text = TextResources.DataSourceEditor_TitleName;
        }
    }
}
