using System.Web.UI.WebControls;

namespace Prirador.SharePoint.TaskManager.Controls.ToolParts.Templates
{
    public partial class TimescaleSettingsToolPartTemplate
    {
        protected Label lblHoursTopTierLabelFormat;
        protected TextBox tbxHoursTopTierLabelFormat;
        protected Label lblHoursBottomTierLabelFormat;
        protected TextBox tbxHoursBottomTierLabelFormat;
        protected Label lblQuarterDaysTopTierLabelFormat;
        protected TextBox tbxQuarterDaysTopTierLabelFormat;
        protected Label lblQuarterDaysBottomTierLabelFormat;
        protected TextBox tbxQuarterDaysBottomTierLabelFormat;
        protected Label lblDaysTopTierLabelFormat;
        protected TextBox tbxDaysTopTierLabelFormat;
        protected Label lblDaysBottomTierLabelFormat;
        protected TextBox tbxDaysBottomTierLabelFormat;
        protected Label lblWeeksTopTierLabelFormat;
        protected TextBox tbxWeeksTopTierLabelFormat;
        protected Label lblWeeksBottomTierLabelFormat;
        protected TextBox tbxWeeksBottomTierLabelFormat;
        protected CheckBox cbShowWeekNumber;
        protected Label lblThirdsOfMonthTopTierLabelFormat;
        protected TextBox tbxThirdsOfMonthTopTierLabelFormat;
        protected Label lblMonthsBottomTierLabelFormat;
        protected TextBox tbxMonthsBottomTierLabelFormat;
        protected Label lblQuartersTopTierLabelFormat;
        protected TextBox tbxQuartersTopTierLabelFormat;
        protected Label lblHalfYearsTopTierLabelFormat;
        protected TextBox tbxHalfYearsTopTierLabelFormat;
    }
}
