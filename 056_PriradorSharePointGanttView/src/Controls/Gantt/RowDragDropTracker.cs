/*
 * Adds a drag handle beside the selected rows of a Gantt table, and lets the user drag it up or
 * down to move those rows between other rows or under a row as its children. The constructor finds
 * the table's rows presenter and that presenter's parent Grid, then adds a Thumb, a drop line and
 * a small marker to that Grid. Selection changes set the source item index, which is mapped to a
 * visible row index that places the thumb. Thumb drag events turn the accumulated pointer offset
 * into a drop index and a child flag, and drag completion hands these to the table to do the move.
 * Scroll events and a scroll-value binding move the overlays, because each one is placed by a top
 * margin offset by the scroll bar's value.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using System.Collections.Generic;
using System.Windows.Data;
using Prirador.SharePoint.GanttView.Controls.Utils;

namespace Prirador.SharePoint.GanttView.Controls.Gantt
{
    /// <summary>
    /// Dispose unhooks the selection and scroll handlers and takes the thumb and drop line back out
    /// of the parent Grid.
    /// </summary>
    class RowDragDropTracker : IDisposable
    {
        GanttTable trackedGrid;
        const int DropZoneDistance = 3;
        Grid parentGrid;
        int presenterColumn;
        int presenterRow;
        Thumb dragThumb;
        Border dropLine;
        Border dropMarker;
        DataGridRowsPresenter rowsPresenter;
        ScrollViewerScrollValueBinding<double> scrollValueBinding;
        /// <summary>
        /// Vertical pointer distance in pixels, measured from the thumb's row. It is reset when a
        /// drag starts and grows with each DragDelta.
        /// </summary>
        double dragOffset;

        /// <summary>
        /// Item index of the last single selection. A multi-row selection uses it to find its top
        /// item.
        /// </summary>
        int anchorIndex = -1;
        /// <summary>
        /// Item index in ItemsSource of the first dragged row, or -1 when nothing is selected.
        /// Changing it moves the thumb.
        /// </summary>
        int sourceIndex = -1;
        /// <summary>
        /// Visible-row index where the thumb is drawn. Hidden tasks are skipped. A value of -1
        /// hides the thumb.
        /// </summary>
        int thumbRowIndex = -1;
        /// <summary>
        /// Set while a move runs, so that the selection changes the move causes do not recompute
        /// the source index.
        /// </summary>
        bool isMoving = false;
        /// <summary>
        /// Visible-row index that the drop line sits above, or -1 when no drag is in progress.
        /// </summary>
        int dropIndex = -1;
        bool dropAsChild = false;
        bool mouseOver = false;
        /// <summary>
        /// Number of visible selected rows being dragged, never below 1.
        /// </summary>
        int dragRowCount;

        /// <summary>
        /// Must run after the table has loaded. It throws NotSupportedException if the rows
        /// presenter or its parent Grid cannot be found.
        /// </summary>
        public RowDragDropTracker(GanttTable grid)
        {
            trackedGrid = grid;
            trackedGrid.SelectionChanged += OnSelectionChanged;
            SetDragRowCount(1);


            SetMouseOver(false);

            List<DataGridRowsPresenter> presenters = new List<DataGridRowsPresenter>();
            // Only the first rows presenter found is used.
            VisualTreeHelpers.CollectDescendants<DataGridRowsPresenter>(trackedGrid, ref presenters, false, false);
            if (presenters.Count <= 0)
            {
                throw new NotSupportedException("Cannot find DataGridRowsPresenter within DataGrid. Make sure to call the RowDragDropTracker constructor after the tracked DataGrid is loaded.");
            }
            rowsPresenter = presenters.ElementAt(0);
            // Each overlay goes into the presenter's own Grid row, so its top margin is measured
            // from the top of the rows area.
            presenterColumn = Grid.GetColumn(presenters.ElementAt(0));
            presenterRow = Grid.GetRow(presenters.ElementAt(0));
            parentGrid = ʆ.ɑ<Grid>(presenters.ElementAt(0));

            if (parentGrid == null)
            {
                throw new NotSupportedException("Cannot find the Grid parent of the DataGridRowsPresenter within DataGrid. Make sure to call the RowDragDropTracker constructor after the tracked DataGrid is loaded.");
            }
            // Scrolling moves the overlays, and any key pressed during a drag cancels it.
            trackedGrid.VerticalScrollBar.Scroll += OnScroll;
            trackedGrid.KeyDown += OnKeyDown;

            // The thumb starts collapsed and transparent. Its template path takes the Foreground
            // colour, so the handle only shows when that brush is set to black on hover.
            dragThumb = new Thumb()
            {
                Background = new SolidColorBrush(Colors.Transparent),
                Visibility = Visibility.Collapsed,
                Foreground = new SolidColorBrush(Colors.Transparent),
                Template = (ControlTemplate)XamlReader.Load(
                "<ControlTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\" TargetType=\"Thumb\">\r\n" +
                "<Canvas Background=\"Transparent\" IsHitTestVisible=\"true\">\r\n" +
                "<Path Stroke=\"{TemplateBinding Foreground}\" HorizontalAlignment=\"Left\" VerticalAlignment=\"Top\"\r\n" +
                "Data=\"M 0,8 L 6,8      M 8,6 L 8,0      M 10,8 L 16,8     M 8,10 L 8,16 \r\n" +
                "M 3,5 0,8 L 3,12 M 5,3 8,0 L 11,3 M 13,5 16,8 13,11 M 5,13 8,16 11,13\"></Path>\r\n" +
                "</Canvas>\r\n" +
                "</ControlTemplate>"),
            };

            dragThumb.MouseEnter += new MouseEventHandler(this.OnThumbMouseEnter);
            dragThumb.MouseLeave += new MouseEventHandler(this.OnThumbMouseLeave);
            dragThumb.DragStarted += new DragStartedEventHandler(this.OnThumbDragStarted);
            dragThumb.DragDelta += new DragDeltaEventHandler(this.OnThumbDragDelta);
            dragThumb.DragCompleted += new DragCompletedEventHandler(this.OnThumbDragCompleted);


            // Determine the height of the drop element.
            dragThumb.Height = GetRowHeight();

            // The thumb shares the presenter's column, at its left edge, two pixels in.
            Grid.SetColumn(dragThumb, presenterColumn);
            Grid.SetRow(dragThumb, presenterRow);
            dragThumb.VerticalAlignment = VerticalAlignment.Top;

            parentGrid.Children.Add(dragThumb);

            // Normally a 2-pixel line. When dropping as a child, UpdateDropIndicator turns it into
            // a box one row tall.
            dropLine = new Border()
            {
                Height = 2,
                BorderThickness = new Thickness(1),
                BorderBrush = new SolidColorBrush(Color.FromArgb(255, 105, 105, 105)),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Top,
                Visibility = Visibility.Collapsed,
            };

            // The line and the marker sit in the column after the presenter's.
            Grid.SetColumn(dropLine, presenterColumn + 1);
            Grid.SetRow(dropLine, presenterRow);

            parentGrid.Children.Add(dropLine);

            // A 2-by-16 tick at the left edge. UpdateDropIndicator places it 7 pixels above the
            // line's top.
            dropMarker = new Border()
            {
                Height = 16,
                Width = 2,
                BorderThickness = new Thickness(1),
                BorderBrush = new SolidColorBrush(Color.FromArgb(255, 105, 105, 105)),
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                Visibility = Visibility.Collapsed,
            };

            Grid.SetColumn(dropMarker, presenterColumn + 1);
            Grid.SetRow(dropMarker, presenterRow);

            parentGrid.Children.Add(dropMarker);

            // Brings the source index and thumb in line with any selection that exists before the
            // tracker is built.
            OnSelectionChanged(null, null);
        }

        /// <summary>
        /// Places the line at the top of visible row dropIndex: rowHeight × dropIndex − scroll
        /// value − 1. With a row height of 25, drop index 4 and scroll 50, the line sits at 49 and
        /// the marker at 42. In child mode the line shifts up a full row to 24, and so outlines row
        /// dropIndex − 1.
        /// </summary>
        void UpdateDropIndicator()
        {
            if (GetDropIndex() != -1)
            {
                double dropThumbMargin = GetRowHeight() * GetDropIndex();
                dropLine.Margin = new Thickness(0,
                                             (dropThumbMargin - trackedGrid.VerticalScrollBar.Value) - 1,
                                             0,
                                             0);

                dropMarker.Margin = new Thickness(0,
                                this.dropLine.Margin.Top - 7,
                                0,
                                0);

                if (IsDropAsChild() && trackedGrid.EnableDropAsChild)
                {
                    dropLine.Height = GetRowHeight();
                    dropLine.BorderThickness = new Thickness(2);

                    Thickness t = this.dropLine.Margin;

                    this.dropLine.Margin = new Thickness(t.Left, t.Top - GetRowHeight(), t.Right, t.Bottom);
                }
                else
                {
                    dropLine.Height = 2;
                    dropLine.BorderThickness = new Thickness(1);
                }

                dropLine.Visibility = Visibility.Visible;
                dropMarker.Visibility = Visibility.Visible;
            }
            else
            {
                dropLine.Visibility = Visibility.Collapsed;
                dropMarker.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Only a change is applied. Turning child mode off always succeeds. Turning it on needs
        /// CanDrop to accept the current drop index when EnableDropAsChild is set. When that option
        /// is off, the flag changes freely but has no effect, because every use of it is ANDed with
        /// EnableDropAsChild.
        /// </summary>
        void SetDropAsChild(bool value)
        {
            if (dropAsChild != value)
            {
                if (!value || !trackedGrid.EnableDropAsChild || CanDrop(GetDropIndex(), value))
                {
                    dropAsChild = value;
                    UpdateDropIndicator();
                }
            }
        }

        /// <summary>
        /// Clearing (-1) and the thumb's own row are always accepted. Any other index must pass
        /// CanDrop in the current mode. A rejected index keeps the last accepted one, so the
        /// indicator stays where it was.
        /// </summary>
        void SetDropIndex(int value)
        {
            if (dropIndex != value && (value == -1 || value == GetThumbRowIndex() || CanDrop(value, IsDropAsChild() && trackedGrid.EnableDropAsChild)))
            {
                dropIndex = value;
                UpdateDropIndicator();
            }
        }

        /// <summary>
        /// In child mode the index is lowered by one, so the check is made against the row the
        /// indicator outlines, which is the row above the drop line. The table itself makes the
        /// decision.
        /// </summary>
        bool CanDrop(int index, bool asChild)
        {
            if (asChild)
            {
                index--;
            }

            return ((ɲ)trackedGrid).ɐ(index, asChild);
        }

        /// <summary>
        /// Raised by the binding on any change of the scroll bar's Value, which keeps the overlays
        /// in place.
        /// </summary>
        void OnScrollValueChanged(object sender, EventArgs e)
        {
            UpdateDropIndicator();
            UpdateThumb();
        }

        /// <summary>
        /// Does nothing for read-only tables. A drop that is not cancelled and has a drop index
        /// moves the selected rows, unless it would drop them at their own row as siblings. It then
        /// restores the selection and always hides the indicator.
        /// </summary>
        void OnThumbDragCompleted(object sender, DragCompletedEventArgs e)
        {
            if (!trackedGrid.IsReadOnly)
            {
                UpdateThumbForeground();

                if (!e.Canceled)
                {
                    if (GetDropIndex() != -1)
                    {
                        if (!(GetDropIndex() == GetThumbRowIndex() && !IsDropAsChild()))
                        {
                            // The selected items are copied first, because the move and the
                            // clearing below change SelectedItems. The copy is what gets
                            // reselected.
                            List<object> datagrows = new List<object>();
                            foreach (object ins in trackedGrid.SelectedItems)
                            {
                                datagrows.Add(ins);
                            }

                            // Turns the visible drop index into an ItemsSource index. Dropping at
                            // row 0 gives -1.
                            int targetIndex = GetItemIndex(GetDropIndex());

                            try
                            {
                                // isMoving keeps OnSelectionChanged from reacting to the
                                // short-lived selections made during the move and reselection.
                                isMoving = true;

                                // Moves the row.
                                bool moveRow = ((ɲ)trackedGrid).ɕ(GetSourceIndex(), trackedGrid.SelectedItems.Count, targetIndex, IsDropAsChild() && trackedGrid.EnableDropAsChild);
                                if (moveRow)
                                {
                                    if (this.IsDropAsChild() && this.trackedGrid.EnableDropAsChild)
                                    {
                                        ((ɲ)trackedGrid).ɑ(GetSourceIndex(), trackedGrid.SelectedItems.Count, targetIndex);
                                    }
                                    else
                                    {
                                        ((ɲ)trackedGrid).ɓ(GetSourceIndex(), trackedGrid.SelectedItems.Count, targetIndex);
                                    }

                                    // Resetting to -1 first makes the SetSourceIndex(targetIndex)
                                    // call in finally count as a change, so the thumb is placed
                                    // again.
                                    SetSourceIndex(-1);
                                    trackedGrid.SelectedItems.Clear();
                                    foreach (object ins in datagrows)
                                    {
                                        trackedGrid.SelectedItems.Add(ins);
                                    }
                                }
                            }
                            finally
                            {
                                isMoving = false;

                                // This runs even when the table refuses the move or throws.
                                // OnSelectionChanged then works out the source index again from
                                // the current selection.
                                SetSourceIndex(targetIndex);
                                BindScroll();
                                OnSelectionChanged(null, null);
                            }
                        }
                    }
                }

                // Cancelled, refused and completed drags all end with the indicator hidden.
                SetDropIndex(-1);
            }
        }

        /// <summary>
        /// The offset is split into whole rows (truncated toward zero) and a remainder within a row
        /// band. Near the band's top quarter the pointer is on a drop line. The top quarter counts
        /// when dragging down, and the bottom quarter counts as the line above when dragging up.
        /// The middle half means "in the row", which only applies outside the thumb's own row. With
        /// row height 25 and thumb row 2: an offset of 60 gives change 2 and remainder 10, so the
        /// pointer is in the row and the target is 4. An offset of 52 gives remainder 2, which is
        /// on a line, so change becomes 3 and the target is 5.
        /// </summary>
        void OnThumbDragDelta(object sender, DragDeltaEventArgs e)
        {
            e = ʓ.ɐ(e);
            if (!trackedGrid.IsReadOnly)
            {
                dragOffset += e.VerticalChange; // accumulate the vertical change

                bool drag_up = dragOffset <= 0;
                bool drag_down = !drag_up;

                int verticalChange = (int)(dragOffset / GetRowHeight());

                double remainder = Math.Abs(dragOffset - (verticalChange * GetRowHeight()));

                double width = GetRowHeight() / 4;
                bool on_drop_line = remainder <= width;
                bool on_drop_line_above = remainder >= width * 3;
                bool pointer_in_row = remainder > width && remainder < width * 3 && (dragOffset < 0 || dragOffset > GetRowHeight());

                try
                {
                    if (drag_down && on_drop_line)
                    {
                        verticalChange++;
                    }

                    // Past the presenter's desired height the method returns early. The finally
                    // block then turns child mode off, but the drop index keeps its last value.
                    if (dragThumb.Margin.Top + dragOffset > rowsPresenter.DesiredSize.Height)
                    {
                        pointer_in_row = false;

                        return;
                    }

                    int targetIndex = GetThumbRowIndex() + verticalChange;

                    if (drag_up && on_drop_line_above)
                    {
                        targetIndex--;
                    }

                    // Dragging above the first row clamps the target to 0.
                    if (targetIndex < 0)
                    {
                        targetIndex = 0;
                    }

                    // Show the drop status relative to current row.
                    if (targetIndex >= GetThumbRowIndex() && targetIndex <= GetThumbRowIndex() + GetDragRowCount() || targetIndex < 0)
                    {
                        // Targets from the thumb row through thumb row + dragRowCount fall inside
                        // or just below the dragged block. These pin the drop index to the thumb
                        // row, which completion treats as no move unless dropping as a child.
                        SetDropIndex(GetThumbRowIndex());
                    }
                    else
                    {
                        SetDropIndex(targetIndex);
                    }

                    // Cannot allow first item child indicator.
                    if (this.GetDropIndex() <= 0)
                    {
                        pointer_in_row = false;
                    }
                }
                finally
                {
                    // Placed in finally so that the child flag is updated on the early return as
                    // well.
                    SetDropAsChild(pointer_in_row);
                }
            }
        }

        void OnThumbDragStarted(object sender, DragStartedEventArgs e)
        {
            e = ʓ.ɑ((Thumb)sender, e);
            if (!trackedGrid.IsReadOnly)
            {
                SetDropAsChild(false);

                UpdateThumbForeground();

                Thumb thumb = (sender as Thumb);
                Point thumbRelativeToMasterGrid = thumb.TransformToVisual(trackedGrid).Transform(new Point(0, 0));
                Point offset = new Point(e.HorizontalOffset, e.VerticalOffset);

                /* Move drop thumb along with cursor and calculate drop position */
                dragOffset = 0;
                dragOffset += offset.Y - thumbRelativeToMasterGrid.Y + 3; // Get change to offset along with cursor postion

                // The drop index starts at the thumb's own row. The indicator shows at once, and
                // releasing without moving changes nothing.
                SetDropIndex(GetThumbRowIndex());

                ((ɲ)trackedGrid).ɔ(GetSourceIndex(), trackedGrid.SelectedItems.Count);

                // Only visible selected tasks take up rows, so hidden ones are left out of the
                // count. An empty count still gives 1.
                int numRows = 0;
                foreach (GanttTaskView ins in trackedGrid.SelectedItems)
                {
                    if (ins.IsVisible == Visibility.Visible) { numRows++; }
                }

                SetDragRowCount(numRows < 1 ? 1 : numRows);
            }
        }

        /// <summary>
        /// When the scroll value is not a whole multiple of the row height, the scroll binding is
        /// rebuilt. With row height 25, a value of 60 gives 2.4 and rebinds, while 50 gives 2 and
        /// does not. The overlays are then repositioned.
        /// </summary>
        void OnScroll(object sender, ScrollEventArgs e)
        {
            double double_value_check = trackedGrid.VerticalScrollBar.Value / GetRowHeight();

            if (double_value_check != Math.Floor(double_value_check))
            {
                BindScroll(); // create binder again <remove y offset>
            }

            UpdateDropIndicator();
            UpdateThumb();
        }

        /// <summary>
        /// Ignored during moves and for read-only tables. With several rows selected, the source
        /// becomes the smaller of anchor and SelectedIndex if the source was above SelectedIndex,
        /// and SelectedIndex otherwise. One selected row sets both the anchor and the source. No
        /// selection sets both to -1, which hides the thumb.
        /// </summary>
        void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!isMoving && !trackedGrid.IsReadOnly)
            {
                int selectedIndex = trackedGrid.SelectedIndex;

                if (trackedGrid.SelectedItems.Count > 1)
                {
                    if (GetSourceIndex() < selectedIndex)
                    {
                        SetSourceIndex((selectedIndex > anchorIndex) ? anchorIndex : selectedIndex);
                    }
                    else
                    {
                        SetSourceIndex(selectedIndex);
                    }

                    return;
                }
                else if (trackedGrid.SelectedItems.Count == 1)
                {
                    anchorIndex = trackedGrid.SelectedIndex;
                    SetSourceIndex(trackedGrid.SelectedIndex);

                    return;
                }

                anchorIndex = -1;
                SetSourceIndex(-1);
            }
        }

        /// <summary>
        /// A drop index other than -1 means a drag is running. Cancelling it makes completion see
        /// Canceled, so it only clears the indicator.
        /// </summary>
        void OnKeyDown(object sender, KeyEventArgs e)
        {
            if (GetDropIndex() != -1)
            {
                dragThumb.CancelDrag();
            }
        }

        /// <summary>
        /// The handle is only revealed on hover when the table is editable. Leaving always hides
        /// it.
        /// </summary>
        void OnThumbMouseEnter(object sender, MouseEventArgs e)
        {
            if (!trackedGrid.IsReadOnly)
            {
                SetMouseOver(true);

                UpdateThumbForeground();
            }
        }

        int GetDropIndex()
        {
            return dropIndex;
        }

        void SetMouseOver(bool value)
        {
            mouseOver = value;
        }

        /// <summary>
        /// The thumb is only repositioned when the row actually changes.
        /// </summary>
        void SetThumbRowIndex(int value)
        {
            if (thumbRowIndex != value)
            {
                thumbRowIndex = value;
                UpdateThumb();
            }
        }

        void OnThumbMouseLeave(object sender, MouseEventArgs e)
        {
            SetMouseOver(false);

            UpdateThumbForeground();
        }

        bool IsDropAsChild()
        {
            return dropAsChild;
        }

        void SetDragRowCount(int value)
        {
            dragRowCount = value;
        }

        /// <summary>
        /// A row's vertical step is taken as RowHeight + 1. Every margin and band calculation in
        /// this class uses this value.
        /// </summary>
        double GetRowHeight()
        {
            return trackedGrid.RowHeight + 1;
        }

        /// <summary>
        /// Thumb top is rowHeight × row + 2 − scroll. For example, 25 × 3 + 2 − 40 = 37. A row
        /// scrolled above the top gives a negative margin, so the thumb is collapsed.
        /// </summary>
        void UpdateThumb()
        {
            if (GetThumbRowIndex() != -1)
            {
                double dropThumbMargin = GetRowHeight() * GetThumbRowIndex();

                dragThumb.Margin = new Thickness(2, dropThumbMargin + 2 - trackedGrid.VerticalScrollBar.Value, 0, 0);

                if (dragThumb.Margin.Top < 0)
                {
                    dragThumb.Visibility = Visibility.Collapsed;
                }
                else
                {
                    dragThumb.Visibility = Visibility.Visible;
                }
            }
            else
            {
                dragThumb.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Turns the item index into a visible row through the collection's VisibleIndexOf.
        /// ItemsSource must be a GanttTaskViewCollection, and the index must be in range. Clearing
        /// also resets the drag row count to 1.
        /// </summary>
        void SetSourceIndex(int value)
        {
            if (sourceIndex != value)
            {
                sourceIndex = value;

                if (sourceIndex != -1)
                {
                    GanttTaskViewCollection items = trackedGrid.ItemsSource as GanttTaskViewCollection;
                    SetThumbRowIndex(items.VisibleIndexOf(items[sourceIndex]));
                }
                else
                {
                    SetThumbRowIndex(-1);
                    SetDragRowCount(1);
                }
            }
        }

        public void Dispose()
        {
            trackedGrid.SelectionChanged -= OnSelectionChanged;
            trackedGrid.VerticalScrollBar.Scroll -= OnScroll;

            parentGrid.Children.Remove(dragThumb);
            parentGrid.Children.Remove(dropLine);

            if (scrollValueBinding != null)
            {
                scrollValueBinding.ValueChanged -= OnScrollValueChanged;
                scrollValueBinding.Dispose();
            }
        }

        int GetThumbRowIndex()
        {
            return thumbRowIndex;
        }

        /// <summary>
        /// Walks ItemsSource, counting down one for each visible task, and returns the item where
        /// the count reaches zero. For visibilities V, H, V, V and visible index 2, the result is
        /// item 2, the last visible item above the drop line. Index 0 returns -1. An index past the
        /// visible count returns the last item index.
        /// </summary>
        int GetItemIndex(int visibleIndex)
        {
            if (visibleIndex == 0)
            {
                return -1;
            }

            int index = -1;
            foreach (GanttTaskView ins in trackedGrid.ItemsSource)
            {
                if (ins.IsVisible == Visibility.Visible)
                {
                    visibleIndex--;
                }

                index++;
                if (visibleIndex == 0)
                {
                    return index;
                }
            }

            return index;
        }

        int GetDragRowCount()
        {
            return dragRowCount;
        }

        int GetSourceIndex()
        {
            return sourceIndex;
        }

        /// <summary>
        /// The old binding is detached and disposed before a new one is made on
        /// VerticalScrollBar.Value, so only one binding calls OnScrollValueChanged.
        /// </summary>
        void BindScroll()
        {
            if (scrollValueBinding != null)
            {
                scrollValueBinding.ValueChanged -= OnScrollValueChanged;
                scrollValueBinding.Dispose();
            }

            Binding vertScrollBinding = new Binding("Value");
            scrollValueBinding = new ScrollViewerScrollValueBinding<double>(trackedGrid.VerticalScrollBar, vertScrollBinding, BindingMode.OneWay);
            scrollValueBinding.ValueChanged += OnScrollValueChanged;
        }

        /// <summary>
        /// The handle is black only while hovered and not being dragged. Otherwise it is
        /// transparent, which hides it during a drag.
        /// </summary>
        void UpdateThumbForeground()
        {
            if (IsMouseOver() && !dragThumb.IsDragging)
            {
                dragThumb.Foreground = new SolidColorBrush(Colors.Black);
            }
            else
            {
                dragThumb.Foreground = new SolidColorBrush(Colors.Transparent);
            }
        }

        bool IsMouseOver()
        {
            return mouseOver;
        }
    }
}
