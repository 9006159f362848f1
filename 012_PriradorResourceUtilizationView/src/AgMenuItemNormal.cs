/*
 * A menu item whose constructor sets its font weight to normal.
 */
using System.Windows;
using DevExpress.AgMenu;

namespace Prirador.ResourceUtilization.View
{
    public class AgMenuItemNormal : AgMenuItem
    {
        public AgMenuItemNormal()
        {
            FontWeight=FontWeights.Normal;
        }
    }
}
