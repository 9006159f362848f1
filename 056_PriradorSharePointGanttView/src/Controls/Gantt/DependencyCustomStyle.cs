/*
 * Holds two appearance settings for dependency lines: a Style exposed as DependencyLinePathStyle
 * (backed by _strokeStyle) and a Brush exposed as LineBrush. Both are plain get/set properties
 * with no checks, and both stay null until set.
 */
using System.Windows.Media;
using System.Windows;

namespace Prirador.SharePoint.GanttView.Controls.Gantt
{
    public class DependencyCustomStyle
    {
        private Style _strokeStyle;
        private Brush _lineBrush;

        public Style DependencyLinePathStyle
        {
            get
            {
                return this._strokeStyle;
            }
            set 
            {
                this._strokeStyle = value;
            }
        }

        public Brush LineBrush
        {
            get
            {
                return this._lineBrush;
            }
            set
            {
                this._lineBrush = value;
            }
        }
    }
}
