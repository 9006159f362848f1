namespace Prirador.SharePoint.ResourceUtilizationView.Controls
{
    using System.Windows;
    using System.Windows.Controls;
    using Prirador.SharePoint.ResourceUtilizationView.Controls.Gantt;

    /// <summary>
    /// Written from its callers (the title cell of GridColumnFactory and of 056's TaskColumnFactory): the task's
    /// title, shown as a link that opens the task's display form when the data source sets TitleAsLink.
    /// </summary>
    public class TitleViewControl : ContentControl
    {
        public static readonly DependencyProperty TextProperty = DependencyProperty.Register("Text", typeof(string), typeof(TitleViewControl),
            new PropertyMetadata(null, (d, e) => ((TitleViewControl)d).UpdateContent()));

        public static readonly DependencyProperty OwnerTaskProperty = DependencyProperty.Register("OwnerTask", typeof(object), typeof(TitleViewControl),
            new PropertyMetadata(null, (d, e) => ((TitleViewControl)d).UpdateContent()));

        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        /// <summary>The row's TaskInfo; the page that loaded it is its "__RootVisual" field.</summary>
        public object OwnerTask
        {
            get { return GetValue(OwnerTaskProperty); }
            set { SetValue(OwnerTaskProperty, value); }
        }

        private void UpdateContent()
        {
            var task = OwnerTask as TaskInfo;
            var page = task == null ? null : task["__RootVisual"] as MainPage;
            if (page != null && page.DataSourceConfig != null && page.DataSourceConfig.TitleAsLink)
            {
                var link = new HyperlinkButton { Content = Text, VerticalAlignment = VerticalAlignment.Center };
                link.Click += (s, e) => TaskDialogs.RequestTaskEdit(task);
                Content = link;
            }
            else
            {
                Content = new TextBlock { Text = Text, VerticalAlignment = VerticalAlignment.Center };
            }
        }
    }
}
