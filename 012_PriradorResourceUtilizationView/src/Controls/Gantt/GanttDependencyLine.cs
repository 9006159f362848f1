/*
 * Draws one dependency between two task rows as a polyline. When content arrives, OnContentChanged
 * stores it as DependencyView, and DependencyViewChanged moves the vertical-position subscriptions
 * from the old start and end task views to the new ones. Any such move, and the first template
 * application, call OnUpdateUI, which hands the line to UpdateScope. The only path to
 * RecalculatePolyline is the IBindableItem update members; it builds a fresh PointCollection
 * according to the dependency type. Bindings set in the constructor turn PolylinePoints into the
 * drawn geometries and IsHighlighted into an effect. A right-click after a mouse move asks the
 * hosting dependencies control for a context menu, and UpdateColors resolves the stroke and path
 * style from a per-dependency look.
 */
namespace Prirador.SharePoint.ResourceUtilizationView.Controls.Gantt
{
    using System.Windows;
    using System.Windows.Data;
    using System.Windows.Input;
    using System.Windows.Media;
    using System.Windows.Media.Effects;

    using Prirador.SharePoint.ResourceUtilizationView.Controls.Converters;
    using Prirador.SharePoint.ResourceUtilizationView.Controls.Gantt.Data;
    using Prirador.SharePoint.ResourceUtilizationView.Controls.Utils;

    /// <summary>
    ///     GanttDependencyLine represents a line connecting two tasks in the Gantt chart.
    /// </summary>
    public class GanttDependencyLine : BaseGanttCharItem, IBindableItem
    {
        /// <summary>
        /// Filled by a constructor binding that converts PolylinePoints, so it changes whenever
        /// RecalculatePolyline assigns a new collection.
        /// </summary>
        public static readonly DependencyProperty ArrowGeometryProperty =
            DependencyProperty.Register(
                "ArrowGeometry", typeof(Geometry), typeof(GanttDependencyLine), new PropertyMetadata(null));

        /// <summary>
        /// Holds the per-dependency look. GetItemSpecificLookProperty hands this property to the
        /// base class, and UpdateColors reads LineBrush and DependencyLinePathStyle from it.
        /// </summary>
        private static readonly DependencyProperty DependencySpecificLookProperty =
            DependencyProperty.Register(
                "DependencySpecificLook",
                typeof(DependencyCustomStyle),
                typeof(GanttDependencyLine),
                new PropertyMetadata(null, ItemSpecificColorsChanged));

        /// <summary>
        /// Every change goes through DependencyViewChanged, so the line listens only to the start
        /// and end task views of its current view.
        /// </summary>
        public static readonly DependencyProperty DependencyViewProperty =
            DependencyProperty.Register(
                "DependencyView",
                typeof(GanttDependencyView),
                typeof(GanttDependencyLine),
                new PropertyMetadata(null, DependencyViewChanged));

        /// <summary>
        /// Bound from IsHighlighted through HighlightToEffectConverter in the constructor.
        /// </summary>
        public static readonly DependencyProperty HighlightEffectProperty =
            DependencyProperty.Register(
                "HighlightEffect", typeof(Effect), typeof(GanttDependencyLine), new PropertyMetadata(null));

        /// <summary>
        /// Set to true on mouse enter and false on mouse leave; through the binding this drives
        /// HighlightEffect.
        /// </summary>
        public static readonly DependencyProperty IsHighlightedProperty =
            DependencyProperty.Register(
                "IsHighlighted", typeof(bool), typeof(GanttDependencyLine), new PropertyMetadata(false));

        /// <summary>
        /// UpdateColors either takes this from the dependency-specific look or clears it.
        /// </summary>
        public static readonly DependencyProperty PathStyleProperty =
            DependencyProperty.Register(
                "PathStyle", typeof(Style), typeof(GanttDependencyLine), new PropertyMetadata(null));

        /// <summary>
        /// Derived from PolylinePoints by a constructor binding and not computed directly anywhere
        /// here.
        /// </summary>
        public static readonly DependencyProperty PolylineGeometryProperty =
            DependencyProperty.Register(
                "PolylineGeometry", typeof(Geometry), typeof(GanttDependencyLine), new PropertyMetadata(null));

