/*
 * Describes one row of a Gantt time-scale header as a DependencyObject: its scale type, height,
 * label format, and optional handlers that supply custom label text or time intervals. Callers
 * raise the two internal events through the Raise methods, and handlers fill in the event args
 * passed to them. Clone and the equality operators use the same set of values, so a clone compares
 * equal to its source. The TimeScaleType, band width, start, end and schedule properties are left
 * out of both. ObjectEventArgs carries a single object through an event.
 */
using System;
using System.ComponentModel;
using System.Windows;

namespace Prirador.SharePoint.ResourceUtilizationView.Controls.Gantt
{
    public class TimeScaleHeaderDefinition : DependencyObject
    {

        #region Dependency properties

        /// <summary>
        /// Separate from Type: this property has an internal setter and defaults to Hours, while
        /// Type is public and defaults to Days.
        /// </summary>
        public static readonly DependencyProperty TimeScaleTypeProperty =
            DependencyProperty.Register("TimeScaleType", typeof (TimeScaleType), typeof (TimeScaleHeaderDefinition),
                                        new PropertyMetadata(TimeScaleType.Hours));

        public static readonly DependencyProperty TimeBandWidthProperty =
            DependencyProperty.Register("TimeBandWidth", typeof (double), typeof (TimeScaleHeaderDefinition), new PropertyMetadata(25d));

        /// <summary>
        /// DateTime.Now is read once, when the static fields initialize, so every instance shares
        /// that moment as its default until it is set.
        /// </summary>
        internal static readonly DependencyProperty StartTimeProperty =
            DependencyProperty.Register("StartTime", typeof (DateTime), typeof(TimeScaleHeaderDefinition), new PropertyMetadata(DateTime.Now));

        internal static readonly DependencyProperty EndTimeProperty =
            DependencyProperty.Register("EndTime", typeof(DateTime), typeof(TimeScaleHeaderDefinition), new PropertyMetadata(DateTime.Now));

        internal static readonly DependencyProperty WorkTimeScheduleProperty =
            DependencyProperty.Register("WorkTimeSchedule", typeof (WorkTimeSchedule), typeof (TimeScaleHeaderDefinition), new PropertyMetadata(null));

        /// <summary>
        /// Hidden from editor completion lists but still readable by any caller.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public TimeScaleType TimeScaleType
        {
            get { return (TimeScaleType) GetValue(TimeScaleTypeProperty); }
            internal set { SetValue(TimeScaleTypeProperty, value); }
        }

        public double TimeBandWidth
        {
            get { return (double) GetValue(TimeBandWidthProperty); }
            // Only this class can change the width, so it stays at 25 unless set from inside the
            // class.
            private set { SetValue(TimeBandWidthProperty, value); }
        }

        #endregion

        #region Public members

        public TimeScaleHeaderDefinition Clone()
        {
            var result = new TimeScaleHeaderDefinition();
            result.CustomTimeScaleTypeHint = CustomTimeScaleTypeHint;
            result.HeaderHeight = HeaderHeight;
            result.TextFormat = TextFormat;
            result.Type = Type;
            // Handlers are subscribed one at a time from the invocation list, so the clone raises
            // the same delegates in the same order. Later subscription changes on either instance
            // don't affect the other.
            if (ProvideCustomHeaderText != null)
                foreach (var item in ProvideCustomHeaderText.GetInvocationList())
                    result.ProvideCustomHeaderText += (TimeScaleHeaderTextHandler)item;
            if (ProvideCustomTimeIntervals != null)
                foreach (var item in ProvideCustomTimeIntervals.GetInvocationList())
                    result.ProvideCustomTimeIntervals += (TimeScaleIntervalsHandler)item;
            return result;
        }
        
        public static bool operator==(TimeScaleHeaderDefinition left, TimeScaleHeaderDefinition right)
        {
            // The casts to object stop these null tests from calling this operator again. Two
            // nulls skip the block and compare equal; exactly one null compares unequal.
            if ((object)left != null || (object)right != null)
            {
                if ((object)left == null || (object)right == null)
                    return false;

                // Only the four values Clone copies, plus the two handler lists, take part in the
                // comparison.
                if (left.CustomTimeScaleTypeHint != right.CustomTimeScaleTypeHint)
                    return false;
                if (left.HeaderHeight != right.HeaderHeight)
                    return false;
                if (left.TextFormat != right.TextFormat)
                    return false;
                if (left.Type != right.Type)
                    return false;
                if (left.ProvideCustomHeaderText != null || right.ProvideCustomHeaderText != null)
                {
                    if (left.ProvideCustomHeaderText == null || right.ProvideCustomHeaderText == null)
                        return false;
                    // Handler lists match only if they have the same length and equal delegates at
                    // each position. The same handlers subscribed in a different order compare
                    // unequal.
                    var leftInvocation = left.ProvideCustomHeaderText.GetInvocationList();
                    var rightInvocation = right.ProvideCustomHeaderText.GetInvocationList();
                    if (leftInvocation.Length != rightInvocation.Length)
                        return false;
                    for (var i = 0; i < leftInvocation.Length; i++)
                        if (leftInvocation[i] != rightInvocation[i])
                            return false;
                }
                if (left.ProvideCustomTimeIntervals != null || right.ProvideCustomTimeIntervals != null)
                {
                    if (left.ProvideCustomTimeIntervals == null || right.ProvideCustomTimeIntervals == null)
                        return false;
                    var leftInvocation = left.ProvideCustomTimeIntervals.GetInvocationList();
                    var rightInvocation = right.ProvideCustomTimeIntervals.GetInvocationList();
                    if (leftInvocation.Length != rightInvocation.Length)
                        return false;
                    for (var i = 0; i < leftInvocation.Length; i++)
                        if (leftInvocation[i] != rightInvocation[i])
                            return false;
                }
            }
            return true;
        }

