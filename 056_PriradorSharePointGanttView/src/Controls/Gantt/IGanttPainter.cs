/*
 * Internal contract for drawing task bars, summary bars and milestones by task index, and for
 * checking or hit-testing the collapse toggle.
 */
namespace Prirador.SharePoint.GanttView.Controls.Gantt
{
    using System.Windows;

    internal interface IGanttPainter
    {
        bool CanToggle(int taskIndex, bool IsCollapsed);
        void PaintTask(int taskIndex, int startX, int endX);
        void PaintSummary(int taskIndex, int startX, int endX);
        void PaintMilestone(int taskIndex, int y);
        bool HitToggle(int taskIndex, int x, int y, bool isCollapsed);
    }
}
