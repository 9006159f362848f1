/*
 * Spin control for a time of day. The arrows move Value by half an hour, the text uses the current
 * culture's short time format, and typed text goes through DateTime.Parse in that culture. Value
 * starts at the current time of day on the first day DateTime allows, and the control is kept out
 * of the tab order.
 */
namespace Prirador.SharePoint.ResourceUtilizationView.Controls
{
    using System;
    using System.Globalization;
    using System.Windows;

    [TemplateVisualState(Name="Disabled", GroupName="CommonStates"), TemplatePart(Name="SpinnerName", Type=typeof(System.Windows.Controls.Spinner)), StyleTypedProperty(Property="SpinnerStyle", StyleTargetType=typeof(System.Windows.Controls.Spinner)), TemplatePart(Name="TextName", Type=typeof(System.Windows.Controls.TextBox)), TemplateVisualState(Name="MouseOver", GroupName="CommonStates"), TemplateVisualState(Name="Focused", GroupName="FocusStates"), TemplateVisualState(Name="Normal", GroupName="CommonStates"), TemplateVisualState(Name="Unfocused", GroupName="FocusStates"), TemplateVisualState(Name="Pressed", GroupName="CommonStates")]
    public class TimePicker : RefreshableUpDownBase<DateTime>
    {
        /// <summary>
        /// Nothing in the class changes this from true, so stepping past either end of the DateTime
        /// range always wraps.
        /// </summary>
        private bool wrapAround = true;

        public TimePicker()
        {
            base.Value = new DateTime(DateTime.Now.TimeOfDay.Ticks);
            base.IsTabStop = false;
        }

        protected override string FormatValue()
        {
            return base.Value.ToShortTimeString();
        }

        protected override void OnDecrement()
        {
            try
            {
                base.Value = base.Value.AddHours(-0.5);
            }
            catch (ArgumentOutOfRangeException)
            {
                // Stepping before DateTime.MinValue throws, so Value jumps to MaxValue instead.
                // For example, 00:15 on the starting day becomes the last minute of a day.
                base.Value = this.wrapAround ? DateTime.MaxValue : DateTime.MinValue;
            }
        }

        protected override void OnIncrement()
        {
            try
            {
                base.Value = base.Value.AddHours(0.5);
            }
            catch (ArgumentOutOfRangeException)
            {
                // Stepping past MaxValue wraps the same way, to MinValue, which displays as
                // midnight.
                base.Value = this.wrapAround ? DateTime.MinValue : DateTime.MaxValue;
            }
        }

        protected override DateTime ParseValue(string text)
        {
            return DateTime.Parse(text, CultureInfo.CurrentCulture);
        }
    }
}