        /// <summary>
        /// The default value is one collection shared by every instance. The constructor gives each
        /// line its own collection, and RecalculatePolyline always assigns a new collection instead
        /// of changing the existing one.
        /// </summary>
        public static readonly DependencyProperty PolylinePointsProperty =
            DependencyProperty.Register(
                "PolylinePoints",
                typeof(PointCollection),
                typeof(GanttDependencyLine),
                new PropertyMetadata(new PointCollection()));

        /// <summary>
        /// Bound to the row height of the owning GanttControl through DependencyView.
        /// RecalculatePolyline reads the row height from DependencyView.GanttControl directly and
        /// does not use this property.
        /// </summary>
        public static readonly DependencyProperty RowHeightProperty =
            DependencyProperty.Register(
                "RowHeight", typeof(double), typeof(GanttDependencyLine), new PropertyMetadata(0.0, BoundPropertyChangedCallback));

        private const bool IsDependenciesLookcalculation = true;

        private const bool IsDependenciesLookcalculationNot = false;

        /// <summary>
        /// Cache for the ancestor lookup done by the GanttDependenciesControl property.
        /// </summary>
        private GanttDependenciesControl ganttDependenciesControl;

        /// <summary>
        /// Set on right-button down only if a mouse move came first; read and always reset on
        /// right-button up.
        /// </summary>
        private bool isRightClickAccepted;

        /// <summary>
        /// Set by every mouse move and cleared after every right-button down.
        /// </summary>
        private bool wasMouseMove;
        /// <summary>
        /// False until OnApplyTemplate runs. While it is false, RecalculatePolyline returns without
        /// producing points.
        /// </summary>
        private bool isCalculationAllowed;

        /// <summary>
        /// Gets or sets a value indicating whether this instance can be calculated.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance can be calculated; otherwise, <c>false</c>.
        /// </value>
        private bool IsCalculationAllowed
        {
            get
            {
                return this.isCalculationAllowed;
            }
            set
            {
                this.isCalculationAllowed = value;
            }
        }

        /// <summary>
        ///     Gets or sets the arrow geometry.
        /// </summary>
        /// <value>
        ///     The arrow geometry.
        /// </value>
        public Geometry ArrowGeometry
        {
            get
            {
                return (Geometry)this.GetValue(ArrowGeometryProperty);
            }

            set
            {
                this.SetValue(ArrowGeometryProperty, value);
            }
        }

        protected DependencyCustomStyle DependencySpecificLook
        {
            get
            {
                return (DependencyCustomStyle)this.GetValue(DependencySpecificLookProperty);
            }

            set
            {
                this.SetValue(DependencySpecificLookProperty, value);
            }
        }

        /// <summary>
        ///     Gets or sets the dependency view.
        /// </summary>
        /// <value>
        ///     The dependency view.
        /// </value>
        public GanttDependencyView DependencyView
        {
            get
            {
                return (GanttDependencyView)this.GetValue(DependencyViewProperty);
            }

            set
            {
                this.SetValue(DependencyViewProperty, value);
            }
        }

        /// <summary>
        ///     Gets the gantt dependencies control.
        /// </summary>
        /// <value>
        ///     The gantt dependencies control.
        /// </value>
        private GanttDependenciesControl GanttDependenciesControl
        {
            get
            {
                // Searches the visual tree once and caches a hit. A null result is not cached, so
                // the search runs again on the next access.
                return this.ganttDependenciesControl ??
                       (this.ganttDependenciesControl = VisualTreeHelpers.FindAncestor<GanttDependenciesControl>(this));
            }
        }

        /// <summary>
        ///     Gets or sets the highlight effect.
        /// </summary>
        /// <value>
        ///     The highlight effect.
        /// </value>
        public Effect HighlightEffect
        {
            get
            {
                return (Effect)this.GetValue(HighlightEffectProperty);
            }

            set
            {
                this.SetValue(HighlightEffectProperty, value);
            }
        }

