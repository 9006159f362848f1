/*
 * Prints each canvas in PageCanvases as a grid of sheets, sliding its visual by negative offsets
 * so each sheet shows the next tile, first across, then down. When a canvas is finished, it moves
 * on to the first child of the next canvas. When no canvases remain, HasMorePages stays false and
 * printing ends.
 */
using System.Windows.Printing;
using System.Windows.Controls;
using System.Windows;

namespace Prirador.SharePoint.ResourceUtilizationView.Controls.Gantt
{
    internal sealed class PrintPager
    {
        public double VerticalOffset;
        public double PageHeight;
        public double HorizontalOffset;
        public double PageWidth;
        public int PageIndex;
        public UIElement CurrentVisual;
        public GanttControl OwnerControl;
        public Canvas[] PageCanvases;
        public System.Windows.Size[] PageSizes;
        public GanttControl.OnPrintEndHanlder EndPrintHandler;
        public object PrintState;

        public void OnEndPrint(object sender, EndPrintEventArgs a)
        {
            this.OwnerControl.InvokeAfterPrintEvent(this.EndPrintHandler, this.PrintState);
        }

        public void OnPrintPage(object sender, PrintPageEventArgs a)
        {
            // A page size of zero means this canvas's size is loaded from PageSizes.
            a.PageVisual = this.PageCanvases[this.PageIndex];
            if (this.PageHeight == 0.0)
            {
                this.PageHeight = this.PageSizes[this.PageIndex].Height;
            }
            if (this.PageWidth == 0.0)
            {
                this.PageWidth = this.PageSizes[this.PageIndex].Width;
            }
            Canvas.SetTop(this.CurrentVisual, -this.VerticalOffset);
            Canvas.SetLeft(this.CurrentVisual, -this.HorizontalOffset);
            // Example: with a width of 1500 and a printable width of 700, tiles start at 0, 700
            // and 1400. Then 2100 exceeds the width, so the next row starts again at x 0.
            this.HorizontalOffset += a.PrintableArea.Width;
            if (this.HorizontalOffset <= this.PageWidth)
            {
                a.HasMorePages = true;
                return;
            }
            this.VerticalOffset += a.PrintableArea.Height;
            if (this.VerticalOffset <= this.PageHeight)
            {
                a.HasMorePages = true;
                this.HorizontalOffset = 0d;
                return;
            }
            // Sizes are reset so the next canvas reads its own size.
            this.PageIndex++;
            this.HorizontalOffset = (this.VerticalOffset = 0.0);
            this.PageHeight = (this.PageWidth = 0.0);
            if (this.PageIndex < this.PageCanvases.Length)
            {
                this.CurrentVisual = this.PageCanvases[this.PageIndex].Children[0];
                a.HasMorePages = true;
            }
        }
    }
}
