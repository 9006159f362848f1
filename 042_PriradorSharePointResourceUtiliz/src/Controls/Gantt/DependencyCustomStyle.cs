namespace Prirador.SharePoint.ResourceUtilizationView.Controls.Gantt
{
    using System.Windows;
    using System.Windows.Media;

    /// <summary>
    /// Represent data about visual style. This is a part of data Gantt
    /// </summary>
    public class DependencyCustomStyle
    {
        /// <summary>
        /// Get or set the style which can be assigned to items of DependencyCollection (GanttDependencyLine)
        /// </summary>
        public Style DependencyLinePathStyle { get; set; }

        /// <summary>
        /// Brush which has been assigned to dependency link when this link is selected / activated.
        /// </summary>
        public Brush LineBrush { get; set; }

    }
}
