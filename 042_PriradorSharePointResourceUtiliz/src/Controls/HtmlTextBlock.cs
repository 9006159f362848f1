/*
 * Shows a string by copying each new Html value into Content through the property's change
 * callback, so the text appears as written, tags and all, with no parsing; setting Html to null
 * empties the content.
 */
namespace Prirador.SharePoint.ResourceUtilizationView.Controls
{
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>Written from its callers (HtmlEditor.xaml, GridColumnFactory's cell templates): shows HTML as its text.</summary>
    public class HtmlTextBlock : ContentControl
    {
        public static readonly DependencyProperty HtmlProperty = DependencyProperty.Register("Html", typeof(string), typeof(HtmlTextBlock),
            new PropertyMetadata(null, (d, e) => ((HtmlTextBlock)d).Content = e.NewValue));

        public string Html
        {
            get { return (string)GetValue(HtmlProperty); }
            set { SetValue(HtmlProperty, value); }
        }

        public bool UseDomAsParser { get; set; }
    }
}
