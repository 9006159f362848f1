using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Prirador.SharePoint.GanttView
{
	/// <summary>
	/// Toolkit for correcting the behavior of UI elements in the case of non-default zoom factors.
	/// The functions accept the event arguments by the parameters 'e',
	/// corrects them and returns new corrected event arguments.
	/// </summary>
	internal class ZoomCorrectionToolkit
	{
        /// <summary>
        /// Multiplies both changes by the zoom factor, e.g. a 10 px drag at zoom 1.5 becomes 15.
        /// </summary>
        static public DragDeltaEventArgs CorrectDragDeltaArgs(DragDeltaEventArgs e)
		{
			return new DragDeltaEventArgs(	e.HorizontalChange * Application.Current.Host.Content.ZoomFactor,
                                            e.VerticalChange * Application.Current.Host.Content.ZoomFactor);
		}

		static public DragStartedEventArgs CorrectDragStartedArgs(Thumb thumb, DragStartedEventArgs e)
		{
			if (thumb == null)
				throw new ArgumentNullException("thumb");

			// At zoom 1.0 the transforms are identity, so the original arguments are returned as
			// they are.
			if (Application.Current.Host.Content.ZoomFactor == 1.0)
				return e;

			// Maps the offset from the parent's space to plugin-surface coordinates, which include
			// the zoom scaling.
			var position = ((UIElement)thumb.Parent)
				.TransformToVisual(null)
				.Transform(new Point(e.HorizontalOffset, e.VerticalOffset));
            // Inverting the parent-to-root transform brings the zoomed point back into the
            // parent's layout space. Returns a new instance; the original arguments are left
            // unchanged.
            var relativityPoint = ((UIElement)thumb.Parent).TransformToVisual(Application.Current.RootVisual)
                .Inverse.Transform(position);
            return new DragStartedEventArgs(
                relativityPoint.X,
                relativityPoint.Y);
        }
	}
}
