/*
 * Paints the background cell for one time band of the chart scale. Level comes from the scale
 * background passed in, and the two brushes come from the nearest GanttChartBackground above it.
 * IsWorkingTime comes from this control's own TimeBand, which is reset whenever the content
 * changes. A change to any of those four properties calls RefreshBackground, which picks the brush
 * and border from Level and the working-time flag.
 */
using System;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using Prirador.ResourceUtilization.View.Controls.Utils;


namespace Prirador.ResourceUtilization.View.Controls.Gantt
{
    public class GanttTimeBandBackground : ContentControl
    {
        /// <summary>
        /// Defaults to true, so the working-time brush is chosen until a TimeBand says otherwise.
        /// </summary>
        public static readonly DependencyProperty IsWorkingTimeProperty = DependencyProperty.Register("IsWorkingTime", typeof(bool), typeof(GanttTimeBandBackground), new PropertyMetadata(true, new PropertyChangedCallback(GanttTimeBandBackground.Property_Changed)));
        /// <summary>
        /// Defaults to -1, a level that RefreshBackground leaves alone, so nothing is painted until
        /// the binding supplies 0 or 1.
        /// </summary>
        public static readonly DependencyProperty LevelProperty = DependencyProperty.Register("Level", typeof(int), typeof(GanttTimeBandBackground), new PropertyMetadata(-1, new PropertyChangedCallback(GanttTimeBandBackground.Property_Changed)));
        public static readonly DependencyProperty NonWorkingTimeBackgroundProperty = DependencyProperty.Register("NonWorkingTimeBackground", typeof(System.Windows.Media.Brush), typeof(GanttTimeBandBackground), new PropertyMetadata(null, new PropertyChangedCallback(GanttTimeBandBackground.Property_Changed))); 
        /// <summary>
        /// Has no change callback: a new TimeBand reaches RefreshBackground only through the self
        /// binding on IsWorkingTime.
        /// </summary>
        public static readonly DependencyProperty TimeBandProperty = DependencyProperty.Register("TimeBand", typeof(TimeBand), typeof(GanttTimeBandBackground), new PropertyMetadata(null));
        public static readonly DependencyProperty TypeProperty = DependencyProperty.Register("Type", typeof(TimeScaleType), typeof(GanttTimeBandBackground), new PropertyMetadata(TimeScaleType.Days));
        public static readonly DependencyProperty WorkingTimeBackgroundProperty = DependencyProperty.Register("WorkingTimeBackground", typeof(System.Windows.Media.Brush), typeof(GanttTimeBandBackground), new PropertyMetadata(null, new PropertyChangedCallback(GanttTimeBandBackground.Property_Changed)));

        public GanttTimeBandBackground(GanttChartScaleBackground gcsb)
        {
            // Applies this type's default style.
            this.DefaultStyleKey = typeof(GanttTimeBandBackground);

            Binding binding = new Binding("Level");
            binding.Source = gcsb;
            this.SetBinding(GanttTimeBandBackground.LevelProperty, binding);

            binding = new Binding("WorkingTimeBackground");
            // The ancestor is looked up once, at construction, from the scale background's place
            // in the visual tree.
            binding.Source = VisualTreeUtils.FindAncestor<GanttChartBackground>(gcsb);
            this.SetBinding(GanttTimeBandBackground.WorkingTimeBackgroundProperty, binding);

            binding = new Binding("NonWorkingTimeBackground");
            binding.Source = VisualTreeUtils.FindAncestor<GanttChartBackground>(gcsb);
            this.SetBinding(GanttTimeBandBackground.NonWorkingTimeBackgroundProperty, binding);

            // Binds to this control's own TimeBand, so replacing the content re-evaluates
            // IsWorkingTime.
            binding = new Binding("TimeBand.IsWorkingTime");
            binding.RelativeSource = new RelativeSource(RelativeSourceMode.Self);
            this.SetBinding(GanttTimeBandBackground.IsWorkingTimeProperty, binding);
        }

        /// <summary>
        /// Removes the four bindings and resets those properties to their defaults; TimeBand and
        /// Type are kept. Level is cleared first, so the later resets find it at -1 and leave the
        /// last painted Background as it was.
        /// </summary>
        public void ClearBindings()
        {
            this.ClearValue(GanttTimeBandBackground.LevelProperty);
            this.ClearValue(GanttTimeBandBackground.IsWorkingTimeProperty);
            this.ClearValue(GanttTimeBandBackground.WorkingTimeBackgroundProperty);
            this.ClearValue(GanttTimeBandBackground.NonWorkingTimeBackgroundProperty);
        }

        protected override void OnContentChanged(object oldContent, object newContent)
        {
            base.OnContentChanged(oldContent, newContent);
            // Content that isn't a TimeBand leaves TimeBand null.
            this.TimeBand = newContent as TimeBand;
        }

        /// <summary>
        /// The callback is registered only on this class's properties, so d is always this control.
        /// </summary>
        private static void Property_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as GanttTimeBandBackground).RefreshBackground();
        }

        private void RefreshBackground()
        {
            // Level 0 fills with the working or non-working brush and no border. Level 1 is
            // transparent with a 1-unit right border that separates bands. Any other Level keeps
            // the current background and border.
            if (this.Level == 0)
            {
                if (this.IsWorkingTime)
                {
                    this.Background = this.WorkingTimeBackground;
                }
                else
                {
                    this.Background = this.NonWorkingTimeBackground;
                }
                this.BorderThickness = new Thickness();
            }
            else if (this.Level == 1)
            {
                this.Background = new SolidColorBrush(Colors.Transparent);
                this.BorderThickness = new Thickness(0.0, 0.0, 1, 0.0);
            }
        }

        public bool IsWorkingTime
        {
            get { return (bool)GetValue(IsWorkingTimeProperty); }
            set { SetValue(IsWorkingTimeProperty, value); }
        }

        public int Level
        {
            get { return (int)GetValue(LevelProperty); }
            set { SetValue(LevelProperty, value); }
        }

        public Brush NonWorkingTimeBackground
        {
            get { return (Brush)GetValue(NonWorkingTimeBackgroundProperty); }
            set { SetValue(NonWorkingTimeBackgroundProperty, value); }
        }

        public TimeBand TimeBand
        {
            get { return (TimeBand)GetValue(TimeBandProperty); }
            set { SetValue(TimeBandProperty, value); }
        }

        public TimeScaleType Type
        {
            get { return (TimeScaleType)GetValue(TypeProperty); }
            set { SetValue(TypeProperty, value); }
        }

        public Brush WorkingTimeBackground
        {
            get { return (Brush)GetValue(WorkingTimeBackgroundProperty); }
            set { SetValue(WorkingTimeBackgroundProperty, value); }
        }
    }
}
