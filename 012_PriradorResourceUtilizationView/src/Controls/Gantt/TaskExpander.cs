using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Effects;

namespace Prirador.SharePoint.ResourceUtilizationView.Controls.Gantt
{
    /// <summary>
    /// Expander control to show/hide tasks within a gantt control
    /// </summary>
    public class TaskExpander : Control
    {
        /// <summary>
        /// Every change animates when allowed; UpdateVisualState still only uses transitions once
        /// UseTransitions has been turned on.
        /// </summary>
        public static DependencyProperty IsExpandedProperty = DependencyProperty.Register("IsExpanded", typeof(bool), typeof(TaskExpander), new PropertyMetadata(false, (obj, args) =>
        {
            ((obj as TaskExpander)).UpdateVisualState(true);
        }));

        public TaskExpander()
        {
            this.DefaultStyleKey = typeof(TaskExpander);
            this.MouseLeftButtonDown += this.TaskExpander_MouseLeftButtonDown;
            UseTransitions = false;
            this.Loaded += this.TaskExpander_Loaded;
        }

        /// <summary>
        /// Gets or sets if this is expanded or not
        /// </summary>
        public bool IsExpanded
        {
            get { return (bool)GetValue(IsExpandedProperty); }
            set { SetValue(IsExpandedProperty, value); }
        }

        /// <summary>
        /// Gets or sets if transitions are used
        /// </summary>
        public bool UseTransitions { get; set; }

        private void UpdateVisualState(bool useTransitions)
        {
            // Transitions need both the caller's request and the instance flag, so the first state
            // set in OnApplyTemplate never animates.
            useTransitions = useTransitions && UseTransitions;

            if (IsExpanded)
            {
                VisualStateManager.GoToState(this, "Expanded", useTransitions);
            }
            else
            {
                VisualStateManager.GoToState(this, "Collapsed", useTransitions);
            }
        }

        private void TaskExpander_Loaded(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Invoked whenever application code or internal processes (such as a rebuilding layout pass) call ApplyTemplate.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // The state is applied without animation before transitions are turned on, so the
            // template opens already in the right state.
            UpdateVisualState(false);

            //enable animations
            UseTransitions = true;
        }

        protected override void OnMouseEnter(MouseEventArgs e)
        {
            base.OnMouseEnter(e);
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);
            // Any effect on the expander is removed when the pointer leaves.
            Effect = null;
        }

        private void TaskExpander_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.IsExpanded = !this.IsExpanded;
            // Marked handled so that clicking the expander does not also reach the row or bar
            // beneath it, where it could start a drag.
            e.Handled = true;
        }
    }
}
