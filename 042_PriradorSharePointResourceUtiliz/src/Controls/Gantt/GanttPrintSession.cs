/*
 * Holds the state of one print job that spreads several Gantt page canvases over printer sheets.
 * Each OnPrintPage call prints one tile. It moves the current canvas's element by negative
 * offsets, stepping left to right, then top to bottom, then on to the next canvas.
 * CurrentPageElement must already point at the first canvas's element before printing starts.
 * OnEndPrint passes the stored handler and state back to the Gantt control.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Printing;
namespace Prirador.SharePoint.ResourceUtilizationView.Controls.Gantt
{
	sealed class GanttPrintSession
	{
		public double VerticalOffset;
		public double ContentHeight;
		public double HorizontalOffset;
		public double ContentWidth;
		public int PageIndex;
		public UIElement CurrentPageElement;
		public GanttControl Gantt;
		public Canvas[] Pages;
		public Size[] PageSizes;
		public GanttControl.OnPrintEndHanlder PrintEndHandler;
		public object PrintEndState;
		public void OnEndPrint(object sender, EndPrintEventArgs e)
		{
			this.Gantt.InvokeAfterPrintEvent(this.PrintEndHandler, this.PrintEndState);
		}
		public void OnPrintPage(object sender, PrintPageEventArgs e)
		{
			e.PageVisual = (this.Pages[this.PageIndex]);
			// A zero size marks a fresh canvas, so its size is taken from PageSizes.
			if (this.ContentHeight == 0.0)
			{
				this.ContentHeight = this.PageSizes[this.PageIndex].Height;
			}
			if (this.ContentWidth == 0.0)
			{
				this.ContentWidth = this.PageSizes[this.PageIndex].Width;
			}
			Canvas.SetTop(this.CurrentPageElement, - (this.VerticalOffset));
			Canvas.SetLeft(this.CurrentPageElement, - (this.HorizontalOffset));
			// For example, with width 1000 and printable width 400, tiles start at 0, 400 and 800;
			// after that the offset is 1200 and the next row begins.
			this.HorizontalOffset += e.PrintableArea.Width;
			if (this.HorizontalOffset <= this.ContentWidth)
			{
				e.HasMorePages = true;
			}
			else
			{
				this.VerticalOffset += e.PrintableArea.Height;
				if (this.VerticalOffset <= this.ContentHeight)
				{
					e.HasMorePages = true;
					this.HorizontalOffset = 0.0;
				}
				else
				{
					this.PageIndex++;
					this.HorizontalOffset = (this.VerticalOffset = 0.0);
					this.ContentHeight = (this.ContentWidth = 0.0);
					if (this.PageIndex < this.Pages.Length)
					{
						this.CurrentPageElement = (this.Pages[this.PageIndex].Children[0]);
						e.HasMorePages = true;
					}
				}
			}
		}
	}
}
