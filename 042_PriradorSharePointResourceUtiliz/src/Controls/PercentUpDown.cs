/*
 * Spin control for a whole-number percentage. The arrows step the double Value by 1 while it is
 * inside 0 to 100, the text shows Value rounded up, and typed text is parsed in the current
 * culture.
 */
namespace Prirador.SharePoint.ResourceUtilizationView.Controls
{
    using System;
    using System.Globalization;

    public class PercentUpDown : RefreshableUpDownBase<double>
    {
        public PercentUpDown()
        {
            base.Value = 0.0;
        }

        protected override string FormatValue()
        {
            // Takes the ceiling before converting to int, so 42.3 shows as 43 and 0.1 shows as 1.
            return ((int)Math.Ceiling(base.Value)).ToString();
        }

        protected override void OnDecrement()
        {
            // An ArgumentOutOfRangeException raised while setting Value is swallowed, so the step
            // is simply skipped.
            try
            {
                if (base.Value > 0.0)
                {
                    base.Value -= 1.0;
                }
            }
            catch (ArgumentOutOfRangeException)
            {
            }
        }

        protected override void OnIncrement()
        {
            try
            {
                if (base.Value < 100.0)
                {
                    base.Value += 1.0;
                }
            }
            catch (ArgumentOutOfRangeException)
            {
            }
        }

        protected override double ParseValue(string text)
        {
            return double.Parse(text, CultureInfo.CurrentCulture);
        }
    }
}