        /// <summary>
        ///     Gets or sets a value indicating whether this instance is highlighted.
        /// </summary>
        /// <value>
        ///     <c>true</c> if this instance is highlighted; otherwise, <c>false</c>.
        /// </value>
        public bool IsHighlighted
        {
            get
            {
                return (bool)this.GetValue(IsHighlightedProperty);
            }

            set
            {
                this.SetValue(IsHighlightedProperty, value);
            }
        }

        /// <summary>
        ///     Gets or sets the path style.
        /// </summary>
        /// <value>
        ///     The path style.
        /// </value>
        public Style PathStyle
        {
            get
            {
                return (Style)this.GetValue(PathStyleProperty);
            }

            set
            {
                this.SetValue(PathStyleProperty, value);
            }
        }

        /// <summary>
        ///     Gets or sets the polyline geometry.
        /// </summary>
        /// <value>
        ///     The polyline geometry.
        /// </value>
        public Geometry PolylineGeometry
        {
            get
            {
                return (Geometry)this.GetValue(PolylineGeometryProperty);
            }

            set
            {
                this.SetValue(PolylineGeometryProperty, value);
            }
        }

        /// <summary>
        ///     Gets or sets the polyline points.
        /// </summary>
        /// <value>
        ///     The polyline points.
        /// </value>
        public PointCollection PolylinePoints
        {
            get
            {
                return (PointCollection)this.GetValue(PolylinePointsProperty);
            }

            set
            {
                this.SetValue(PolylinePointsProperty, value);
            }
        }

        /// <summary>
        ///     Gets or sets the height of the row.
        /// </summary>
        /// <value>
        ///     The height of the row.
        /// </value>
        public double RowHeight
        {
            get
            {
                return (double)this.GetValue(RowHeightProperty);
            }

            set
            {
                this.SetValue(RowHeightProperty, value);
            }
        }

        /// <summary>
        ///     Initializes a new instance of the GanttDependencyLine class.
        /// </summary>
        /// <param name="ganttDependenciesControl"> The gantt dependencies control. </param>
        public GanttDependencyLine(GanttDependenciesControl ganttDependenciesControl)
            : base(ganttDependenciesControl)
        {
            this.DefaultStyleKey = typeof(GanttDependencyLine);
            // Gives this instance its own collection rather than the shared default from the
            // property metadata.
            this.PolylinePoints = new PointCollection();

            var binding = new Binding("DependencyLookBinding");
            // The source is read once here, so the binding follows the GanttControl this line sees
            // at construction time.
            binding.Source = this.GanttControl;
            this.SetBinding(CustomColorBindingProperty, binding);

            // These bindings resolve their paths against the templated parent. StartTime and
            // EndTime supply both horizontal extents used in RecalculatePolyline.
            binding = new Binding("DependencyView.StartTime");
            binding.RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent);
            this.SetBinding(StartTimeProperty, binding);

            binding = new Binding("DependencyView.EndTime");
            binding.RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent);
            this.SetBinding(EndTimeProperty, binding);

