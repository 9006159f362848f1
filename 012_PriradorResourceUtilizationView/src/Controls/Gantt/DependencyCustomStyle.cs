/*
 * Holds two optional appearance settings for dependency lines: a WPF Style for the line's path and
 * a Brush for its colour. Both are plain properties with no defaults and no change notification,
 * so each stays null until assigned.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace Prirador.ResourceUtilization.View.Controls.Gantt
{
	public class DependencyCustomStyle
	{
		#region Dependency Line

		private Style _DependencyLinePathStyle;

        /// <summary>
        /// Style used for dependency line
        /// </summary>
		public Style DependencyLinePathStyle
		{
			get { return _DependencyLinePathStyle; }
			set { _DependencyLinePathStyle = value; }
		}

		private Brush _LineBrush;

        /// <summary>
        /// Dependency Collor
        /// </summary>
		public Brush LineBrush
		{
			get { return _LineBrush; }
			set { _LineBrush = value; }
		}
		#endregion

	}
}
