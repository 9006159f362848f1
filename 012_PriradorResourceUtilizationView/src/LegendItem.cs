namespace Prirador.SharePoint.ResourceUtilizationView
{
    /// <summary>
    /// Contain info about legend item
    /// </summary>
    public class LegendItem
    {
        /// <summary>
        /// Name of legend item
        /// </summary>
        private string name;

        /// <summary>
        /// Name field property wrapper
        /// </summary>
        public string Name
        {
            get
            {
                return name;
            }

            set
            {
                name = value;
            }
        }

        /// <summary>
        /// Id of task color
        /// </summary>
        private int taskColor;

        /// <summary>
        /// Property wrapper for taskColor
        /// </summary>
        public int TaskColor
        {
            // Numeric id of the task colour that this legend entry describes.
            get
            {
                return taskColor;
            }

            set
            {
                taskColor = value;
            }
        }
    }
}