        public static bool operator !=(TimeScaleHeaderDefinition left, TimeScaleHeaderDefinition right)
        {
            return !(left == right);
        }

        public override string ToString()
        {
            return string.Format("Type={0}, TimeScaleType={1}, TextFormat={2}", Type, TimeScaleType, TextFormat);
        }

        #endregion

        #region CustomTimeScaleTypeHint

        private CustomTimeScaleTypeHint _customTimeScaleTypeHint;

        public CustomTimeScaleTypeHint CustomTimeScaleTypeHint
        {
            get { return _customTimeScaleTypeHint; }
            set { _customTimeScaleTypeHint = value; }
        }

        #endregion

        #region HeaderHeight

        /// <summary>
        /// The default is positive infinity. It compares equal to itself, so two definitions left
        /// at the default still pass the height check in ==.
        /// </summary>
        public static readonly DependencyProperty HeaderHeightProperty =
            DependencyProperty.Register("HeaderHeight", typeof (double), typeof (TimeScaleHeaderDefinition),
                                        new PropertyMetadata(double.PositiveInfinity));

        public double HeaderHeight
        {
            get { return (double) GetValue(HeaderHeightProperty); }
            set { SetValue(HeaderHeightProperty, value); }
        }

        #endregion

        #region ProvideCustomHeaderText

        internal event TimeScaleHeaderTextHandler ProvideCustomHeaderText;

        /// <summary>
        /// Lets callers check for a text handler before building event args.
        /// </summary>
        internal bool HasCustomHeaderText
        {
            get { return ProvideCustomHeaderText != null; }
        }

        internal void RaiseProvideCustomHeaderText(TimeLabelEventArgs e)
        {
            // With no subscribers nothing runs and e is left as it was passed in.
            if (ProvideCustomHeaderText != null)
                ProvideCustomHeaderText(this, e);
        }

        #endregion

        #region ProvideCustomTimeIntervals

        internal event TimeScaleIntervalsHandler ProvideCustomTimeIntervals;

        internal void RaiseProvideCustomTimeIntervals(ViewRangeEventArgs e)
        {
            if (ProvideCustomTimeIntervals != null)
                ProvideCustomTimeIntervals(this, e);
        }

        #endregion

        #region TextFormat

        public static readonly DependencyProperty TextFormatProperty =
            DependencyProperty.Register("TextFormat", typeof (string), typeof (TimeScaleHeaderDefinition),
                                        new PropertyMetadata(string.Empty));

        public string TextFormat
        {
            get { return (string) GetValue(TextFormatProperty); }
            set { SetValue(TextFormatProperty, value); }
        }

        #endregion

        #region Type

        public static readonly DependencyProperty TypeProperty =
            DependencyProperty.Register("Type", typeof (TimeScaleType), typeof (TimeScaleHeaderDefinition),
                                        new PropertyMetadata(TimeScaleType.Days));

        public TimeScaleType Type
        {
            get { return (TimeScaleType) GetValue(TypeProperty); }
            set { SetValue(TypeProperty, value); }
        }

        #endregion

        /// <summary>
        /// Declared with new, so these hide the inherited members instead of overriding them. Code
        /// calling through object or DependencyObject, such as a Dictionary, still gets the base
        /// versions.
        /// </summary>
        public new int GetHashCode()
        {
            return base.GetHashCode();
        }

        public new bool Equals(object obj)
        {
            // A TimeScaleHeaderDefinition argument is compared by value through ==. Any other
            // object falls back to base.Equals.
            if (obj != null && obj is TimeScaleHeaderDefinition)
                return ((TimeScaleHeaderDefinition) obj) == this;
            return base.Equals(obj);
        }
    }

    /// <summary>
    /// The payload is fixed by the constructor, since its setter is private.
    /// </summary>
    internal class ObjectEventArgs : EventArgs
    {
        private object _payload;

        public ObjectEventArgs(object payload)
        {
            Payload = payload;
        }

        public object Payload
        {
            get { return _payload; }
            private set { _payload = value; }
        }
    }
}
