namespace Prirador.SharePoint.ResourceUtilizationView.Controls.Converters
{
    /// <summary>
    /// Converter to convert a boolean value into a visibility value, with the reverse of the BoolToVisibilityConverter.
    /// </summary>
    public class ReverseBoolToVisibilityConverter : BoolToVisibilityConverter
    {
        /// <summary>
        /// Initializes a new instance of the ReverseBoolToVisibilityConverter class.
        /// </summary>
        public ReverseBoolToVisibilityConverter()
        {
            // Only sets the base class's Reverse flag; the conversion itself lives in
            // BoolToVisibilityConverter.
            this.Reverse = true;
        }
    }
}
