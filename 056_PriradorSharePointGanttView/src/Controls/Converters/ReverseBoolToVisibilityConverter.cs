/*
 * Presets Reverse to true on the inherited BoolToVisibilityConverter, so markup needs no property
 * setting.
 */
namespace Prirador.SharePoint.GanttView.Controls.Converters
{
    public class ReverseBoolToVisibilityConverter : BoolToVisibilityConverter
    {
        public ReverseBoolToVisibilityConverter()
            : base()
        {
            this.Reverse = true;
        }
    }
}
