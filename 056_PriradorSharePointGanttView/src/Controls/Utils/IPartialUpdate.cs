/*
 * Internal contract offering an update driven by a tag object, or a total update.
 */
namespace Prirador.SharePoint.GanttView.Controls.Utils
{
    internal interface IPartialUpdate
    {
        void PartialUpdate(object tag);
        void TotalUpdate();
    }
}
