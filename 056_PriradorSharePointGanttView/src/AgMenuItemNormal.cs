/*
 * Menu item subclass whose constructor sets its font weight to normal after base initialization.
 */
using System.Windows;
using DevExpress.AgMenu;

namespace Prirador.SharePoint.GanttView
{
    public class AgMenuItemNormal : AgMenuItem
    {
        public AgMenuItemNormal()
            : base()
        {
            this.FontWeight = FontWeights.Normal;
        }
    }
}
