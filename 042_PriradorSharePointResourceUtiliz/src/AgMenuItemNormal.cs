using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using DevExpress.AgMenu;

namespace Prirador.SharePoint.ResourceUtilizationView
{
    /// <summary>
    /// Hack to make the menu item show normal text - The theme sets it to semi-bold.
    /// </summary>
    public class AgMenuItemNormal : AgMenuItem
    {
        public AgMenuItemNormal()
        {
            // Setting this in the constructor overrides the semi-bold weight that the theme
            // applies.
            this.FontWeight = FontWeights.Normal;
        }
    }
}