            binding = new Binding("DependencyView.GanttControl.RowHeight");
            binding.RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent);
            this.SetBinding(RowHeightProperty, binding);

            // A Collapsed value here makes RecalculatePolyline skip its work.
            binding = new Binding("DependencyView.Visibility");
            binding.RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent);
            this.SetBinding(VisibilityProperty, binding);

            // Both geometry bindings read PolylinePoints. Assigning a new collection to it is what
            // pushes a recalculated path into the visuals.
            binding = new Binding("PolylinePoints");
            binding.RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent);
            binding.Converter = new PointsToArrowConverter();
            this.SetBinding(PolylineGeometryProperty, binding);

            binding = new Binding("PolylinePoints");
            binding.RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent);
            binding.Converter = new PointsToGeometryConverter();
            this.SetBinding(ArrowGeometryProperty, binding);

            binding = new Binding("IsHighlighted");
            binding.RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent);
            binding.Converter = new HighlightToEffectConverter();
            this.SetBinding(HighlightEffectProperty, binding);

            // Blocks point calculation until OnApplyTemplate enables it, so update requests made
            // before templating produce no points.
            this.IsCalculationAllowed = false;

            // Applies the colour binding now. OnContentChanged repeats this call because the
            // source and parameter come from DependencyView.
            this.UpdateColorBinding();
        }

        /// <summary>
        /// Unsubscribes from events.
        /// </summary>
        /// <param name="view">The view.</param>
        private void UnsubscribeFromEvents(GanttDependencyView view)
        {
            // Detaches from both task views of the previous dependency, so moves of those tasks no
            // longer redraw this line.
            view.StartTaskView.VerticalPositionChanged -= this.View_VerticalPositionChanged;
            view.EndTaskView.VerticalPositionChanged -= this.View_VerticalPositionChanged;
        }

        /// <summary>
        /// Views the vertical position changed.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="System.EventArgs" /> instance containing the event data.</param>
        private void View_VerticalPositionChanged(object sender, System.EventArgs e)
        {
            // A vertical move of either task queues an update rather than recomputing immediately.
            this.OnUpdateUI();
        }

        /// <summary>
        /// Dependencies the view changed.
        /// </summary>
        /// <param name="d">The dependency object.</param>
        /// <param name="e">The <see cref="DependencyPropertyChangedEventArgs" /> instance containing the event data.</param>
        private static void DependencyViewChanged(
            DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Unsubscribes from the old view before subscribing to the new one. A null new value
            // leaves the line with no subscriptions.
            if (e.OldValue != null)
            {
                ((GanttDependencyLine)d).UnsubscribeFromEvents(e.OldValue as GanttDependencyView);
            }

            if (e.NewValue != null)
            {
                ((GanttDependencyLine)d).SubscribeToEvents(e.NewValue as GanttDependencyView);
            }
        }

        /// <summary>
        /// Subscribes to events.
        /// </summary>
        /// <param name="view">The view.</param>
        private void SubscribeToEvents(GanttDependencyView view)
        {
            // Both ends are watched because a move of either task changes StartItemIndex or the
            // vertical distance used for the Y coordinates.
            view.StartTaskView.VerticalPositionChanged += this.View_VerticalPositionChanged;
            view.EndTaskView.VerticalPositionChanged += this.View_VerticalPositionChanged;
        }

        /// <summary>
        /// Gives the base colour binding the dependency model as its converter parameter, or null
        /// while there is no view.
        /// </summary>
        protected override object GetConverterParamForColorBinding()
        {
            if (this.DependencyView == null)
            {
                return null;
            }

            return this.DependencyView.Dependency;
        }

        /// <summary>
        /// Uses the same dependency model object as the binding source, and null when no view is
        /// set.
        /// </summary>
        protected override object GetDataSourceForColorBinding()
        {
            if (this.DependencyView == null)
            {
                return null;
            }

            return this.DependencyView.Dependency;
        }

        /// <summary>
        /// Tells the base class which property receives the item-specific look, so changes reach
        /// ItemSpecificColorsChanged.
        /// </summary>
        protected override DependencyProperty GetItemSpecificLookProperty()
        {
            return DependencySpecificLookProperty;
        }

        /// <summary>
        ///     Called when [apply template].
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            // Calculation is allowed from here on, and a first drawing is queued at once.
            this.IsCalculationAllowed = true;
            this.OnUpdateUI();
        }

        protected override void OnContentChanged(object oldContent, object newContent)
        {
            base.OnContentChanged(oldContent, newContent);

            // The assignment runs inside an UpdateScope, the same type that OnUpdateUI uses to
            // request updates.
            using (new UpdateScope())
            {
                if (newContent != null)
                {
                    // Content that is not a GanttDependencyView gives null through the as cast,
                    // the same as no content.
                    this.DependencyView = newContent as GanttDependencyView;
                }
                else
                {
                    this.DependencyView = null;
                }
            }

            // Rebinds colours after DependencyView changes, because GetDataSourceForColorBinding
            // and GetConverterParamForColorBinding both depend on it.
            this.UpdateColorBinding();
        }

        /// <summary>
        ///     Called when [mouse enter].
        /// </summary>
        /// <param name="e">The <see cref="System.Windows.Input.MouseEventArgs" /> instance containing the event data.</param>
        protected override void OnMouseEnter(MouseEventArgs e)
        {
            base.OnMouseEnter(e);
            this.IsHighlighted = true;
        }

        /// <summary>
        ///     Called when [mouse leave].
        /// </summary>
        /// <param name="e">The <see cref="System.Windows.Input.MouseEventArgs" /> instance containing the event data.</param>
        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);
            this.IsHighlighted = false;
        }

        /// <summary>
        ///     Called when [mouse move].
        /// </summary>
        /// <param name="e"> The <see cref="System.Windows.Input.MouseEventArgs" /> instance containing the event data. </param>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            // Records the movement before the base handler runs; the next right-button down
            // consumes the flag.
            this.wasMouseMove = true;
            base.OnMouseMove(e);
        }

        /// <summary>
        ///     Called when before the right mouse button is clicked.
        /// </summary>
        /// <param name="e"> The <see cref="System.Windows.Input.MouseButtonEventArgs" /> instance containing the event data. </param>
        protected override void OnMouseRightButtonDown(MouseButtonEventArgs e)
        {
            try
            {
                // A right press counts only if the mouse moved over the line since the previous
                // right press. A press with no move before it opens no menu on release.
                if (this.wasMouseMove)
                {
                    this.isRightClickAccepted = true;
                }

                // Marks the press as handled before calling the base handler, so the press stops
                // here and does not route on to ancestor elements.
                e.Handled = true;
                base.OnMouseRightButtonDown(e);
            }
            finally
            {
                // Cleared in finally, so every accepted right-click needs a fresh move even if the
                // base handler throws.
                this.wasMouseMove = false;
            }
        }

        /// <summary>
        ///     Called when before the right mouse button up.
        /// </summary>
        /// <param name="e"> The <see cref="System.Windows.Input.MouseButtonEventArgs" /> instance containing the event data. </param>
        protected override void OnMouseRightButtonUp(MouseButtonEventArgs e)
        {
            try
            {
                // The menu request goes through the hosting dependencies control, which owns the
                // menu.
                if (this.isRightClickAccepted)
                {
                    this.GanttDependenciesControl.ShowContextMenu(this);
                }

                base.OnMouseRightButtonUp(e);
            }
            finally
            {
                // Always reset, so a release without an accepted press shows no menu.
                this.isRightClickAccepted = false;
            }
        }

        /// <summary>
        /// Recalculates the polyline points of the dependency line.
        /// </summary>
        internal void RecalculatePolyline()
        {
            // Returning early keeps the previous PolylinePoints, so the line shows its last
            // computed shape.
            if (this.DependencyView == null || this.Visibility == Visibility.Collapsed || !this.IsCalculationAllowed)
            {
                return;
            }

            var rowHeight = this.DependencyView.GanttControl.RowHeight;
            // Half the row height, so Y values fall on the middle of a row. With RowHeight 24, row
            // index 3 gives 3 * 24 + 12 = 84.
            var halfRowHeight = rowHeight / 2;
            // Used only in the default case to move the endpoint away from the row centre. With
            // RowHeight 24: (24 − 11) / 2 + 2 = 8.5.
            var distanceFromEdgeToBorder = (this.DependencyView.GanttControl.RowHeight - 11.0) / 2 + 2;

            // Every branch starts at the start time on the centre of the start row and assigns a
            // new collection.
            switch (this.DependencyView.Dependency.Type)
            {
                case DependencyType.StartToStart:
                    {
                        // X is the number of work units from the view start to StartTime times the
                        // band width. For example, 3 units × 20 = 60.
                        var firstPointX = TimeScaleCalculator.CountWorkUnitsBetween(this.TimeScaleType, this.ViewStartTime, this.StartTime, this.WorkTimeSchedule)
                                          * this.GanttControl.TimeBandWidth;

                        var firstPointY = this.DependencyView.StartItemIndex * rowHeight + halfRowHeight;

                        var polylinePoints = new PointCollection();

                        polylinePoints.Add(new Point(firstPointX, firstPointY));

                        // For start-to-start, the line steps 10 left of the start, runs vertically
                        // to the end row, then runs right to endPointX.
                        polylinePoints.Add(new Point(firstPointX - 10, firstPointY));

                        // The end X adds the work units from StartTime to EndTime. With
                        // firstPointX 60, 2 units and width 20, it is 60 + 40 = 100.
                        var endPointX = firstPointX + TimeScaleCalculator.CountWorkUnitsBetween(this.TimeScaleType, this.StartTime, this.EndTime, this.WorkTimeSchedule)
                                        * this.GanttControl.TimeBandWidth;

                        // The row offset times the row height. It is negative when the end row
                        // lies above the start row.
                        var endPointY = firstPointY
                                        + (this.DependencyView.VerticalDistanceBetweenStartAndEnd * rowHeight);

                        polylinePoints.Add(new Point(firstPointX - 10, endPointY));

                        polylinePoints.Add(new Point(endPointX, endPointY));
                        this.PolylinePoints = polylinePoints;
                        return;
                    }

                case DependencyType.FinishToFinish:
                    {
                        var firstPointX = TimeScaleCalculator.CountWorkUnitsBetween(this.TimeScaleType, this.ViewStartTime, this.StartTime, this.WorkTimeSchedule)
                                          * this.GanttControl.TimeBandWidth;

                        var firstPointY = this.DependencyView.StartItemIndex * rowHeight + halfRowHeight;

                        var polylinePoints = new PointCollection();

                        polylinePoints.Add(new Point(firstPointX, firstPointY));

                        var endPointX = firstPointX + TimeScaleCalculator.CountWorkUnitsBetween(this.TimeScaleType, this.StartTime, this.EndTime, this.WorkTimeSchedule)
                                        * this.GanttControl.TimeBandWidth;

                        var endPointY = firstPointY
                                        + (this.DependencyView.VerticalDistanceBetweenStartAndEnd * rowHeight);

                        // For finish-to-finish, the vertical run sits 10 to the right of whichever
                        // end is further right. With first 60 and end 100, it sits at 110; with
                        // end 65 (< 70), it sits at 70.
                        if (endPointX >= firstPointX + 10)
                        {
                            polylinePoints.Add(new Point(endPointX + 10, firstPointY));

                            polylinePoints.Add(new Point(endPointX + 10, endPointY));
                        }
                        else
                        {
                            polylinePoints.Add(new Point(firstPointX + 10, firstPointY));

                            polylinePoints.Add(new Point(firstPointX + 10, endPointY));
                        }

                        polylinePoints.Add(new Point(endPointX, endPointY));
                        this.PolylinePoints = polylinePoints;
                        return;
                    }

                case DependencyType.StartToFinish:
                    {
                        var firstPointX = TimeScaleCalculator.CountWorkUnitsBetween(this.TimeScaleType, this.ViewStartTime, this.StartTime, this.WorkTimeSchedule)
                                          * this.GanttControl.TimeBandWidth;

                        var firstPointY = this.DependencyView.StartItemIndex * rowHeight + halfRowHeight;

                        var polylinePoints = new PointCollection();

                        polylinePoints.Add(new Point(firstPointX, firstPointY));

                        var endPointX = firstPointX + TimeScaleCalculator.CountWorkUnitsBetween(this.TimeScaleType, this.StartTime, this.EndTime, this.WorkTimeSchedule)
                                        * this.GanttControl.TimeBandWidth;

                        var endPointY = firstPointY
                                        + (this.DependencyView.VerticalDistanceBetweenStartAndEnd * rowHeight);

                        // For start-to-finish, the line first steps 10 left and 5.5 down, then
                        // turns right past both ends before dropping to the end row.
                        polylinePoints.Add(new Point(firstPointX - 10, firstPointY));

                        polylinePoints.Add(new Point(firstPointX - 10, firstPointY + 5.5));

                        // Unlike the finish-to-finish test, this one compares strictly with no
                        // 10-unit margin, so equal X values take the else branch.
                        if (endPointX > firstPointX)
                        {
                            polylinePoints.Add(new Point(endPointX + 10, firstPointY + 5.5));

                            polylinePoints.Add(new Point(endPointX + 10, endPointY));
                        }
                        else
                        {
                            polylinePoints.Add(new Point(firstPointX + 10, firstPointY + 5.5));

                            polylinePoints.Add(new Point(firstPointX + 10, endPointY));
                        }

                        polylinePoints.Add(new Point(endPointX, endPointY));
                        this.PolylinePoints = polylinePoints;
                        return;
                    }
                default:
                    {
                        var firstPointX = TimeScaleCalculator.CountWorkUnitsBetween(this.TimeScaleType, this.ViewStartTime, this.StartTime, this.WorkTimeSchedule)
                                          * this.GanttControl.TimeBandWidth;

                        var firstPointY = this.DependencyView.StartItemIndex * rowHeight + halfRowHeight;

                        var polylinePoints = new PointCollection();

                        polylinePoints.Add(new Point(firstPointX, firstPointY));

                        var endPointX = firstPointX + TimeScaleCalculator.CountWorkUnitsBetween(this.TimeScaleType, this.StartTime, this.EndTime, this.WorkTimeSchedule)
                                        * this.GanttControl.TimeBandWidth;

                        // The default case covers every other dependency type. The end X moves 5
                        // right unless the end task is a milestone or a parent.
                        if (!this.DependencyView.EndTaskView.IsMilestone && !this.DependencyView.EndTaskView.IsParent)
                        {
                            endPointX += 5;
                        }

                        var endPointY = firstPointY
                                        + (this.DependencyView.VerticalDistanceBetweenStartAndEnd * rowHeight);

                        // Pulls the endpoint back toward the start row. With RowHeight 24, start
                        // row 1 and end two rows lower: firstY 36, endY 84 − 8.5 = 75.5. A zero
                        // offset takes the else branch and lands 8.5 below.
                        if (endPointY > firstPointY)
                        {
                            endPointY -= distanceFromEdgeToBorder;
                        }
                        else
                        {
                            endPointY += distanceFromEdgeToBorder;
                        }

                        // When the milestone end lies at or left of firstPointX + 5, the path
                        // detours 15 right and 10 down before returning left to endPointX.
                        if (endPointX <= firstPointX + 5 && this.DependencyView.EndTaskView.IsMilestone)
                        {
                            polylinePoints.Add(new Point(firstPointX + 15, firstPointY));

                            polylinePoints.Add(new Point(firstPointX + 15, firstPointY + 10));

                            polylinePoints.Add(new Point(endPointX, firstPointY + 10));
                        }
                        else
                        {
                            // Otherwise the path is one horizontal run at the start row followed
                            // by one vertical run.
                            polylinePoints.Add(new Point(endPointX, firstPointY));
                        }

                        polylinePoints.Add(new Point(endPointX, endPointY));
                        this.PolylinePoints = polylinePoints;
                        return;
                    }
            }
        }

        public override void OnUpdateUI()
        {
            // Queues this line with UpdateScope instead of recomputing. The recalculation itself
            // happens in RecalculatePolyline, which is reached through the IBindableItem update
            // members.
            UpdateScope.RequestUpdate(this, null);
        }

        /// <summary>
        /// Partial updates the specified control.
        /// </summary>
        /// <param name="control">The control.</param>
        void IBindableItem.PartialUpdate(object control)
        {
            ((IBindableItem)this).TotalUpdate();
        }

        /// <summary>
        /// Totals the update.
        /// </summary>
        void IBindableItem.TotalUpdate()
        {
            // Partial and total updates both end here and recompute the whole polyline.
            this.RecalculatePolyline();
        }

        protected override void UpdateColors()
        {
            // A brush from the dependency-specific look takes precedence over the shared
            // TaskItemBarStroke.
            if (this.DependencySpecificLook != null && this.DependencySpecificLook.LineBrush != null)
            {
                this.ResolvedBarStroke = this.DependencySpecificLook.LineBrush;
            }
            else
            {
                this.ResolvedBarStroke = this.TaskItemBarStroke;
            }

            if (this.DependencySpecificLook != null && this.DependencySpecificLook.DependencyLinePathStyle != null)
            {
                this.PathStyle = this.DependencySpecificLook.DependencyLinePathStyle;
            }
            else
            {
                // Clears the local value rather than assigning null, so any style or default value
                // for PathStyle applies again.
                this.ClearValue(PathStyleProperty);
            }
        }
    }
}
