/*
 * A numeric up-down for percentages that steps its double Value by 1 between 0 and 100. It shows
 * the value rounded up to a whole number, so 42.1 shows as 43, and parses typed text in the
 * current culture.
 */
using System;
using System.Globalization;

namespace Prirador.SharePoint.GanttView.Controls
{
    public class PercentUpDown : RefreshableUpDownBase<double>
    {
        public PercentUpDown()
            : base()
        {
           this.Value = 0;
        }

		protected override string FormatValue()
		{
			return ((int)Math.Ceiling(this.Value)).ToString();
		}

		protected override void OnDecrement()
        {
            // An ArgumentOutOfRangeException from setting Value is swallowed, so that step is
            // dropped silently.
            try
            {
                if (this.Value > 0)
                    this.Value -= 1;

            } catch (ArgumentOutOfRangeException) { }
            
        }

        protected override void OnIncrement()
        {
            try
            {
                if (this.Value < 100)
                    this.Value += 1;
            }
            catch (ArgumentOutOfRangeException) { }
        }

        protected override double ParseValue(string text)
        {
            return double.Parse(text, CultureInfo.CurrentCulture);
        }
    }

}
