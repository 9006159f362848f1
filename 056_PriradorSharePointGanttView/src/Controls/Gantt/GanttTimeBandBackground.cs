/*
 * Paints one cell of a chart's timescale background. The constructor binds Level to the given
 * scale background, binds both brushes to the nearest GanttChartBackground above it, and binds
 * IsWorkingTime to its own TimeBand.IsWorkingTime. Content changes set TimeBand, and that binding
 * then refreshes IsWorkingTime. A change to Level, IsWorkingTime or either brush reruns
 * AdjustBackgroundByLevel, which fills level 0 cells with the working or non-working brush and
 * makes level 1 cells transparent with a divider.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Ink;
using Prirador.SharePoint.GanttView.Controls.Utils;

namespace Prirador.SharePoint.GanttView.Controls.Gantt
{
    /// <summary>
    /// Describes scales backgrounds
    /// </summary>
    public class GanttTimeBandBackground : ContentControl
    {
        /// <summary>
        /// Is counted timescale item is working
        /// </summary>
        public static readonly DependencyProperty IsWorkingTimeProperty = DependencyProperty.Register("IsWorkingTime", typeof(bool), typeof(GanttTimeBandBackground), new PropertyMetadata(true, OnDependencyPropertyChanged));

        /// <summary>
        /// Level property of current timeband
        /// </summary>
        public static readonly DependencyProperty LevelProperty = DependencyProperty.Register("Level", typeof(int), typeof(GanttTimeBandBackground), new PropertyMetadata(-1, OnDependencyPropertyChanged));

        /// <summary>
        /// Background brush of non working item
        /// </summary>
        public static readonly DependencyProperty NonWorkingTimeBackgroundProperty = DependencyProperty.Register("NonWorkingTimeBackground", typeof(Brush), typeof(GanttTimeBandBackground), new PropertyMetadata(null, OnDependencyPropertyChanged));

        /// <summary>
        /// Timeband property
        /// </summary>
        public static readonly DependencyProperty TimeBandProperty = DependencyProperty.Register("TimeBand", typeof(TimeBand), typeof(GanttTimeBandBackground), new PropertyMetadata(null));

        /// <summary>
        /// Timeband type property
        /// </summary>
        public static readonly DependencyProperty TypeProperty = DependencyProperty.Register("Type", typeof(TimeScaleType), typeof(GanttTimeBandBackground), new PropertyMetadata(TimeScaleType.Days));

        /// <summary>
        /// Background brush of working item
        /// </summary>
        public static readonly DependencyProperty WorkingTimeBackgroundProperty = DependencyProperty.Register("WorkingTimeBackground", typeof(Brush), typeof(GanttTimeBandBackground), new PropertyMetadata(null, OnDependencyPropertyChanged));

        public GanttTimeBandBackground(GanttChartScaleBackground GanttChartScaleBackground)
        {
            // Makes the control take the default style registered for this type instead of the
            // ContentControl style.
            DefaultStyleKey = typeof(GanttTimeBandBackground);
            Binding binding = new Binding("Level");
            binding.Source = GanttChartScaleBackground;
            SetBinding(GanttTimeBandBackground.LevelProperty, binding);
            binding = new Binding("WorkingTimeBackground");
            // The ancestor is looked up once, here, and its result becomes the fixed source; a
            // later move to another chart background is not followed.
            binding.Source = GanttChartScaleBackground.FindAncestor<GanttChartBackground>();
            SetBinding(GanttTimeBandBackground.WorkingTimeBackgroundProperty, binding);
            binding = new Binding("NonWorkingTimeBackground");
            binding.Source = GanttChartScaleBackground.FindAncestor<GanttChartBackground>();
            SetBinding(GanttTimeBandBackground.NonWorkingTimeBackgroundProperty, binding);
            // Binding through TimeBand means that replacing TimeBand in OnContentChanged re-reads
            // the working flag from the new band.
            binding = new Binding("TimeBand.IsWorkingTime");
            binding.RelativeSource = new RelativeSource(RelativeSourceMode.Self);
            SetBinding(GanttTimeBandBackground.IsWorkingTimeProperty, binding);
        }

        /// <summary>
        /// Is current item working
        /// </summary>
        public bool IsWorkingTime
        {
            get
            {
                return (bool)GetValue(IsWorkingTimeProperty);
            }
            set
            {
                SetValue(IsWorkingTimeProperty, value);
            }
        }

        /// <summary>
        /// Level
        /// </summary>
        public int Level
        {
            // Defaults to -1 at registration, so AdjustBackgroundByLevel changes nothing until the
            // binding supplies 0 or 1.
            get
            {
                return (int)GetValue(LevelProperty);
            }
            set
            {
                SetValue(LevelProperty, value);
            }
        }

        /// <summary>
        /// Background of non working part
        /// </summary>
        public Brush NonWorkingTimeBackground
        {
            get
            {
                return (Brush)GetValue(NonWorkingTimeBackgroundProperty);
            }
            set
            {
                SetValue(NonWorkingTimeBackgroundProperty, value);
            }
        }

        /// <summary>
        /// TimeBand associated with current control
        /// </summary>
        public TimeBand TimeBand
        {
            get
            {
                return (TimeBand)GetValue(TimeBandProperty);
            }
            set
            {
                SetValue(TimeBandProperty, value);
            }
        }

        /// <summary>
        /// Type and TimeBand have no change callback, so setting them never repaints directly;
        /// TimeBand only has an effect through the IsWorkingTime binding.
        /// </summary>
        public TimeScaleType Type
        {
            get
            {
                return (TimeScaleType)GetValue(TypeProperty);
            }
            set
            {
                SetValue(TypeProperty, value);
            }
        }

        /// <summary>
        /// Backround of working part
        /// </summary>
        public Brush WorkingTimeBackground
        {
            get
            {
                return (Brush)GetValue(WorkingTimeBackgroundProperty);
            }
            set
            {
                SetValue(WorkingTimeBackgroundProperty, value);
            }
        }

        /// <summary>
        /// Only levels 0 and 1 are handled; for any other level the Background and BorderThickness
        /// last set stay as they are.
        /// </summary>
        private void AdjustBackgroundByLevel()
        {
            // Example: Level 0 with IsWorkingTime false gets NonWorkingTimeBackground and no
            // border; if that brush is still null, Background becomes null until the brush binding
            // resolves and its callback runs this method again.
            if ((int) GetValue(GanttTimeBandBackground.LevelProperty) == 0)
            {
                if ((bool) GetValue(GanttTimeBandBackground.IsWorkingTimeProperty))
                {
                    (this as Control).Background = (Brush) GetValue(GanttTimeBandBackground.WorkingTimeBackgroundProperty);
                }
                else
                {
                    (this as Control).Background = (Brush) GetValue(GanttTimeBandBackground.NonWorkingTimeBackgroundProperty);
                }
                (this as Control).BorderThickness = new Thickness();
            }
            else if ((int) GetValue(GanttTimeBandBackground.LevelProperty) == 1)
            {
                // upper level timeband should be transparent
                (this as Control).Background = new SolidColorBrush(Colors.Transparent);
                // upper level timeband should have separator lines
                (this as Control).BorderThickness = new Thickness(0, 0, 1, 0);
            }
        }

        /// <summary>
        /// Shared by the Level, IsWorkingTime and both brush properties, so the paint is recomputed
        /// whichever of them arrives last during binding.
        /// </summary>
        private static void OnDependencyPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var background = d as GanttTimeBandBackground;
            background.AdjustBackgroundByLevel();
        }

        /// <summary>
        /// Clears the bindings of the level, working time and background properties
        /// </summary>
        public void ClearBindings()
        {
            // Clearing Level first returns it to -1, so the callbacks set off by the next three
            // clears find no matching level and leave the last paint in place.
            ClearValue(GanttTimeBandBackground.LevelProperty);
            // ClearValue drops the binding as well as any local value, so each property falls back
            // to its registered default: true, null, null.
            ClearValue(GanttTimeBandBackground.IsWorkingTimeProperty);
            ClearValue(GanttTimeBandBackground.WorkingTimeBackgroundProperty);
            ClearValue(GanttTimeBandBackground.NonWorkingTimeBackgroundProperty);
        }

        protected override void OnContentChanged(object oldContent, object newContent)
        {
            base.OnContentChanged(oldContent, newContent);
            // Content that is not a TimeBand sets TimeBand to null, so the self binding on
            // TimeBand.IsWorkingTime has no band to read from.
            TimeBand = newContent as TimeBand;
        }
    }
}
