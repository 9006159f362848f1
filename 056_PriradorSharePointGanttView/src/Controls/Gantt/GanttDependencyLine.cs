/*
 * Draws one dependency between two tasks as a polyline with an arrow, working from the task times
 * and visible row indices of its GanttDependencyView. The view arrives as the container's content
 * and is stored in DependencyView. Its task views' VerticalPositionChanged events are then hooked
 * so that row moves call OnUpdateUI. The IUIPartsUpdateable members recompute the route in
 * UpdateDependencyLinePositions, which writes PolylinePoints, and bindings convert those points
 * into PolylineGeometry and ArrowGeometry. Times, row height and visibility are bound from the
 * view, colors and path style come from a per-dependency look, and a right-click after a mouse
 * move opens the parent control's context menu for this line.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using Prirador.SharePoint.GanttView.Controls.Converters;
using Prirador.SharePoint.GanttView.Controls.Gantt.Data;
using Prirador.SharePoint.GanttView.Controls.Utils;

namespace Prirador.SharePoint.GanttView.Controls.Gantt
{
	#region WholeSource
	
	public class GanttDependencyLine : BaseGanttCharItem, IUIPartsUpdateable
	{

		#region Conts

		private const bool DEFAULT_HIGHLIGHTED_BOOL = false, HIGHLIGHTED_BOOL = true;

		#endregion


        private GanttDependenciesControl _ganttDenpendenciesControl;
        /// <summary>
        /// Stays false until OnApplyTemplate runs, and UpdateDependencyLinePositions does nothing
        /// while it is false.
        /// </summary>
        private bool _templateApplied;

		public GanttDependencyLine(GanttDependenciesControl ganttDenpendenciesControl)
			: base(ganttDenpendenciesControl)
		{
			DefaultStyleKey = typeof(GanttDependencyLine);

			// Gives each line its own point collection instead of the single default instance held
			// in the property metadata.
			PolylinePoints = new PointCollection();

            // The custom color binding comes from the GanttControl's DependencyLookBinding
            // property.
            Binding binding = new Binding("DependencyLookBinding");
            binding.Source = GanttControl;
            
            this.SetBinding(CustomColorBindingProperty, binding);

			// Bindings
			Binding startTime = new Binding("DependencyView.StartTime");
			// These Self bindings go through DependencyView, so they only resolve once
			// OnContentChanged has assigned it.
			startTime.RelativeSource = new RelativeSource(RelativeSourceMode.Self);
			SetBinding(StartTimeProperty, startTime);

			Binding endTime = new Binding("DependencyView.EndTime");
			endTime.RelativeSource = new RelativeSource(RelativeSourceMode.Self);
			SetBinding(EndTimeProperty, endTime);

			Binding rowHeight = new Binding("DependencyView.GanttControl.RowHeight");
			rowHeight.RelativeSource = new RelativeSource(RelativeSourceMode.Self);
			SetBinding(RowHeightProperty, rowHeight);

			Binding visibility = new Binding("DependencyView.Visibility");
			visibility.RelativeSource = new RelativeSource(RelativeSourceMode.Self);
			SetBinding(VisibilityProperty, visibility);

			Binding polyPoints = new Binding("PolylinePoints");
			polyPoints.RelativeSource = new RelativeSource(RelativeSourceMode.Self);
            // The same points feed two converters: one builds the line geometry and the other the
            // arrowhead.
            polyPoints.Converter = new GanttPolylineGeometryConverter();
			SetBinding(PolylineGeometryProperty, polyPoints);

			polyPoints = new Binding("PolylinePoints");
			polyPoints.RelativeSource = new RelativeSource(RelativeSourceMode.Self);
			polyPoints.Converter = new GanttArrowGeometryConverter();
			SetBinding(ArrowGeometryProperty, polyPoints);

			Binding isHighlighted = new Binding("IsHighlighted");
			isHighlighted.RelativeSource = new RelativeSource(RelativeSourceMode.Self);
			// Hover state is turned into a visual effect by converting the bool IsHighlighted.
			isHighlighted.Converter = new GanttBarToEffectConverter();
			SetBinding(HighlightEffectProperty, isHighlighted);

			_templateApplied = false;

			// Runs again in OnContentChanged; at this point DependencyView is still null, so the
			// color source and parameter are null.
			UpdateColorBinding();
		}

		private void UnhookFromDependencyView(GanttDependencyView dependencyView)
		{
			// Must mirror HookToDependencyView exactly, or the old task views would keep
			// referencing this line through their events and keep triggering updates.
			dependencyView.StartTaskView.VerticalPositionChanged -= new EventHandler(GanttDependencyView_VerticalPositionChanged);
			dependencyView.EndTaskView.VerticalPositionChanged -= new EventHandler(GanttDependencyView_VerticalPositionChanged);
		}

		private void GanttDependencyView_VerticalPositionChanged(object sender, EventArgs e)
		{
			OnUpdateUI();
		}

		/// <summary>
		/// The old view is unhooked before the new one is hooked, so a reused container stops
		/// reacting to the previous dependency's tasks.
		/// </summary>
		private static void DependencyViewChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			if (e.OldValue != null)
				((GanttDependencyLine)d).UnhookFromDependencyView(e.OldValue as GanttDependencyView);

			if (e.NewValue != null)
				((GanttDependencyLine)d).HookToDependencyView(e.NewValue as GanttDependencyView);
		}

		private void HookToDependencyView(GanttDependencyView dependencyView)
		{
			dependencyView.StartTaskView.VerticalPositionChanged += new EventHandler(GanttDependencyView_VerticalPositionChanged);
			dependencyView.EndTaskView.VerticalPositionChanged += new EventHandler(GanttDependencyView_VerticalPositionChanged);
		}
        
		

		/// <summary>
		/// Both the converter parameter and the data source for the color binding are the
		/// underlying Dependency, and null while no view is assigned.
		/// </summary>
		protected override object GetConverterParamForColorBinding()
		{
			if (DependencyView == null) return null;

			return DependencyView.Dependency;
		}

		protected override object GetDataSourceForColorBinding()
		{
			if (DependencyView == null) return null;

			return DependencyView.Dependency;
		}


		
		/// <summary>
		/// Lets the base class store the resolved per-dependency look in this private property,
		/// which UpdateColors reads.
		/// </summary>
		protected override DependencyProperty GetItemSpecificLookProperty()
		{
			return DependencySpecificLookProperty;
		}


		public override void OnApplyTemplate()
		{
			base.OnApplyTemplate();

			// The flag is set before OnUpdateUI so that the position update is not skipped.
			_templateApplied = true;

			OnUpdateUI();
		}

		protected override void OnContentChanged(object oldContent, object newContent)
		{
			base.OnContentChanged(oldContent, newContent);

            // DependencyView is assigned inside a ControlsUtils.DisableVisibilityBindings scope;
            // content that is not a GanttDependencyView yields null.
            using (new ControlsUtils.DisableVisibilityBindings())
            {
                if (newContent != null)
                    DependencyView = newContent as GanttDependencyView;
                else
                    DependencyView = null;
            }
			
			// Runs after DependencyView changes because the color source and parameter are taken
			// from it.
			UpdateColorBinding();
		}


        #region Mouse Events

        protected override void OnMouseEnter(MouseEventArgs e)
        {
            base.OnMouseEnter(e);

            IsHighlighted = true;
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);

            IsHighlighted = false;
        }


        /// <summary>
        /// _mouseMoved records a move since the last right press, and _itemRightClicked carries the
        /// decision from press to release.
        /// </summary>
        bool _mouseMoved;
        bool _itemRightClicked;
        protected override void OnMouseMove(MouseEventArgs e)
        {
            _mouseMoved = true;

            base.OnMouseMove(e);
        }

        protected override void OnMouseRightButtonDown(MouseButtonEventArgs e)
        {
            try
            {
                // The menu is armed only if a mouse move was seen before this press; the finally
                // block resets the move flag whatever happens.
                if (_mouseMoved)
                {
                    _itemRightClicked = true;
                }

                // Marking the press handled stops it routing further up the tree.
                e.Handled = true;

                base.OnMouseRightButtonDown(e);
            }
            finally
            {
                _mouseMoved = false;
            }

        }

        protected override void OnMouseRightButtonUp(MouseButtonEventArgs e)
        {
            try
            {

                // The menu opens on release, and the flag is cleared afterwards, so each release
                // needs its own qualifying press.
                if (_itemRightClicked)
                    DependenciesControl.ShowDependenciesContextMenu(this);


                base.OnMouseRightButtonUp(e);
            }
            finally
            {
                _itemRightClicked = false;
            }

        }

        #endregion


        internal void UpdateDependencyLinePositions()
		{
			// Without a view, while collapsed, or before the template is applied, the existing
			// points are left unchanged.
			if (DependencyView != null && Visibility != Visibility.Collapsed && _templateApplied)
			{
				double x, y, endX, endY;
				PointCollection po;


				double height = DependencyView.GanttControl.RowHeight;
				double halfHeight = height / 2;
                // Example with RowHeight 25: halfHeight is 12.5 and halfArrowSize is (25 - 11) / 2
                // + 2 = 9.
                double halfArrowSize = ((DependencyView.GanttControl.RowHeight - 11) / 2) + 2;


				// Every branch starts at x, the pixel offset of StartTime from ViewStartTime, and
				// y, the vertical center of the start row. endX adds the span from StartTime to
				// EndTime, and endY adds the row distance times height. Example: start row 2, end
				// row 4 and height 25 give y 62.5 and endY 112.5.
				switch (DependencyView.Dependency.Type)
				{
					case DependencyType.StartToStart:

						x = GanttMathUtils.GetActualTimeLength(this.TimeScaleType, ViewStartTime, StartTime, WorkTimeSchedule) * this.GanttControl.TimeBandWidth;
						y = (DependencyView.StartItemIndex * height) + halfHeight;

						po = new PointCollection();
						po.Add(new Point(x, y));

						// Start-to-start steps 10 px left of the start, runs vertically to the end
						// row, then goes right to the end point.
						po.Add(new Point(x - 10, y));
						endX = x + GanttMathUtils.GetActualTimeLength(this.TimeScaleType, StartTime, EndTime, WorkTimeSchedule) * this.GanttControl.TimeBandWidth;
						endY = y + (DependencyView.VerticalDistanceBetweenStartAndEnd * height);

						po.Add(new Point(x - 10, endY));

						po.Add(new Point(endX, endY));

						PolylinePoints = po;
						
						break;

					case DependencyType.FinishToFinish:


						x = GanttMathUtils.GetActualTimeLength(this.TimeScaleType, ViewStartTime, StartTime, WorkTimeSchedule) * this.GanttControl.TimeBandWidth;
						y = (DependencyView.StartItemIndex * height) + halfHeight;

                        po = new PointCollection();
						po.Add(new Point(x, y));
                        
						endX = x + GanttMathUtils.GetActualTimeLength(this.TimeScaleType, StartTime, EndTime, WorkTimeSchedule) * this.GanttControl.TimeBandWidth;
						endY = y + (DependencyView.VerticalDistanceBetweenStartAndEnd * height);

                        // Finish-to-finish puts the vertical leg 10 px right of whichever point
                        // lies further right, then comes back left to endX.
                        if (endX >= x + 10)
                        {
                            po.Add(new Point(endX + 10, y));
                            po.Add(new Point(endX + 10, endY));
                        }
                        else
                        {
						    po.Add(new Point(x + 10, y));
                            po.Add(new Point(x + 10, endY));

                        }

						po.Add(new Point(endX, endY));

						PolylinePoints = po;
						
						break;

					case DependencyType.StartToFinish:

						x = GanttMathUtils.GetActualTimeLength(this.TimeScaleType, ViewStartTime, StartTime, WorkTimeSchedule) * this.GanttControl.TimeBandWidth;
						y = (DependencyView.StartItemIndex * height) + halfHeight;

						po = new PointCollection();
						po.Add(new Point(x, y));

						endX = x + GanttMathUtils.GetActualTimeLength(this.TimeScaleType, StartTime, EndTime, WorkTimeSchedule) * this.GanttControl.TimeBandWidth;
						endY = y + (DependencyView.VerticalDistanceBetweenStartAndEnd * height);

						po.Add(new Point(x - 10, y));
						// Start-to-finish leaves 10 px to the left and drops 5.5 px. It then
						// crosses to 10 px past the larger of x and endX, goes to the end row, and
						// returns to endX.
						po.Add(new Point(x - 10, y + 5.5));
                        

                        if (endX > x)
                        {
                            po.Add(new Point(endX + 10, y + 5.5));
                            po.Add(new Point(endX + 10, endY));
                        }
                        else
                        {
						    po.Add(new Point(x + 10, y + 5.5));
					        po.Add(new Point(x + 10, endY));

                        }

						po.Add(new Point(endX, endY));

						PolylinePoints = po;

						break;

					default:

						// Handles every other type; for these the view takes its times from the
						// start task's end and the end task's start.
						x = GanttMathUtils.GetActualTimeLength(this.TimeScaleType, ViewStartTime, StartTime, WorkTimeSchedule) * this.GanttControl.TimeBandWidth;
						y = (DependencyView.StartItemIndex * height) + halfHeight;

						po = new PointCollection();
						po.Add(new Point(x, y));
						

						endX = x + GanttMathUtils.GetActualTimeLength(this.TimeScaleType, StartTime, EndTime, WorkTimeSchedule) * this.GanttControl.TimeBandWidth;
                        // Ordinary end tasks get endX moved 5 px right, while milestones and
                        // parent tasks keep the computed position.
                        if (!DependencyView.EndTaskView.IsMilestone && !DependencyView.EndTaskView.IsParent)
                        {
                            endX = endX + 5;
                        }

						endY = y + (DependencyView.VerticalDistanceBetweenStartAndEnd * height);

                        // Pulls the end point back toward the start row by halfArrowSize so the
                        // line stops short of the end row's center; in the example above endY
                        // becomes 103.5. When both rows are the same, endY equals y and the else
                        // branch moves it down.
                        if (endY > y)
                            endY = endY - halfArrowSize;
                        else
                            endY = endY + halfArrowSize;

                        // When the end milestone sits no more than 5 px past the start, the line
                        // first detours 15 px right and 10 px down before heading to endX.
                        if (endX <= x + 5 && DependencyView.EndTaskView.IsMilestone)
                        {
                            po.Add(new Point(x + 15, y));
                            po.Add(new Point(x + 15, y + 10));
                            po.Add(new Point(endX, y + 10));
                        }
                        else
                            po.Add(new Point(endX, y));
						
						// The final vertical leg ends at the adjusted endY, where the arrow
						// geometry is derived from the same points.
						po.Add(new Point(endX, endY));

						PolylinePoints = po;

						break;
				}
			}
		}

		#region IUIPartsUpdateable Members

		public override void OnUpdateUI()
		{
			ControlsUtils.InvokeUINotifications(this, null);
		}

		/// <summary>
		/// Partial updates redo the whole position calculation, and the data argument is ignored.
		/// </summary>
		void IUIPartsUpdateable.PartialUpdate(object data)
		{
			((IUIPartsUpdateable)this).TotalUpdate();
		}

		void IUIPartsUpdateable.TotalUpdate()
		{
			UpdateDependencyLinePositions();
		}
		#endregion


		protected override void UpdateColors()
		{
            // A LineBrush from the per-dependency look overrides the stroke, otherwise
            // TaskItemBarStroke is used.
            if (DependencySpecificLook != null && DependencySpecificLook.LineBrush != null)
                ResolvedBarStroke = DependencySpecificLook.LineBrush;
            else
                ResolvedBarStroke = TaskItemBarStroke;

            // Without a look-specific path style the local value is cleared, so a styled or
            // default PathStyle applies again.
            if (DependencySpecificLook != null && DependencySpecificLook.DependencyLinePathStyle != null)
                PathStyle = DependencySpecificLook.DependencyLinePathStyle;
            else
                ClearValue(PathStyleProperty);
		}


		private GanttDependenciesControl DependenciesControl
		{
			get
			{
				// Looked up through GanttUtils on first use and cached afterwards.
				if (_ganttDenpendenciesControl == null)
					_ganttDenpendenciesControl = GanttUtils.FindParentOfType<GanttDependenciesControl>(this);

				return _ganttDenpendenciesControl;
			}
		}


		#region Dependency Properties



        public Geometry ArrowGeometry
		{
			get { return (Geometry)GetValue(ArrowGeometryProperty); }
			set { SetValue(ArrowGeometryProperty, value); }
		}
		// Using a DependencyProperty as the backing store for ArrowGeometry.  This enables animation, styling, binding, etc...
		public static readonly DependencyProperty ArrowGeometryProperty =
			DependencyProperty.Register("ArrowGeometry", typeof(Geometry), typeof(GanttDependencyLine), new PropertyMetadata(null));


        // Using a DependencyProperty as the backing store for DependencySpecificLook.
        private static readonly DependencyProperty DependencySpecificLookProperty =
            DependencyProperty.Register("DependencySpecificLook", typeof(DependencyCustomStyle), typeof(GanttDependencyLine), new PropertyMetadata(null, ItemSpecificColorsChanged));

        /// <summary>
        /// Holds the resolved per-dependency look; the base class sets it through
        /// GetItemSpecificLookProperty.
        /// </summary>
        protected DependencyCustomStyle DependencySpecificLook
        {
            get { return (DependencyCustomStyle)GetValue(DependencySpecificLookProperty); }
            set { SetValue(DependencySpecificLookProperty, value); }
        }





		// Using a DependencyProperty as the backing store for DependencyView.  This enables animation, styling, binding, etc...
		public static readonly DependencyProperty DependencyViewProperty =
			DependencyProperty.Register("DependencyView", typeof(GanttDependencyView), typeof(GanttDependencyLine), new PropertyMetadata(null, DependencyViewChanged));


		/// <summary>
		/// Assigned from the container content; its change callback moves the vertical-position
		/// handlers to the new view.
		/// </summary>
		public GanttDependencyView DependencyView
		{
			get { return (GanttDependencyView)GetValue(DependencyViewProperty); }
			set { SetValue(DependencyViewProperty, value); }
		}



		// Using a DependencyProperty as the backing store for HighlightEffect.  This enables animation, styling, binding, etc...
		public static readonly DependencyProperty HighlightEffectProperty =
			DependencyProperty.Register("HighlightEffect", typeof(Effect), typeof(GanttDependencyLine), new PropertyMetadata(null));


		public Effect HighlightEffect
		{
			get { return (Effect)GetValue(HighlightEffectProperty); }
			set { SetValue(HighlightEffectProperty, value); }
		}



		// Using a DependencyProperty as the backing store for IsHighlighted.  This enables animation, styling, binding, etc...
		public static readonly DependencyProperty IsHighlightedProperty =
			DependencyProperty.Register("IsHighlighted", typeof(bool), typeof(GanttDependencyLine), new PropertyMetadata(false));


		/// <summary>
		/// Set true on mouse enter and false on mouse leave, and converted into HighlightEffect.
		/// </summary>
		public bool IsHighlighted
		{
			get { return (bool)GetValue(IsHighlightedProperty); }
			set { SetValue(IsHighlightedProperty, value); }
		}


		// Using a DependencyProperty as the backing store for PathStyle.  This enables animation, styling, binding, etc...
		public static readonly DependencyProperty PathStyleProperty =
			DependencyProperty.Register("PathStyle", typeof(Style), typeof(GanttDependencyLine), new PropertyMetadata(null));


		/// <summary>
		/// Cleared by UpdateColors when the look supplies no DependencyLinePathStyle.
		/// </summary>
		public Style PathStyle
		{
			get { return (Style)GetValue(PathStyleProperty); }
			set { SetValue(PathStyleProperty, value); }
		}



		// Using a DependencyProperty as the backing store for PolylineGeometry.  This enables animation, styling, binding, etc...
		public static readonly DependencyProperty PolylineGeometryProperty =
			DependencyProperty.Register("PolylineGeometry", typeof(Geometry), typeof(GanttDependencyLine), new PropertyMetadata(null));


		public Geometry PolylineGeometry
		{
			get { return (Geometry)GetValue(PolylineGeometryProperty); }
			set { SetValue(PolylineGeometryProperty, value); }
		}


		// Using a DependencyProperty as the backing store for PolylinePoints.  This enables animation, styling, binding, etc...
		public static readonly DependencyProperty PolylinePointsProperty =
			DependencyProperty.Register("PolylinePoints", typeof(PointCollection), typeof(GanttDependencyLine), new PropertyMetadata(new PointCollection()));


		/// <summary>
		/// Set to a new collection on each recalculation, which updates both bound geometries.
		/// </summary>
		public PointCollection PolylinePoints
		{
			get { return (PointCollection)GetValue(PolylinePointsProperty); }
			set { SetValue(PolylinePointsProperty, value); }
		}


		// Using a DependencyProperty as the backing store for RowHeight.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty RowHeightProperty =
            DependencyProperty.Register("RowHeight", typeof(double), typeof(GanttDependencyLine), new PropertyMetadata(0.0, RowHeightChanged));


		/// <summary>
		/// Bound from the view's GanttControl.RowHeight, although the position calculation reads
		/// RowHeight from the GanttControl directly.
		/// </summary>
		public double RowHeight
		{
			get { return (double)GetValue(RowHeightProperty); }
			set { SetValue(RowHeightProperty, value); }
		}


		#endregion

	}
	#endregion
}
